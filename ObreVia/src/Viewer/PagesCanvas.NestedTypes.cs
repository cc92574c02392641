/*
 * Nested types for the pages canvas. The Drag records describe which pointer gesture is in
 * progress. PageTextBox is a text box placed over a page that carries the page, origin, point size
 * and ink for the text being typed.
 */
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Text;
using ObreVia.MarkupTools;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas
{
	private abstract partial record Drag
	{
		public sealed partial record DrawingShape : Drag;

		/// <summary>
		/// Positional record properties are init-only, so a changed Current means a new record
		/// instead of a mutation.
		/// </summary>
		public sealed record PlacingBox(int Page, PdfPoint Start, PdfPoint Current) : Drag;

		public sealed record RedactingText(int Page, int Anchor) : Drag;

		public sealed record RedactingArea(int Page, PdfPoint Start, PdfPoint Current) : Drag;

		public sealed record Form(int Page) : Drag;
	}

	private sealed class PageTextBox : TextBox
	{
		/// <summary>
		/// Reporting TextBox as the style key makes Avalonia apply the standard TextBox theme to
		/// this subclass.
		/// </summary>
		protected override Type StyleKeyOverride => typeof(TextBox);

		/// <summary>
		/// Because these members are required, the object initializer must set page, origin, size
		/// and ink.
		/// </summary>
		public required int Page { get; init; }

		public required PdfPoint Origin { get; init; }

		public required double PointSize { get; init; }

		public required Rgba Ink { get; init; }

		/// <summary>
		/// This stays null unless the box edits an existing annotation.
		/// </summary>
		public PageAnnotation? Replacing { get; init; }
	}
}
