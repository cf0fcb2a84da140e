using Microsoft.Extensions.Logging;
using NorriNia.DesktopHost.Capture;

// `--check-media` runs the media self-test (FFmpeg natives, H.264 encode and decode, MfHw probe)
// and exits with its code.
if (args.Contains("--check-media", StringComparer.OrdinalIgnoreCase))
{
    using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole());
    return LabMediaSelfTest.Run(loggerFactory.CreateLogger("DesktopHost"));
}

Console.Error.WriteLine("Usage: NorriNia.DesktopHost --check-media");
return 1;
