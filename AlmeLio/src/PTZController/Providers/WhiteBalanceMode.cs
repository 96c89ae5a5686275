using AlmeLio.Onvif;

namespace AlmeLio.PTZController.Providers
{
    /// <summary>
    /// Defines supported Image.Settings.WhiteBalance.Mode values.
    /// </summary>
    public enum WhiteBalanceMode
    {
        /// <summary>
        /// Automatic white balance mode.
        /// </summary>
        Auto = 0,

        /// <summary>
        /// Numeric values match the index of each mode, so reordering breaks stored values.
        /// </summary>
        Indoor = 1,

        Outdoor = 2,

        OnePush = 3,

        /// <summary>
        /// Manual white balance mode.
        /// </summary>
        Manual = 4
    }
}
