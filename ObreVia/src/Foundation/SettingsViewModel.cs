namespace ObreVia.Foundation;

/// <summary>The window's colour scheme.</summary>
public enum Appearance { System, Light, Dark }

/// <summary>The icon a message box shows.</summary>
public enum MessageBoxImage { None, Information, Question, Warning, Error }

/// <summary>How a newly opened document is zoomed.</summary>
public enum OpenZoom { FitWidth, FitPage, ActualSize }
