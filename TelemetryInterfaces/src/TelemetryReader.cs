using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces.CustomEventArgs;

namespace TelemetryInterfaces
{
    /// <summary>
    /// Listens on one UDP port for one game's datagrams. Each datagram of the game's size updates
    /// the telemetry and its tuning results, and a copy goes out through OnUpdateUI.
    /// </summary>
    public abstract class TelemetryReader : IInterfaceReader
    {
        /// <summary>
        /// The UDP port the game must send its data to.
        /// </summary>
        public const int Port = 5300;

        public event EventHandler<InterfaceStatusEventArgs> OnInterfaceStatusUpdate;
        public event EventHandler OnReset;
        public event EventHandler<TelemetryUpdatedEventArgs> OnUpdateUI;

        protected InterfaceReaderOptions Options { get; private set; }

        private Telemetry _telemetry = new Telemetry();
        private UdpClient _udpClient;
        private Thread _thread;
        private volatile bool _stopping;

        private float _lastRaceTime;
        private int _lastLapNumber;

        protected TelemetryReader(InterfaceReaderOptions options)
        {
            Options = options;
        }

        protected abstract int PacketSize { get; }

        /// <summary>
        /// Reads one datagram of PacketSize bytes; gives back whether the race is on, and its race
        /// time and lap number.
        /// </summary>
        protected abstract (bool isRaceOn, float raceTime, int lapNumber) Populate(BinaryReader r);

        protected abstract void Update(Telemetry telemetry);

        public void Start()
        {
            try
            {
                _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
            }
            catch (SocketException ex)
            {
                OnInterfaceStatusUpdate?.Invoke(this, new InterfaceStatusEventArgs(false, ex.Message));
                throw;
            }

            _stopping = false;
            _thread = new Thread(ReceiveLoop) { IsBackground = true, Name = GetType().Name };
            _thread.Start(_udpClient);

            OnInterfaceStatusUpdate?.Invoke(this, new InterfaceStatusEventArgs(true));
        }

        public void Stop()
        {
            if (_udpClient == null)
                return;

            // Closing the socket ends the blocking receive; the loop sees _stopping and ends quietly
            _stopping = true;
            _udpClient.Close();
            _thread.Join();
            _udpClient = null;

            OnInterfaceStatusUpdate?.Invoke(this, new InterfaceStatusEventArgs(false));
        }

        private void ReceiveLoop(object udpClient)
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] datagram = ((UdpClient)udpClient).Receive(ref remote);

                    // Another game's (or another version's) datagram is ignored
                    if (datagram.Length == PacketSize)
                        Process(datagram);
                }
            }
            catch (Exception ex)
            {
                if (!_stopping)
                    OnInterfaceStatusUpdate?.Invoke(this, new InterfaceStatusEventArgs(false, ex.Message));
            }
        }

        private void Process(byte[] datagram)
        {
            var (isRaceOn, raceTime, lapNumber) = Populate(new BinaryReader(new MemoryStream(datagram)));

            // Race time or lap going back while racing means the session was restarted
            if (isRaceOn)
            {
                if (raceTime < _lastRaceTime || lapNumber < _lastLapNumber)
                {
                    _telemetry = new Telemetry();
                    OnReset?.Invoke(this, EventArgs.Empty);
                }
                _lastRaceTime = raceTime;
                _lastLapNumber = lapNumber;
            }

            Update(_telemetry);
            _telemetry.TuningResults.Update(_telemetry);

            // The pages read the telemetry later on the UI thread, so they get a copy
            OnUpdateUI?.Invoke(this, new TelemetryUpdatedEventArgs((Telemetry)_telemetry.Clone()));
        }
    }
}
