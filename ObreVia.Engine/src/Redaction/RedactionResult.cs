namespace ObreVia.Engine.Redaction;

/// <summary>A verified, rehearsed output: the file to replace the open one, and what was done.</summary>
public sealed record RedactionResult(byte[] Data, RedactionReport Report)
{
	/// <summary>How many areas the session removed; the same as the report's.</summary>
	public int Areas => Report.Areas;
}

/// <summary>
/// A session that must not produce a file says so, and says why. The reasons are of two different kinds: one the user gets back and has
/// to fix, another that means the document looks like one this program cannot be trusted with.
/// </summary>
public sealed class RedactionException(RedactionException.Reason kind, string message) : Exception(message)
{
	/// <summary>
	/// Separates the two kinds of reason without reading the message. See Reason for which one the
	/// user can fix.
	/// </summary>
	public Reason Kind { get; } = kind;

	/// <summary>
	/// Each value belongs to one side of the summary above: for the user to fix, or not to be
	/// trusted.
	/// </summary>
	public enum Reason
	{
		/// <summary>Text that was marked to go was still there when the file was read back.</summary>
		TextRemains,

		/// <summary>Encrypted, damaged, half-written or otherwise not something this can redact safely.</summary>
		Failed,

		/// <summary>
		/// Content under a mark that cannot be cut without guessing where it lies. The redactor flattens that page and runs
		/// again, so this reason does not reach the caller.
		/// </summary>
		Unsafe,
	}
}
