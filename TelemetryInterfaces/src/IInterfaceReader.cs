using System;

namespace TelemetryInterfaces
{
    /// <summary>
    /// How a page uses a reader. Every reader listens the same way, on TelemetryReader.Port.
    /// </summary>
    public enum InterfaceReaderOptions
    {
        PLAY = 0,
        TcpClient = 1,
        CaptureRawTelemetry = 2,
    }

    /// <summary>
    /// Receives the game's telemetry datagrams. Events are raised on the reader's own thread.
    /// </summary>
    public interface IInterfaceReader
    {
        event EventHandler<CustomEventArgs.InterfaceStatusEventArgs> OnInterfaceStatusUpdate;
        event EventHandler OnReset;
        event EventHandler<TelemetryUpdatedEventArgs> OnUpdateUI;

        /// <summary>
        /// Opens the listening port; throws when it cannot be opened.
        /// </summary>
        void Start();
        void Stop();
    }

    public class TelemetryUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// A copy of the telemetry after the datagram, which the reader no longer changes.
        /// </summary>
        public TelemetryEngine.Telemetry.Telemetry Telemetry { get; private set; }

        public TelemetryUpdatedEventArgs(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            Telemetry = telemetry;
        }
    }
}
