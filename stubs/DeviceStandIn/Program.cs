// Stands in for the field devices: for each loopback address on the command line it plays a
// TAS-IO 233R module (Modbus TCP, port 10123) and a KVM web endpoint (HTTP, port 80), so the
// service can run without them. A line "<address> <ai1> <ai2> <ai3>" on stdin sets that module's
// AI voltages in millivolts.
using System.Net;
using DeviceStandIn;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: DeviceStandIn <address>... (e.g. 127.0.0.2 127.0.0.3)");
    return 2;
}

var modules = new Dictionary<IPAddress, TasIoStandIn>();
foreach (var address in args.Select(IPAddress.Parse))
{
    var module = new TasIoStandIn(address);
    module.Start();
    modules[address] = module;
    var endpoint = new KvmStandIn(address);
    endpoint.Start();
    Console.WriteLine($"{address}: TAS-IO on port {module.Port}, KVM on port {endpoint.Port}");
}

Console.WriteLine("Type \"<address> <ai1> <ai2> <ai3>\" to set voltages in mV; Ctrl+C stops.");
while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 4
        && IPAddress.TryParse(parts[0], out var address)
        && modules.TryGetValue(address, out var module)
        && ushort.TryParse(parts[1], out var ai1)
        && ushort.TryParse(parts[2], out var ai2)
        && ushort.TryParse(parts[3], out var ai3))
    {
        module.SetValues(ai1, ai2, ai3);
        Console.WriteLine($"{address}: AI1={ai1} AI2={ai2} AI3={ai3} mV");
    }
    else
    {
        Console.WriteLine("? expected \"<address> <ai1> <ai2> <ai3>\" for a module started above");
    }
}

// Without stdin (or after it ends) the devices keep running until Ctrl+C ends the process.
await Task.Delay(Timeout.Infinite);
return 0;
