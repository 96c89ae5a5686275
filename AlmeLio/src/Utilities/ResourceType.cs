using System;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// The Resource ScoPe to use for a connection
    /// </summary>
    public enum ResourceScope : int
    {
        Connected = 0x00000001,
        GlobalNetwork = 0x00000002,
        Remembered = 0x00000003,
        Recent = 0x00000004,
        Context = 0x00000005,
    }

    /// <summary>
    /// The Resource Type to use for a connection
    /// </summary>
    public enum ResourceType : int
    {
        Any = 0x00000000,
        Disk = 0x00000001,
        Print = 0x00000002,
        Reserved = 0x00000008,
    }
}
