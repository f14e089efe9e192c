/*
 * Runs at most one asynchronous job at a time, cancelling the previous job whenever Launch starts
 * a new one; Launch, Cancel and the running job share _cts.
 */
using PelnoFen.Core.Common;

namespace PelnoFen.App.Ui;

public sealed class UiJob
{
    private readonly string Tag;
    private CancellationTokenSource? _cts;

    public UiJob(string tag = "Ui") => Tag = tag;
    public bool IsActive => _cts != null;

    public void Launch(Func<CancellationToken, Task> work)
    {
        Cancel();
        CancellationTokenSource cts = new();
        _cts = cts;
        Run(cts, work);
    }

    public void Cancel()
    {
        CancellationTokenSource? cts = _cts;
        _cts = null;
        cts?.Cancel();
    }

    private async void Run(CancellationTokenSource cts, Func<CancellationToken, Task> work)
    {
        try
        {
            await work(cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.E(Tag, "Posao nije uspio", ex); }
        finally
        {
            // The identity check keeps a finished older job from clearing the token of a newer
            // one.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            cts.Dispose();
        }
    }
}
