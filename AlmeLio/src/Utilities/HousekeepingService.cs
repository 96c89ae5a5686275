using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects.Helpers;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Ticks the registered devices (IAsyncTickable) on one background loop: every half second
    /// each device's IntermittentTickAsync runs, one after the other, until the token is cancelled.
    /// A device whose tick throws is logged and ticked again next time.
    /// </summary>
    public sealed class HousekeepingService
    {
        public static HousekeepingService Instance { get; } = new HousekeepingService();

        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

        private readonly List<IAsyncTickable> _tickables = new List<IAsyncTickable>();
        private readonly Lock _lock = new Lock();

        private HousekeepingService()
        {
        }

        public void Register(IAsyncTickable tickable)
        {
            if (tickable == null)
                return;
            using (_lock.EnterScope())
            {
                if (!_tickables.Contains(tickable))
                    _tickables.Add(tickable);
            }
        }

        public void Unregister(IAsyncTickable tickable)
        {
            using (_lock.EnterScope())
                _tickables.Remove(tickable);
        }

        /// <summary>Runs the tick loop until the token is cancelled.</summary>
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await TickAllAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await Task.Delay(Interval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>One pass over every registered device.</summary>
        public async Task TickAllAsync(CancellationToken cancellationToken)
        {
            IAsyncTickable[] current;
            using (_lock.EnterScope())
                current = _tickables.ToArray();
            foreach (var t in current)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                try
                {
                    await t.IntermittentTickAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, t, nameof(TickAllAsync));
                }
            }
        }
    }
}
