using System.Collections.Concurrent;

namespace Fenroria;

// Dispatch onto the main thread through a posting delegate installed by
// Use(post) at startup.
//   Post — fire-and-forget on the main thread; exceptions are logged
//   After — Post after a delay
//   Every — repeating Post until the returned handle is disposed
//   Run — run an async body on the main thread, logging any failure
//   Call — run an async body on the main thread and hand its result (or
//          exception) back to the caller as a task
// Use() before anything calls a callback.
public static class MainThread
{
    static Action<Action>? poster;

    public static void Use(Action<Action> post) => poster = post;

    /// <summary>
    /// Calling anything here before Use() has installed the poster fails, because poster is still
    /// null.
    /// </summary>
    public static void Post(Action a) => poster!(() => Guard(a));

    /// <summary>
    /// The delay completes on a pool thread, and Post hands the action back to the main thread.
    /// </summary>
    public static void After(double seconds, Action a) =>
        Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => Post(a));

    // Repeating main-thread timer. Caller holds the handle; teardown calls
    // Dispose() to stop it.
    public static IDisposable Every(double seconds, Action a)
    {
        // The same interval is used for the first tick and for the period, so 0.5 seconds gives
        // 500 ms each.
        var ms = (int)(seconds * 1000);
        return new Timer(_ => Post(a), null, ms, ms);
    }

    /// <summary>
    /// Guard only sees the part before the first await, so this try also catches failures after an
    /// await.
    /// </summary>
    public static void Run(Func<Task> body) => Post(async () =>
    {
        try { await body(); } catch (Exception e) { Log.Debug("task failed: " + e); }
    });

    // Post work to the main thread and return a task that completes with
    // its result, or faults with its exception.
    public static Task<T> Call<T>(Func<Task<T>> body)
    {
        // Keeps the awaiting caller's continuation from running inline inside the posted body.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () =>
        {
            // A failure faults the returned task and is not logged.
            try { done.SetResult(await body()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    static void Guard(Action a)
    {
        try { a(); } catch (Exception e) { Log.Debug("main error: " + e); }
    }
}

// One-thread work queue installed as SynchronizationContext.Current.
// Run() installs it then pumps the queue.
public sealed class MainLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback d, object? s)> queue = new();

    public override void Post(SendOrPostCallback d, object? state) =>
        queue.Add((d, state));

    // Send returns once the callback has run: at once on the loop's own thread, else queued and
    // waited for.
    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Current == this) { d(state); return; }
        using var done = new ManualResetEventSlim();
        queue.Add((_ => { try { d(state); } finally { done.Set(); } }, null));
        done.Wait();
    }

    public void Run()
    {
        // Installed before pumping so awaits inside callbacks resume through this queue.
        SetSynchronizationContext(this);
        foreach (var (d, s) in queue.GetConsumingEnumerable()) d(s);
    }
}
