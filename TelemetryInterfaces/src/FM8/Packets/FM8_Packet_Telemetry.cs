//=====================================================================================================
// FM8 Data Out Spec: https://support.forzamotorsport.net/hc/en-us/articles/21742934024211 ////
//=====================================================================================================

using System;
using System.IO;
using System.Diagnostics;
using TelemetryEngine.Telemetry;
using TelemetryEngine.Extensions;
using static TelemetryEngine.Extensions.MathExtensions;

namespace TelemetryInterfaces.FM8.Packets
{
    public class FM8_Packet_Telemetry
    {
        /// <summary>
        /// Fixed byte length of one packet. Populate rejects any stream of another length. The
        /// reads in Populate add up to exactly this: a 4-byte flag, then 75 four-byte values up to
        /// CurrentRaceTime, a 2-byte lap number, 9 single bytes, 4 wear floats and a 4-byte track
        /// id, giving 331.
        /// </summary>
        public static int _PACKET_SIZE_ = 331;

        /// <summary>
        /// Combined-slip thresholds for the three slip bands in Update, in rising order. A value at
        /// or above tuning_Chassis and below tuning_Diff is the first band. Between tuning_Diff and
        /// tuning_Driver is the second. At or above tuning_Driver is the third. Changing one value
        /// without keeping the order makes bands overlap or leaves gaps.
        /// </summary>
        private const float tuning_Chassis = 1.4f;
        private const float tuning_Diff    = 1.6f;
        private const float tuning_Driver  = 1.9f;
        /// <summary>
        /// Factor for radians to revolutions, roughly 1/(2π). For example, 62.83 rad/s * 0.159155
        /// is about 10 rev/s.
        /// </summary>
        private const double _rad2rev = 0.159155;

        #region Private member variables

        /// =============================================
        /// = Sled Data
        /// =============================================

        // = 4 bytes.
        // Bool to determine if the game has reported the car as “racing”.
        // Useful for knowing if a car was on track or in replays, menus, etc.
        private int _isRaceOn; // 4-byte int

        /// <summary>
        /// Normalized suspension travel from 0 to 1. It is exposed as a percentage and also passed
        /// through unscaled as FM7_SpringTravelRatio.
        /// </summary>
        private float _normalizedSuspensionTravelFrontLeft;
        private float _normalizedSuspensionTravelFrontRight;
        private float _normalizedSuspensionTravelRearLeft;
        private float _normalizedSuspensionTravelRearRight;

        /// <summary>
        /// These four are read from the packet but only passed through. Tyre slip warnings in
        /// Update use the combined-slip fields instead.
        /// </summary>
        private float _tireSlipRatioFrontLeft;
        private float _tireSlipRatioFrontRight;
        private float _tireSlipRatioRearLeft;
        private float _tireSlipRatioRearRight;

        private float _wheelRotationSpeedFrontLeft;
        private float _wheelRotationSpeedFrontRight;
        private float _wheelRotationSpeedRearLeft;
        private float _wheelRotationSpeedRearRight;

        /// <summary>
        /// Read as 4-byte ints. Any value above 0 counts as on the strip.
        /// </summary>
        private int _wheelOnRumbleStripFrontLeft;
        private int _wheelOnRumbleStripFrontRight;
        private int _wheelOnRumbleStripRearLeft;
        private int _wheelOnRumbleStripRearRight;

        /// <summary>
        /// Read to keep the byte offsets right, but not exposed or mapped.
        /// </summary>
        private float _wheelInPuddleDepthFrontLeft;
        private float _wheelInPuddleDepthFrontRight;
        private float _wheelInPuddleDepthRearLeft;
        private float _wheelInPuddleDepthRearRight;

        private float _surfaceRumbleFrontLeft;
        private float _surfaceRumbleFrontRight;
        private float _surfaceRumbleRearLeft;
        private float _surfaceRumbleRearRight;

        private float _tireSlipAngleFrontLeft;
        private float _tireSlipAngleFrontRight;
        private float _tireSlipAngleRearLeft;
        private float _tireSlipAngleRearRight;

        private float _tireCombinedSlipFrontLeft;
        private float _tireCombinedSlipFrontRight;
        private float _tireCombinedSlipRearLeft;
        private float _tireCombinedSlipRearRight;

        /// <summary>
        /// The car ordinal and class also act as "no data" markers. Update writes an empty id
        /// string when either is 0.
        /// </summary>
        private int _carOrdinal;
        private int _carClass;
        private int _carPerformanceIndex;
        /// <summary>
        /// Drivetrain code. Update branches on 0, 1 and 2 and maps code+1 into DriveTrainTypes. Any
        /// other value leaves the slip flags from the previous packet untouched.
        /// </summary>
        private int _drivetrainType;
        private int _numCylinders;
        /// =============================================

        /// =============================================
        /// = Dash Data
        /// =============================================
        ///

        private float _speed;
        private float _power;
        private float _torque;

        private float _tireTempFrontLeft;
        private float _tireTempFrontRight;
        private float _tireTempRearLeft;
        private float _tireTempRearRight;

        private float _boost;
        private float _fuel;

        /// <summary>
        /// Zero-based lap counter from the packet. LapNumber adds one, while LapsCompleted returns
        /// it raw.
        /// </summary>
        private ushort _lapNumber;

        /// <summary>
        /// Pedal bytes run from 0 to 255. The Pct accessors divide by 2.55, so 255 gives 100 and
        /// 128 gives 50 after truncation.
        /// </summary>
        private byte _accel;
        private byte _brake;
        private byte _clutch;
        /// <summary>
        /// Raw gear byte. The Gear accessor maps 0 to -1, keeps 1 to 10, and turns anything above
        /// 10 into 0.
        /// </summary>
        private byte _gear;
        private byte _handBrake;
        /// <summary>
        /// Signed steering from -127 to 127. Dividing by 1.27 gives -100 to 100.
        /// </summary>
        private sbyte _steer;
        private sbyte _normalizedDrivingLine;
        private sbyte _normalizedAIBrakeDifference;

        private float _tireWearFrontLeft; //V1
        private float _tireWearFrontRight; //V1
        private float _tireWearRearLeft; //V1
        private float _tireWearRearRight; //V1

        private int _trackOrdinal; //V1

        //Total of 331 without the extra bytes V2

        // undocumented.
        private byte[] _extra;

        #endregion

        #region Public accessors

        /// =============================================
        /// = Sled Data
        /// =============================================

        // TimeStampMS
        //uint (U32)	Can overflow to 0 eventually
        public uint TimestampMS { get; private set; }
        // EngineMaxRpm
        //float (F32)	
        public float EngineMaxRpm { get; private set; }
        // EngineIdleRpm
        //float (F32)	
        public float EngineIdleRpm { get; private set; }
        // CurrentEngineRpm
        //float (F32)	
        public float CurrentEngineRpm { get; private set; }
        // IsRaceOn  V1
        //s32	= 1 when race is on. = 0 when in menus/race stopped …
        public bool IsRaceOn { get { return _isRaceOn > 0; } }
        // AccelerationX
        //float (F32)	In the car’s local space; X = right, Y = up, Z = forward
        public float AccelerationX { get; private set; }
        // AccelerationY
        //float (F32)	
        public float AccelerationY { get; private set; }
        // AccelerationZ
        //float (F32)	
        public float AccelerationZ { get; private set; }
        // GForceLat
        // AccelerationX * 0.102 (m/s/s to g) float (F32)	In the car’s local space; X = right, Y = up, Z = forward
        public float GForceLat { get { return -AccelerationX * 0.102f; } }
        // GForceLong
        // AccelerationZ * 0.102 (m/s/s to g) float (F32)	In the car’s local space; X = right, Y = up, Z = forward
        public float GForceLong { get { return AccelerationZ * 0.102f; } }
        // VelocityX
        //float (F32)	In the car’s local space; X = right, Y = up, Z = forward
        public float VelocityX { get; private set; }
        // VelocityY
        //float (F32)	
        public float VelocityY { get; private set; }
        // VelocityZ
        //float (F32)	
        public float VelocityZ { get; private set; }
        // AngularVelocityX
        //float (F32)	In the car’s local space; X = pitch, Y = yaw, Z = roll
        public float AngularVelocityX { get; private set; }
        // AngularVelocityY
        //float (F32)	
        public float AngularVelocityY { get; private set; }
        // AngularVelocityZ
        //float (F32)	
        public float AngularVelocityZ { get; private set; }
        // Yaw
        //float (F32)	
        public float Yaw { get; private set; }
        // Pitch
        //float (F32)	
        public float Pitch { get; private set; }
        // Roll
        //float (F32)	
        public float Roll { get; private set; }
        // NormalizedSuspensionTravelFrontLeft*100 float (F32)	0% = wheel fully raised or at maximum droop, 100% = wheel in maximum bump.
        public float SuspensionTravelPct_FL { get { return _normalizedSuspensionTravelFrontLeft*100f; } }
        // NormalizedSuspensionTravelFrontRight*100
        // float (F32)	
        public float SuspensionTravelPct_FR { get { return _normalizedSuspensionTravelFrontRight*100f; } }
        // NormalizedSuspensionTravelRearLeft*100	
        //float (F32)	
        public float SuspensionTravelPct_RL { get { return _normalizedSuspensionTravelRearLeft*100f; } }
        // NormalizedSuspensionTravelRearRight*100	
        //float (F32)	
        public float SuspensionTravelPct_RR { get { return _normalizedSuspensionTravelRearRight*100f; } }
        // TireSlipRatioFrontLeft	
        //float (F32)	= 1.0 means that wheel is road-bound; > 1.0 means wheel is spinning (more wheel speed than actual car speed) 
        // < 1.0 means wheel is slipping (car speed faster than wheel speed)
        public float TireSlipRatio_FL { get { return _tireSlipRatioFrontLeft; } }
        // TireSlipRatioFrontRight	
        //float (F32)	
        public float TireSlipRatio_FR { get { return _tireSlipRatioFrontRight; } }
        // TireSlipRatioRearLeft float(F32)	
        //float (F32)	
        public float TireSlipRatio_RL { get { return _tireSlipRatioRearLeft; } }
        // TireSlipRatioRearRight	
        //float (F32)	
        public float TireSlipRatio_RR { get { return _tireSlipRatioRearRight; } }
        // WheelRotationSpeedRadiansFrontLeft	
        //float (F32)	radians/sec
        public float WheelRotationSpeedRadians_FL { get { return _wheelRotationSpeedFrontLeft; } }
        // WheelRotationSpeedRadiansFrontRight	
        //float (F32)	radians/sec
        public float WheelRotationSpeedRadians_FR { get { return _wheelRotationSpeedFrontRight; } }
        // WheelRotationSpeedRadiansRearLeft float(F32)	radians/sec
        //float (F32)	radians/sec
        public float WheelRotationSpeedRadians_RL { get { return _wheelRotationSpeedRearLeft; } }
        // WheelRotationSpeedRadiansRearRight	
        //float (F32)	radians/sec
        public float WheelRotationSpeedRadians_RR { get { return _wheelRotationSpeedRearRight; } }
        // WheelOnRumbleStripFrontLeft	
        //s32	= 1 when wheel is on rumble strip, = 0 when off.
        public bool IsOnRumbleStrip_FL { get { return _wheelOnRumbleStripFrontLeft > 0; } }
        // WheelOnRumbleStripFrontRight	
        //s32	= 1 when wheel is on rumble strip, = 0 when off.
        public bool IsOnRumbleStrip_FR { get { return _wheelOnRumbleStripFrontRight > 0; } }
        // WheelOnRumbleStripRearLeft	
        //s32	= 1 when wheel is on rumble strip, = 0 when off.
        public bool IsOnRumbleStrip_RL { get { return _wheelOnRumbleStripRearLeft > 0; } }
        // WheelOnRumbleStripRearRight	
        //s32	= 1 when wheel is on rumble strip, = 0 when off.
        public bool IsOnRumbleStrip_RR { get { return _wheelOnRumbleStripRearRight > 0; } }
        // TireSlipAngleFrontLeft	
        //float (F32)	= 0 means wheel is tracking directly where it is pointed 
        //= 1 means wheel is at 90-degree angle to where it is pointed (e.g. car is sliding to the side while vector of car travels forward) 
        //= -1 means rotated at -90 degrees from where it’s pointed.
        public float TireSlipAngle_FL { get { return _tireSlipAngleFrontLeft; } }
        // TireSlipAngleFrontRight	
        //float (F32)	
        public float TireSlipAngle_FR { get { return _tireSlipAngleFrontRight; } }
        // TireSlipAngleRearLeft float(F32)	
        //float (F32)	
        public float TireSlipAngle_RL { get { return _tireSlipAngleRearLeft; } }
        // TireSlipAngleRearRight	
        //float (F32)	
        public float TireSlipAngle_RR { get { return _tireSlipAngleRearRight; } }
        // TireCombinedSlipFrontLeft	
        //float (F32)	wheel slip combined
        public float TireSlip_FL { get { return _tireCombinedSlipFrontLeft; } }
        // TireCombinedSlipFrontRight	
        //float (F32)	
        public float TireSlip_FR { get { return _tireCombinedSlipFrontRight; } }
        // TireCombinedSlipRearLeft	
        //float (F32)	
        public float TireSlip_RL { get { return _tireCombinedSlipRearLeft; } }
        // TireCombinedSlipRearRight	
        //float (F32)	
        public float TireSlip_RR { get { return _tireCombinedSlipRearRight; } }
        // SuspensionTravelMetersFrontLeft	
        //float (F32)	meters
        public float SuspensionTravelMetersFrontLeft { get; private set; }
        // SuspensionTravelMetersFrontRight	
        //float (F32)	meters
        public float SuspensionTravelMetersFrontRight { get; private set; }
        // SuspensionTravelMetersRearLeft float(F32)	meters
        //float (F32)	
        public float SuspensionTravelMetersRearLeft { get; private set; }
        // SuspensionTravelMetersRearRight	
        //float (F32)	meters
        public float SuspensionTravelMetersRearRight { get; private set; }
        // CarOrdinal – Unique ID of the car make/model	
        //s32	
        public int CarID { get { return _carOrdinal; } }
        // TrackOrdinal – Unique ID for a track	V1
        //s32	
        public int TrackID { get { return _trackOrdinal; } }


        /// =============================================
        /// = Dash Data
        /// =============================================
        ///

        // PositionX
        //float (F32)
        public float PositionX { get; private set; }
        // PositionY
        //float (F32)	
        public float PositionY { get; private set; }
        // PositionZ
        //float (F32)	
        public float PositionZ { get; private set; }
        // SpeedMPerS	
        //float (F32)	… as SpeedMPH = SpeedMPS * 2.23694 or SpeedKPH = SpeedMPS * 3.6
        public float SpeedKPH { get { return _speed * 3.6f; } }
        // PowerW… then HorsePower = PowerW * 0.00134102	
        //float (F32)	watts
        public float HP { get { return _power * 0.00134102f; } }
        // TorqueNm… TorqueFt = TorqueNm * 0.735 but is often expressed in terms of Nm))	
        //float (F32)	Newton meter
        public float Torque { get { return _torque; } }
        // TireTempFrontLeft… TireTempC = (TireTempF-32) x 0.555556	V1
        //float (F32)	Fahrenheit
        public float TyreTempC_FL { get { if (_tireTempFrontLeft != 0.0f) return (_tireTempFrontLeft - 32.0f) * 0.555556f;  else return 0.0f; } }
        // TireTempFrontRight	V1
        //float (F32)	
        public float TyreTempC_FR { get { if (_tireTempFrontRight != 0.0f) return (_tireTempFrontRight - 32.0f) * 0.555556f;  else return 0.0f; } }
        // TireTempRearLeft	V1
        //float (F32)	
        public float TyreTempC_RL { get { if (_tireTempRearLeft != 0.0f)  return (_tireTempRearLeft - 32.0f) * 0.555556f;  else return 0.0f; } }
        // TireTempRearRight	V1
        //float (F32)	
        public float TyreTempC_RR { get { if (_tireTempRearRight != 0.0f) return (_tireTempRearRight - 32.0f) * 0.555556f;  else return 0.0f; } }
        // TireWearFrontLeft	V1
        //float (F32)	New value = 1.0. Normalized percentage representing how much life the tire has…the clientside referrence code lists this as being a percentage of 100% but that’s misleading
        public float TireWearPct_FL { get { return _tireWearFrontLeft*100f; } }
        // TireWearFrontRight	V1
        //float (F32)	
        public float TireWearPct_FR { get { return _tireWearFrontRight*100f; } }
        // TireWearRearLeft	V1
        //float (F32)	
        public float TireWearPct_RL { get { return _tireWearRearLeft*100f; } }
        // TireWearRearRight	V1
        //float (F32)	
        public float TireWearPct_RR { get { return _tireWearRearRight*100f; } }
        // Fuel*100	V1
        //float (F32)	
        public float FuelPct { get { return _fuel*100f; } }
        // DistanceTraveled	V1
        //float (F32)	
        public float DistanceTraveled { get; private set; }
        // BestLapTime	V1
        //float (F32)	
        public float BestLapTime { get; private set; }
        // LastLapTime	V1
        //float (F32)	
        public float LastLapTime { get; private set; }
        // CurrentLapTime	V1
        //float (F32)	
        public float CurrentLapTime { get; private set; }
        // CurrentRaceTime	V1
        //float (F32)	
        public float CurrentRaceTime { get; private set; }
        // LapNumber + 1	V1
        //u16	Forza zero indexes this but we’re adding one so it displays nicer in the HUD
        public int LapNumber { get { return _lapNumber + 1; } }
        // LapsCompleted
        //u16	
        public int LapsCompleted { get { return _lapNumber; } }
        // RacePosition	V1
        //u8	
        public byte RacePosition { get; private set; }
        //Accel = ThrottlePct => divided by 2.55 	V1
        //u8	
        public byte ThrottlePct { get { return (byte)(_accel / 2.55f); } }
        //Brake divided by 2.55	V1
        //u8	
        public byte BrakePct { get { return (byte)(_brake / 2.55f); } }
        //Clutch divided by 2.55	V1
        //u8	
        public byte ClutchPct { get { return (byte)(_clutch / 2.55f); } }
        //Gear = sbyte cast	V1
        //u8	New u8 value. Prior 2023 documentation incorrectly labeled this as an sbyte, but it’s always been a u8 in the packet.
        public sbyte Gear { get { if (_gear != 0) { if (_gear <= 10) return (sbyte)_gear; else return 0; } else return -1; } }
        //Handbrake = bool	V1
        //u8	
        public bool IsHandbrakeOn { get { return _handBrake > 0; } }
        //Steer divided by 1.27	V1
        //s8	
        public sbyte SteeringPct { get { return (sbyte)(_steer / 1.27f); } }



        // IsValidStateForTelemetry
        public bool IsValidStateForTelemetry { get { return IsRaceOn; } }
        // IsValidStateForRSCloud
        public bool IsValidStateForRSCloud { get { return IsRaceOn; } }

        #endregion

        #region Public methods
        public FM8_Packet_Telemetry()
        { }

        // BinaryReader is little-endian.
        // This method reads the bytes in the order they are stored in the underlying stream.
        // If you are reading binary data from streams that are created by a computer of a different architecture than your own,
        // this method might not output the correct values depending on the endianness of the architectures.
        public void Populate(BinaryReader r)
        {
            // The packet must be parsed from the start of a stream that holds exactly one packet.
            // The length check below, and the final position check, both assume offset 0.
            if (r.BaseStream.Position != 0) throw new Exception("Populate(r): Unexpected stream position, expected 0!");

            // The length must match exactly. A shorter or longer datagram is thrown out rather
            // than partly decoded.
            if (r.BaseStream.Length != _PACKET_SIZE_) throw new InvalidDataException(string.Format("Populate(r): Unexpected stream length! {0} != {1}",
                                                                                       r.BaseStream.Length, _PACKET_SIZE_));

            // The race flag comes first and decides whether the rest is decoded at all.
            _isRaceOn = r.ReadInt32();

            // When Off, this Packet is seemingly all zero's...no need to parse.
            if (IsRaceOn)
            {
                // The reads below must stay in packet order, with each type's width matching. One
                // wrong width shifts every later field and then trips the position check at the
                // end.
                TimestampMS = r.ReadUInt32();
                EngineMaxRpm = r.ReadSingle();
                EngineIdleRpm = r.ReadSingle();
                CurrentEngineRpm = r.ReadSingle();

                AccelerationX = r.ReadSingle();
                AccelerationY = r.ReadSingle();
                AccelerationZ = r.ReadSingle();

                VelocityX = r.ReadSingle();
                VelocityY = r.ReadSingle();
                VelocityZ = r.ReadSingle();

                AngularVelocityX = r.ReadSingle();
                AngularVelocityY = r.ReadSingle();
                AngularVelocityZ = r.ReadSingle();

                Yaw = r.ReadSingle();
                Pitch = r.ReadSingle();
                Roll = r.ReadSingle();

                _normalizedSuspensionTravelFrontLeft = r.ReadSingle();
                _normalizedSuspensionTravelFrontRight = r.ReadSingle();
                _normalizedSuspensionTravelRearLeft = r.ReadSingle();
                _normalizedSuspensionTravelRearRight = r.ReadSingle();

                _tireSlipRatioFrontLeft = r.ReadSingle();
                _tireSlipRatioFrontRight = r.ReadSingle();
                _tireSlipRatioRearLeft = r.ReadSingle();
                _tireSlipRatioRearRight = r.ReadSingle();

                _wheelRotationSpeedFrontLeft = r.ReadSingle();
                _wheelRotationSpeedFrontRight = r.ReadSingle();
                _wheelRotationSpeedRearLeft = r.ReadSingle();
                _wheelRotationSpeedRearRight = r.ReadSingle();

                _wheelOnRumbleStripFrontLeft = r.ReadInt32();
                _wheelOnRumbleStripFrontRight = r.ReadInt32();
                _wheelOnRumbleStripRearLeft = r.ReadInt32();
                _wheelOnRumbleStripRearRight = r.ReadInt32();

                _wheelInPuddleDepthFrontLeft = r.ReadSingle();
                _wheelInPuddleDepthFrontRight = r.ReadSingle();
                _wheelInPuddleDepthRearLeft = r.ReadSingle();
                _wheelInPuddleDepthRearRight = r.ReadSingle();

                _surfaceRumbleFrontLeft = r.ReadSingle();
                _surfaceRumbleFrontRight = r.ReadSingle();
                _surfaceRumbleRearLeft = r.ReadSingle();
                _surfaceRumbleRearRight = r.ReadSingle();

                _tireSlipAngleFrontLeft = r.ReadSingle();
                _tireSlipAngleFrontRight = r.ReadSingle();
                _tireSlipAngleRearLeft = r.ReadSingle();
                _tireSlipAngleRearRight = r.ReadSingle();

                _tireCombinedSlipFrontLeft = r.ReadSingle();
                _tireCombinedSlipFrontRight = r.ReadSingle();
                _tireCombinedSlipRearLeft = r.ReadSingle();
                _tireCombinedSlipRearRight = r.ReadSingle();

                SuspensionTravelMetersFrontLeft = r.ReadSingle();
                SuspensionTravelMetersFrontRight = r.ReadSingle();
                SuspensionTravelMetersRearLeft = r.ReadSingle();
                SuspensionTravelMetersRearRight = r.ReadSingle();

                _carOrdinal = r.ReadInt32();
                _carClass = r.ReadInt32();
                _carPerformanceIndex = r.ReadInt32();
                _drivetrainType = r.ReadInt32();
                _numCylinders = r.ReadInt32();

                PositionX = r.ReadSingle();
                PositionY = r.ReadSingle();
                PositionZ = r.ReadSingle();

                _speed = r.ReadSingle();
                _power = r.ReadSingle();
                _torque = r.ReadSingle();

                _tireTempFrontLeft = r.ReadSingle();
                _tireTempFrontRight = r.ReadSingle();
                _tireTempRearLeft = r.ReadSingle();
                _tireTempRearRight = r.ReadSingle();

                _boost = r.ReadSingle();
                _fuel = r.ReadSingle();
                DistanceTraveled = r.ReadSingle();

                BestLapTime = r.ReadSingle();
                LastLapTime = r.ReadSingle();
                CurrentLapTime = r.ReadSingle();
                CurrentRaceTime = r.ReadSingle();

                // Two bytes here, then single bytes. Keep these widths, because the offsets of the
                // tyre wear and track fields depend on them.
                _lapNumber = r.ReadUInt16();
                RacePosition = r.ReadByte();

                _accel = r.ReadByte();
                _brake = r.ReadByte();
                _clutch = r.ReadByte();
                // The handbrake byte comes before gear in the packet, even though the fields are
                // declared the other way round.
                _handBrake = r.ReadByte();
                _gear = r.ReadByte();
                _steer = r.ReadSByte();
                _normalizedDrivingLine = r.ReadSByte();
                _normalizedAIBrakeDifference = r.ReadSByte();

                _tireWearFrontLeft = r.ReadSingle();
                _tireWearFrontRight = r.ReadSingle();
                _tireWearRearLeft = r.ReadSingle();
                _tireWearRearRight = r.ReadSingle();

                // This is the last field. After it the stream should sit exactly at _PACKET_SIZE_.
                _trackOrdinal = r.ReadInt32();
            }
            else
                r.ReadBytes((int)(_PACKET_SIZE_ - r.BaseStream.Position));

            // Both branches must leave the reader at the end of the packet. When the race is off,
            // the remaining bytes are skipped and every other field keeps the value from the last
            // racing packet.
            if (r.BaseStream.Position != _PACKET_SIZE_) throw new InvalidDataException(string.Format("Populate(r): Unexpected stream position! {0} != {1}",
                                                                                       r.BaseStream.Position, _PACKET_SIZE_));
        }

        #region Packetization Update()

        /// <summary>
        /// Copies this packet into the shared model. This object only overwrites values, except
        /// that FuelCapacity and NumGears are raised to the largest value seen. The player driver
        /// is created once under the key "Player" and then reused. distanceAtLapStart is subtracted
        /// from DistanceTraveled to give the lap distance.
        /// </summary>
        public void Update(Telemetry telemetry, string playerName, decimal calculatedTrackLen, float distanceAtLapStart)
        {
            // Validity checks
            telemetry.IsValidStateForTelemetry = IsValidStateForTelemetry;
            telemetry.IsValidStateForRSCloud = IsValidStateForRSCloud;

            // Car attributes
            telemetry.Car.MaxRPM = (int)EngineMaxRpm;
            telemetry.Car.RPM = (int)CurrentEngineRpm;
            // The shift light is full above 90% of max RPM and ramps linearly over the 1000 RPM
            // below that. For example, with MaxRPM 8000 it starts at 7200, the ramp begins at
            // 6200, and 6700 RPM gives (6700-6200)*0.1 = 50. If MaxRPM is 0, any positive RPM
            // reads as 100.
            int startFlashRPM = (int)(telemetry.Car.MaxRPM * 0.90);
            if (telemetry.Car.RPM > startFlashRPM)
                telemetry.Car.ShiftIndicatorPercentage = 100;
            else if (telemetry.Car.RPM >= (startFlashRPM - 1000))
                telemetry.Car.ShiftIndicatorPercentage = (decimal)((telemetry.Car.RPM - (startFlashRPM - 1000)) * 0.1);
            else
                telemetry.Car.ShiftIndicatorPercentage = 0;
            // GForceLat negates AccelerationX, so the sign is flipped relative to the packet's
            // right-positive X axis. The factor 0.102 converts m/s² to g, so 9.81 gives about 1.0.
            telemetry.Car.GForceLat = GForceLat;
            telemetry.Car.GForceLong = GForceLong;
            telemetry.Car.SpeedKPH = (decimal)SpeedKPH;
            telemetry.Car.HorsePower = (decimal)HP;
            telemetry.Car.TorqueNM = (decimal)Torque;
            // Packet codes start at 0 and are shifted by one into DriveTrainTypes. Code 0 becomes
            // enum value 1.
            telemetry.Car.DriveTrain = (DriveTrainTypes)(_drivetrainType + 1);
            // Tyre temperatures are converted from Fahrenheit, so 212 F gives 100 C. A raw 0 stays
            // 0 instead of becoming -17.8, so an empty packet does not show a cold tyre.
            telemetry.Car.FrontLeft.TyreTempC = TyreTempC_FL;
            telemetry.Car.FrontRight.TyreTempC = TyreTempC_FR;
            telemetry.Car.RearLeft.TyreTempC = TyreTempC_RL;
            telemetry.Car.RearRight.TyreTempC = TyreTempC_RR;
            // Wear comes in as 0 to 1 and is scaled to a percentage, rounded to 2 decimals. For
            // example, 0.8734 gives 87.34.
            telemetry.Car.FrontLeft.TyreWearPct = (decimal)Math.Round(TireWearPct_FL, 2);
            telemetry.Car.FrontRight.TyreWearPct = (decimal)Math.Round(TireWearPct_FR, 2);
            telemetry.Car.RearLeft.TyreWearPct = (decimal)Math.Round(TireWearPct_RL, 2);
            telemetry.Car.RearRight.TyreWearPct = (decimal)Math.Round(TireWearPct_RR, 2);
            // Wheel speed in rad/s is turned into rev/s through decimal.
            telemetry.Car.FrontLeft.WheelRevolutionsPerSecond = (decimal)WheelRotationSpeedRadians_FL * (decimal)_rad2rev;
            telemetry.Car.FrontRight.WheelRevolutionsPerSecond = (decimal)WheelRotationSpeedRadians_FR * (decimal)_rad2rev;
            telemetry.Car.RearLeft.WheelRevolutionsPerSecond = (decimal)WheelRotationSpeedRadians_RL * (decimal)_rad2rev;
            telemetry.Car.RearRight.WheelRevolutionsPerSecond = (decimal)WheelRotationSpeedRadians_RR * (decimal)_rad2rev;
            // Slip values are rounded to 2 decimals before the threshold tests below. For example,
            // 1.395 may round to 1.4, which already counts as tuning_Chassis.
            telemetry.Car.FrontLeft.FM7_TyreSlipRatio = (float)Math.Round(TireSlipRatio_FL, 2);
            telemetry.Car.FrontRight.FM7_TyreSlipRatio = (float)Math.Round(TireSlipRatio_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlipRatio = (float)Math.Round(TireSlipRatio_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlipRatio = (float)Math.Round(TireSlipRatio_RR, 2);
            telemetry.Car.FrontLeft.FM7_TyreSlipAngle = (float)Math.Round(TireSlipAngle_FL, 2);
            telemetry.Car.FrontRight.FM7_TyreSlipAngle = (float)Math.Round(TireSlipAngle_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlipAngle = (float)Math.Round(TireSlipAngle_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlipAngle = (float)Math.Round(TireSlipAngle_RR, 2);
            telemetry.Car.FrontLeft.FM7_TyreSlip = (float)Math.Round(TireSlip_FL, 2);
            telemetry.Car.FrontRight.FM7_TyreSlip = (float)Math.Round(TireSlip_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlip = (float)Math.Round(TireSlip_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlip = (float)Math.Round(TireSlip_RR, 2);
            telemetry.Car.FrontLeft.FM7_SpringTravel = SuspensionTravelMetersFrontLeft;
            telemetry.Car.FrontRight.FM7_SpringTravel = SuspensionTravelMetersFrontRight;
            telemetry.Car.RearLeft.FM7_SpringTravel = SuspensionTravelMetersRearLeft;
            telemetry.Car.RearRight.FM7_SpringTravel = SuspensionTravelMetersRearRight;
            telemetry.Car.FrontLeft.FM7_SpringTravelRatio = _normalizedSuspensionTravelFrontLeft;
            telemetry.Car.FrontRight.FM7_SpringTravelRatio = _normalizedSuspensionTravelFrontRight;
            telemetry.Car.RearLeft.FM7_SpringTravelRatio = _normalizedSuspensionTravelRearLeft;
            telemetry.Car.RearRight.FM7_SpringTravelRatio = _normalizedSuspensionTravelRearRight;
            telemetry.Car.FrontLeft.FM7_IsOnRumbleStrip = IsOnRumbleStrip_FL;
            telemetry.Car.FrontRight.FM7_IsOnRumbleStrip = IsOnRumbleStrip_FR;
            telemetry.Car.RearLeft.FM7_IsOnRumbleStrip = IsOnRumbleStrip_RL;
            telemetry.Car.RearRight.FM7_IsOnRumbleStrip = IsOnRumbleStrip_RR;
            telemetry.Car.FM7_YawDegrees = Yaw.RadiansToDegrees();
            telemetry.Car.FM7_PitchDegrees = Pitch.RadiansToDegrees();
            telemetry.Car.FM7_RollDegrees = Roll.RadiansToDegrees();
            // Slip flags per drivetrain. Driven wheels get three bands: chassis, then diff from
            // tuning_Diff, then driver from tuning_Driver. Undriven wheels get only two bands,
            // because their first band runs up to tuning_Driver and they never set the TuneDiff
            // flag.
            if (_drivetrainType == 0) // FWD
            {
                telemetry.Car.FrontLeft.IsTyreSlipping = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontLeft.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Diff && telemetry.Car.FrontLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.FrontRight.IsTyreSlipping = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontRight.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Diff && telemetry.Car.FrontRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.RearLeft.IsTyreSlipping = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.RearRight.IsTyreSlipping = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Driver;
            }
            else if (_drivetrainType == 1) // RWD
            {
                telemetry.Car.FrontLeft.IsTyreSlipping = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.FrontRight.IsTyreSlipping = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.RearLeft.IsTyreSlipping = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearLeft.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Diff && telemetry.Car.RearLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.RearRight.IsTyreSlipping = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearRight.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Diff && telemetry.Car.RearRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Driver;
            }
            else if (_drivetrainType == 2) // AWD
            {
                telemetry.Car.FrontLeft.IsTyreSlipping = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontLeft.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Diff && telemetry.Car.FrontLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.FrontRight.IsTyreSlipping = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontRight.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Diff && telemetry.Car.FrontRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.RearLeft.IsTyreSlipping = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearLeft.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Diff && telemetry.Car.RearLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Driver;
                telemetry.Car.RearRight.IsTyreSlipping = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearRight.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Diff && telemetry.Car.RearRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Driver;
            }
            // The fuel fraction is scaled to a percentage and used for both level and percent.
            // Capacity only ever grows, so it holds the highest fuel percentage seen.
            telemetry.Car.FuelLevelPct = (decimal)FuelPct;
            telemetry.Car.FuelLevel = (decimal)FuelPct;
            if ((decimal)FuelPct > telemetry.Car.FuelCapacity)
                telemetry.Car.FuelCapacity = (decimal)FuelPct;
            telemetry.Car.ThrottlePct = (decimal)ThrottlePct;
            telemetry.Car.BrakePct = (decimal)BrakePct;
            telemetry.Car.ClutchPct = (decimal)ClutchPct;
            telemetry.Car.SteeringPct = (decimal)SteeringPct;
            telemetry.Car.Handbrake.IsEquipped = true;
            telemetry.Car.Handbrake.IsEngaged = IsHandbrakeOn;
            telemetry.Car.Gear = Gear;
            // NumGears grows to the highest gear seen. Gear is never above 10 here.
            if (Gear > telemetry.Car.NumGears)
                telemetry.Car.NumGears = (int)Gear;
            // A wheel counts as locked when it turns slower than 0.1 rad/s while the car has any
            // positive speed.
            telemetry.Car.FrontLeft.TyreIsLocked = (Math.Abs(WheelRotationSpeedRadians_FL) < 0.1f && SpeedKPH > 0.0f);
            telemetry.Car.FrontRight.TyreIsLocked = (Math.Abs(WheelRotationSpeedRadians_FR) < 0.1f && SpeedKPH > 0.0f);
            telemetry.Car.RearLeft.TyreIsLocked = (Math.Abs(WheelRotationSpeedRadians_RL) < 0.1f && SpeedKPH > 0.0f);
            telemetry.Car.RearRight.TyreIsLocked = (Math.Abs(WheelRotationSpeedRadians_RR) < 0.1f && SpeedKPH > 0.0f);

            // Session attributes
            if (IsRaceOn || CarID == 0)
            {
                telemetry.SessionInfo.GameState = IsRaceOn ? TelemetryEngine.Telemetry.GameStates.Playing : TelemetryEngine.Telemetry.GameStates.Menu;
                // Distance at or below 0 is treated as still on the grid.
                telemetry.SessionInfo.RaceState = IsRaceOn ? (DistanceTraveled <= 0.0f ? RaceStates.Starting : RaceStates.Racing) : RaceStates.Finished;
                telemetry.SessionInfo.SessionType = IsRaceOn ? SessionTypes.Race : SessionTypes.None;
            }
            // Ids of 0 become empty strings. The display names still carry the number, such as
            // "Car 0".
            telemetry.Car.CarID = (CarID == 0) ? "" : CarID.ToString();
            telemetry.Car.CarName = $"Car {CarID.ToString()}";
            telemetry.Car.ClassID = (_carClass == 0) ? "" : _carClass.ToString();
            telemetry.Car.ClassName = $"Class {_carClass.ToString()}";
            telemetry.Track.TrackID = (TrackID == 0) ? "" : TrackID.ToString();
            telemetry.Track.TrackName = $"Track {TrackID.ToString()}";
            telemetry.Track.TrackLength = calculatedTrackLen;
            telemetry.SessionInfo.SessionNumLaps = 0;
            telemetry.SessionInfo.ElapsedSessionTime = (decimal)CurrentRaceTime;
            // A value of -1 marks the remaining time as not given by this packet.
            telemetry.SessionInfo.SessionTimeRemaining = -1;
            Driver usDriver = null;
            const string playerKeyName = "Player";
            // The player entry is added once and reused on later packets, so lap and position
            // state on the Driver carries over between calls.
            if (!telemetry.Drivers.ContainsKey(playerKeyName))
            {
                bool isPlayer = true;
                telemetry.Drivers.Add(playerKeyName, new Driver(playerKeyName, playerName, isPlayer));
            }
            usDriver = telemetry.Drivers[playerKeyName];
            usDriver.CurrentLapNum = LapNumber;
            usDriver.CurrentPosition = (int)RacePosition;
            usDriver.CurrentSectorNum = 1;
            usDriver.CurrentLapTime = (decimal)CurrentLapTime;
            usDriver.CurrentLapInvalid = false;
            usDriver.CurrentSector1Time = 0;
            usDriver.CurrentSector2Time = 0;
            usDriver.CurrentSector3Time = 0;
            // Distance into the current lap, relative to the distance the caller recorded at lap
            // start.
            usDriver.LapDistance = (decimal)DistanceTraveled - (decimal)distanceAtLapStart;
            usDriver.UpdatePreviousLap((decimal)LastLapTime);
            usDriver.UpdateCurrentLap(LapNumber, 1, RacePosition, (decimal)CurrentLapTime, 0, 0, 0, false, false, "", "", TyreSymbolColors.White);
            // Only one driver is known, so the player always takes race order slot 0.
            telemetry.RaceOrder[0] = usDriver;
            // X is negated, matching the sign flip used for lateral g.
            usDriver.X = -PositionX;
            usDriver.Y = PositionY;
            usDriver.Z = PositionZ;
            telemetry.SessionInfo.SessionNumPlayers = 1;

            // These pressure and temperature values are derived from RPM alone, not read from the
            // packet. For example, 5000 RPM gives oil 200 kPa, oil temp 120 + floor(1.0) = 121,
            // water 165 kPa, water temp 120 + floor(0.25) = 120, and fuel 100 kPa.
            telemetry.Car.OilPressureKPA = (decimal)CurrentEngineRpm * (decimal)(0.04f);
            telemetry.Car.OilTempC = 120 + Math.Floor(((decimal)telemetry.Car.RPM * (decimal)0.0002));
            telemetry.Car.WaterPressureKPA = (decimal)CurrentEngineRpm * (decimal)0.033f;
            telemetry.Car.WaterTempC = 120 + Math.Floor(((decimal)telemetry.Car.RPM * (decimal)0.00005));
            telemetry.Car.FuelPressureKPA = (decimal)CurrentEngineRpm * (decimal)0.020f;

            // This runs last, after every field above has been set.
            telemetry.UpdateRaceStatistics();
        }
        #endregion


        public override string ToString()
        {
            return $"RaceOn: {_isRaceOn.ToString()}, TimeStamp: {TimestampMS.ToString()}";
        }
        #endregion


        #region Private methods

        /// <summary>
        /// Calls to this are removed from builds without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugOutput(string message)
        {
            Debug.WriteLine(message);
        }

        #endregion

    }

}
