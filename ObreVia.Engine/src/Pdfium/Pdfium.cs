using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace ObreVia.Engine.Pdfium;

/// <summary>
/// The one gate every pdfium call goes through. pdfium is not thread-safe, so calls are run one at
/// a time, on the calling thread, under a process-wide lock. The lock is re-entrant: a body may
/// call <see cref="Run(Action)"/> again. Exceptions thrown by a body reach the caller unchanged.
/// The library is started the first time the gate is used.
/// </summary>
public static class Pdfium
{
    private static readonly object Gate = new();

    static unsafe Pdfium()
    {
        // Version 2 because the struct holds version 2's fields only: a higher version would have
        // pdfium read past it.
        var config = new FPDF_LIBRARY_CONFIG { Version = 2 };
        Native.FPDF_InitLibraryWithConfig(&config);
    }

    /// <summary>Runs <paramref name="body"/> under the gate, waiting for it.</summary>
    public static void Run(Action body)
    {
        lock (Gate)
        {
            body();
        }
    }

    /// <summary>Runs <paramref name="body"/> under the gate, waiting for it, and returns its value.</summary>
    public static T Run<T>(Func<T> body)
    {
        lock (Gate)
        {
            return body();
        }
    }

    /// <summary>
    /// Runs <paramref name="body"/> only if the gate is free (or already held by this thread):
    /// false at once while pdfium is busy elsewhere, so the UI thread never waits on it.
    /// </summary>
    public static bool TryRun<T>(Func<T> body, [MaybeNullWhen(false)] out T result)
    {
        if (!Monitor.TryEnter(Gate))
        {
            result = default;
            return false;
        }
        try
        {
            result = body();
            return true;
        }
        finally
        {
            Monitor.Exit(Gate);
        }
    }

    /// <summary>
    /// A UTF-16LE string read with pdfium's two-call pattern: <paramref name="call"/> gets a null
    /// buffer and 0 and returns the byte length with the NUL, then gets a buffer of that length.
    /// Empty, never null, when there is nothing.
    /// </summary>
    public static string ReadWideBytes(Func<nint, uint, uint> call)
    {
        var bytes = Read(call);
        return Terminated(Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1));
    }

    /// <summary>
    /// Like <see cref="ReadWideBytes"/>, for byte strings (URIs, names, dates): ASCII or UTF-8 with a
    /// NUL.
    /// </summary>
    public static string ReadBytes(Func<nint, uint, uint> call)
        => Terminated(Encoding.UTF8.GetString(Read(call)));

    private static unsafe byte[] Read(Func<nint, uint, uint> call) => Run(() =>
    {
        uint length = call(0, 0);
        if (length == 0)
        {
            return [];
        }
        var buffer = new byte[length];
        uint written;
        fixed (byte* pointer = buffer)
        {
            written = call((nint)pointer, length);
        }
        // A value that changed between the calls is cut to what the buffer holds.
        return written < length ? buffer[..(int)written] : buffer;
    });

    /// <summary>The text up to its first NUL.</summary>
    private static string Terminated(string text)
    {
        int end = text.IndexOf('\0');
        return end < 0 ? text : text[..end];
    }
}
