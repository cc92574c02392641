using System.Runtime.InteropServices;

namespace ObreVia.Platform;

/// <summary>
/// HarfBuzz loading, with flags RTLD_NOW|RTLD_DEEPBIND.
/// </summary>
/// <remarks>
/// libHarfBuzzSharp carries its own HarfBuzz. Loaded in the ordinary way, its calls can bind to the
/// system's libharfbuzz that the desktop's libraries bring in, which is a different version; with
/// DEEPBIND the library resolves its symbols in itself first. Once loaded, the managed HarfBuzzSharp
/// finds this copy.
/// </remarks>
internal static partial class HarfBuzz
{
    /// <summary>
    /// glibc dlopen flag values; RtldNow | RtldDeepBind gives 0x000A.
    /// </summary>
    private const int RtldNow = 2;
    private const int RtldDeepBind = 0x0008;

    private const string Library = "libHarfBuzzSharp.so";

    [LibraryImport("libc", EntryPoint = "dlopen", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint DlOpen(string path, int flags);

    /// <summary>Loads the app's own libHarfBuzzSharp, if it is beside the app; otherwise nothing happens.</summary>
    public static void LoadOwnCopy()
    {
        if (!OperatingSystem.IsLinux()) return;
        string architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        foreach (string path in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, Library),
                     Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-" + architecture, "native", Library),
                 })
        {
            if (File.Exists(path))
            {
                DlOpen(path, RtldNow | RtldDeepBind);
                return;
            }
        }
    }
}
