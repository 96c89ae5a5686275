/*
 * Lists three operating-system platforms: Windows, macOS and Linux.
 */
namespace AlmeLio.Utilities
{
    public enum Platform
    {
        Windows,
        MacOS,
        Linux
    }
}
