/*
 * Declares the face recognizer contract: async calls to register, delete and list faces, each
 * taking an optional cancellation token, plus per-image processing.
 */
using AlmeLio.AI.ObjectRecognizers;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Collections.Concurrent;

namespace AlmeLio.AI.FaceRecognizers
{
    public interface IFaceRecognizer
    {
        public Task<string> RegisterFace(string name, string userid, byte[] jpeg, CancellationToken ct = default);
        public Task<string> DeleteFace(string userid, CancellationToken ct = default);
        public Task<List<FaceDetail>> ListFaces(CancellationToken ct = default);
        public bool Available { get; }
        /// <summary>
        /// Receives one image in two forms, as JPEG bytes and as a decoded Mat, and returns no
        /// result.
        /// </summary>
        public Task Process(ArraySegment<byte> jpeg, Mat frame);
    }
}
