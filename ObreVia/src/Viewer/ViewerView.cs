namespace ObreVia.Viewer;

/// <summary>One resize handle: a corner of the selection frame.</summary>
public enum Handle { TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>How the view fits the document.</summary>
public enum ZoomMode { FitWidth, FitPage, Custom }
