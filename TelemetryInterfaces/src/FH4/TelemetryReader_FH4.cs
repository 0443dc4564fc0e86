/*
 * Adapts a fixed-size game datagram to the shared TelemetryReader. PacketSize gives the byte
 * count. Populate parses a datagram into one reused packet and returns its race-on flag, race time
 * and lap number. Update copies that same packet into a Telemetry object, so it reflects the most
 * recent Populate.
 */
using System.IO;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces.FH4.Packets;

namespace TelemetryInterfaces.FH4
{
    /// <summary>
    /// Reads FH4 and FH5, which send the same datagram.
    /// </summary>
    public class TelemetryReader_FH4 : TelemetryReader
    {
        private FH4_Packet_Telemetry _packet = new FH4_Packet_Telemetry();

        public TelemetryReader_FH4(InterfaceReaderOptions options) : base(options) { }

        protected override int PacketSize { get { return FH4_Packet_Telemetry._PACKET_SIZE_; } }

        protected override (bool isRaceOn, float raceTime, int lapNumber) Populate(BinaryReader r)
        {
            _packet.Populate(r);
            return (_packet.IsRaceOn, _packet.CurrentRaceTime, _packet.LapNumber);
        }

        protected override void Update(Telemetry telemetry)
        {
            _packet.Update(telemetry);
        }
    }
}
