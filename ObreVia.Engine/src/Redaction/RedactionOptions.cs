namespace ObreVia.Engine.Redaction;

/// <summary>What else the session removes from the file, not on the pages.</summary>
public sealed record RedactionOptions
{
	/// <summary>
	/// The half of "delete" that the pages cannot show. Removes embedded files (attachment contents and every mention in the NAMES
	/// tree), every annotation's text (even those the areas did not cover), document properties, metadata, XMP packets, the
	/// interactive form, digital signatures, fields, incremental edit history and unreachable leftovers.
	/// </summary>
	public bool RemoveHiddenInformation { get; init; }
}
