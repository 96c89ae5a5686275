/*
 * Contract for a face recognition backend: register a user id's face from an Emgu CV frame or JPEG
 * bytes, delete or list faces with cancellation, check frames, and report install, availability
 * and failure state.
 */
using Emgu.CV;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.AI
{
    public interface IFaceRecognizer
    {
        Task<string> RegisterFace(string userid, Mat frame, CancellationToken ct = default);
        Task<string> RegisterFace(string userid, byte[] jpeg, CancellationToken ct = default);
        Task<string> DeleteFace(string userid, CancellationToken ct = default);
        Task<string[]> ListFaces(CancellationToken ct = default);
        void Check(Mat frame);
        void QueueRun();
        void Init();
        bool Available { get; }
        bool Failed { get; }
        bool Installed { get; }
    }
}
