/*
 * Reply carrying a string array of faces plus shared status fields.
 */
namespace AlmeLio.AI.Models
{
    public class ListFaceResponse : BaseResponse
    {
        public string[] faces { get; set; }
    }
}
