namespace AlmeLio.RealTime
{
    /// <summary>
    /// A live view the RTC server plays to a session; JsonDescription tells the client the layout
    /// it is showing.
    /// </summary>
    public interface IRtcLivePlayer
    {
        public string JsonDescription { get; }
    }
}
