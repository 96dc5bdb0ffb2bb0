using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace DorneVik.Tests;

/// <summary>
/// The one thread every window test runs on. Mono's Windows Forms posts each async continuation to
/// a single control made on the first thread that used its synchronization context, so windows made
/// on any other thread would never see their awaited work finish.
/// </summary>
internal static class UiThread
{
    private static readonly BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var thread = new Thread(() => { foreach (var item in Work.GetConsumingEnumerable()) item(); }) { IsBackground = true, Name = "window tests" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
