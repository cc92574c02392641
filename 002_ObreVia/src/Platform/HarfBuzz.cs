namespace ObreVia.Platform;

/// <summary>
/// HarfBuzz loading, with flags RTLD_NOW|RTLD_DEEPBIND.
/// </summary>
internal static class HarfBuzz
{
    /// <summary>
    /// glibc dlopen flag values; RtldNow | RtldDeepBind gives 0x000A.
    /// </summary>
    private const int RtldNow = 2;
    private const int RtldDeepBind = 0x0008;
}
