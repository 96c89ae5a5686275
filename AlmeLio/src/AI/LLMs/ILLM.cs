/*
 * Defines a language-model client that answers a prompt about one camera image or describes
 * several JPEG images, and exposes a rate-limited flag.
 */
using AlmeLio.AI.Models;
using Emgu.CV;

namespace AlmeLio.AI.LLMs
{
    public interface ILLM
    {
        public string Name { get; }
        public bool RateLimited { get; }
        public Task<AIResult> Ask(AlmeLio.Objects.Camera camera, ArraySegment<byte> jpeg, Mat frame, string prompt);
        public Task<AIResult> Describe(AlmeLio.Objects.Camera camera, IReadOnlyList<ArraySegment<byte>> jpegs);
    }
}
