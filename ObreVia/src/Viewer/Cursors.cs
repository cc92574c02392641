/*
 * Shared cursor instances are created once when the class is first used, so callers can reuse them
 * instead of building new cursor objects.
 */
using Avalonia.Input;

namespace ObreVia.Viewer;

internal static class Cursors
{
	public static readonly Avalonia.Input.Cursor Arrow = new Avalonia.Input.Cursor(StandardCursorType.Arrow);

	public static readonly Avalonia.Input.Cursor IBeam = new Avalonia.Input.Cursor(StandardCursorType.Ibeam);

	public static readonly Avalonia.Input.Cursor Hand = new Avalonia.Input.Cursor(StandardCursorType.Hand);

	public static readonly Avalonia.Input.Cursor Cross = new Avalonia.Input.Cursor(StandardCursorType.Cross);

	/// <summary>
	/// Pen uses the same cross shape as Cross but is a separate instance.
	/// </summary>
	public static readonly Avalonia.Input.Cursor Pen = new Avalonia.Input.Cursor(StandardCursorType.Cross);

	public static readonly Avalonia.Input.Cursor SizeAll = new Avalonia.Input.Cursor(StandardCursorType.SizeAll);

	/// <summary>
	/// SizeNWSE and SizeNESW use the top-left and top-right corner shapes.
	/// </summary>
	public static readonly Avalonia.Input.Cursor SizeNWSE = new Avalonia.Input.Cursor(StandardCursorType.TopLeftCorner);

	public static readonly Avalonia.Input.Cursor SizeNESW = new Avalonia.Input.Cursor(StandardCursorType.TopRightCorner);
}
