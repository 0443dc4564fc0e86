// Stand-in for the racing game: sends its telemetry datagrams to the app's UDP port on 127.0.0.1.
// Options: --game FM7|FH4|FH5|FM8, --port N, --laps N, --car ID, --rate N (datagrams a second of
// game time), --speedup N (runs N times faster than real time).
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Game;

string game = "FM7";
int port = TelemetryInterfaces.TelemetryReader.Port, laps = 3, rate = 60, car = 0;
double speedup = 1;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string value = args[i + 1];
    switch (args[i])
    {
        case "--game": game = value.ToUpperInvariant(); break;
        case "--port": port = int.Parse(value); break;
        case "--laps": laps = int.Parse(value); break;
        case "--car": car = int.Parse(value); break;
        case "--rate": rate = int.Parse(value); break;
        case "--speedup": speedup = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
    }
}
if (game != "FM7" && game != "FH4" && game != "FH5" && game != "FM8" || args.Length % 2 != 0)
{
    Console.Error.WriteLine("usage: Game [--game FM7|FH4|FH5|FM8] [--port N] [--laps N] [--car ID] [--rate N] [--speedup N]");
    return 1;
}
if (car == 0) car = Race.DemoCar(game);

var race = new Race(game, car, rate);
var target = new IPEndPoint(IPAddress.Loopback, port);
using var udp = new UdpClient();
Console.WriteLine($"{game}, car {car}: sending {rate} datagrams/s to {target}, {laps} laps");

var clock = Stopwatch.StartNew();
for (long n = 1; race.Laps < laps; n++)
{
    int lap = race.Laps;
    byte[] datagram = race.Next();
    udp.Send(datagram, datagram.Length, target);
    if (race.Laps != lap) Console.WriteLine($"Lap {race.Laps}: {race.LastLapTime:0.000} s");

    int wait = (int)(n * 1000 / (rate * speedup) - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}
return 0;
