using System;

namespace ObreVia.Engine.Redaction;

/// <summary>Thrown when the file could not be verified as redacted.</summary>
public sealed class RedactionNotSafeException : Exception
{
    public RedactionNotSafeException(string detail) : base(detail)
    {
        // The detail is echoed to standard error only when BELSAREL_TRACE is set and non-empty. The
        // exception carries it either way.
        string? trace = Environment.GetEnvironmentVariable("BELSAREL_TRACE");
        if (trace is { Length: > 0 })
        {
            Console.Error.WriteLine("Redaction refused: " + detail);
        }
    }
}
