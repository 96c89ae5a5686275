namespace AlmeLio.AI.Models
{
    public class SuperResolutionResponse : BaseResponse
    {
        public string imageBase64 { get; set; }
    }
}
