/*
 * Holds one recent entry's path, name, folder and optional thumbnail bitmap.
 */
using Avalonia.Media.Imaging;

namespace ObreVia.Home;

public sealed record RecentItem(string Path, string Name, string Folder, Bitmap? Thumbnail);
