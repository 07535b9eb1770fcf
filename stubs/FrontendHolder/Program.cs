// Stand-in for the desktop front end's holder listener: it holds one simulator instance, whose VPLC host
// (Siemens.Simatic.PlcSim.VplcHost64.exe from its own folder) it starts as its child, and answers the holder
// protocol on loopback: one JSON request line per connection (token, command, area, byteOffset, byteCount),
// one JSON reply line; a request whose token is not the session's is refused.
// Usage: FrontendHolder token=<token> [name=PLC_1] [family=s7-1500]; prints {"pid":..,"port":..,"hostPid":..}.
// "release" ends the host and then the holder.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

var options = args.Select(arg => arg.Split('=', 2)).ToDictionary(part => part[0], part => part.Length > 1 ? part[1] : "");
var name = options.GetValueOrDefault("name", "PLC_1");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var id = Guid.NewGuid().ToString();
var host = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Siemens.Simatic.PlcSim.VplcHost64.exe"))
{
    RedirectStandardInput = true,
    RedirectStandardOutput = true
})!;
var hostPort = int.Parse(host.StandardOutput.ReadLine()!);
using var hostClient = new TcpClient();
hostClient.Connect(IPAddress.Loopback, hostPort);
var hostReader = new StreamReader(hostClient.GetStream());
var hostWriter = new StreamWriter(hostClient.GetStream()) { AutoFlush = true };
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
Console.WriteLine(JsonSerializer.Serialize(new { pid = Environment.ProcessId, port = ((IPEndPoint)listener.LocalEndpoint).Port, hostPid = host.Id }, json));
Console.Out.Flush();

while (true)
{
    using var client = listener.AcceptTcpClient();
    var stream = client.GetStream();
    var request = JsonSerializer.Deserialize<JsonElement>(new StreamReader(stream).ReadLine() ?? "{}");
    var command = Text("command");
    var reply = Text("token") != options["token"]
        ? Failure("The holder token does not match this session.")
        : Handle(command);
    new StreamWriter(stream) { AutoFlush = true }.WriteLine(JsonSerializer.Serialize(reply, json));
    if (host.HasExited)
    {
        return;
    }

    string Text(string property) => request.TryGetProperty(property, out var value) ? value.GetString() ?? "" : "";
    uint Number(string property) => request.TryGetProperty(property, out var value) ? value.GetUInt32() : 0;

    object Handle(string command)
    {
        switch (command)
        {
            case "status":
                return Snapshot(Host("state"));
            case "release":
                host.StandardInput.Close();
                host.WaitForExit(5000);
                return Snapshot(("off", null));
            case "power-on":
            case "run":
            case "stop":
                return Snapshot(Host(command));
            case "read-process-value":
            {
                var (area, offset, count) = (Text("area"), Number("byteOffset"), Number("byteCount"));
                var read = Host($"read {area} {offset} {count}");
                if (read.Error is not null)
                {
                    return Failure(read.Error);
                }
                var bytes = Convert.FromHexString(read.Payload);
                var prefix = area == "input" ? "IB" : "QB";
                return new
                {
                    ok = true,
                    processValue = new
                    {
                        area,
                        byteOffset = offset,
                        byteCount = (uint)bytes.Length,
                        valueHex = read.Payload,
                        previousValueHex = (string?)null,
                        addresses = bytes.Select((_, index) => prefix + (offset + index)).ToArray(),
                        displayValues = bytes.Select(value => "16#" + value.ToString("X2")).ToArray(),
                        adapter = "frontend-holder-stand-in",
                        truth = "Read from the process image of the VPLC host this front end holds."
                    }
                };
            }
            default:
                return Failure($"The holder does not handle '{command}'.");
        }
    }
}

(string Payload, string? Error) Host(string request)
{
    hostWriter.WriteLine(request);
    var reply = hostReader.ReadLine()!;
    return reply.StartsWith("ok ") ? (reply[3..], null) : ("", reply[6..]);
}

object Failure(string error) => new { ok = false, error };

object Snapshot((string State, string? Error) result) => result.Error is not null
    ? Failure(result.Error)
    : new
    {
        ok = true,
        instance = new
        {
            id,
            name,
            family = options.GetValueOrDefault("family", "s7-1500"),
            stationName = name,
            powered = result.State != "off",
            runDisabled = result.State != "stop",
            stopDisabled = result.State != "run",
            runStopClass = result.State,
            cardText = $"{name} {result.State.ToUpperInvariant()}"
        }
    };
