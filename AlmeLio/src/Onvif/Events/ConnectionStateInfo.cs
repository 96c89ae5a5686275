namespace AlmeLio.Onvif
{
    /// <summary>A state of the event connection, as text for the log.</summary>
    public class ConnectionStateInfo
    {
        public ConnectionStateInfo(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
