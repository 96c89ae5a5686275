/*
 * Lists the acceleration choices for AI work, with a separate value for non-Linux platforms.
 */
namespace AlmeLio.AI
{
    public enum HardwareAccelerator
    {
        Cpu,
        Cuda,
        OpenVino,
        NonLinuxPlatform
    }
}
