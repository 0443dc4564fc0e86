/*
 * Parses a fixed-size 308-byte race data packet and copies its values into a Telemetry object.
 * Populate reads the base header, then each field in wire order into private floats and strings,
 * and finally checks that the stream held exactly this packet. Update then pushes track details,
 * world and personal best timings and the session length into the telemetry, so it should run only
 * after Populate.
 */
using System;
using System.IO;

using TelemetryEngine.Telemetry;
using TelemetryInterfaces.PCARS2.Helpers;

namespace TelemetryInterfaces.PCARS2.Packets
{
    // The class for the race data
    public class PCARS2_Packet_sRaceData : PCARS2_PacketBase
    {
        
        /// <summary>
        /// The total is 12 header bytes, 9 floats (36), four 64-byte strings (256), a ushort (2),
        /// an sbyte (1) and 1 padding byte.
        /// </summary>
        private const int _SIZE_ = 308; // 12 for the header size
        
        // Consistent race information
        public Decimal WorldFastestLapTime { get { return (Decimal)sWorldFastestLapTime; } }

        // Race 'My' Information
        private float sWorldFastestLapTime = 0;
        private float sPersonalFastestLapTime = 0;
        private float sPersonalFastestSector1Time = 0;
        private float sPersonalFastestSector2Time = 0;
        private float sPersonalFastestSector3Time = 0;
        private float sWorldFastestSector1Time = 0;
        private float sWorldFastestSector2Time = 0;
        private float sWorldFastestSector3Time = 0;
        private float sTrackLength = 0;
        public string sTrackLocation { get; private set; } = "";
        public string sTrackVariation { get; private set; } = "";
        public string sTranslatedTrackLocation { get; private set; } = "";
        public string sTranslatedTrackVariation { get; private set; } = "";
        private ushort sLapsTimeInEvent = 0;
        public sbyte EnforcedPitStopLap { get; private set; } = 0;

        public Decimal PersonalFastestLapTime { get { return (Decimal)sPersonalFastestLapTime; } }
        public Decimal PersonalFastestSector1Time { get { return (Decimal)sPersonalFastestSector1Time; } }
        public Decimal PersonalFastestSector2Time { get { return (Decimal)sPersonalFastestSector2Time; } }
        public Decimal PersonalFastestSector3Time { get { return (Decimal)sPersonalFastestSector3Time; } }
        public Decimal WorldFastestSector1Time { get { return (Decimal)sWorldFastestSector1Time; } }
        public Decimal WorldFastestSector2Time { get { return (Decimal)sWorldFastestSector2Time; } }
        public Decimal WorldFastestSector3Time { get { return (Decimal)sWorldFastestSector3Time; } }

        public Decimal TrackLength { get { return (Decimal)sTrackLength; } }
        /// <summary>
        /// The top bit of sLapsTimeInEvent marks a timed session, and the low 15 bits hold either a
        /// lap count or a duration in 5-minute units. For example, 0x8006 gives a timed session
        /// with 0 laps and 30 minutes, while 0x000A gives 10 laps and 0 minutes.
        /// </summary>
        public bool IsTimedSession { get { return (sLapsTimeInEvent & 0x8000) > 0; } }
        public ushort NumLaps { get { return IsTimedSession ? (ushort)0 : (ushort)(sLapsTimeInEvent & 0x7FFF); } }
        public Int32 SessionDurationMins { get { return IsTimedSession ? (ushort)(sLapsTimeInEvent & 0x7FFF) * 5 : 0; } }

        public void Populate(BinaryReader r)
        {
            this.PopulateHeader(r);

            // The header read must consume exactly 12 bytes from the stream's start, so the stream
            // has to begin at position 0 with this packet.
            if (r.BaseStream.Position != 12) throw new Exception("PCARS2_Packet_sRaceData(r): Unexpected stream position, expected header to have been read!");

            // Consistent race information
            sWorldFastestLapTime = r.ReadSingle();

            // Race 'My' Information
            sPersonalFastestLapTime = r.ReadSingle();
            sPersonalFastestSector1Time = r.ReadSingle();
            sPersonalFastestSector2Time = r.ReadSingle();
            sPersonalFastestSector3Time = r.ReadSingle();
            sWorldFastestSector1Time = r.ReadSingle();
            sWorldFastestSector2Time = r.ReadSingle();
            sWorldFastestSector3Time = r.ReadSingle();
            sTrackLength = r.ReadSingle();
            // Each track string is a fixed 64-byte field passed through CleanString.
            sTrackLocation = PCARS2_StringHelper.CleanString(r.ReadBytes(64));
            sTrackVariation = PCARS2_StringHelper.CleanString(r.ReadBytes(64));
            sTranslatedTrackLocation = PCARS2_StringHelper.CleanString(r.ReadBytes(64));
            sTranslatedTrackVariation = PCARS2_StringHelper.CleanString(r.ReadBytes(64));
            sLapsTimeInEvent = r.ReadUInt16();
            EnforcedPitStopLap = r.ReadSByte();
            r.ReadByte(); // structure padding

            // The length is checked only after all reads, so a stream longer than 308 bytes passes
            // every read and is rejected here.
            if (r.BaseStream.Length != PCARS2_Packet_sRaceData._SIZE_)
                throw new Exception("PCARS2_Struct_sRaceData(r): Unexpected stream length!");

            if (r.BaseStream.Position != PCARS2_Packet_sRaceData._SIZE_)
                throw new Exception("PCARS2_Struct_sRaceData(r): Unexpected stream position!");
        }
        public void Update(Telemetry telemetry)
        {
            telemetry.Track.TrackLength = TrackLength;
            telemetry.Track.TrackName = sTrackLocation;
            telemetry.Track.VariationName = sTrackVariation;
            telemetry.SessionInfo.WorldBest.UpdateTiming((byte)0, WorldFastestLapTime, WorldFastestSector1Time, WorldFastestSector2Time, WorldFastestSector3Time, false);
            telemetry.SessionInfo.PersonalBest.UpdateTiming((byte)0, PersonalFastestLapTime, PersonalFastestSector1Time, PersonalFastestSector2Time, PersonalFastestSector3Time, false);
            // Because of the flag split, at most one of SessionNumLaps and SessionDurationMins is
            // nonzero.
            telemetry.SessionInfo.SessionNumLaps = (int)NumLaps;
            telemetry.SessionInfo.SessionDurationMins = SessionDurationMins;
            telemetry.SessionInfo.EnforcedPitStopLap = (int)EnforcedPitStopLap;
        }
    }
}
