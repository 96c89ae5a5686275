/*
 * Builds the input URL and the FFmpeg option dictionary for one camera or microphone stream from
 * its StreamConfiguration. The Prepare…ConnectionAsync methods turn the configured source into a
 * URL: a local device moniker, a file path, an ONVIF profile URI, a named pipe fed by a DVR
 * reader, or a Nest stream. They also record facts such as _currentDevice, _isM3U8 and _customIO
 * in fields. The Configure…Input methods read those fields to choose an input format and device
 * options, so the matching Prepare call must run first. SetStreamDictionary adds network options,
 * and every option string ends in SetManualOptions, which parses "key=value" entries into an
 * AVDictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Timers;
using FFmpeg.AutoGen;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using static AlmeLio.Utilities.DeviceList;
namespace AlmeLio.Sources.Combined.FFAsync;
public class SourceConfigurator
	{
		/// <summary>
		/// Set by the Configure methods for local devices and DVR sources; stays null for other
		/// source types.
		/// </summary>
		public unsafe AVInputFormat* _inputFormat=null;
		public StreamConfiguration _config;
		public unsafe AVFormatContext* _formatContext;
		internal IAgentControl _control;
		internal bool _isDevice,_customIO,_isM3U8,_isAudio,_httpTunneling,_ignoreAudio,
			_isFile;
		internal bool _prefertcp=true;
		internal int _threadCount;
		/// <summary>
		/// Defaults to 5 seconds. PrepareCameraConnectionAsync raises it to at least 15 seconds for
		/// .m3u8 sources, and SetStreamDictionary writes it into the rw_timeout, timeout and
		/// stimeout options.
		/// </summary>
		internal long _timeoutMicroSeconds=5000000;
		internal string _username,_password;
		internal string _userAgent="";
		internal string[] _rtspModes={"udp","tcp"};
		internal string _cookies="",_headers="";
		internal string _options="";
		internal bool _hasConnected=false;
		internal bool _checkSleep;
		internal NamedPipe pipe;
		internal DeviceConfig _currentDevice;
		internal int _timeout=5000;
		/// <summary>
		/// True only when a local device has been resolved and that device uses the v4l2 library.
		/// </summary>
		public bool IsV4l2=>_currentDevice !=null
			&& _currentDevice.Library=="v4l2";
		/// <summary>
		/// Returns a null dictionary unless the audio type is Local. For Local it depends on
		/// _currentDevice from PrepareMicrophoneConnectionAsync and throws if FFmpeg has no input
		/// format with that device's library name.
		/// </summary>
		public unsafe AVDictionary* ConfigureMicrophoneInput(string finalUrl)
			{
				AVDictionary* opts=null;
				if(_config.AudioType==Enums.DeviceTypesAudio.Local)
					{
						_inputFormat=ffmpeg.av_find_input_format(_currentDevice.Library);
						if(_inputFormat==null)
							throw new ApplicationException(
								"Cannot find input format: "+_currentDevice.Library);
						if(_currentDevice.Library=="dshow")
							{
								ffmpeg.av_dict_set_int(&opts,"audio_buffer_size",
									64/*ms*/,0);
							}
						// Entries are separated by CRLF here; SetManualOptions normalises them to
						// "\n" before splitting.
						var adio="probesize=65536" + "\r\n" +
							"analyzeduration=1000000" + "\r\n";
						var index=0;
						// propindex chooses which of the device's audio options supplies channels
						// and sample_rate. Convert.ToInt32 throws on non-numeric text, while an
						// index past the end of the list simply omits both entries.
						var ind=Statics.NV(_config.Microphone.MicrophoneObject.settings
							.namevaluesettings,"propindex");
						if(!string.IsNullOrEmpty(ind))
							{
								index=Convert.ToInt32(ind);
							}
						if(_currentDevice.AudioOptions.Count==0)
							_currentDevice.PopulateOptions();
						var l=_currentDevice.AudioOptions;
						if(l!=null && index < l.Count)
							{
								var resolution = l[index];
								adio+="channels=" + resolution.Channels
									.ToString(CultureInfo.InvariantCulture) + "\r\n";
								adio+="sample_rate=" + resolution.SampleRate.ToString() + "\r\n";
							}
						if(Statics.IsLinux)
							{
								ffmpeg.av_dict_set_int(&opts,"buffer",512000,0);
							}
						// The microphone's own ffmpegoptions are applied after the derived
						// entries. av_dict_set with flag 0 overwrites, so a user value such as
						// sample_rate replaces the derived one.
						adio+=_config.Microphone.MicrophoneObject.settings.ffmpegoptions;
						opts=SetManualOptions(opts,adio,"");
						_isDevice=true;
					}
				return opts;
			}
		/// <summary>
		/// For Local devices it builds video_size, framerate and codec entries from the chosen
		/// video option. For DVR it selects the raw h264 demuxer fed through custom IO. Any other
		/// type returns a null dictionary and leaves _inputFormat unchanged.
		/// </summary>
		public unsafe AVDictionary* ConfigureCameraInput(string finalUrl)
			{
				AVDictionary* opts=null;
				switch(_config.Type)
					{
						case Enums.DeviceTypesVideo.Local:
							var index=0;
							var ind=Statics.NV(_config.Camera.CameraObject.settings
								.namevaluesettings,"propindex");
							if(!string.IsNullOrEmpty(ind))
								{
									index=Convert.ToInt32(ind);
								}
							_inputFormat=ffmpeg.av_find_input_format(_currentDevice.Library);
							if(_inputFormat==null)
								throw new ApplicationException(
									"Cannot find input format: "+_currentDevice.Library);
							if(_currentDevice.VideoOptions.Count==0)
								_currentDevice.PopulateOptions();
							var l=_currentDevice.VideoOptions;
							var adio="probesize=65536\n" +
								"analyzeduration=1000000\n";
							if(l!=null && index < l.Count)
								{
									var resolution = l[index];
									adio+="video_size=" + resolution.Resolution.Width
										.ToString(CultureInfo.InvariantCulture) +
										"x" + resolution.Resolution.Height
										.ToString(CultureInfo.InvariantCulture)
										 + "\n";
									// Only integer rates from 1 to 199 are passed on. For example
									// "30" gives framerate=30, while "29.97" fails the integer
									// parse and is omitted.
									if(int.TryParse(resolution.Framerate,NumberStyles.Integer,
											CultureInfo.InvariantCulture,out var fr)
											&& fr>0 && fr<200)
										adio+=$"framerate={fr}\n";
									// Both the key and the value must be present. A CodecKey K
									// with Codec V adds the entry "K=V".
									if(!string.IsNullOrEmpty(resolution.CodecKey)
											&& !string.IsNullOrEmpty(
												resolution.Codec))
										adio+=resolution.CodecKey+"="+resolution.Codec+"\n";
								}
							adio+=_config.Camera.CameraObject.settings.ffmpegoptions;
							opts=SetManualOptions(opts,adio,"");
							_isDevice=true;
							break;
						case Enums.DeviceTypesVideo.DVR:
							_inputFormat=ffmpeg.av_find_input_format("h264");
							ffmpeg.av_dict_set_int(&opts,"stimeout",_timeoutMicroSeconds,
								0);
							if(_userAgent!="")
								ffmpeg.av_dict_set(&opts,"user_agent",_userAgent,0);
							_customIO=true;
							break;
					}
				return opts;
			}
		/// <summary>
		/// Contains no await, so it completes synchronously. A sourceindex that matches neither
		/// Local nor File returns the configured Source unchanged.
		/// </summary>
		public async Task<string> PrepareMicrophoneConnectionAsync()
			{
				var finalUrl=_config.Source;
				var sourceIndex=_config
					.Microphone.MicrophoneObject.settings.sourceindex;
				switch((Enums.DeviceTypesAudio)sourceIndex)
					{
						case Enums.DeviceTypesAudio.Local:
							{
								string mon=_config.Microphone.MicrophoneObject
									.settings.sourcename;
								// On Windows, monikers beginning with "device" get an "@" prefix
								// so they can match entries in the device list.
								if(Statics.IsWindows && mon.StartsWith("device"))
									mon="@"+mon;
								_currentDevice=DeviceList.AudioDevices.FirstOrDefault(q=>
									q.Moniker==mon);
								// When no moniker matches, it falls back to the first audio
								// device. It throws only when the list has no devices at all.
								if(_currentDevice==null)
									_currentDevice=DeviceList.AudioDevices.FirstOrDefault();
								if(_currentDevice!=null)
									{
										mon=_currentDevice.Moniker;
										if(_currentDevice.Library=="dshow")
											{
												// For dshow, colons before the first double
												// backslash become underscores. For example
												// "@device:pnp:\\x:1" becomes
												// "audio=@device_pnp_\\x:1". A moniker that starts
												// with the double backslash (d==0) is left as it is.
												var d=mon.IndexOf("\\\\");
												if(d>0)
													mon=mon.Substring(0,d).Replace
														(":","_")+mon.Substring(d);
												mon="audio="+mon;
											}
										finalUrl=mon;
									}
								else
									throw new ApplicationException(
										"Cannot find device: "+_config.Source);
								break;
							}
						case Enums.DeviceTypesAudio.File:
							finalUrl=ProcessFileConfig();
							// ProcessFileConfig has already stored the short file name; this line
							// replaces it with the full path.
							_control.CurrentSourceFilename=finalUrl;
							break;
					}
				return finalUrl;
			}
		public async Task<string> PrepareCameraConnectionAsync()
			{
				var overrideUrl=_config.Source;
				// The match is case-insensitive and can occur anywhere in the source. The flag
				// also selects the HLS entries in SetStreamDictionary.
				_isM3U8=_config.Source.ToLowerInvariant().Contains(".m3u8");
				if(_isM3U8)
					_timeoutMicroSeconds=Math.Max(_timeoutMicroSeconds,15000000);
				switch(_config.Type)
					{
						case Enums.DeviceTypesVideo.Local:
							{
								string mon=_config.Source;
								if(Statics.IsWindows && mon.StartsWith("device"))
									mon="@"+mon;
								_currentDevice=DeviceList.VideoDevices.FirstOrDefault(q=>
									q.Moniker==mon);
								// Unlike the microphone path, falling back to the first device
								// happens only off Windows; on Windows an unknown moniker throws.
								if(!Statics.IsWindows && _currentDevice==null)
									_currentDevice=DeviceList.VideoDevices.FirstOrDefault();
								if(_currentDevice!=null)
									{
										mon=_currentDevice.Moniker;
										if(_currentDevice.Library=="dshow")
											{
												var d=mon.IndexOf("\\\\");
												if(d>0)
													mon=mon.Substring(0,d).Replace
														(":","_")+mon.Substring(d);
												mon="video="+mon;
											}
										overrideUrl=mon;
									}
								else
									throw new ApplicationException(
										"Cannot find device: "+_config.Source);
								break;
							}
						case Enums.DeviceTypesVideo.ONVIF:
							if(_config.Camera.OnvifDevice==null)
								break;
							{
								// Source is read as a profile index. Non-numeric or negative
								// values become 0, and values that are too large pick the last
								// profile. For example "5" with 3 profiles selects profiles[2].
								if(!int.TryParse(_config.Source,out var ind))
									ind=0;
								ind=Math.Max(0,ind);
								var profiles=_config.Camera.OnvifDevice.LoadedProfiles;
								if(profiles!=null && profiles.Count>0)
									{
										var uri=profiles[Math.Min(ind,profiles.Count-1)].uri;
										overrideUrl=uri;
									}
							}
							// A SourceOverride containing ":" wins over the profile URI. This
							// check is skipped when OnvifDevice is null, because the case breaks
							// out first.
							if((_config.SourceOverride??"").Contains(":"))
								overrideUrl=_config.SourceOverride;
							break;
						case Enums.DeviceTypesVideo.File:
							overrideUrl=ProcessFileConfig();
							_control.CurrentSourceFilename=overrideUrl;
							break;
						case Enums.DeviceTypesVideo.DVR:
							// Source has the form "host:channel", and the channel is 0 when it is
							// missing or not numeric. For example "dvr:3" gives host "dvr" and
							// channel 3.
							var rs=_config.Source.Split(':');
							var ch=0;
							if(rs.Length>1 && !int.TryParse(rs[1],out ch))
								ch=0;
							var model=_config.Camera.CameraObject.settings.dvrmodel;
							if(string.Equals(model,"Mobile",
									StringComparison.OrdinalIgnoreCase))
								model="MobilePort";
							if(!Enum.TryParse<Enums.DVRModel>(model,true,out var
									dvrModel))
								throw new ApplicationException(
									"Cannot find DVR model: "+model);
							_customIO=true;
							// Any previous pipe is stopped before a new one replaces it, so a
							// reconnect does not leave two readers running.
							pipe?.Stop();
							pipe=new NamedPipe(rs[0],ch,_config.Camera.CameraObject
								.settings.dvrchannel,_config.Camera.CameraObject
									.settings.login,_config.Camera.CameraObject
									.settings.password,dvrModel);
							pipe.Start();
							overrideUrl=@"\\.\pipe\"+pipe.PipeName;
							break;
						case Enums.DeviceTypesVideo.Nest:
							var ser=_config.Camera.CameraObject.settings.nestident;
							if(string.IsNullOrEmpty(ser) || !Uri.TryCreate(ser,UriKind.Absolute,
									out var uri2))
								break;
							var ind2=0;
							// Source may hold a list index, a title or the URI itself; -1 means no
							// index was given.
							if(!int.TryParse(_config.Source,out var nestIndex))
								nestIndex=-1;
							var nestUrl=await Statics.GetNestStreamUri(uri2.AbsoluteUri);
							// Quotes and backslashes are stripped from the returned text before it
							// is parsed as JSON.
							nestUrl=nestUrl.Trim('\"').Replace(@"\","");
							if(nestUrl=="" || nestUrl=="[]")
								{
									Logger.LogError("Couldn't get Nest URL for "+uri2.AbsoluteUri);
									break;
								}
							var json=Json.Parse(nestUrl);
							if(json is JsonObject && json["error"]!=null)
								{
									Logger.LogError(json["error"].ToString());
									break;
								}
							else
								{
									// The first entry's URI becomes the default. Entries without a
									// URI, and entries that don't match, advance ind2, so
									// nestIndex counts positions in the list.
									foreach(var jo in json.AsArray())
										{
											if(ind2==0)
												overrideUrl=jo["uri"]?.ToString();
											if(jo["uri"]==null)
												ind2++;
											else if(nestIndex==ind2 || jo["title"]?.ToString()
													.ToLowerInvariant().Trim()==
													_config.Source
														.ToLowerInvariant().Trim() ||
													jo["uri"]?.ToString()==
														_config.Source)
												{
													overrideUrl=jo["uri"].ToString();
													break;
												}
											else
												{
													ind2++; //keep the default url
												}
										}
									if(overrideUrl=="")
										throw new ApplicationException(
											"No Nest camera found");
								}
							break;
					}
				// The [TOKEN] placeholder is replaced after resolution, whichever case produced
				// the URL.
				if(overrideUrl!=null && overrideUrl.IndexOf("[TOKEN]",
						StringComparison.Ordinal)!=-1)
					overrideUrl=await TokeniseAsync(overrideUrl).ConfigureAwait(false);
				return overrideUrl;
			}
		/// <summary>
		/// Marks the configuration as a file source and returns the full path. A path that does not
		/// exist throws "Invalid path".
		/// </summary>
		private string ProcessFileConfig()
			{
				_config.IsFileSource=true;
				var fin=_config.Source;
				FileInfo fi=null;
				if(System.IO.File.Exists(fin))
					{
						fi=new FileInfo(fin);
						_control.CurrentSourceFilename=fi.Name;
						return fi.FullName;
					}
				else
					throw new ApplicationException("Invalid path");
			}
		/// <summary>
		/// Every [TOKEN] occurrence is replaced with the token fetched using the camera's
		/// credentials. Without a camera, or when fetching fails (the exception is logged), the
		/// string comes back unchanged, placeholder included.
		/// </summary>
		private async Task<string> TokeniseAsync(string sourcestring)
		{
			if (_config.Camera == null)
			{
				return sourcestring;
			}
			try
			{
				if (sourcestring != null && sourcestring.IndexOf("[TOKEN]",
						StringComparison.Ordinal) != -1)
				{
						// Try to get a fresh token
						var tokenizer = new Tokeniser(sourcestring,
							_config.Camera.CameraObject.
								settings.login,
							_config.Camera.CameraObject.
								settings.password,_config.Camera
								.CameraObject.settings.validatecertificate);
						await tokenizer.Populate();
						return sourcestring.Replace("[TOKEN]",
							tokenizer.Token);
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex,_config.Camera,"TokeniseAsync",false);
			}
			return sourcestring;
		}
		/// <summary>
		/// Values below 100 are taken as seconds, then clamped to the range. For example 30 becomes
		/// 30000, 60 becomes 60000 and is clamped to 45000, and 0 becomes 1000.
		/// </summary>
		internal int ClampTimeout(int timeoutMilliseconds,int min=1000,int max=45000)
		{
			if (timeoutMilliseconds < 100)
			{
				timeoutMilliseconds *= 1000;
				Logger.LogWarning($"Low timeout value detected ({timeoutMilliseconds}), assuming seconds and converting to milliseconds",_control);
			}
			return Math.Min(max,Math.Max(min,timeoutMilliseconds));
		}
		internal unsafe AVDictionary* SetStreamDictionary(AVDictionary* options,
				string prefix,string username,string password,
				bool lowDelay,ref string vss,bool isPlayback,
				double maxBitrate=0)
			{
				// Half of maxBitrate, but at least 2 MiB. For example 8,000,000 gives 4,000,000,
				// and the default 0 gives 2,097,152.
				var recvSize=(int)Math.Max(maxBitrate/2,2*1024*1024);
				List<string> list=new List<string>
					{
						"probesize=10485760",
						"analyzeduration=5000000",
						"max_delay="+5000000*2,
						"overrun_nonfatal=1",
						"tcp_nodelay=1",
						"reorder_queue_size=16",
						"fifo_size=278876",
						"buffer_size="+recvSize,
						$"rw_timeout={_timeoutMicroSeconds}",
						$"timeout={_timeoutMicroSeconds}",
						$"stimeout={_timeoutMicroSeconds}",
						"cookies="+_cookies,
						"headers="+_headers,
						"user_agent="+_userAgent
					};
				// These are added after the base list. Because av_dict_set overwrites, they
				// replace the earlier probesize, analyzeduration and max_delay values.
				if(_isM3U8)
				{
					list.AddRange(new[]{
						"probesize=32",
						"analyzeduration=0",
						"max_delay=500000",
						"thread_queue_size=1024",
						"seekable=0",
						"http_persistent=1",
						"http_multiple=1",
						"ignore_io_errors=1",
						"hls_flags=+delete_segments+append_list",
						"hls_allow_cache=1",
						"live_start_index=-3"
					});
				}
				// Applies to sources that have no camera and are not devices. Because it comes
				// later, it also overrides the HLS probe values (probesize=32 becomes 131072).
				if(_config.Camera==null && !_isDevice)
					list.AddRange(new[]{"probesize=131072",
						"analyzeduration=500000","max_delay=500000"});
				if(lowDelay)
					list.Add("fflags=+nobuffer");
				// vss is passed by ref, so for these protocols the caller's URL is replaced with
				// the result of AddAuth.
				switch(prefix)
					{
						case "https":case "http":case "mmsh":case "mms":
						case "rtsps":case "rtmps":case "rtsp":case "rtmp":
							//If there is a username, then add it to URL
							vss=vss.AddAuth(username,password);
							break;
					}
				// A null camera or an unset validatecertificate gives tls_verify=0.
				list.Add(_config.Camera?.CameraObject.settings.validatecertificate==true
					? "tls_verify=1" : "tls_verify=0");
				options=SetManualOptions(options,list,prefix);
				// _options is applied last, so entries set by the user override every default
				// above.
				options=SetManualOptions(options,_options,prefix);
				return options;
			}
		internal unsafe AVDictionary* SetManualOptions(AVDictionary* options,
				string input,string prefix)
			{
				// Commas and CRLF both act as separators, so "a=1,b=2" yields two options and a
				// value cannot contain a comma.
				input=input.Replace(",","\n").Replace("\r\n","\n");
				var opts=input.Split(new[] { '\n' },StringSplitOptions.
					RemoveEmptyEntries).ToList();
				options=SetManualOptions(options,opts,prefix);
				return options;
			}
		/// <summary>
		/// Entries without "=" are ignored. Each accepted entry is logged, then set with flag 0, so
		/// a later duplicate key overwrites an earlier one.
		/// </summary>
		internal unsafe AVDictionary* SetManualOptions(AVDictionary* options,
				List<string> opts,string prefix)
			{
				foreach(string sOpt in opts)
					{
						if(!string.IsNullOrEmpty(sOpt))
							{
								int iPos=sOpt.IndexOf('=');
								if(iPos>-1)
									{
										string _sKey=sOpt.Substring(0,iPos).Trim();
										// A "timeout" key in any letter case is renamed to
										// stimeout for RTSP and RTMP prefixes, as the trailing
										// comment notes that option is in microseconds.
										if(string.Equals(_sKey,"timeout",
												StringComparison.InvariantCultureIgnoreCase))
											{
												if(prefix=="rtsp" ||prefix=="rtsps" ||
													prefix=="rtmp" || prefix=="rtmps")
													_sKey="stimeout"; //microseconds
											}
										string _sValue=sOpt.Substring(iPos+1).Trim();
										// Empty keys or values are skipped. For example "cookies="
										// with no cookies set adds no option.
										if(_sKey!=string.Empty && _sValue!=string.Empty)
											{
												// Cookies, headers and any key containing "pass" are
												// masked in the log; the real value still goes into
												// the dictionary.
												var shownValue=_sKey is "cookies" or "headers"
													|| _sKey.Contains("pass",StringComparison.OrdinalIgnoreCase)
													? "***" : _sValue;
												Logger.LogMessage("set "+_sKey+"="+shownValue,
													_control,"SetManualOptions");
												ffmpeg.av_dict_set(&options,_sKey,_sValue,0);
											}
									}
							}
					}
				return options;
			}
	}
