/*
 * Contract for an LPR recognizer that processes one image, passed as JPEG bytes and a Mat.
 */
using AlmeLio.AI.ObjectRecognizers;
using Emgu.CV.Structure;
using Emgu.CV;

namespace AlmeLio.AI.LPRRecognizers
{
    public interface ILPRRecognizer
    {
        public Task Process(ArraySegment<byte> jpeg, Mat frame);
        public bool Available { get; }
    }
}
