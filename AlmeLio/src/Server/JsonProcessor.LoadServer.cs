/*
 * Handles server-level commands by name and returns each one's JSON reply in a CommandResult, or
 * CommandResult.Unhandled for any name it does not recognise. Profile commands copy every
 * control's current settings into an entry list, or rename, delete or apply profiles, which are
 * addressed by their list index. The settings and welcome commands load a JSON resource template
 * and swap named placeholders for generated option lists, banners and license content. Update,
 * restart and plugin-install commands answer at once and do their work on a delayed or background
 * task. Commands that change stored configuration set updateconfig, which is passed back in the
 * result.
 */
global using AlmeLio;
global using AlmeLio.MQTT;
global using AlmeLio.Server;
global using AlmeLio.Server.WebRTC;
global using AlmeLio.SQL;
global using System.Text;
global using System.Text.Encodings.Web;
global using System.Text.Json;
global using System.Text.Json.Nodes;
global using System.Threading.Tasks;
global using System.Web;
using AlmeLio.Cloud;
using AlmeLio.FFmpegHelpers;
using AlmeLio.MQTT;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.SignalR;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using AlmeLio.Enums;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace AlmeLio.Server
{
	public static partial class JsonProcessor
	{
		/// <summary>
		/// Process JSON data
		/// </summary>
		/// <param name="lc">Local culture</param>
		/// <param name="command">HTTP request path (used as command)</param>
		/// <param name="fullcmd">URL encode command string - Should contain all command variables</param>
		/// <param name="data">POST data sent with command</param>
		/// <param name="session">RTC session, used to check for local access</param>
		private static async Task<CommandResult> LoadServer(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl io)
		{
			string response = "";
			bool updateconfig = false, updateobjects = false;

			// Localised texts go through JsonSerializer so quotes and non-ASCII characters are
			// escaped inside the JSON string.
			string good = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("ok", lc)) + "}",
				notFound = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc)) + "}";

			switch (command)
			{
				case "deleteprofile":
					// A non-numeric value makes Convert.ToInt32 throw FormatException. An index
					// past the end leaves the list unchanged, but the reply is still ok and
					// updateconfig is still set.
					int ind = Convert.ToInt32(Statics.GetVar(fullcmd, "ind"));
					if (Statics.Profiles.Count > ind)
						Statics.Profiles.RemoveAt(ind);
					Statics.SetObjectsUpdated();

					CommsFlow.UpdateObjects();
					updateconfig = true;
					response = ok;
					break;
				case "editprofile":
					int pind = Convert.ToInt32(Statics.GetVar(fullcmd, "ind"));
					string name = Statics.GetVar(fullcmd, "name");
					// An index of -1 appends a new empty profile with the given name. Any other
					// index only renames, and only when it is inside the list.
					if (pind == -1)
						Statics.Profiles.Add(new ConfigurationData.objectsProfilesProfile() { name = name, entry = [] });
					else if (pind < Statics.Profiles.Count)
						Statics.Profiles[pind].name = name;
					CommsFlow.UpdateObjects();
					updateconfig = true;
					response = ok;
					break;
				case "saveprofile":
					int pind3 = Convert.ToInt32(Statics.GetVar(fullcmd, "ind"));
					// The name falls back to the index text. For example, -1 yields a new profile
					// named "-1", and its index becomes Count - 1 once it is appended.
					string name3 = pind3.ToString();
					if (pind3 >= 0 && pind3 < Statics.Profiles.Count)
						name3 = Statics.Profiles[pind3].name;

					List<ConfigurationData.objectsProfilesProfileEntry> entries3 = [];
					// Each control gets one entry holding its current enable flags, record mode
					// and alert interval, so applying the profile later can restore them.
					foreach (var c in Statics.Controls)
					{
						ConfigurationData.objectsProfilesProfileEntry pe = new()
						{
							enabled = c.IsSetEnabled,
							objectid = c.ObjectID,
							objecttypeid = (int)c.ObjectTypeID,
							recordmode = (int)c.RecordMode,
							alerts_enabled = c.Alerts,
							forced_record = c.ForcedRecording,
							plugin_enabled = c.PluginEnabled,
							detector_enabled = c.Detect,
							push_enabled = c.PushEnabled,
							messaging_enabled = c.Messaging,
							minimum_interval = c.MinimumIntervalAlert
						};

						// Only cameras carry FTP, cloud, AI detection, detector tuning and PTZ
						// schedule flags. The pattern checks keep the casts from throwing on other
						// control types.
						if (c is Camera)
						{
							pe.ftp_enabled = ((Camera)c).CameraObject.recorder.ftpenabled;
							pe.photos_enabled = ((Camera)c).CameraObject.savelocal.enabled;
							pe.timelapse_enabled = ((Camera)c).CameraObject.recorder.timelapseenabled;
							pe.face_enabled = ((Camera)c).CameraObject.face.enabled;
							pe.object_enabled = ((Camera)c).CameraObject.objectdetect.enabled;
							pe.aiscene_enabled = ((Camera)c).CameraObject.openai.enabled;
							pe.ftp_photos_enabled = ((Camera)c).CameraObject.ftp.enabled;
							pe.lpr_enabled = ((Camera)c).CameraObject.lpr.enabled;
							pe.cloud_enabled = ((Camera)c).CameraObject.settings.cloudprovider.recordings;
							pe.cloud_photos_enabled = ((Camera)c).CameraObject.settings.cloudprovider.images;
							pe.objectdetect_model_endpoint = ((Camera)c).CameraObject.objectdetect.modelEndpoint;
							pe.objectdetect_confidence = ((Camera)c).CameraObject.objectdetect.confidence;
							pe.detector_min_sensitivity = ((Camera)c).CameraObject.detector.minsensitivity;
							pe.detector_max_sensitivity = ((Camera)c).CameraObject.detector.maxsensitivity;
							pe.detector_gain = ((Camera)c).CameraObject.detector.gain;
							pe.detector_type = ((Camera)c).CameraObject.detector.type;
							// The PTZ list on a new entry may be null, so it is created when
							// needed and cleared before being filled with the id and active flag
							// of each schedule entry.
							pe.ptz_schedule ??= [];
							pe.ptz_schedule.Clear();
							foreach (var v in ((Camera)c).CameraObject.ptzschedule.entries)
							{
								pe.ptz_schedule.Add(new ConfigurationData.objectsProfilesProfilePTZScheduleEntry
								{
									id = v.id,
									active = v.active
								});
							}
						}
						// Microphones store only their detector sensitivity range and gain.
						if (c is Microphone)
						{
							pe.detector_min_sensitivity = ((Microphone)c).MicrophoneObject.detector.minsensitivity;
							pe.detector_max_sensitivity = ((Microphone)c).MicrophoneObject.detector.maxsensitivity;
							pe.detector_gain = ((Microphone)c).MicrophoneObject.detector.gain;
						}
						// Actions for this control are matched on both object id and type id. For
						// example, actions "a" (active) and "b" (inactive) give [{"ident":"a",
						// "active":true},{"ident":"b", "active":false}]. With no actions the
						// string is "[]".
						string actionsJSON = "[";
						foreach (var v in Statics.Actions.Where(p => p.objectid == pe.objectid && p.objecttypeid == pe.objecttypeid).ToList())
							actionsJSON += "{\"ident\":\"" + v.ident + "\", \"active\":" + (v.active ? "true" : "false") + "},";
						actionsJSON = actionsJSON.Trim(',') + "]";
						pe.action_config = actionsJSON;
						entries3.Add(pe);
					}
					// Index -1 appends the snapshot as a new profile. An index inside the list
					// overwrites that profile's entries in place.
					if (pind3 == -1)
					{
						Statics.Profiles.Add(new ConfigurationData.objectsProfilesProfile() { name = name3, entry = entries3 });
						pind3 = Statics.Profiles.Count - 1;
					}
					else if (Statics.Profiles.Count > pind3)
					{
						var p = Statics.Profiles[pind3];
						p.name = name3;
						p.entry = entries3;
					}
					updateconfig = true;
					// LastProfile is set to the final index, so a newly appended profile is
					// recorded by its real position rather than -1.
					Statics.LastProfile = pind3;
					response = ok;
					break;
				case "loadprofiles":
					response = "[" + GetProfiles() + "]";
					break;
				case "setprofile":
					// The index is the same position used in the PROFILES option values built for
					// the settings form.
					Statics.ApplyProfile(Convert.ToInt32(Statics.GetVar(fullcmd, "ind")));
					response = ok;
					updateconfig = true;
					break;
				case "deletelayout":
					// When one layout or none remains, nothing is removed and an error is
					// returned. An ident that matches nothing still saves the layouts and asks the
					// client to reload them.
					if (Statics.LayoutConfigs.Count <= 1)
					{
						response = FormatResponse(ResponseErrorTemplate, LocRm.GetString("needonelayout", lc));
						break;
					}
					var layouts2 = Statics.LayoutConfigs;
					// Statics.GetVar is evaluated again for every layout the predicate tests.
					layouts2.RemoveAll(p => p.ident == Statics.GetVar(fullcmd, "ident"));
					Statics.LayoutConfigs = layouts2;
					Statics.SaveLayouts();
					response = "{\"actionResult\":\"reloadLayouts\"}";
					break;
				case "updateserver":
					// Under Docker the server refuses to update itself and returns a localised
					// error.
					if (Statics.IsDocker)
					{
						response = FormatResponse(ResponseErrorTemplate, LocRm.GetString("updateviadocker", lc));
						break;
					}
					response = ok;
					// A null session counts as local, so the beta track is used only for local
					// callers, and only when BetaTrack is on.
					bool isL = session == null || session.isLocal;
					bool beta = isL && Statics.Conf.BetaTrack;
					// The update starts one second later on a continuation. By then this method
					// has already returned its ok response.
					Task.Delay(1000).ContinueWith(p => { Updater.Update(beta); });
					break;
				case "repairdatabase":
					response = ok;
					// The repair flag is set on the configuration before the delayed restart runs.
					Statics.Conf.RepairDatabase = true;
					Task.Delay(1000).ContinueWith(p => { Updater.Restart(); });
					break;
				case "restartserver":
					response = ok;
					Task.Delay(1000).ContinueWith(p => { Updater.Restart(); });
					break;
				case "getschedulesummary":
					response = ScheduleController.Describe(lc);
					break;
				case "getremotestate":
					string rs = "",
						username = Statics.AccountName;

					// The checks run in order: blocked, then connected, then nouser when there is
					// no UserIdent or the account has expired. Only in the last case is a
					// reconnect started, and the state is reported as connecting.
					if (Statics.Conf.BlockExternalAccess)
						rs = "blocked";
					else if (CommsFlow.Connected)
						rs = "connected";
					else
					{
						if (string.IsNullOrEmpty(Statics.Conf.UserIdent) || Statics.Expired)
							rs = "nouser";
						else
						{
							CommsFlow.Reconnect();
							rs = "connecting";
						}
					}
					// The state is one of four fixed words, so it is inserted raw. The username is
					// serialized, which escapes it and turns null into JSON null.
					response = $"{{\"state\":\"{rs}\",\"username\":{JsonSerializer.Serialize(username)}}}";
					break;
				case "showwelcome":
					response = Helper.GetResourceText("api/welcome.json");
					response = response.Replace("[WELCOME]", LocRm.GetString("json.welcome_intro", lc));
					response = response.Replace("[HAINTRO]", LocRm.GetString("json.welcome_haintro", lc));
					response = Statics.MergeGPUDevices(response);
					// When fewer than two GPUs are detected, the GPU device selector is removed
					// from the welcome form.
					if (GpuDetector.Detect().Count < 2)
					{
						response = JsonModifier.RemoveObjectByProperty(response, "id", "txtGPUDevice");
					}
					response = JsonSerializer.Serialize(PopulateResponse(response, Statics.Conf, lc));
					break;
				case "getsettings":
					response = Helper.GetResourceText("api/settings.json");
					// Each server becomes one optionTemplate entry built from its serialized name
					// and ident. Trim(',') removes the trailing comma before the list is wrapped
					// in brackets.
					string os = Statics.Conf.FTPServers.Aggregate("", (string current, ConfigurationData.configurationServer srv) => current + string.Format(optionTemplate, JsonSerializer.Serialize(srv.name), JsonSerializer.Serialize(srv.ident)));
					response = response.Replace("\"FTPSERVERS\"", "[" + os.Trim(',') + "]");

					// An RTMP option's label is HTML: the URL, then the stream key, then a div
					// showing the ident.
					string serversRTMP = Statics.Conf.RTMPServers.Aggregate("", (string current, ConfigurationData.configurationRTMPServer srv) => current + string.Format(optionTemplate, JsonSerializer.Serialize(srv.URL + srv.StreamKey + "<div class=\"m-2\">ID: " + srv.ident + "</div>"), JsonSerializer.Serialize(srv.ident)));
					response = response.Replace("\"RTMPSERVERS\"", "[" + serversRTMP.Trim(',') + "]");
					response = Statics.MergeAssistantRules(response, lc);
					string cps = CloudGateway.Providers.Aggregate("", (string current, KeyValuePair<string, ICloudProviderAsync> srv) => current + srv.Value.Button(lc));
					// The provider buttons are inserted without surrounding brackets.
					response = response.Replace("\"CLOUDPROVIDERS\"", cps.Trim(','));
					response = Statics.MergeGPUEncoders(response, lc, false, false);
					response = Statics.MergeRTCEncoders(response);
					string osaudio = Statics.AudioOutDevices.Aggregate("", (string current, string enc) => current + string.Format(optionTemplate,
						JsonSerializer.Serialize(enc),
						JsonSerializer.Serialize(enc))
					);
					response = response.Replace("\"AUDIOOUTDEVICES\"", "[" + osaudio.Trim(',') + "]");
					// Recording tags are sorted alphabetically and serialized one by one into a
					// JSON array.
					string filetags = AlmeLio.SQL.AgentDatabase.Database.RecordingTags.OrderBy(p => p).Aggregate("", (current, enc) => current + JsonSerializer.Serialize(enc) + ",");
					response = response.Replace("\"FILETAGS\"", "[" + filetags.Trim(',') + "]");
					string layouts = Statics.LayoutConfigs.Aggregate("", (string current, ConfigurationData.layoutsLayout srv) => current + string.Format(optionTemplate, JsonSerializer.Serialize(srv.name), JsonSerializer.Serialize(srv.ident)));
					response = response.Replace("\"LAYOUTS\"", "[" + layouts.Trim(',') + "]");
					int lvlindex = 0;
					// Because lvlindex is pre-incremented, levels are numbered from 1 in the order
					// Enum.GetValues returns them, which is by underlying value.
					string levels = Enum.GetValues(typeof(Enums.LogLevels)).Cast<Enums.LogLevels>().Aggregate("", (current, enc) => current + string.Format(optionTemplate1, enc.ToString(), ++lvlindex, enc.ToString()));
					response = response.Replace("\"LOGLEVELS\"", "[" + levels.Trim(',') + "]");

					response = response.Replace("\"MAXSTREAMSIZEOPTIONS\"", Statics.Streaming.MaxStreamSizeOptionsJson());
					// merge alerts
					response = Statics.MergeBanner(response, "SMTPCONFIGWARNING", FailedBanner, !Statics.Conf.UseSMTP || !Mailer.Failed, LocRm.GetString("smtpconfigfailed", lc));
					// The SMTP and MQTT conditions are true unless that feature is enabled and its
					// client has failed.
					response = Statics.MergeBanner(response, "MQTTCONFIGWARNING", FailedBanner, !Statics.Conf.MQTT.Enable || !MQTTClient.Failed, LocRm.GetString("mqttconfigfailed", lc));
					response = Statics.MergeBanner(response, "NDIWARNING", WarningBanner, Statics.NDISupported, LocRm.GetString("ndierror", lc).Replace("{ERROR}", Statics.NDIError));
					response = Statics.MergeGPUDecoders(response, lc);
					response = Statics.MergeGPUDevices(response);
					response = Statics.MergeGPUEncoders(response, lc, false, false);
					response = Statics.MergeLanguages(response);
					response = Statics.MergeVoices(response);
					response = Statics.MergeFonts(response);
					bool restricted = Statics.Restricted;
					response = Statics.MergeBanner(response, "CLOUDWARNING", WarningBanner, !restricted, LocRm.GetString("featureblocked2", lc));
					// FFmpeg GPL banner: prompt, or report a download in progress or a fallback to a non-GPL build
					bool ffmpegLGPLFallback = Statics.Conf.FFmpegGPL && FindFFmpegBase.Found && !FindFFmpegBase.IsGPLBuild;
					// The fallback case applies when GPL is enabled but the FFmpeg build found is
					// not GPL. Its message then depends on whether a variant download is running.
					string ffmpegGPLMessageKey = FindFFmpegBase.VariantDownloadActive ? "ffmpeggpldownloading" : "ffmpeggplfallback";
					// In the fallback case the visibility argument is false and one of the
					// fallback keys is passed. Otherwise the prompt key is used, and visibility is
					// true when GPL is configured, the build is GPL, or a default H.264 encoder is
					// set.
					bool ffmpegGPLBannerVisible = !ffmpegLGPLFallback &&
						(Statics.Conf.FFmpegGPL || FindFFmpegBase.IsGPLBuild || !string.IsNullOrEmpty(Statics.DefaultH264Encoder));
					response = Statics.MergeBanner(response, "FFMPEGGPLWARNING", WarningBanner,
						ffmpegGPLBannerVisible,
						LocRm.GetString(ffmpegLGPLFallback ? ffmpegGPLMessageKey : "ffmpeggplprompt", lc));
					// Serving settings also rewrites the configuration's tag strings as sorted,
					// comma-joined lists from the database, before PopulateResponse reads the
					// configuration.
					Statics.Conf.RecordingTags = string.Join(",", AlmeLio.SQL.AgentDatabase.Database.RecordingTags.OrderBy(p => p).ToList());
					Statics.Conf.ImageTags = string.Join(",", AlmeLio.SQL.AgentDatabase.Database.ImageTags.OrderBy(p => p).ToList());
					string profopt = "";
					// Each option's value is the profile's list index, and its label is the
					// profile's name.
					for (int i = 0; i < Statics.Profiles.Count; i++)
						profopt += string.Format(optionTemplate, JsonSerializer.Serialize(Statics.Profiles[i].name), JsonSerializer.Serialize(i));
					response = response.Replace("\"PROFILES\"", profopt.Trim(','));
					// An empty certificate path is replaced in the configuration with a file under
					// AppPath, so the form shows that default.
					if (string.IsNullOrEmpty(Statics.Conf.SSLCert))
						Statics.Conf.SSLCert = Statics.AppPath + "YOUR_CERT.p12";
					string license = "";
					// Licensed installs replace the intro placeholder with three items.
					// [ACCOUNTNAME] has no quotes in the template because it is replaced with an
					// already serialized JSON string.
					if (Statics.Subscribed || Statics.HasPerpetualLicense)
					{
						license = "{\"text\": \"licensetextlicensed\",\"type\":\"Header\"},";
						license += "{\"text\": \"CurrentLicense\",\"value\": \"[LICENSEINFO]\", \"type\": \"Info\"},";
						license += "{\"text\": \"RemoteAccount\",\"value\": [ACCOUNTNAME],\"type\": \"Info\"}";
						response = response.Replace("[ \"LICENSEINTRO\" ]", license);
						response = response.Replace("[LICENSEINFO]", Statics.GetLicense(lc, out _));
						response = response.Replace("[ACCOUNTNAME]", JsonSerializer.Serialize(Statics.AccountName));
					}
					else
					{
						license = "{\"text\": \"licensetextintro\", \"type\":\"Header\"},";
						license += "{\"type\":\"HTML\", \"value\":";
						string promobody = "<ul class=\"list-unstyled\">";
						// Promotion lines use the keys json.licensetextpromo1 through
						// json.licensetextpromo11, which is eleven items.
						for (int i = 1; i < 12; i++)
						{
							promobody += "<li class=\"py-2\"><div class=\"row\"><div class=\"col-1 text-success text-end\"><i class=\"fas fa-check fa-lg pe-2\"></i></div><div class=\"col-11\">";
							promobody += LocRm.GetString("json.licensetextpromo" + i.ToString(), lc);
							promobody += "</div></div></li>";
						}
						promobody += "</ul>";
						promobody += "<div class=\"text-center my-4\"><button type=\"button\" data-cmd=\"helpers.goWebsite\" data-arg=\"buy?ident=" + Statics.Conf.UniqueID + "\" class=\"btn btn-primary btn-lg px-4 py-2\"><strong>" + LocRm.GetString("json.upgradenow", lc) + "</strong></button></div>";
						// The HTML block is serialized so it becomes the value of the HTML item as
						// a JSON string.
						license += JsonSerializer.Serialize(promobody);
						license += "}";
						response = response.Replace("[ \"LICENSEINTRO\" ]", license);
					}
					response = JsonSerializer.Serialize(PopulateResponse(response, Statics.Conf, lc));
					break;
				case "getlogfilelist":
					// Only *.json files directly in AppDataPath are listed, newest first by
					// creation time. File names are inserted without escaping.
					DirectoryInfo direct = new(Statics.AppDataPath);
					List<FileInfo> files = [];
					files.AddRange(direct.GetFiles("*.json", SearchOption.TopDirectoryOnly));
					var logfiles = files.OrderByDescending(f => f.CreationTime).ToList().Aggregate("", (current, f) => current + "{\"name\":\"" + f.Name + "\"},");
					response = "{\"logs\":[" + logfiles.Trim(',') + "]}";
					break;
				case "getcmdlist":
					// The doubled braces are string.Format escapes. Each command becomes
					// {"id":…,"name":…} followed by a comma.
					response = "{\"commands\":[" + GetCommandOptionList("{{\"id\":{0},\"name\":{1}}}" + ",") + "]}";
					break;
				case "getimporterstatus":
					// While the importer is busy, an error is returned instead of ok.
					if (MediaImporter.Busy)
						response = FormatResponse(ResponseErrorTemplate, "importerbusy", lc);
					else
						response = ok;
					break;
				case "togglearm":
					// The new armed state is the opposite of the configured value. The response
					// stays an empty string.
					Statics.Armed = !Statics.Conf.Armed;
					break;
				case "installplugin":
					// Filename32, Filename64 and Name must be present, because their ToString
					// calls run on the indexer result. Platforms is optional.
					var obj = GetJsonObject(data);
					string f32 = obj["Filename32"].ToString();
					string f64 = obj["Filename64"].ToString();
					// A plugin whose Platforms value is exactly "Windows" is rejected on other
					// systems.
					if (obj["Platforms"] != null && obj["Platforms"].ToString() == "Windows" && !Statics.IsWindows)
					{
						response = FormatResponse(ResponseErrorTemplate, "onlywindows", lc);
						break;
					}
					response = ok;
					string at = obj["Name"].ToString();

					// The download runs in the background using only the 64-bit filename. Ok is
					// returned before it finishes, so download errors never reach this reply.
					Task.Run(async () =>
					{
						await PluginDownloader.Download(new(f64, at)).ConfigureAwait(false);
					});
					break;
				default:
					// Unknown commands return Unhandled without building any response.
					return CommandResult.Unhandled;
			}
			// Updateobjects stays false on every path in this method, and only updateconfig can be
			// set.
			return CommandResult.Ok(response, updateconfig, updateobjects);
		}
	}
}
