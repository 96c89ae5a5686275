/*
 * OCR reply: shared status fields plus text predictions, each with a label, confidence and pixel
 * box corners.
 */
namespace AlmeLio.AI.Models
{
    public class OCRResponse : BaseResponse
    {
        public Prediction[] predictions { get; set; }
        public class Prediction
        {
            public string label { get; set; }
            public float confidence { get; set; }
            public int y_min { get; set; }
            public int x_min { get; set; }
            public int y_max { get; set; }
            public int x_max { get; set; }
        }
    }
}
