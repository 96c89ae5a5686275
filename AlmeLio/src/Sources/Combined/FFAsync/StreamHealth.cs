// Per-stream frame and error scoreboard, fed by the log and frame callbacks
// that are already installed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
namespace AlmeLio.Sources.Combined.FFAsync;
/// <summary>
/// Keeps a rolling window of 1800 seconds of video error events, shared by the SD and HD streams,
/// and decides when their weighted score is high enough to recommend a change.
/// </summary>
public sealed class StreamHealth
	{
		public string Transport {get; private set;}
		private readonly Lock _lock=new();
		/// <summary>
		/// Holds at most one entry per second, ordered oldest first because each entry is stamped
		/// with the current monotonic second. Prune depends on that order.
		/// </summary>
		private readonly LinkedList<(long Second, StreamErrorSeverity Severity)>
			_events=new();
		private readonly IAgentControl _owner;
		private readonly nint _sdToken,_hdToken;
		private int _minor,_moderate,_major;
		/// <summary>
		/// Counters for the periodic log summary. They reset at each summary and are independent of
		/// the window counts.
		/// </summary>
		private int _logMinor,_logModerate,_logMajor;
		private long _lastLogSecond;
		/// <summary>
		/// Moving averages of video packet size, used to estimate how many RTP packets make up a
		/// frame.
		/// </summary>
		private double _avgFrameBytesSd,_avgFrameBytesHd;
		/// <summary>
		/// Cleared on connect and set by the first decoded keyframe. Until then rejected packets,
		/// concealment and missing references are not counted.
		/// </summary>
		private volatile bool _syncedSd,_syncedHd;
		public const int WindowSeconds=1800;
		private const int RecommendScore=30;
		private const int LogSummarySeconds=300;
		private const double RtpPayloadBytes=1400;
		public StreamHealth(IAgentControl owner)
			{
				_owner=owner;
				_sdToken=Register(false);
				_hdToken=Register(true);
			}
		/// <summary>
		/// Removes this object's tokens from the static map. The map holds only weak references, so
		/// it does not keep the instance alive.
		/// </summary>
		~StreamHealth()
			{
				_tokens.TryRemove(_sdToken,out _);
				_tokens.TryRemove(_hdToken,out _);
			}
		private static long _nextToken;
		private static readonly
			ConcurrentDictionary<nint,(WeakReference<StreamHealth> Health,bool Hd)>
				_tokens=new();
		private nint Register(bool hd)
			{
				// Tokens start at 1, so a zero opaque value never matches an entry.
				var token=(nint)Interlocked.Increment(ref _nextToken);
				_tokens[token]=(new(this),hd);
				return token;
			}
		// Opaque value for AVCodecContext.opaque / AVFormatContext.opaque so
		// log lines can be routed here. Not a pointer into managed memory.
		public unsafe void* Tag(bool hd)=>hd ? (void*)_hdToken : (void*)_sdToken;
		// --- producers ------------------------------------------------------
		private static unsafe AVClass* _formatClass;
		private static unsafe AVClass* _codecClass;
		/// <summary>
		/// Seconds since system start, taken from the monotonic tick count, so the window is
		/// unaffected by clock changes.
		/// </summary>
		private static long NowSecond=>Environment.TickCount64/1000;
		/// <summary>
		/// An HD reconnect clears only the HD sync flag. An SD reconnect clears SD sync and, if the
		/// transport changed, empties the window; Transport is tracked from SD connections only.
		/// </summary>
		public void OnConnected(bool hd,string transport)
			{
				if(hd)
					_syncedHd=false;
				else
					{
						_syncedSd=false;
						if(transport!=Transport)
							Reset();
						Transport=transport;
					}
			}
		/// <summary>
		/// Clears the window counts but leaves the log-summary counters and the sync flags
		/// untouched.
		/// </summary>
		public void Reset()
			{
				lock(_lock)
					{
						_events.Clear();
						_minor=_moderate=_major=0;
					}
			}
		public void OnKeyframeDecoded(bool hd)
			{
				if(hd)
					_syncedHd=true;
				else
					_syncedSd=true;
			}
		/// <summary>
		/// Uses a weight of 0.05, and the first packet seeds the average. For example an average of
		/// 10000 and a 20000-byte packet give 10500.
		/// </summary>
		public void OnVideoPacket(bool hd,int size)
			{
				if(size<=0)
					return;
				if(hd)
					_avgFrameBytesHd=_avgFrameBytesHd==0 ? size
						: _avgFrameBytesHd*0.95+size*0.05;
				else
					_avgFrameBytesSd=_avgFrameBytesSd==0 ? size
						: _avgFrameBytesSd*0.95+size*0.05;
			}
		public void OnPacketRejected(bool hd)
			{
				if(hd ? _syncedHd : _syncedSd)
					Record(StreamErrorSeverity.Major);
			}
		private static StreamErrorSeverity FromFraction(double fraction)
			=> fraction>=0.4 ? StreamErrorSeverity.Major
				: fraction>=0.15 ? StreamErrorSeverity.Moderate
				: StreamErrorSeverity.Minor;
		/// <summary>
		/// Not gated on sync. An average of 14000 bytes means about 10 packets per frame, so 2
		/// missed is 0.2 (Moderate) and 5 missed is 0.5 (Major). With no size known yet the
		/// severity is Moderate.
		/// </summary>
		private void OnRtpMissed(bool hd,int missed)
			{
				if(missed<=0)
					return;
				var avg=hd ? _avgFrameBytesHd : _avgFrameBytesSd;
				var severity=avg<=0 ? StreamErrorSeverity.Moderate
					: FromFraction(missed/Math.Max(1,avg/RtpPayloadBytes));
				Record(severity);
			}
		private void OnConcealment(bool hd,int blocks,int width,int height)
			{
				if(!(hd ? _syncedHd : _syncedSd) || blocks<=0)
					return;
				// Counts 16×16 macroblocks rounded up. For 1920×1080 that is 120×68 = 8160, so
				// 1000 concealed blocks (0.12) is Minor. Unknown dimensions count as Major.
				var total=((width+15)/16)*((height+15)/16);
				Record(total>0 ? FromFraction((double)blocks/total)
					: StreamErrorSeverity.Major);
			}
		private void OnMissingReference(bool hd)
			{
				if(hd ? _syncedHd : _syncedSd)
					Record(StreamErrorSeverity.Major);
			}
		/// <summary>
		/// Within one second only the worst severity is kept. A Minor followed by a Major in the
		/// same second upgrades the entry and moves one count from minor to major. An equal or
		/// lower severity returns early, so it also skips the log counters.
		/// </summary>
		private void Record(StreamErrorSeverity severity)
			{
				var now=NowSecond;string summary=null;
				lock(_lock)
					{
						Prune(now);
						var last=_events.Last;
						if(last!=null && last.Value.Second==now)
							{
								if(severity<=last.Value.Severity)
									return;
								Adjust(last.Value.Severity,-1);
								last.Value=(now,severity);
							}
						else
							_events.AddLast((now,severity));
						Adjust(severity,1);
						// Periodic summary for field diagnosis (bounded per
						// stream). Counted here, emitted outside the lock.
						switch(severity)
							{
								case StreamErrorSeverity.Major: _logMajor++;
									break;
								case StreamErrorSeverity.Moderate: _logModerate++;
									break;
								default: _logMinor++;
									break;
							}
						// _lastLogSecond starts at 0, so the first event emits a summary once the
						// system has been up for 300 seconds; later summaries are at least 300
						// seconds apart.
						if(now-_lastLogSecond>=LogSummarySeconds)
							{
								summary=$"Video stream errors since last report: {_logMajor} major, {_logModerate} moderate, {_logMinor} minor (transport: {Transport?.ToUpperInvariant()??"n/a"})";
								_logMajor=_logModerate=_logMinor=0;
								_lastLogSecond=now;
							}
					}
				if(summary!=null)
					Logger.LogWarning(summary,_owner,"Unknown");
			}
		private void Adjust(StreamErrorSeverity severity,int delta)
			{
				switch(severity)
					{
						case StreamErrorSeverity.Major: _major+=delta;break;
						case StreamErrorSeverity.Moderate: _moderate+=delta;break;
						default: _minor+=delta;break;
					}
			}
		private void Prune(long now)
			{
				while(_events.First!=null
				 && now-_events.First.Value.Second>=WindowSeconds)
					{
						Adjust(_events.First.Value.Severity,-1);
						_events.RemoveFirst();
					}
			}
		// --- log classification --------------------------------------------
		public enum LogSignal
			{
				None,RtpMissed,RtpLate,Concealment,MissingReference
			}
		public readonly struct LogMatch
			{
				public readonly StreamHealth Health;
				public readonly bool Hd;
				public readonly LogSignal Signal;
				public readonly int Width,Height;
				public LogMatch(StreamHealth health,bool hd,LogSignal signal,
						int width,int height)
					{
						Health=health;
						Hd=hd;
						Signal=signal;
						Width=width;
						Height=height;
					}
			}
		// Finds the stream a log line belongs to from the logging context's opaque tag
		// (see Tag), for the lines Classify recognises. Only format and codec contexts
		// carry tags.
		public static unsafe bool TryMatch(void* ptr,string fmt,out LogMatch match)
			{
				match=default;
				if(ptr==null || fmt==null)
					return false;
				var signal=Classify(fmt);
				if(signal==LogSignal.None)
					return false;
				if(_formatClass==null)
					_formatClass=ffmpeg.avformat_get_class();
				if(_codecClass==null)
					_codecClass=ffmpeg.avcodec_get_class();
				var cls=*(AVClass**)ptr;
				void* opaque;
				int width=0,height=0;
				if(cls==_formatClass)
					opaque=((AVFormatContext*)ptr)->opaque;
				else if(cls==_codecClass)
					{
						var codec=(AVCodecContext*)ptr;
						opaque=codec->opaque;
						width=codec->width;
						height=codec->height;
					}
				else
					return false;
				if(!_tokens.TryGetValue((nint)opaque,out var entry)
				 || !entry.Health.TryGetTarget(out var health))
					return false;
				match=new LogMatch(health,entry.Hd,signal,width,height);
				return true;
			}
		/// <summary>
		/// Matches on the unformatted format string, by prefix only.
		/// </summary>
		private static LogSignal Classify(string fmt)
			{
				if(fmt.StartsWith("RTP: missed ",StringComparison.Ordinal))
					return LogSignal.RtpMissed;
				if(fmt.StartsWith("RTP: dropping old packet",StringComparison.Ordinal))
					return LogSignal.RtpLate;
				if(fmt.StartsWith("concealing ",StringComparison.Ordinal))
					return LogSignal.Concealment;
				if(fmt.StartsWith("Missing reference picture",StringComparison.Ordinal)
				 || fmt.StartsWith("reference picture missing",StringComparison.Ordinal)
				 || fmt.StartsWith("Could not find ref with POC",StringComparison.Ordinal))
					return LogSignal.MissingReference;
				return LogSignal.None;
			}
		/// <summary>
		/// A late RTP packet counts as one missed packet. For concealment, up to the first three
		/// integers after the marker are read and the largest is kept; for example "concealing 12
		/// DC, 40 AC, 30 MV errors" gives 40.
		/// </summary>
		public static void Apply(in LogMatch m,string line)
			{
				try
					{
						switch(m.Signal)
							{
								case LogSignal.RtpMissed:
									m.Health.OnRtpMissed(m.Hd,FirstInt(line,
										"RTP: missed "));
									break;
								case LogSignal.RtpLate:
									m.Health.OnRtpMissed(m.Hd,1);
									break;
								case LogSignal.Concealment:
									var start=line?.IndexOf("concealing ",
										StringComparison.Ordinal)??-1;
									if(start<0)
										break;
									var blocks=0;var read=0;
									foreach(var part in line[(start+"concealing ".Length)..]
											.Split(new[] {' ',','}))
										if(int.TryParse(part,
												System.Globalization.NumberStyles.Integer,
												System.Globalization.CultureInfo.InvariantCulture,
												out var n))
											{
												if(n>blocks)
													blocks=n;
												if(++read==3)
													break;
											}
									m.Health.OnConcealment(m.Hd,blocks,m.Width,m.Height);
									break;
								case LogSignal.MissingReference:
									m.Health.OnMissingReference(m.Hd);
									break;
							}
					}
				catch
					{
						/* diagnostics must never take down the log callback */
					}
			}
		/// <summary>
		/// Reads the digits that follow the marker directly. For example "RTP: missed 7 packets"
		/// gives 7; a missing marker, no digits or overflow gives 0.
		/// </summary>
		private static int FirstInt(string line,string after)
			{
				var start=line?.IndexOf(after,StringComparison.Ordinal)??-1;
				if(start<0)
					return 0;
				start+=after.Length;
				var end=start;
				while(end<line.Length && char.IsDigit(line[end]))
					end++;
				return int.TryParse(line.AsSpan(start,end-start),
						System.Globalization.NumberStyles.Integer,
						System.Globalization.CultureInfo.InvariantCulture,
						out var n) ? n : 0;
			}
		// --- reporting ------------------------------------------------------
		public bool ShouldRecommend(out int major,out int minor)
			{
				lock(_lock)
					{
						Prune(NowSecond);
						major=_major;
						minor=_minor+_moderate;
						return _minor+3*_moderate+10*_major>=RecommendScore;
					}
			}
	}
