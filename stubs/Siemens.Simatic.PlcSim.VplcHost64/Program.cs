// Stand-in for the simulator's VPLC runtime host process (Siemens.Simatic.PlcSim.VplcHost64.exe): listens on
// loopback (prints its port first), keeps the CPU's operating state and its input/output process images, and
// answers one text line per request ("ok <payload>" or "error <message>"). Its program copies each input byte
// to the same output byte while the CPU is in RUN. It ends when its stdin closes (the front end that started it).
using System.Net;
using System.Net.Sockets;

var input = new byte[64];
var output = new byte[64];
var state = "off";
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                using var writer = new StreamWriter(stream) { AutoFlush = true };
                while (await reader.ReadLineAsync() is { } line)
                {
                    string reply;
                    lock (input)
                    {
                        reply = Handle(line.Split(' '));
                    }
                    await writer.WriteLineAsync(reply);
                }
            }
        });
    }
});
Console.In.ReadToEnd();

string Handle(string[] request)
{
    switch (request[0])
    {
        case "hello":
            return $"ok vplc-host {Environment.ProcessId}";
        case "state":
            return "ok " + state;
        case "power-on":
            state = state == "off" ? "stop" : state;
            return "ok " + state;
        case "stop":
            state = state == "off" ? state : "stop";
            return "ok " + state;
        case "run":
            if (state == "off")
            {
                return "error The CPU is powered off.";
            }
            state = "run";
            Scan();
            return "ok " + state;
        case "read":
        {
            var image = request[1] switch { "input" => input, "output" => output, _ => null };
            int offset = int.Parse(request[2]), count = int.Parse(request[3]);
            return image is null ? $"error The host keeps no {request[1]} image."
                : offset + count > image.Length ? "error AddressOutOfRange"
                : "ok " + Convert.ToHexString(image, offset, count);
        }
        case "set":
        {
            // set <area> <byte offset> <bit offset, -1 for whole bytes> <bit length> <hex>
            int offset = int.Parse(request[2]), bit = int.Parse(request[3]);
            var value = Convert.FromHexString(request[5]);
            if (request[1] != "Input")
            {
                return "ok InvalidArea";
            }
            if (offset + (bit < 0 ? value.Length : 1) > input.Length)
            {
                return "ok AddressOutOfRange";
            }
            if (bit < 0)
            {
                value.CopyTo(input, offset);
            }
            else
            {
                input[offset] = (byte)((input[offset] & ~(1 << bit)) | ((value[0] & 1) << bit));
            }
            Scan();
            return "ok Success";
        }
        default:
            return $"error Unknown request '{request[0]}'.";
    }
}

void Scan()
{
    if (state == "run")
    {
        input.CopyTo(output, 0);
    }
}
