using Avalonia.Input;

namespace ObreVia.Viewer;

/// <summary>The cursors the view uses, made once from <see cref="StandardCursorType"/>.</summary>
static class Cursors {
   /// <summary>An arrow for the tools that don't place anything.</summary>
   public static readonly Cursor Arrow = new(StandardCursorType.Arrow);
   /// <summary>An I-beam for selecting text.</summary>
   public static readonly Cursor IBeam = new(StandardCursorType.Ibeam);
   /// <summary>A pointing hand for the links.</summary>
   public static readonly Cursor Hand = new(StandardCursorType.Hand);
   /// <summary>A cross for dragging out an area.</summary>
   public static readonly Cursor Cross = new(StandardCursorType.Cross);
   /// <summary>A cross with which to write on a page, its centre at the point clicked.</summary>
   public static readonly Cursor Pen = new(StandardCursorType.Cross);
   /// <summary>A four-way arrow for moving an object.</summary>
   public static readonly Cursor SizeAll = new(StandardCursorType.SizeAll);
   /// <summary>A diagonal two-way arrow for resizing one.</summary>
   public static readonly Cursor SizeNWSE = new(StandardCursorType.TopLeftCorner);
   /// <summary>
   /// A diagonal two-way arrow the other way, for the corners the one above does not fit.
   /// </summary>
   public static readonly Cursor SizeNESW = new(StandardCursorType.TopRightCorner);
}
