using System.Collections.Concurrent;

namespace VeldeRia.Cli;

/// <summary>
/// The program's one thread for the flow and the view: posted work, and every await that resumes on
/// it, runs in order on the thread that called Run.
/// </summary>
public sealed class UiLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();

    public override void Post(SendOrPostCallback callback, object? state)
    {
        // Work posted after Complete (a late VPN event, say) is dropped.
        try { queue.Add((callback, state)); }
        catch (InvalidOperationException) { }
    }

    public override SynchronizationContext CreateCopy() => this;

    public void Post(Action action) => Post(_ => action(), null);

    public void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in queue.GetConsumingEnumerable()) callback(state);
    }

    public void Complete() => queue.CompleteAdding();
}
