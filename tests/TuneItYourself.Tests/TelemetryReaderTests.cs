/*
 * Drives each game's telemetry reader with UDP datagrams sent from a local client to the reader's
 * port. Start builds the reader for one game with its options and wires its three events to two
 * queues and a counter. SendAndWait and Status block up to two seconds for the next item, so a
 * datagram that yields no update fails the test. Dispose stops the reader and closes the sending
 * client after each test, which frees the port for the next test in the collection. Race is used
 * as a source of successive datagrams for a game and car.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Game;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces;
using TelemetryInterfaces.CustomEventArgs;
using Xunit;

namespace TuneItYourself.Tests
{
    // The readers all listen on the app's one port, so these tests take turns
    [Collection("Device")]
    public class TelemetryReaderTests : IDisposable
    {
        /// <summary>
        /// Blocking collections let the test thread wait, with a timeout, for items that the event
        /// handlers add.
        /// </summary>
        readonly BlockingCollection<Telemetry> _updates = new BlockingCollection<Telemetry>();
        readonly BlockingCollection<InterfaceStatusEventArgs> _statuses = new BlockingCollection<InterfaceStatusEventArgs>();
        readonly UdpClient _game = new UdpClient();
        int _resets;
        IInterfaceReader _reader;

        void Start(string game)
        {
            // Each game gets different reader options, so the three theory cases also cover PLAY,
            // CaptureRawTelemetry and TcpClient. Any name other than FM8 or FH4 builds the FM7
            // reader.
            _reader = game == "FM8" ? new TelemetryInterfaces.FM8.TelemetryReader_FM8(InterfaceReaderOptions.PLAY)
                : game == "FH4" ? new TelemetryInterfaces.FH4.TelemetryReader_FH4(InterfaceReaderOptions.CaptureRawTelemetry)
                : (IInterfaceReader)new TelemetryInterfaces.FM7.TelemetryReader_FM7(InterfaceReaderOptions.TcpClient);
            _reader.OnUpdateUI += (s, e) => _updates.Add(e.Telemetry);
            _reader.OnInterfaceStatusUpdate += (s, e) => _statuses.Add(e);
            _reader.OnReset += (s, e) => _resets++;
            _reader.Start();
        }

        /// <summary>
        /// Every reader listens on TelemetryReader.Port, so all datagrams go there on loopback.
        /// </summary>
        void Send(byte[] datagram) => _game.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, TelemetryReader.Port));

        Telemetry SendAndWait(byte[] datagram)
        {
            Send(datagram);
            Assert.True(_updates.TryTake(out Telemetry telemetry, 2000), "no update");
            return telemetry;
        }

        InterfaceStatusEventArgs Status()
        {
            Assert.True(_statuses.TryTake(out InterfaceStatusEventArgs status, 2000), "no status");
            return status;
        }

        public void Dispose()
        {
            _reader?.Stop();
            _game.Dispose();
        }

        [Theory]
        [InlineData("FM7")]
        [InlineData("FH4")]
        [InlineData("FM8")]
        public void Datagrams_UpdateTelemetryAndTuningResults(string game)
        {
            Start(game);
            // The first status must report the port open before any datagram is sent.
            Assert.True(Status().IsListeningPortOpen);

            var race = new Race(game, Race.DemoCar(game), 60);
            // 601 datagrams are sent in all and each must yield one update; the first comes from
            // near standstill, below 10 km/h.
            Telemetry first = SendAndWait(race.Next()), last = first;
            for (int i = 0; i < 600; i++)
                last = SendAndWait(race.Next());

            Assert.Equal(Race.DemoCar(game).ToString(), last.Car.CarID);
            Assert.Equal(1, last.Player.CurrentLapNum);
            Assert.True(last.Car.SpeedKPH > 100 && first.Car.SpeedKPH < 10);
            Assert.True(last.TuningResults.WasLimiterHit);
            Assert.True(last.TuningResults.NumGears >= 3 && last.TuningResults.PeakHorsePower > 0 && last.TuningResults.TopSpeedKPH > 100);

            // Stopping raises one more status, with the port closed and no error message.
            _reader.Stop();
            var stopped = Status();
            Assert.False(stopped.IsListeningPortOpen);
            Assert.True(string.IsNullOrEmpty(stopped.ErrorMessage));
        }

        [Fact]
        public void DatagramOfAnotherSize_IsIgnored()
        {
            Start("FM7");
            // If the FH4 or FM8 datagrams had yielded updates, one would still be queued after the
            // FM7 update is taken, so the empty queue shows that both were dropped.
            Send(new Race("FH4", 444, 60).Next());
            Send(new Race("FM8", 3035, 60).Next());
            SendAndWait(new Race("FM7", 1247, 60).Next());
            Assert.Empty(_updates);
        }

        [Fact]
        public void RaceTimeGoingBack_ResetsTelemetry()
        {
            Start("FM7");
            var race = new Race("FM7", 1247, 60);
            Telemetry before = null;
            for (int i = 0; i < 300; i++)
                before = SendAndWait(race.Next());
            Assert.Equal(0, _resets);

            // A new race starts again at its beginning, behind the 300 datagrams already sent. The
            // reader resets once, and its top speed restarts below the earlier one.
            Telemetry after = SendAndWait(new Race("FM7", 1247, 60).Next());
            Assert.Equal(1, _resets);
            Assert.True(after.TuningResults.TopSpeedKPH < before.TuningResults.TopSpeedKPH);
        }

        [Fact]
        public void PortInUse_StartThrowsAndReportsTheError()
        {
            // Binding the port first makes Start throw SocketException, and the status event still
            // reports the port closed with an error message.
            using (var other = new UdpClient(new IPEndPoint(IPAddress.Any, TelemetryReader.Port)))
            {
                Assert.Throws<SocketException>(() => Start("FM8"));
                var status = Status();
                Assert.False(status.IsListeningPortOpen);
                Assert.False(string.IsNullOrEmpty(status.ErrorMessage));
            }
        }
    }
}
