namespace ObreVia.Recognition;

/// <summary>
/// How far text recognition has come: <see cref="Done"/> of <see cref="Total"/> pages read, and
/// whether the user has asked it to stop. A new record replaces the old one at each step, so a
/// reader holding one sees a consistent state.
/// </summary>
public sealed record RecognitionProgress(int Done, int Total, bool IsCancelled);
