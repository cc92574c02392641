using Tmds.DBus.Protocol;

namespace ObreVia.Platform;

/// <summary>A D-Bus body writer.</summary>
public delegate void BodyWriter(ref MessageWriter writer);
