/*
 * Declares zoom directions, including NONE for no zoom, and drive motion states.
 */
namespace AlmeLio.PTZController.Providers
{
  public enum ZOOM_DIRECTION
  {
    IN = 0, 
    OUT = 1,
    NONE = 2
  }

  internal enum DRIVE_STATUS
  {
    FULL_STOP = 0,
    JOG = 1,
    STOP_JOG = 2,
    ABSOLUTE = 3,
    STOP_ABSOLUTE = 4
  }
}
