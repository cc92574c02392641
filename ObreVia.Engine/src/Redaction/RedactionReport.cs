namespace ObreVia.Engine.Redaction;

/// <summary>What a session did. The numbers are what went away, not what the areas covered on screen.</summary>
public sealed class RedactionReport
{
	public int Areas { get; set; }

	public int CharactersRemoved { get; set; }

	public int ImagesChanged { get; set; }

	/// <summary>Vector drawing removed whole: its path or its shading was inside an area.</summary>
	public int PathsRemoved { get; set; }

	/// <summary>Vector drawing cut along an area, outside it, still there.</summary>
	public int PathsCut { get; set; }

	public int FormsChanged { get; set; }

	/// <summary>Annotations whose rectangle was touched, removed entirely with their pop-up notes.</summary>
	public int AnnotationsRemoved { get; set; }

	public int FieldsRemoved { get; set; }

	public int SignaturesRemoved { get; set; }

	public int PagesFlattened { get; set; }

	/// <summary>
	/// Appears in ToString only when true.
	/// </summary>
	public bool HiddenInformationRemoved { get; set; }

	/// <summary>
	/// Every count is printed, zeros included. Only the hidden-information clause is left out, when
	/// false.
	/// </summary>
	public override string ToString() =>
		$"{Areas} areas: {CharactersRemoved} characters, {ImagesChanged} images, {PathsRemoved} paths removed and {PathsCut} cut, "
		+ $"{FormsChanged} forms, {AnnotationsRemoved} annotations, {FieldsRemoved} fields, {SignaturesRemoved} signatures"
		+ $", {PagesFlattened} pages flattened" + (HiddenInformationRemoved ? ", hidden information" : "");
}
