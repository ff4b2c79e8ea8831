/*
 * Carries one encoded video frame with its key flag, timestamp and size.
 */
namespace NorvoRio.Remote.Desktop.Encoding;

public sealed record EncodedFrame(byte[] Data, bool KeyFrame, long Timestamp100ns, int Width, int Height);
