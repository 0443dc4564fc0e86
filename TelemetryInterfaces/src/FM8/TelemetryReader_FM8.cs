/*
 * Adapts this game's datagram and adds lap bookkeeping that the packet lacks. Each Update compares
 * the packet's lap number with the last one seen and records the distance at which a lap began.
 * Once a full lap has been seen, it also records the track length. It then passes a fixed player
 * name, that length and the lap start distance to the packet's Update.
 */
using System.IO;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces.FM8.Packets;

namespace TelemetryInterfaces.FM8
{
    public class TelemetryReader_FM8 : TelemetryReader
    {
        private const string _playerName = "Player";

        private FM8_Packet_Telemetry _packet = new FM8_Packet_Telemetry();

        private int _lapNumber;
        private float _distanceAtLapStart;
        private decimal _trackLength;

        public TelemetryReader_FM8(InterfaceReaderOptions options) : base(options) { }

        protected override int PacketSize { get { return FM8_Packet_Telemetry._PACKET_SIZE_; } }

        protected override (bool isRaceOn, float raceTime, int lapNumber) Populate(BinaryReader r)
        {
            _packet.Populate(r);
            return (_packet.IsRaceOn, _packet.CurrentRaceTime, _packet.LapNumber);
        }

        protected override void Update(Telemetry telemetry)
        {
            // The game gives the distance since the start only: a lap starts where the lap number
            // changed, and a whole lap's distance is the track's length
            if (_packet.LapNumber != _lapNumber)
            {
                // Skips the first change away from lap 0 and any change where the distance did not
                // grow. E.g. lap 2 starting at 5200 after lap 1 began at 1700 gives a length of
                // 3500; until then the length stays 0.
                if (_lapNumber > 0 && _packet.DistanceTraveled > _distanceAtLapStart)
                    _trackLength = (decimal)(_packet.DistanceTraveled - _distanceAtLapStart);
                _distanceAtLapStart = _packet.DistanceTraveled;
                _lapNumber = _packet.LapNumber;
            }

            _packet.Update(telemetry, _playerName, _trackLength, _distanceAtLapStart);
        }
    }
}
