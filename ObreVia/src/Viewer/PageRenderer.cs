using Avalonia.Media.Imaging;
using ObreVia.Engine;

namespace ObreVia.Viewer;

/// <summary>
/// One request to draw something: the key it is tracked by, the work that makes the
/// picture on the render thread, and what receives it on the interface thread.
/// </summary>
public sealed record RenderJob(object Key, int Priority,
    Func<Bitmap?> Work, Action<Bitmap?> Done);

/// <summary>
/// Turns a page into a picture away from the interface thread.
///
/// Rendering needs nothing from the interface, so it gets a thread of its own and answers
/// through a dispatch. The waiting requests are replaced wholesale, so a page that is only
/// being scrolled past is dropped before it is drawn.
/// </summary>
public sealed class PageRenderer : IDisposable
{
    private readonly Thread _thread;
    private readonly Avalonia.Threading.Dispatcher _ui = Avalonia.Threading.Dispatcher.UIThread;
    private readonly object _gate = new();
    private readonly AutoResetEvent _signal = new(false);
    /// <summary>
    /// Both lists are owned by the render thread once handed over and are touched only under _gate.
    /// Callers must not keep or change a list they have passed in.
    /// </summary>
    private List<RenderJob> _foreground = new List<RenderJob>();
    private List<RenderJob> _background = new List<RenderJob>();
    private readonly HashSet<object> _running = new HashSet<object>();
    private bool _stopped;

    public PageRenderer()
    {
        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "ObreVia page renderer",
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    /// <summary>
    /// What the screen is asking for. Replaced wholesale on every call.
    /// </summary>
    public void SetForeground(List<RenderJob> jobs)
    {
        lock (_gate)
        {
            _foreground = jobs;
        }
        // Set outside the lock. A signal that arrives while the loop is busy is kept by the
        // AutoResetEvent, so the next wait returns at once.
        _signal.Set();
    }

    /// <summary>
    /// Speculative fill, only ever taken when nothing foreground is waiting.
    /// </summary>
    public void SetBackground(List<RenderJob> jobs)
    {
        lock (_gate)
        {
            _background = jobs;
        }
        _signal.Set();
    }

    public bool IsRunning(object key)
    {
        lock (_gate)
        {
            return _running.Contains(key);
        }
    }

    private void Loop()
    {
        while (true)
        {
            RenderJob? job = null;
            lock (_gate)
            {
                if (_stopped)
                {
                    return;
                }
                // Foreground is always taken before background. Within each list, order is first
                // to last, and Priority is not read here.
                job = Take(_foreground) ?? Take(_background);
                if (job is not null)
                {
                    // The key is marked as running under the same lock as the take, so IsRunning
                    // never sees a gap between queued and running.
                    _running.Add(job.Key);
                }
            }

            if (job is null)
            {
                _signal.WaitOne();
                continue;
            }

            Bitmap? result = null;
            try
            {
                result = job.Work();
            }
            catch
            {
                // A page that cannot be drawn comes back as no picture, never as an error dialog.
            }

            lock (_gate)
            {
                _running.Remove(job.Key);
            }

            // Checked after drawing so that nothing is posted once the renderer is disposed. The
            // bitmap from such a job is simply dropped.
            if (_stopped)
            {
                return;
            }
            // Done always runs on the interface thread, and may receive null when the work failed
            // or drew nothing.
            _ui.Post(() => job.Done(result), Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private static RenderJob? Take(List<RenderJob> jobs)
    {
        if (jobs.Count == 0)
        {
            return null;
        }
        var job = jobs[0];
        jobs.RemoveAt(0);
        return job;
    }

    /// <summary>
    /// Copies rendered pixels into an opaque BGRA bitmap at 96 DPI.
    /// </summary>
    public static unsafe Bitmap? Bitmap(PixelBuffer? pixels)
    {
        if (pixels is null)
        {
            return null;
        }
        // The pixels are copied into the new bitmap while the array is pinned, so the buffer is
        // free again once this returns.
        fixed (byte* data = pixels.Data)
        {
            return new Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque,
                (IntPtr)data, new Avalonia.PixelSize(pixels.Width, pixels.Height),
                new Avalonia.Vector(96, 96), pixels.Stride);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Clearing the queues means at most the job already running finishes, and its result
            // is never delivered.
            _stopped = true;
            _foreground = new List<RenderJob>();
            _background = new List<RenderJob>();
        }
        _signal.Set();
    }
}
