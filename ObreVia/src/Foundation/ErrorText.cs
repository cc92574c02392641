using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>What went wrong, in words for the user: the engine's error kinds have a text each (<c>Error_*</c>).</summary>
public static class ErrorText
{
    public static string Describe(Exception error) => error switch
    {
        PdfException pdf => Strings.ResourceManager.GetString("Error_" + pdf.Error, Strings.Culture) ?? Strings.Error_OperationFailed,
        FileNotFoundException or DirectoryNotFoundException => Strings.Error_NotFound,
        _ => error.Message,
    };
}
