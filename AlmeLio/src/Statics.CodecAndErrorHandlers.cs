/*
 * Declares a name/text pair for codecs and two error-callback shapes, one taking only a message
 * and one also taking a source object.
 */
using AlmeLio.Onvif;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Text.Json;

namespace AlmeLio
{
    public static partial class Statics
    {
        public struct Codec
        {
            public string name;
            public string text;
        }

        public delegate void ErrorHandler(string message);

        public delegate void ObjectErrorHandler(object obj, string message);
    }
}
