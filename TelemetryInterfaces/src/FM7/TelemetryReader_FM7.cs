/*
 * Fills the TelemetryReader hooks for this game's packet type. Populate reads one datagram into
 * the single packet instance and returns race-on, race time and lap. Update writes that instance's
 * values into the telemetry, so both calls act on the latest datagram read.
 */
using System.IO;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces.FM7.Packets;

namespace TelemetryInterfaces.FM7
{
    public class TelemetryReader_FM7 : TelemetryReader
    {
        private FM7_Packet_Telemetry _packet = new FM7_Packet_Telemetry();

        public TelemetryReader_FM7(InterfaceReaderOptions options) : base(options) { }

        protected override int PacketSize { get { return FM7_Packet_Telemetry._PACKET_SIZE_; } }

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
