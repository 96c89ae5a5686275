/*
 * Builds the shared device list by enumerating DirectShow video and audio capture devices and
 * recording the formats each device's capture pin offers. LoadDevices clears the list, then
 * creates a config for every device, keyed by device path, and fills it through GetVideoOptions or
 * GetAudioOptions. Each helper builds a throwaway filter graph, adds the device by moniker, walks
 * the capture pin's media types and keeps only entries that decode to a plausible format.
 * ThrowIfFail turns negative HRESULTs into exceptions, which each helper catches and logs, so a
 * failing device yields a short or empty option list rather than stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using AlmeLio.Utilities;
using DirectShowLib;
using static AlmeLio.Utilities.DeviceList;

namespace AgentCore.Code
{
    //Functions pertaining to querying DirectShow Device Capabilities and properties
    public static class Dshow
    {
        /// <summary>
        /// Rebuilds Devices from scratch, but clears it only after both category queries have
        /// returned, so if a query throws, the previous list is left untouched. Entries are added
        /// with TryAdd keyed by DevicePath, so a later device that reports a path already present
        /// is dropped and the first one is kept.
        /// </summary>
        public static void LoadDevices()
        {
            //Query all cameras/audio
            try
            {
                var videoInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                var audioInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
                Devices.Clear();

                if (videoInputDevices.Length > 0)
                {
                    foreach (var d in videoInputDevices)
                    {
                        Logger.LogMessage("Analysing video device: " + d.Name, "Unknown");
                        var d2 = new DeviceConfig(d.Name, "dshow", DeviceType.Video, d.DevicePath);
                        d2.VideoOptions = GetVideoOptions(d);
                        Devices.TryAdd(d.DevicePath, d2);
                    }
                }

                if (audioInputDevices.Length > 0)
                {
                    foreach (var d in audioInputDevices)
                    {
                        Logger.LogMessage("Analysing audio device: " + d.Name, "Unknown");
                        var d2 = new DeviceConfig(d.Name, "dshow", DeviceType.Audio, d.DevicePath);
                        d2.AudioOptions = GetAudioOptions(d);
                        Devices.TryAdd(d.DevicePath, d2);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex,"DirectShow");
            }
        }

        private static List<AudioOption> GetAudioOptions(DsDevice audDev)
        {
            var resultList = new List<AudioOption>();

            try
            {
                var capGraph = new FilterGraph() as IFilterGraph2;

                if (capGraph == null)
                    return resultList;

                ThrowIfFail("AddSourceFilterForMoniker", capGraph.AddSourceFilterForMoniker(audDev.Mon, null, audDev.Name, out var sourceObject));
                // The capture pin of the newly added source filter lists the formats the device
                // supports. Without that pin, the empty list is returned.
                var pin = DsFindPin.ByCategory(sourceObject, PinCategory.Capture, 0);

                if (pin == null)
                    return resultList;

                var waveformat = new WaveFormatEx();
                ThrowIfFail("EnumMediaTypes", pin.EnumMediaTypes(out var info));
                var mediaTypes = new AMMediaType[1];
                var pcF = IntPtr.Zero;
                // Media types are pulled one at a time into the single-element array. The loop
                // ends once that slot holds null, and an end-of-list code such as S_FALSE is
                // non-negative, so ThrowIfFail lets it through.
                ThrowIfFail("mediaTypeEnum.Next", info.Next(1, mediaTypes, pcF));
                while (mediaTypes.Length > 0 && mediaTypes[0] != null)
                {
                    // The format block is copied into the same WaveFormatEx on every pass,
                    // overwriting the previous values. Entries with zero channels are skipped.
                    Marshal.PtrToStructure(mediaTypes[0].formatPtr, waveformat);

                    if (waveformat.nChannels > 0)
                    {
                        resultList.Add(new AudioOption(waveformat.nSamplesPerSec, (int)waveformat.wBitsPerSample, (int)waveformat.nChannels));
                    }
                    ThrowIfFail("mediaTypeEnum.Next loop", info.Next(1, mediaTypes, pcF));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "DirectShow");
            }
            return resultList;
        }

        private static List<VideoOption> GetVideoOptions(DsDevice vidDev)
        {
            var resultList = new List<VideoOption>();

            try
            {
                var capGraph = new FilterGraph() as IFilterGraph2;

                if (capGraph == null) 
                    return resultList;

                ThrowIfFail("AddSourceFilterForMoniker", capGraph.AddSourceFilterForMoniker(vidDev.Mon, null, vidDev.Name, out var sourceObject));
                var pin = DsFindPin.ByCategory(sourceObject, PinCategory.Capture, 0);

                if (pin == null)
                    return resultList;

                var videoInfo = new VideoInfoHeader();
                ThrowIfFail("EnumMediaTypes",pin.EnumMediaTypes(out var info) );
                var mediaTypes = new AMMediaType[1];
                var pcF = IntPtr.Zero;
                ThrowIfFail("mediaTypeEnum.Next", info.Next(1, mediaTypes, pcF));
                while (mediaTypes.Length > 0 && mediaTypes[0] != null)
                {
                    Marshal.PtrToStructure(mediaTypes[0].formatPtr, videoInfo);

                    // Only entries with a non-empty bitmap header and a bit depth become options.
                    // VideoStream.Init applies the same test when it maps a saved option index
                    // back to a media type position.
                    if (videoInfo.BmiHeader.Size > 0 && videoInfo.BmiHeader.BitCount > 0)
                    {
                        var fps = 0d;
                        if (videoInfo.AvgTimePerFrame > 0)
                        {
                            // AvgTimePerFrame is in 100-nanosecond units and both operands are
                            // integers, so the division truncates: 333333 gives 30, and 333667
                            // (about 29.97 fps) gives 29. A zero or negative frame time leaves fps
                            // at 0.
                            fps = 10000000 / videoInfo.AvgTimePerFrame;
                        }
                        resultList.Add(new VideoOption(new Size(videoInfo.BmiHeader.Width,videoInfo.BmiHeader.Height),fps,(int)videoInfo.BmiHeader.BitCount));
                    }
                    ThrowIfFail("mediaTypeEnum.Next loop", info.Next(1, mediaTypes, pcF));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex,"DirectShow");
            }
            return resultList;
        }

        private static void ThrowIfFail(string method, int hr)
        {
            // An HRESULT is a failure when it is negative. Success codes, including S_FALSE, pass.
            if (hr < 0)
            {
                throw new Exception(method + $" failed with error code {hr}");
            }
        }
    }
}
