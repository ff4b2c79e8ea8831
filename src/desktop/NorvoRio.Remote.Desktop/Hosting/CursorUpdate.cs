/*
 * Holds one cursor change: optional new shape, visibility and position.
 */
using NorvoRio.Remote.Desktop.Capture;
namespace NorvoRio.Remote.Desktop.Hosting;
public sealed record CursorUpdate(PointerShape? Shape, bool Visible, int X, int Y);
