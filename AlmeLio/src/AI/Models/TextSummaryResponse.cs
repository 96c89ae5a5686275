namespace AlmeLio.AI.Models
{
    /// <summary>
    /// Reply that carries a generated text summary.
    /// </summary>
    public class TextSummaryResponse : BaseResponse
    {
        public string summary { get; set; }
    }
}
