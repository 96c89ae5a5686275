namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// One stream of an ONVIF device offered when it is added: the profile's index in the
        /// device's profile list, the text shown and the pixel count the choices are sorted by.
        /// </summary>
        internal sealed class OnvifOption
        {
            public int index;
            public string summary;
            public int size;
        }
    }
}
