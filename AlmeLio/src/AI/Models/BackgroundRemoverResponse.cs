/*
 * Reply adding a base64-encoded image to the shared status fields.
 */
using AlmeLio.Utilities;

namespace AlmeLio.AI.Models
{
    public class BackgroundRemoverResponse : BaseResponse
    {
        public string imageBase64 { get; set; }
    }
}
