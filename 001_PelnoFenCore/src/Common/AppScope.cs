/*
 * Gives background work one process-wide CancellationTokenSource. Launch and Async both run work
 * on the thread pool with its token, and Shutdown cancels that token.
 */
namespace PelnoFen.Core.Common
{
    /// Application wide lifetime scope for long-lived work that isn't tied to a specific view model.
    public static class AppScope
    {
        /// <summary>
        /// Created once and never replaced, so after Shutdown the token stays cancelled and any
        /// later Launch or Async call receives an already cancelled token.
        /// </summary>
        private static readonly CancellationTokenSource Cts = new();

        /// CancellationToken whose source is the application itself.
        public static CancellationToken Token => Cts.Token;

        /// Fire and forget a long-lived task on a thread pool, which is confined to the process.
        /// Any exception is caught and logged, so no unhandled task exception.
        public static Task Launch(Func<CancellationToken, Task> work, string tag = "App")
            => Task.Run(async () =>
            {
                // A cancellation is swallowed only when the app token has fired. An
                // OperationCanceledException caused by some other token is logged like any other
                // failure.
                try { await work(Cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (Cts.IsCancellationRequested) { }
                catch (Exception ex) { AppLog.E(tag, "Pozadinski posao nije uspio", ex); }
            });

        /// Run a CPU-bound/IO-bound work on the thread pool for that application.
        public static Task<T> Async<T>(Func<CancellationToken, Task<T>> work)
            => Task.Run(() => work(Cts.Token));

        /// Process wide cancel signal, called once by application shutdown.
        public static void Shutdown() => Cts.Cancel();
    }
}
