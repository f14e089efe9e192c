/*
 * Provides an awaitable mutex over a SemaphoreSlim with a single slot. LockAsync takes the slot
 * and returns a disposable that gives it back. WaitIdleAsync takes the slot and releases it at
 * once.
 */
namespace PelnoFen.Core.Common
{
    /// Async mutex contract with try/finally usage, for long awaits usage.
    /// Recursive usage -> deadlock (semaphore is not reentrant, here)
    public sealed class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        /// Is anyone holding the lock?
        public bool IsLocked => _semaphore.CurrentCount == 0;

        /// Usage: using (await _gate.LockAsync()) { ... }
        /// Reentrant usage won't work, and will deadlock.
        public async Task<IDisposable> LockAsync(CancellationToken ct = default)
        {
            // If ct is cancelled while waiting, this throws before the slot is taken, so there is
            // nothing to release.
            await _semaphore.WaitAsync(ct).ConfigureAwait(false);
            // Disposable.Create runs its action at most once, so disposing the handle twice
            // releases only once.
            return System.Reactive.Disposables.Disposable.Create(() => _semaphore.Release());
        }

        /// Wait until nobody is holding the lock.
        public async Task WaitIdleAsync(CancellationToken ct = default)
        {
            // Returns after holding the lock briefly; another caller may take it right afterwards.
            using var _ = await LockAsync(ct).ConfigureAwait(false);
        }
    }
}
