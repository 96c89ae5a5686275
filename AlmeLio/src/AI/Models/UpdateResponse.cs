namespace AlmeLio.AI.Models
{
    /// <summary>
    /// Carries only the update flag reported by the analysis service.
    /// </summary>
    public class UpdateResponse
    {
        public bool updateAvailable { get; set; }
    }
}
