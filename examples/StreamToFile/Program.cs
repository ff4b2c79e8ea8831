// Transmeton një monitor në një skedar: kokë VideoSender + H.264 Annex-B për çdo kuadër.
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Desktop.Encoding;
using NorvoRio.Remote.Desktop.Hosting;

// This text is printed at start, for unknown input, and for "monitor" or "fps" without a valid
// number.
const string Commands = "Komandat: monitors | monitor N | key | pause | resume | fps N | stats | quit";

if (args.Length < 1)
{
    Console.WriteLine("Përdorimi: StreamToFile <skedari> [monitori]");
    return 1;
}

foreach (var (name, hardware, vendor) in H264Encoder.ListEncoders())
    Console.WriteLine($"Kodues: {name}, {(hardware ? "harduerik" : "softuerik")}, vendor 0x{vendor:x4}");

// File.Create overwrites an existing file. The sender starts with a target of 4,000,000 bps.
var file = File.Create(args[0]);
var sender = new VideoSender(file, 4_000_000);
CursorUpdate? cursor = null;
// The callback reports a cursor shape only when one arrives, but it keeps every update so "stats"
// can show the last position. The monitor index defaults to 0, and int.Parse throws on a
// non-numeric second argument.
var streamer = new HostStreamer(sender, update =>
{
    if (update.Shape is { } shape)
        Console.WriteLine($"Kursor i ri: {shape.Width}x{shape.Height}, pika {shape.HotX},{shape.HotY}");
    cursor = update;
}, args.Length > 1 ? int.Parse(args[1]) : 0, Console.WriteLine);
// A null message is printed as a fixed text.
streamer.CaptureBlocked += message => Console.WriteLine($"Kapja e bllokuar: {message ?? "jo më"}");

Console.WriteLine(Commands);
string? line;
// The loop also ends at end of input, when ReadLine returns null.
while ((line = Console.ReadLine()) is not null && line.Trim() != "quit")
{
    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    int n = 0;
    // hasN is false for a missing or non-numeric second word. For example, "fps abc" falls to the
    // default case and reprints the commands.
    bool hasN = parts.Length > 1 && int.TryParse(parts[1], out n);
    // An empty line gives no words, so FirstOrDefault returns null and the default case runs.
    switch (parts.FirstOrDefault())
    {
        case "monitors": Console.WriteLine($"Monitorë: {streamer.MonitorList.Count}, aktivi: {streamer.ActiveMonitor}"); break;
        case "monitor" when hasN: streamer.SelectMonitor(n); break;
        case "key": streamer.RequestKeyFrame(); break;
        case "pause": streamer.SetPaused(true); break;
        case "resume": streamer.SetPaused(false); break;
        case "fps" when hasN: streamer.SetMaxFps(n); break;
        case "stats":
            // With no cursor update yet, the coordinates print empty and the cursor shows as
            // hidden.
            Console.WriteLine($"{streamer.EncoderName}, {streamer.Width}x{streamer.Height}, {streamer.Fps:0.0} fps, kodimi {streamer.EncodeMs:0.0} ms, " +
                              $"{sender.TargetBitrate} bps, kursori {cursor?.X},{cursor?.Y} {(cursor?.Visible == true ? "i dukshëm" : "i fshehur")}");
            break;
        default: Console.WriteLine(Commands); break;
    }
}

streamer.Dispose();
// The length is read before the file is disposed, because FileStream.Length throws once the stream
// is disposed.
long written = file.Length;
file.Dispose();
Console.WriteLine($"U shkruan {written} bajt në {args[0]}.");
// The program returns 0 here, while the usage error returns 1.
return 0;
