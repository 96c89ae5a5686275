/*
 * Declares the event handler signature taking a sender and NewPacketEventArgs.
 */
namespace AlmeLio.Sources.Audio
{
  public delegate void NewPacketEventHandler(object sender, NewPacketEventArgs e);
}
