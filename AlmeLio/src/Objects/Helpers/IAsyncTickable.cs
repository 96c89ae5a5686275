/*
 * Marks an object whose intermittent tick runs asynchronously and accepts a cancellation token.
 */
namespace AlmeLio.Objects.Helpers
{
    public interface IAsyncTickable
    {
        Task IntermittentTickAsync(CancellationToken cancellationToken);
    }
}
