using System.Runtime.InteropServices;
using Monitor.ConsoleGuard;

var index = Array.IndexOf(args, "--console-path");
if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
{
    Console.Error.WriteLine("Usage: Monitor.ConsoleGuard --console-path <path-to-Monitor.Console.exe>");
    return 2;
}

var options = ConsoleGuardianOptions.CreateDefault(args[index + 1]);
if (!File.Exists(options.ConsoleExecutablePath))
{
    Console.Error.WriteLine($"Console executable not found: {options.ConsoleExecutablePath}");
    return 1;
}

using var cancellation = new CancellationTokenSource();
// Ctrl+C and SIGTERM end the guarding loop cleanly instead of killing the process mid-wait.
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

await new ConsoleGuardian(options).RunAsync(cancellation.Token);
return 0;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    cancellation.Cancel();
}
