using Avalonia.Threading;

namespace ObreVia.Foundation;

/// <summary>
/// Waiting on the UI thread without freezing it: the dispatcher keeps running in a nested frame
/// until the awaited work (a file picker, a dialog, a task on the thread pool) has finished.
/// </summary>
public static class Modal
{
    /// <summary>Waits for <paramref name="task"/>; its exception, if any, is thrown here.</summary>
    public static void Wait(Task task)
    {
        Pump(task);
        task.GetAwaiter().GetResult();
    }

    /// <summary>Waits for <paramref name="task"/> and gives its result.</summary>
    public static T Wait<T>(Task<T> task)
    {
        Pump(task);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Shows <paramref name="dialog"/> modal to <paramref name="owner"/> and returns once it has closed.</summary>
    public static void ShowDialog(Window dialog, Window owner) => Wait(dialog.ShowDialog(owner));

    private static void Pump(Task task)
    {
        // Off the UI thread, or once done, there is nothing to keep running.
        if (task.IsCompleted || !Dispatcher.UIThread.CheckAccess()) return;
        var frame = new DispatcherFrame();
        task.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false, DispatcherPriority.Send),
            TaskScheduler.Default);
        Dispatcher.UIThread.PushFrame(frame);
    }
}
