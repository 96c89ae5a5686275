/*
 * Loads the camera and microphone object configuration, retrying on I/O errors, then fills every
 * missing section with defaults and migrates legacy settings in place before returning it. Cameras
 * and microphones share one order counter, MaxOrderIndex, and the legacy alert-to-action migration
 * appends to a single shared actions list. The file also loads and saves layouts, lazily loads and
 * saves the feedback database, and looks up live controls by object type and id. Object saves are
 * debounced: SaveObjectsSchedule sets a deadline that only takes effect when SaveObjectsCheck is
 * polled after it passes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AlmeLio.DataConverter;
using AlmeLio.Utilities;
using ConfigurationData;
using AlmeLio.Objects;

namespace AlmeLio
{
	public static partial class Statics
	{
		/// <summary>
		/// Returns the objects configuration with every sub-list non-null. Only IOException is
		/// retried. Any other load exception is logged and ends the loop with objects still null,
		/// so an empty configuration is created. A camera or microphone whose directory is null
		/// throws "err_old_config" out of this method, because that check sits outside the try
		/// blocks.
		/// </summary>
		public static ConfigurationData.objects GetObjects()
		{
			objects objects = null;
			int attempts = 0;
			IOException lastError = null;
			// Makes at most three attempts. lastError is cleared on success so a success after
			// earlier failures does not trigger the fail-closed path below.
			while (attempts < 3)
			{
				try
				{
					objects = Conversions.GetObjects();
					lastError = null;
				}
				catch (IOException ex)
				{
					lastError = ex;
					Logger.LogException(ex, null, "GetObjects", logToFile: false);
					Logger.LogMessage("Retrying...", null, "GetObjects");
					attempts++;
					if (attempts < 3)
					{
						// Blocks for 1.5 seconds between attempts, but not after the third
						// failure.
						Task.Delay(1500).Wait();
					}
					continue;
				}
				catch (Exception ex)
				{
					Logger.LogException(ex, "LoadObjects");
				}
				break;
			}
			// Reached only when all three attempts failed with IOException. If
			// FailClosedConfigLoad returns, objects is still null and falls through to the new
			// empty configuration.
			if (objects == null && lastError != null)
			{
				FailClosedConfigLoad("objects.json", lastError);
			}
			if (objects == null)
			{
				Logger.LogMessage("Creating new Objects file", null, "GetObjects");
				objects = new objects();
			}
			if (objects.cameras == null)
			{
				objects.cameras = new List<objectsCamera>();
			}
			// Captured before actions is created, so only a file with no actions section has its
			// per-object alert events copied into actions in the loops below.
			bool migrateActions = objects.actions == null;
			if (migrateActions)
			{
				objects.actions = new objectsActions
				{
					entries = new List<objectsActionsEntry>()
				};
			}
			if (objects.schedule == null)
			{
				objects.schedule = new objectsSchedule
				{
					entries = new List<objectsScheduleEntry>()
				};
			}
			if (objects.microphones == null)
			{
				objects.microphones = new List<objectsMicrophone>();
			}
			// Cameras are numbered first, then microphones, from this one counter. For example,
			// two cameras and one microphone all with order -1 get 0, 1 and 2.
			MaxOrderIndex = 0;
			int nextCameraId = 0;
			// Ordering by a bool descending puts true first. Cameras whose sourceindex is not 10
			// come first and those with 10 go to the end. OrderBy is stable, so the order within
			// each group is kept. Microphones do the same with sourceindex 5.
			objects.cameras = objects.cameras.OrderByDescending((objectsCamera p) => p.settings.sourceindex != 10).ToList();
			objects.microphones = objects.microphones.OrderByDescending((objectsMicrophone p) => p.settings.sourceindex != 5).ToList();
			foreach (objectsCamera cam in objects.cameras)
			{
				if (cam.id >= nextCameraId)
				{
					nextCameraId = cam.id + 1;
				}
				if (cam.settings.order == -1)
				{
					cam.settings.order = MaxOrderIndex;
					MaxOrderIndex++;
				}
				// Video folder for this camera: media directory, then "video", then the camera
				// directory, each separated by DS. It is rebuilt below for the thumbs and grabs
				// subfolders.
				string path = Helper.GetMediaDirectory(cam.settings.directoryIndex) + "video" + DS + cam.directory + DS;
				if (cam.settings.youtube == null)
				{
					cam.settings.youtube = new objectsCameraSettingsYoutube
					{
						category = "People",
						tags = "Agent, Motion Detection, Surveillance",
						@public = true
					};
				}
				if (cam.ptzschedule == null)
				{
					cam.ptzschedule = new objectsCameraPtzschedule
					{
						active = false,
						entries = new List<objectsCameraPtzscheduleEntry>()
					};
				}
				if (cam.ptzpatrol == null)
				{
					cam.ptzpatrol = new objectsCameraPtzpatrol
					{
						entries = new List<objectsCameraPtzpatrolEntry>()
					};
				}
				if (cam.settings.storagemanagement == null)
				{
					cam.settings.storagemanagement = new objectsCameraSettingsStoragemanagement
					{
						enabled = false,
						maxage = 72,
						maxsize = 1024
					};
				}
				if (cam.alertevents == null)
				{
					cam.alertevents = new objectsCameraAlertevents();
				}
				if (cam.alertevents.entries == null)
				{
					cam.alertevents.entries = new List<objectsCameraAlerteventsEntry>();
				}
				if (cam.tasks == null)
				{
					cam.tasks = new objectsCameraTasks();
				}
				if (cam.tasks.entries == null)
				{
					cam.tasks.entries = new List<objectsCameraTasksEntry>();
				}
				if (cam.settings.tokenconfig == null)
				{
					cam.settings.tokenconfig = new objectsCameraSettingsTokenconfig();
				}
				if (cam.settings.cloudprovider == null)
				{
					cam.settings.cloudprovider = new objectsCameraSettingsCloudprovider();
				}
				if (cam.gpu == null)
				{
					cam.gpu = new objectsCameraGpu();
				}
				// Seeds the newer GPU settings from the legacy gpu.index, which is non-null here
				// because gpu was created just above if missing.
				if (cam.gpuNew == null)
				{
					cam.gpuNew = new objectsCameraGpuNew
					{
						decodeDeviceIndex = 0,
						encodeDeviceIndex = cam.gpu.index,
						decoder = "GPU",
						encoder = "",
						gpuDecoder = "",
						gpuEncoder = "",
						gpuEncode = false,
						encoderMethod = "Raw Live",
						encodeDevice = "",
						decodeDevice = ""
					};
				}
				// Copies each legacy alert event into a shared action tagged objecttypeid 2 with a
				// fresh GUID. For example, a camera with id 3, two alert events and a disconnect
				// email adds three entries. The list is copied and reassigned rather than appended
				// in place.
				if (migrateActions)
				{
					List<objectsActionsEntry> list = objects.actions.entries.ToList();
					list.AddRange(from a in cam.alertevents.entries
					select new objectsActionsEntry
					{
						mode = "alert",
						objectid = cam.id,
						objecttypeid = 2,
						type = a.type,
						param1 = a.param1,
						param2 = a.param2,
						param3 = a.param3,
						param4 = a.param4,
						ident = Guid.NewGuid().ToString()
					});
					if (!string.IsNullOrEmpty(cam.settings.emailondisconnect))
					{
						list.Add(new objectsActionsEntry
						{
							mode = "disconnect",
							objectid = cam.id,
							objecttypeid = 2,
							type = "E",
							param1 = cam.settings.emailondisconnect,
							param2 = "0",
							ident = Guid.NewGuid().ToString()
						});
					}
					objects.actions.entries = list;
				}
				cam.newrecordingcount = 0;
				// Zero is treated as unset for these numeric settings and replaced with a fixed
				// default.
				if (cam.settings.maxframerate == 0)
				{
					cam.settings.maxframerate = 10;
				}
				if (cam.settings.maxframeraterecord == 0)
				{
					cam.settings.maxframeraterecord = 10;
				}
				if (cam.settings.timestampfontsize == 0)
				{
					cam.settings.timestampfontsize = 10;
				}
				if (cam.settings.fontfamily == "unset")
				{
					cam.settings.fontfamily = Conf.DefaultFont;
				}
				if (cam.recorder.timelapsesave == 0)
				{
					cam.recorder.timelapsesave = MinMotionNotificationIntervalSeconds;
				}
				if (cam.recorder.quality == 0)
				{
					cam.recorder.quality = 5;
				}
				if (cam.x < 0)
				{
					cam.x = 0;
				}
				if (cam.y < 0)
				{
					cam.y = 0;
				}
				if (cam.settings.accessgroups == null)
				{
					cam.settings.accessgroups = "";
				}
				if (cam.settings.ptzurlbase == null)
				{
					cam.settings.ptzurlbase = "";
				}
				// A directoryIndex that matches no configured media directory is moved to the
				// first one. First() throws if MediaDirectories is empty.
				if (Conf.MediaDirectories.FirstOrDefault((configurationDirectory p) => p.ID == cam.settings.directoryIndex) == null)
				{
					cam.settings.directoryIndex = Conf.MediaDirectories.First().ID;
				}
				if (string.IsNullOrEmpty(cam.settings.emailondisconnect) && cam.settings.notifyondisconnect)
				{
					cam.settings.emailondisconnect = cam.settings.emailaddress;
				}
				// Normalizes the older "Modelling" spelling in detector type names.
				cam.detector.type = cam.detector.type.Replace("Modelling", "Modeling");
				// Derives recordmode from legacy flags when it is -1. recordondetect is checked
				// last and wins. Both flags set gives 0, only recordonalert gives 1, and neither
				// gives 2.
				if (cam.detector.recordmode == -1)
				{
					cam.detector.recordmode = 2;
					if (cam.detector.recordonalert)
					{
						cam.detector.recordmode = 1;
					}
					if (cam.detector.recordondetect)
					{
						cam.detector.recordmode = 0;
					}
				}
				if (cam.recorder.timelapseframerate == 0)
				{
					cam.recorder.timelapseframerate = 5;
				}
				if (cam.directory == null)
				{
					throw new Exception("err_old_config");
				}
				if (cam.settings.pelco == null)
				{
					cam.settings.pelco = new objectsCameraSettingsPelco();
				}
				if (cam.settings.onvif == null)
				{
					cam.settings.onvif = new objectsCameraSettingsOnvif();
				}
				if (string.IsNullOrEmpty(cam.settings.maskimage))
				{
					cam.settings.maskimage = "None";
				}
				if (cam.ftp.quality == 0)
				{
					cam.ftp.quality = 75;
				}
				if (cam.ftp.countermax == 0)
				{
					cam.ftp.countermax = 20;
				}
				if (cam.savelocal == null)
				{
					cam.savelocal = new objectsCameraSavelocal
					{
						countermax = cam.ftp.countermax,
						mode = cam.ftp.mode,
						enabled = cam.ftp.savelocal,
						filename = cam.ftp.localfilename,
						intervalnew = cam.ftp.intervalnew,
						minimumdelay = cam.ftp.minimumdelay,
						quality = cam.ftp.quality,
						text = cam.ftp.text
					};
				}
				// One-time timestamp migration, run only while TimestampMigrationVer is below 1. A
				// camera is switched to the global timestamp style only when every timestamp
				// setting matches one of the listed default combinations. Its colours and opacity
				// are then rewritten to the current defaults.
				if (Conf.TimestampMigrationVer < 1)
				{
					objectsCameraSettings settings = cam.settings;
					bool useGlobal = settings.timestamplocation == 1 && settings.timestampformatter == "FPS: {FPS} {0:G} " && (string.IsNullOrEmpty(settings.timestampforecolor) || settings.timestampforecolor == "0" || settings.timestampforecolor == "255,255,255" || settings.timestampforecolor == "228,231,238") && (string.IsNullOrEmpty(settings.timestampbackcolor) || settings.timestampbackcolor == "0" || settings.timestampbackcolor == "70,70,70" || settings.timestampbackcolor == "12,18,28") && (settings.timestampfontsizeauto || settings.timestampfontsize == 10) && (settings.timestampopacity == 7 || settings.timestampopacity == 8) && settings.timestampoutlinesize == 0 && settings.timestampshowback;
					settings.timestampuseglobal = useGlobal;
					if (useGlobal)
					{
						settings.timestampforecolor = "228,231,238";
						settings.timestampbackcolor = "12,18,28";
						settings.timestampopacity = 8;
					}
				}
				// Empty or "0" colours, whether from old files or skipped by the migration above,
				// get the current default colours.
				if (string.IsNullOrEmpty(cam.settings.timestampforecolor) || cam.settings.timestampforecolor == "0")
				{
					cam.settings.timestampforecolor = "228,231,238";
				}
				if (string.IsNullOrEmpty(cam.settings.timestampbackcolor) || cam.settings.timestampbackcolor == "0")
				{
					cam.settings.timestampbackcolor = "12,18,28";
				}
				// An inverted sensitivity range is reset to 20 to 100. Equal bounds are kept for
				// cameras, unlike microphones, which use >=.
				if (cam.detector.minsensitivity > cam.detector.maxsensitivity)
				{
					cam.detector.maxsensitivity = 100.0;
					cam.detector.minsensitivity = 20.0;
				}
				// Failure to create the folder is only logged. The inner catch handles
				// IOException; other exceptions such as UnauthorizedAccessException reach the
				// outer catch.
				try
				{
					if (!Directory.Exists(path))
					{
						try
						{
							Directory.CreateDirectory(path);
						}
						catch (IOException ex)
						{
							Logger.LogException(ex, null, "GetObjects", logToFile: false);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex, null, "Check Media Location: " + path, logToFile: false);
				}
				if (string.IsNullOrEmpty(cam.ftp.localfilename))
				{
					cam.ftp.localfilename = "{0:yyyy-MM-dd_HH-mm-ss_fff}.jpg";
				}
				if (string.IsNullOrEmpty(cam.settings.audiomodel))
				{
					cam.settings.audiomodel = "None";
				}
				path = Helper.GetMediaDirectory(cam.settings.directoryIndex) + "video" + DS + cam.directory + DS + "thumbs" + DS;
				// For the thumbs and grabs folders, any failure to create the folder is discarded
				// without logging. Only failures outside CreateDirectory are logged.
				try
				{
					if (!Directory.Exists(path))
					{
						try
						{
							Directory.CreateDirectory(path);
						}
						catch
						{
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex, null, "Check Media Location: " + path, logToFile: false);
				}
				path = Helper.GetMediaDirectory(cam.settings.directoryIndex) + "video" + DS + cam.directory + DS + "grabs" + DS;
				try
				{
					if (!Directory.Exists(path))
					{
						try
						{
							Directory.CreateDirectory(path);
						}
						catch
						{
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex, null, "Check Media Location: " + path, logToFile: false);
				}
				if (cam.alerts.trigger == null)
				{
					cam.alerts.trigger = "";
				}
				if (string.IsNullOrEmpty(cam.rotateMode))
				{
					cam.rotateMode = "None";
				}
				if (cam.settings.pip == null)
				{
					cam.settings.pip = new objectsCameraSettingsPip
					{
						enabled = false,
						config = ""
					};
				}
				if (cam.tagging == null)
				{
					cam.tagging = new objectsCameraTagging
					{
						enabled = false
					};
				}
				// Face-based detector types are mapped onto the "objects" detector. The
				// haarcascade name is built from the old type before it is reassigned.
				if (cam.detector.type == "face" || cam.detector.type == "catface")
				{
					cam.detector.haarcascade = cam.detector.type + ".xml";
					cam.detector.type = "objects";
				}
				// Null strings in these settings are replaced with empty strings; nothing else is
				// changed.
				if (cam.settings.useragent == null)
				{
					cam.settings.useragent = "";
				}
				if (cam.settings.headers == null)
				{
					cam.settings.headers = "";
				}
				if (cam.settings.ffmpegoptions == null)
				{
					cam.settings.ffmpegoptions = "";
				}
				if (cam.settings.login == null)
				{
					cam.settings.login = "";
				}
				if (cam.settings.password == null)
				{
					cam.settings.password = "";
				}
				if (cam.settings.cloudprovider.provider == null)
				{
					cam.settings.cloudprovider.provider = "";
				}
				if (cam.settings.pip.config == null)
				{
					cam.settings.pip.config = "";
				}
			}
			// Set once after all cameras are processed, so the timestamp migration above covers
			// every camera in this load. Later loads skip it while this value stays at 1.
			Conf.TimestampMigrationVer = 1;
			int nextMicrophoneId = 0;
			foreach (objectsMicrophone mic in objects.microphones)
			{
				if (mic.id >= nextMicrophoneId)
				{
					nextMicrophoneId = mic.id + 1;
				}
				if (mic.settings.order == -1)
				{
					mic.settings.order = MaxOrderIndex;
					MaxOrderIndex++;
				}
				if (mic.directory == null)
				{
					throw new Exception("err_old_config");
				}
				mic.newrecordingcount = 0;
				string mediaDirectory = Helper.GetMediaDirectory(mic.settings.directoryIndex);
				string audioPath = mediaDirectory + "audio" + DS + mic.directory + DS;
				try
				{
					if (!Directory.Exists(audioPath))
					{
						Directory.CreateDirectory(audioPath);
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex, null, "Check Media Location: " + audioPath, logToFile: false);
				}
				if (mic.settings.accessgroups == null)
				{
					mic.settings.accessgroups = "";
				}
				if (mic.settings.storagemanagement == null)
				{
					mic.settings.storagemanagement = new objectsMicrophoneSettingsStoragemanagement
					{
						enabled = false,
						maxage = 72,
						maxsize = 1024
					};
				}
				// A minsensitivity of exactly -1 marks the legacy single sensitivity value, which
				// becomes the lower bound with 100 as the upper bound. For example, sensitivity 60
				// gives 60 to 100. Sensitivity 100 gives 100 to 100, which the next check resets
				// to 20 to 100.
				if (Math.Abs(mic.detector.minsensitivity + 1.0) < double.Epsilon)
				{
					mic.detector.minsensitivity = mic.detector.sensitivity;
					mic.detector.maxsensitivity = 100.0;
				}
				if (mic.detector.minsensitivity >= mic.detector.maxsensitivity)
				{
					mic.detector.maxsensitivity = 100.0;
					mic.detector.minsensitivity = 20.0;
				}
				if (mic.detector.recordmode == -1)
				{
					mic.detector.recordmode = 2;
					if (mic.detector.recordonalert)
					{
						mic.detector.recordmode = 1;
					}
					if (mic.detector.recordondetect)
					{
						mic.detector.recordmode = 0;
					}
				}
				if (Conf.MediaDirectories.FirstOrDefault((configurationDirectory p) => p.ID == mic.settings.directoryIndex) == null)
				{
					mic.settings.directoryIndex = Conf.MediaDirectories.First().ID;
				}
				if (mic.alertevents == null)
				{
					mic.alertevents = new objectsMicrophoneAlertevents();
				}
				if (mic.alertevents.entries == null)
				{
					mic.alertevents.entries = new List<objectsMicrophoneAlerteventsEntry>();
				}
				if (mic.tasks == null)
				{
					mic.tasks = new objectsMicrophoneTasks();
				}
				if (mic.listen == null)
				{
					mic.listen = new objectsMicrophoneListen();
				}
				if (mic.tasks.entries == null)
				{
					mic.tasks.entries = new List<objectsMicrophoneTasksEntry>();
				}
				if (string.IsNullOrEmpty(mic.settings.emailondisconnect) && mic.settings.notifyondisconnect)
				{
					mic.settings.emailondisconnect = mic.settings.emailaddress;
				}
				if (mic.settings.cloudprovider == null)
				{
					mic.settings.cloudprovider = new objectsMicrophoneSettingsCloudprovider();
				}
				// Same migration as for cameras, but tagged with objecttypeid 1. These type ids
				// match the ones GetControl uses for microphones (1) and cameras (2).
				if (migrateActions)
				{
					List<objectsActionsEntry> actions = objects.actions.entries.ToList();
					actions.AddRange(from a in mic.alertevents.entries
					select new objectsActionsEntry
					{
						mode = "alert",
						objectid = mic.id,
						objecttypeid = 1,
						type = a.type,
						param1 = a.param1,
						param2 = a.param2,
						param3 = a.param3,
						param4 = a.param4,
						ident = Guid.NewGuid().ToString()
					});
					if (!string.IsNullOrEmpty(mic.settings.emailondisconnect))
					{
						actions.Add(new objectsActionsEntry
						{
							mode = "disconnect",
							objectid = mic.id,
							objecttypeid = 1,
							type = "E",
							param1 = mic.settings.emailondisconnect,
							param2 = "0",
							ident = Guid.NewGuid().ToString()
						});
					}
					objects.actions.entries = actions;
				}
				if (mic.x < 0)
				{
					mic.x = 0;
				}
				if (mic.y < 0)
				{
					mic.y = 0;
				}
				// A zero or negative gain is reset to unity gain.
				if (mic.settings.gain <= 0f)
				{
					mic.settings.gain = 1f;
				}
				if (mic.alerts.trigger == null)
				{
					mic.alerts.trigger = "";
				}
				if (mic.settings.ffmpegoptions == null)
				{
					mic.settings.ffmpegoptions = "";
				}
				if (mic.settings.username == null)
				{
					mic.settings.username = "";
				}
				if (mic.settings.password == null)
				{
					mic.settings.password = "";
				}
				if (mic.settings.cloudprovider.provider == null)
				{
					mic.settings.cloudprovider.provider = "";
				}
			}
			// Runs over every action, whether migrated or loaded from the file, so each one ends
			// up with a non-empty ident.
			foreach (objectsActionsEntry entry in objects.actions.entries)
			{
				if (string.IsNullOrEmpty(entry.ident))
				{
					entry.ident = Guid.NewGuid().ToString();
				}
			}
			Logger.LogMessage("Loaded " + objects.cameras.Count + " cameras and " + objects.microphones.Count + " mics", null, "GetObjects");
			return objects;
		}

		/// <summary>
		/// One more than the highest camera id currently in Cameras, or 1 when the list is null or
		/// empty. For example, ids 1 and 4 give 5. Gaps in the ids are not reused.
		/// </summary>
		internal static int NextCameraId
		{
			get
			{
				if (Cameras != null && Cameras.Count > 0)
				{
					return Cameras.Max((objectsCamera p) => p.id) + 1;
				}
				return 1;
			}
		}

		internal static int NextMicrophoneId
		{
			get
			{
				if (Microphones != null && Microphones.Count > 0)
				{
					return Microphones.Max((objectsMicrophone p) => p.id) + 1;
				}
				return 1;
			}
		}

		/// <summary>
		/// Reads the layouts and immediately writes them back through SaveLayouts. If reading
		/// fails, the error is logged, _layoutConfig is left unchanged and nothing is saved.
		/// </summary>
		private static void LoadLayouts()
		{
			try
			{
				_layoutConfig = Conversions.GetLayouts().layout;
				SaveLayouts();
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, null, "LoadLayouts", logToFile: false);
			}
		}

		/// <summary>
		/// Writes LayoutConfigs as indented JSON to layouts.json under AppDataPath/XML, after
		/// backing up the existing file. Serialization runs outside the try, so only backup and
		/// write errors are caught and logged.
		/// </summary>
		public static void SaveLayouts()
		{
			string path = AppDataPath + "XML" + DS;
			layouts layoutsData = new layouts
			{
				layout = LayoutConfigs
			};
			string json = JsonSerializer.Serialize(layoutsData, new JsonSerializerOptions
			{
				WriteIndented = true
			});
			try
			{
				BackupFile(path, "layouts.json");
				SaveFileWithPermissions(path, "layouts.json", json);
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, null, "SaveLayouts", logToFile: false);
			}
		}

		/// <summary>
		/// Lazily loads FeedbackDB.json on first access and caches the result. A missing file or a
		/// failed parse yields an empty DetectionFeedback, which is also cached, so the file is not
		/// read again. The setter turns null into an empty instance and saves at once.
		/// </summary>
		public static DetectionFeedback Feedback
		{
			get
			{
				if (_feedbackdb != null)
				{
					return _feedbackdb;
				}
				try
				{
					string path = AppDataPath + "XML" + DS + "FeedbackDB.json";
					if (File.Exists(path))
					{
						string json = SanitizeStoredJson(File.ReadAllText(path));
						_feedbackdb = Json.Deserialize<DetectionFeedback>(json);
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex, null, "Feedback", logToFile: false);
				}
				if (_feedbackdb == null)
				{
					_feedbackdb = new DetectionFeedback();
				}
				return _feedbackdb;
			}
			set
			{
				_feedbackdb = value ?? new DetectionFeedback();
				SaveFeedback(request: false);
			}
		}

		/// <summary>
		/// Strips the byte-order mark, NUL and whitespace from both ends before parsing. A null
		/// input returns null.
		/// </summary>
		public static string SanitizeStoredJson(string json)
		{
			return json?.Trim(new char[6] { '\uFEFF', '\0', ' ', '\r', '\n', '\t' });
		}

		/// <summary>
		/// With the default request true, this only sets SaveFeedbackRequested and returns. With
		/// request false, it clears the flag and writes immediately, reading through the Feedback
		/// getter, which loads the database first if needed. Errors are logged.
		/// </summary>
		public static void SaveFeedback(bool request = true)
		{
			if (request)
			{
				SaveFeedbackRequested = true;
				return;
			}
			SaveFeedbackRequested = false;
			string path = AppDataPath + "XML" + DS;
			try
			{
				BackupFile(path, "FeedbackDB.json");
				SaveFileWithPermissions(path, "FeedbackDB.json", delegate(Stream stream)
				{
					JsonSerializer.Serialize(stream, Feedback);
				});
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, null, "SaveFeedback", logToFile: false);
			}
		}

		/// <summary>
		/// Same deferred-save pattern as SaveFeedback, for Faces and FaceDB.json, using the
		/// SaveFacesRequested flag.
		/// </summary>
		public static void SaveFaces(bool request = true)
		{
			if (request)
			{
				SaveFacesRequested = true;
				return;
			}
			SaveFacesRequested = false;
			string path = AppDataPath + "XML" + DS;
			try
			{
				BackupFile(path, "FaceDB.json");
				SaveFileWithPermissions(path, "FaceDB.json", delegate(Stream stream)
				{
					JsonSerializer.Serialize(stream, Faces);
				});
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, null, "SaveFaces", logToFile: false);
			}
		}

		/// <summary>
		/// Returns the first control matching both ids, or null when none matches.
		/// </summary>
		public static IAgentControl GetControl(int objectTypeID, int objectID)
		{
			return Controls.FirstOrDefault((IAgentControl p) => p.ObjectID == objectID && p.ObjectTypeID == objectTypeID);
		}

		public static Camera GetControl(objectsCamera cam)
		{
			// The cast throws if a control with type id 2 is not a Camera. It returns null when no
			// control matches.
			return (Camera)Controls.FirstOrDefault((IAgentControl p) => p.ObjectID == cam.id && p.ObjectTypeID == 2);
		}

		public static Microphone GetControl(objectsMicrophone mic)
		{
			return (Microphone)Controls.FirstOrDefault((IAgentControl p) => p.ObjectID == mic.id && p.ObjectTypeID == 1);
		}

		/// <summary>
		/// Sets the save deadline to 5 seconds from now. Each call pushes the deadline later, so a
		/// burst of changes leads to one save after the last call.
		/// </summary>
		public static void SaveObjectsSchedule()
		{
			_saveObjectsTarget = DateTime.UtcNow.AddSeconds(5.0);
		}

		/// <summary>
		/// DateTime.MinValue means no save is pending. The deadline is cleared before saving, so a
		/// SaveObjectsSchedule call made during SaveObjects sets a new deadline that is kept.
		/// </summary>
		public static void SaveObjectsCheck()
		{
			if (_saveObjectsTarget != DateTime.MinValue && _saveObjectsTarget < DateTime.UtcNow)
			{
				_saveObjectsTarget = DateTime.MinValue;
				SaveObjects(reset: false);
			}
		}
	}
}
