/*
 * Immutable pair of an unmanaged frame handle and the status of the decode that produced it.
 */
using System;
using FFmpeg.AutoGen;
namespace AlmeLio.Sources.Combined.FFAsync;
public readonly struct DecodeResult
	{
		public readonly nint Frame;
		public readonly DecodeStatus Status;
		public DecodeResult(nint frame,DecodeStatus status)
			{
				Frame=frame;
				Status=status;
			}
	}
