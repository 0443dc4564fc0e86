/*
 * Decodes one fixed-layout binary telemetry datagram into a snapshot object, then copies and
 * converts that snapshot into a shared TelemetryEngine Telemetry model. Populate must run first,
 * on a reader positioned at the start of a 311-byte stream. It fills the private raw fields and
 * the auto-properties in wire order. The read-only properties convert raw units (m/s, Fahrenheit,
 * 0–255 pedal bytes, radians) on every access, and Update reads those properties to write car,
 * tyre, session and driver data. Update also keeps state on the Telemetry object across calls:
 * FuelCapacity and NumGears only grow, and a single "Player" driver is created once and reused.
 */
using System;
using System.IO;
using TelemetryEngine.Extensions;
using TelemetryEngine.Telemetry;

namespace TelemetryInterfaces.FM7.Packets
{
    /// <summary>
    /// One instance can be refilled by calling Populate on each new datagram. Every field is
    /// overwritten on each call, so nothing from the previous packet survives except what Update
    /// has already copied into a Telemetry object.
    /// </summary>
    public class FM7_Packet_Telemetry
    {
        /// <summary>
        /// Management of tire slip effects
        /// </summary>
        const float tuning_Chassis = 1.4f;
        /// <summary>
        /// Together with tuning_Chassis these bound the ascending slip bands used in Update. Slip
        /// in [1.4, 1.6) sets IsTyreSlipping, [1.6, 1.9) sets the TuneDiff flag, and 1.9 or more
        /// sets the TuneDriver flag. The bands only stay disjoint while the three constants keep
        /// this ascending order.
        /// </summary>
        const float tuning_Diff = 1.6f;
        const float tuning_Driver = 1.9f;

        /// <summary>
        /// Multiplying radians per second by this gives revolutions per second, since one
        /// revolution is 2π radians. For example, 62.83 rad/s × 0.159155 ≈ 10 rev/s.
        /// </summary>
        const double _rad2rev = 0.159155;

        /// <summary>
        /// Raw integer flag. IsRaceOn treats any value above zero as true, and zero or a negative
        /// value as false.
        /// </summary>
        int _isRaceOn;
        /// <summary>
        /// Normalized suspension travel. The SuspensionTravelPct properties scale it by 100, while
        /// Update passes the unscaled ratio on as FM7_SpringTravelRatio.
        /// </summary>
        float _normalizedSuspensionTravelFrontLeft;
        float _normalizedSuspensionTravelFrontRight;
        float _normalizedSuspensionTravelRearLeft;
        float _normalizedSuspensionTravelRearRight;
        /// <summary>
        /// Passed to the telemetry tyres after rounding to two decimals in Update.
        /// </summary>
        float _tireSlipRatioFrontLeft;
        float _tireSlipRatioFrontRight;
        float _tireSlipRatioRearLeft;
        float _tireSlipRatioRearRight;
        /// <summary>
        /// Wheel speeds in radians per second. Update converts them to revolutions per second and
        /// also uses their absolute value to detect locked wheels.
        /// </summary>
        float _wheelRotationSpeedFrontLeft;
        float _wheelRotationSpeedFrontRight;
        float _wheelRotationSpeedRearLeft;
        float _wheelRotationSpeedRearRight;
        /// <summary>
        /// Raw integers whose getters report true for any value above zero.
        /// </summary>
        int _wheelOnRumbleStripFrontLeft;
        int _wheelOnRumbleStripFrontRight;
        int _wheelOnRumbleStripRearLeft;
        int _wheelOnRumbleStripRearRight;
        /// <summary>
        /// Populate reads these in sequence like every other field, so their reads hold all later
        /// fields at the right byte offsets.
        /// </summary>
        float _wheelInPuddleDepthFrontLeft;
        float _wheelInPuddleDepthFrontRight;
        float _wheelInPuddleDepthRearLeft;
        float _wheelInPuddleDepthRearRight;
        float _surfaceRumbleFrontLeft;
        float _surfaceRumbleFrontRight;
        float _surfaceRumbleRearLeft;
        float _surfaceRumbleRearRight;
        float _tireSlipAngleFrontLeft;
        float _tireSlipAngleFrontRight;
        float _tireSlipAngleRearLeft;
        float _tireSlipAngleRearRight;
        /// <summary>
        /// Combined slip values. After Update rounds them to two decimals, the rounded copies
        /// decide the slip-band flags.
        /// </summary>
        float _tireCombinedSlipFrontLeft;
        float _tireCombinedSlipFrontRight;
        float _tireCombinedSlipRearLeft;
        float _tireCombinedSlipRearRight;
        /// <summary>
        /// Used only as text in Update, as the car ID and as the name "Car " plus the number.
        /// </summary>
        int _carOrdinal;
        int _carClass;
        int _carPerformanceIndex;
        /// <summary>
        /// A value of 0, 1 or 2 selects the slip-flag branch in Update, and the same value plus one
        /// is cast to DriveTrainTypes.
        /// </summary>
        int _drivetrainType;
        int _numCylinders;
        /// <summary>
        /// SpeedKPH multiplies this by 3.6, so 25 gives 90 km/h. Lock-up detection only needs it to
        /// be above zero.
        /// </summary>
        float _speed;
        float _power;
        float _torque;
        /// <summary>
        /// Tyre temperatures arrive in Fahrenheit. The TyreTempC getters apply (F − 32) × 0.555556,
        /// so 212 gives about 100 °C and 32 gives 0.
        /// </summary>
        float _tireTempFrontLeft;
        float _tireTempFrontRight;
        float _tireTempRearLeft;
        float _tireTempRearRight;
        float _boost;
        /// <summary>
        /// FuelPct multiplies this by 100, so 0.5 gives 50.
        /// </summary>
        float _fuel;
        /// <summary>
        /// LapNumber adds one, so a raw 0 is reported as lap 1. The result is an int, so even 65535
        /// becomes 65536 without overflowing.
        /// </summary>
        ushort _lapNumber;
        /// <summary>
        /// Pedal bytes 0–255 are divided by 2.55 and the result is truncated to a byte. So 255
        /// gives 100, 128 gives 50 (50.196 truncated), and 1 gives 0.
        /// </summary>
        byte _accel;
        byte _brake;
        byte _clutch;
        byte _gear;
        byte _handBrake;
        /// <summary>
        /// SteeringPct divides by 1.27 and the cast truncates toward zero. So 127 gives 100, −64
        /// gives −50 (−50.39), and −128 gives −100.
        /// </summary>
        sbyte _steer;
        sbyte _normalizedDrivingLine;
        sbyte _normalizedAIBrakeDifference;

        public bool IsRaceOn
        {
            // Used by Update to choose between Playing/Racing/Race and Menu/Starting/None.
            get { return _isRaceOn > 0; }
        }

        /// <summary>
        /// Read from the second four bytes of the packet. In the code shown it is only printed by
        /// ToString.
        /// </summary>
        public uint TimestampMS { get; private set; }

		/// <summary>
		/// Maximum RPM the engine has
		/// </summary>
		public float EngineMaxRpm { get; private set; }

		/// <summary>
		/// RPM the car's engine idles at
		/// </summary>
		public float EngineIdleRpm { get; private set; }

		/// <summary>
		/// Current engine RPM
		/// </summary>
		public float CurrentEngineRpm { get; private set; }

		/// <summary>
		/// Acceleration in the car's local space; X = right
		/// </summary>
		public float AccelerationX { get; private set; }

		/// <summary>
		/// Acceleration in the car's local space; Y = up
		/// </summary>
		public float AccelerationY { get; private set; }

		/// <summary>
		/// Acceleration in the car's local space; Z = forward
		/// </summary>
		public float AccelerationZ { get; private set; }

        public float GForceLat
        {
            // Negates X and scales by 0.102, so a lateral acceleration of −9.81 yields about +1.0.
            get { return -AccelerationX * 0.102f; }
        }

        public float GForceLong
        {
            // Scales Z by 0.102 without negation, so 19.6 yields about +2.0.
            get { return AccelerationZ * 0.102f; }
        }

        /// <summary>
        /// Velocity in the car's local space; X = right
        /// </summary>
        public float VelocityX { get; private set; }

		/// <summary>
		/// Velocity in the car's local space; Y = up
		/// </summary>
		public float VelocityY { get; private set; }

		/// <summary>
		/// Velocity in the car's local space; Z = forward
		/// </summary>
		public float VelocityZ { get; private set; }

		/// <summary>
		/// Angular velocity in the car's local space; X = pitch
		/// </summary>
		public float AngularVelocityX { get; private set; }

		/// <summary>
		/// Angular velocity in the car's local space; Y = yaw
		/// </summary>
		public float AngularVelocityY { get; private set; }

		/// <summary>
		/// Angular velocity in the car's local space; Z = roll
		/// </summary>
		public float AngularVelocityZ { get; private set; }

		/// <summary>
		/// Car's yaw orientation (in radians)
		/// </summary>
		public float Yaw { get; private set; }

		/// <summary>
		/// Car's pitch orientation (in radians)
		/// </summary>
		public float Pitch { get; private set; }

		/// <summary>
		/// Car's roll orientation (in radians)
		/// </summary>
		public float Roll { get; private set; }

        /// <summary>
        /// Front-left suspension travel position in Percent
        /// </summary>
        public float SuspensionTravelPct_FL { get { return _normalizedSuspensionTravelFrontLeft * 100; } }

        /// <summary>
        /// Front-right suspension travel position in Percent
        /// </summary>
        public float SuspensionTravelPct_FR { get { return _normalizedSuspensionTravelFrontRight * 100; } }

        /// <summary>
        /// Rear-left suspension travel position in Percent
        /// </summary>
        public float SuspensionTravelPct_RL { get { return _normalizedSuspensionTravelRearLeft * 100; } }

        /// <summary>
        /// Rear-right suspension travel position in Percent
        /// </summary>
        public float SuspensionTravelPct_RR { get { return _normalizedSuspensionTravelRearRight * 100; } }

        /// <summary>
        /// Tire slip ratio, front-left
        /// </summary>
        public float TireSlipRatio_FL { get { return _tireSlipRatioFrontLeft; } }

        /// <summary>
        /// Tire slip ratio, front-right
        /// </summary>
        public float TireSlipRatio_FR { get { return _tireSlipRatioFrontRight; } }

        /// <summary>
        /// Tire slip ratio, rear-left
        /// </summary>
        public float TireSlipRatio_RL { get { return _tireSlipRatioRearLeft; } }

        /// <summary>
        /// Tire slip ratio, rear-right
        /// </summary>
        public float TireSlipRatio_RR { get { return _tireSlipRatioRearRight; } }

        /// <summary>
        /// Wheel rotation, front-left (radians/second)
        /// </summary>
        public float WheelRotationSpeedRadians_FL { get { return _wheelRotationSpeedFrontLeft; } }

        /// <summary>
        /// Wheel rotation, front-right (radians/second)
        /// </summary>
        public float WheelRotationSpeedRadians_FR { get { return _wheelRotationSpeedFrontRight; } }

        /// <summary>
        /// Wheel rotation, rear-left (radians/second)
        /// </summary>
        public float WheelRotationSpeedRadians_RL { get { return _wheelRotationSpeedRearLeft; } }

        /// <summary>
        /// Wheel rotation, rear-right (radians/second)
        /// </summary>
        public float WheelRotationSpeedRadians_RR { get { return _wheelRotationSpeedRearRight; } }

        /// <summary>
        /// Is the front-left wheel on a rumble strip?
        /// </summary>
        public bool IsOnRumbleStrip_FL { get { return _wheelOnRumbleStripFrontLeft > 0; } }

        /// <summary>
        /// Is the front-right wheel on a rumble strip?
        /// </summary>
        public bool IsOnRumbleStrip_FR { get { return _wheelOnRumbleStripFrontRight > 0; } }

        /// <summary>
        /// Is the rear-left wheel on a rumble strip?
        /// </summary>
        public bool IsOnRumbleStrip_RL { get { return _wheelOnRumbleStripRearLeft > 0; } }

        /// <summary>
        /// Is the rear-right wheel on a rumble strip?
        /// </summary>
        public bool IsOnRumbleStrip_RR { get { return _wheelOnRumbleStripRearRight > 0; } }

        /// <summary>
        /// Tire slip angle, front-left
        /// </summary>
        public float TireSlipAngle_FL { get { return _tireSlipAngleFrontLeft; } }

        /// <summary>
        /// Tire slip angle, front-right
        /// </summary>
        public float TireSlipAngle_FR { get { return _tireSlipAngleFrontRight; } }

        /// <summary>
        /// Tire slip angle, rear-left
        /// </summary>
        public float TireSlipAngle_RL { get { return _tireSlipAngleRearLeft; } }

        /// <summary>
        /// Tire slip angle, rear-right
        /// </summary>
        public float TireSlipAngle_RR { get { return _tireSlipAngleRearRight; } }

        /// <summary>
        /// Tire slip, front-left
        /// </summary>
        public float TireSlip_FL { get { return _tireCombinedSlipFrontLeft; } }

        /// <summary>
        /// Tire slip, front-right
        /// </summary>
        public float TireSlip_FR { get { return _tireCombinedSlipFrontRight; } }

        /// <summary>
        /// Tire slip, rear-left
        /// </summary>
        public float TireSlip_RL { get { return _tireCombinedSlipRearLeft; } }

        /// <summary>
        /// Tire slip, rear-right
        /// </summary>
        public float TireSlip_RR { get { return _tireCombinedSlipRearRight; } }

        /// <summary>
        /// Front-left suspension travel position in meters
        /// </summary>
        public float SuspensionTravelMetersFrontLeft { get; private set; }

        /// <summary>
        /// Front-right suspension travel position in meters
        /// </summary>
        public float SuspensionTravelMetersFrontRight { get; private set; }

        /// <summary>
        /// Rear-left suspension travel position in meters
        /// </summary>
        public float SuspensionTravelMetersRearLeft { get; private set; }

        /// <summary>
        /// Rear-right suspension travel position in meters
        /// </summary>
        public float SuspensionTravelMetersRearRight { get; private set; }

        /// <summary>
        /// Position in meters
        /// </summary>
        public float PositionX { get; private set; }

        /// <summary>
        /// Position in meters
        /// </summary>
        public float PositionY { get; private set; }

        /// <summary>
        /// Position in meters
        /// </summary>
        public float PositionZ { get; private set; }

        /// <summary>
        /// Speed in km/h
        /// </summary>
        public float SpeedKPH { get { return _speed * 3.6f; } }

        /// <summary>
        /// Horsepower
        /// </summary>
        public float HP { get { return _power * 0.00134102f; } }

		/// <summary>
		/// Torque (Nm)
		/// </summary>
		public float Torque { get { return _torque; } }

		/// <summary>
		/// Fahrenheit = Celsius * 1.8 + 32
		/// Front-left tyre temperature in deg C
		/// </summary>
		public float TyreTempC_FL { get { return (_tireTempFrontLeft - 32f) * 0.555556f; } }

		/// <summary>
		/// Front-right tyre temperature in deg C
		/// </summary>
		public float TyreTempC_FR { get { return (_tireTempFrontRight - 32f) * 0.555556f; } }

		/// <summary>
		/// Rear-left tyre temperature in deg C
		/// </summary>
		public float TyreTempC_RL { get { return (_tireTempRearLeft - 32f) * 0.555556f; } }

		/// <summary>
		/// Rear-right tyre temperature in deg C
		/// </summary>
		public float TyreTempC_RR { get { return (_tireTempRearRight - 32f) * 0.555556f; } }

        /// <summary>
        /// Fuel tank level (in percent)
        /// </summary>
        public float FuelPct { get { return _fuel * 100f; } }

        /// <summary>
        /// Distance traveled in meters
        /// </summary>
        public float DistanceTraveled { get; private set; }

        /// <summary>
        /// Best lap in seconds
        /// </summary>
        public float BestLapTime { get; private set; }

        /// <summary>
        /// Last lap in seconds
        /// </summary>
        public float LastLapTime { get; private set; }

        /// <summary>
        /// Current lap in seconds
        /// </summary>
        public float CurrentLapTime { get; private set; }

        /// <summary>
        /// Current race time time in seconds
        /// </summary>
        public float CurrentRaceTime { get; private set; }

		/// <summary>
		/// Lap number
		/// </summary>
		public int LapNumber { get { return _lapNumber + 1; } }

        /// <summary>
        /// Race position
        /// </summary>
        public byte RacePosition { get; private set; }

        /// <summary>
        /// Throttle pedal value in percent
        /// </summary>
        public byte ThrottlePct { get { return (byte)(_accel / 2.55f); } }

        /// <summary>
        /// Brake pedal value in percent
        /// </summary>
        public byte BrakePct { get { return (byte)(_brake / 2.55f); } }

        /// <summary>
        /// Clutch pedal percent
        /// </summary>
        public byte ClutchPct { get { return (byte)(_clutch / 2.55f); } }

		/// <summary>
		/// Current gear
		/// </summary>
		public sbyte Gear
		{
			get
			{
				// Maps the raw byte as follows: 0 becomes −1, values from 1 to 10 pass through
				// unchanged, and anything above 10 becomes 0. For example, 0 → −1, 4 → 4, 11 → 0.
				return (_gear == 0) ? (sbyte)-1 : ((_gear > 10) ? (sbyte)0 : (sbyte)_gear);
			}
		}

        public bool IsHandbrakeOn
        {
            // Any nonzero byte counts as engaged.
            get { return _handBrake > 0; }
        }

        /// <summary>
        /// Steering percent
        /// </summary>
        public sbyte SteeringPct { get { return (sbyte)(_steer / 1.27f); } }


        /// <summary>
        /// Populate checks both the stream length and the final read position against this value.
        /// The reads add up to exactly 311 bytes (300 bytes of 4-byte values, a 2-byte lap count
        /// and nine single bytes), so this number and the read sequence must change together.
        /// </summary>
        public static int _PACKET_SIZE_ = 311;

        /// <summary>
        /// Until Populate runs, every field is zero. The getters then still return derived values,
        /// for example Gear −1, LapNumber 1 and TyreTempC about −17.8.
        /// </summary>
        public FM7_Packet_Telemetry() { }

        /// <summary>
        /// Reads the datagram strictly in wire order with BinaryReader, which decodes
        /// little-endian. It throws if the stream does not start at position 0. A stream shorter
        /// than 311 bytes makes a read throw EndOfStreamException before the final checks. A longer
        /// one is fully read and then rejected by the length check, after all fields have already
        /// been overwritten.
        /// </summary>
        public void Populate(BinaryReader r)
        {
            //Ensure initial position
            if (r.BaseStream.Position != 0) throw new Exception("FM7_Telemetry(r): Unexpected stream position, expected 0!");

            // The first four bytes are the race-on flag and the next four the timestamp. Every
            // later offset depends on these reads staying first.
            _isRaceOn = r.ReadInt32();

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

            // Each ReadSingle advances four bytes, so dropping or reordering any read here shifts
            // every field after it.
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

            // Five 4-byte integers sit between the suspension block and the world position.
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
            // From here the layout switches to narrow types: a 2-byte lap number, then nine single
            // bytes that end the packet.
            _lapNumber = r.ReadUInt16();
            RacePosition = r.ReadByte();
            _accel = r.ReadByte();
            _brake = r.ReadByte();
            _clutch = r.ReadByte();
            _handBrake = r.ReadByte();
            _gear = r.ReadByte();
            _steer = r.ReadSByte();
            _normalizedDrivingLine = r.ReadSByte();
            _normalizedAIBrakeDifference = r.ReadSByte();

            //Position must equal _PACKET_SIZE_
            if (r.BaseStream.Length != _PACKET_SIZE_) throw new Exception("FM7_Telemetry(r): Unexpected stream length! " + r.BaseStream.Length.ToString());
            // Confirms the read sequence consumed exactly 311 bytes. The length check just above
            // rejects streams carrying extra data.
            if (r.BaseStream.Position != _PACKET_SIZE_) throw new Exception("FM7_Telemetry(r): Unexpected stream position! " + r.BaseStream.Position.ToString());
        }

        /// <summary>
        /// Copies the latest Populate result into the given Telemetry. Conversions happen through
        /// this class's properties. Some targets are derived from values written earlier in the
        /// same call: the shift light uses Car.RPM, the slip flags use the rounded FM7_TyreSlip,
        /// and oil and water temperatures use Car.RPM. The order of those writes therefore matters.
        /// </summary>
        public void Update(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            //RPM
            telemetry.Car.MaxRPM = (int)this.EngineMaxRpm;
            // The int casts truncate, so an RPM of 7999.9 becomes 7999. The shift-light step below
            // works on these truncated values.
            telemetry.Car.RPM = (int)this.CurrentEngineRpm;

            //Shift lights
            int rpmReference = (int)(telemetry.Car.MaxRPM * 0.90);
            // The light ramps linearly over the 1000 RPM below 90% of max RPM. With MaxRPM 8000
            // the reference is 7200: RPM 6700 gives 50, RPM 7200 gives 100 through the middle
            // branch, and anything under 6200 gives 0.
            if (telemetry.Car.RPM > rpmReference) telemetry.Car.ShiftIndicatorPercentage = 100;
            else if (telemetry.Car.RPM >= rpmReference - 1000) telemetry.Car.ShiftIndicatorPercentage = (decimal)(1.0 / 10.0 * (telemetry.Car.RPM - (rpmReference - 1000)));
            else telemetry.Car.ShiftIndicatorPercentage = 0;

            // These are the scaled getter values, so the lateral sign is already flipped relative
            // to AccelerationX.
            telemetry.Car.GForceLat = this.GForceLat;
            telemetry.Car.GForceLong = this.GForceLong;
            telemetry.Car.SpeedKPH = (decimal)this.SpeedKPH;
            telemetry.Car.HorsePower = (decimal)this.HP;
            telemetry.Car.TorqueNM = (decimal)this.Torque;

            // The packet's zero-based drivetrain code is shifted by one before the cast, so raw 0
            // becomes enum value 1.
            telemetry.Car.DriveTrain = (DriveTrainTypes)(this._drivetrainType + 1);

            //Tyre details
            telemetry.Car.FrontLeft.TyreTempC = this.TyreTempC_FL;
            telemetry.Car.FrontRight.TyreTempC = this.TyreTempC_FR;
            telemetry.Car.RearLeft.TyreTempC = this.TyreTempC_RL;
            telemetry.Car.RearRight.TyreTempC = this.TyreTempC_RR;

            // Converts rad/s to rev/s; a negative wheel speed stays negative here.
            telemetry.Car.FrontLeft.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_FL * _rad2rev);
            telemetry.Car.FrontRight.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_FR * _rad2rev);
            telemetry.Car.RearLeft.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_RL * _rad2rev);
            telemetry.Car.RearRight.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_RR * _rad2rev);

            //Tyre slip ratio
            telemetry.Car.FrontLeft.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_FL, 2);
            // Math.Round(double, 2) rounds midpoints to even by default. The float is widened to
            // double before rounding, which can shift borderline values.
            telemetry.Car.FrontRight.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_RR, 2);

            //Tyre slip angle
            telemetry.Car.FrontLeft.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_FL, 2);
            telemetry.Car.FrontRight.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_RR, 2);

            //Tyre Slip 
            telemetry.Car.FrontLeft.FM7_TyreSlip = (float)Math.Round(this.TireSlip_FL, 2);
            // The slip-band tests further down read these rounded values back from the telemetry
            // tyres, so this step must stay before them.
            telemetry.Car.FrontRight.FM7_TyreSlip = (float)Math.Round(this.TireSlip_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlip = (float)Math.Round(this.TireSlip_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlip = (float)Math.Round(this.TireSlip_RR, 2);

            //Suspension travel meters
            telemetry.Car.FrontLeft.FM7_SpringTravel = this.SuspensionTravelMetersFrontLeft;
            telemetry.Car.FrontRight.FM7_SpringTravel = this.SuspensionTravelMetersFrontRight;
            telemetry.Car.RearLeft.FM7_SpringTravel = this.SuspensionTravelMetersRearLeft;
            telemetry.Car.RearRight.FM7_SpringTravel = this.SuspensionTravelMetersRearRight;

            //Suspension travel ratio
            telemetry.Car.FrontLeft.FM7_SpringTravelRatio = this._normalizedSuspensionTravelFrontLeft;
            // The raw 0–1 style ratio is passed here, not the ×100 percentage.
            telemetry.Car.FrontRight.FM7_SpringTravelRatio = this._normalizedSuspensionTravelFrontRight;
            telemetry.Car.RearLeft.FM7_SpringTravelRatio = this._normalizedSuspensionTravelRearLeft;
            telemetry.Car.RearRight.FM7_SpringTravelRatio = this._normalizedSuspensionTravelRearRight;

            //Track limits
            telemetry.Car.FrontLeft.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_FL;
            // Reflects only the current packet; a wheel reports true only while its raw flag is
            // above zero.
            telemetry.Car.FrontRight.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_FR;
            telemetry.Car.RearLeft.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_RL;
            telemetry.Car.RearRight.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_RR;

            //Angles
            telemetry.Car.FM7_YawDegrees = Yaw.RadiansToDegrees();
            // Yaw, pitch and roll arrive in radians and are stored in degrees through the
            // RadiansToDegrees extension.
            telemetry.Car.FM7_PitchDegrees = Pitch.RadiansToDegrees();
            telemetry.Car.FM7_RollDegrees = Roll.RadiansToDegrees();

            //Front wheel drive
            if (this._drivetrainType == 0)
            {
                // For drivetrain 0, both front tyres get the full three-band classification.
                // Example: a front slip of 1.7 sets only TuneDiff, and 2.0 sets only TuneDriver.
                telemetry.Car.FrontLeft.IsTyreSlipping = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontLeft.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Diff && telemetry.Car.FrontLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontLeft.FM7_TyreSlip >= tuning_Driver;
                
                telemetry.Car.FrontRight.IsTyreSlipping = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.FrontRight.FM7_TyreSlip < tuning_Diff;
                telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDiff = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Diff && telemetry.Car.FrontRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.FrontRight.FM7_TyreSlip >= tuning_Driver;

                // The rear tyres in this branch use only two bands, [1.4, 1.9) and 1.9 or more.
                // Their TuneDiff flag is not assigned here and keeps whatever value it last held.
                telemetry.Car.RearLeft.IsTyreSlipping = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearLeft.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearLeft.FM7_TyreSlip >= tuning_Driver;

                telemetry.Car.RearRight.IsTyreSlipping = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Chassis && telemetry.Car.RearRight.FM7_TyreSlip < tuning_Driver;
                telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDriver = telemetry.Car.RearRight.FM7_TyreSlip >= tuning_Driver;
            }
            //Rear wheel drive
            else if (this._drivetrainType == 1)
            {
                // For drivetrain 1 the roles swap: the front tyres get the two-band test, and the
                // rear tyres get the three-band test with TuneDiff.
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
            //4 wheel drive
            else if (this._drivetrainType == 2)
            {
                // Drivetrain 2 applies the three-band test to all four tyres. Any other drivetrain
                // value assigns no slip flag at all, so all four tyres keep their previous flags.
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

            //Fuel
            telemetry.Car.FuelLevelPct = (decimal)this.FuelPct;
            // Both level fields receive the percentage. Capacity only ever rises to the highest
            // percentage seen, so after a full tank it stays at 100.
            telemetry.Car.FuelLevel = (decimal)this.FuelPct;
            if ((decimal)this.FuelPct > telemetry.Car.FuelCapacity) telemetry.Car.FuelCapacity = (decimal)this.FuelPct;

            //Inputs
            telemetry.Car.ThrottlePct = (decimal)this.ThrottlePct;
            telemetry.Car.BrakePct = (decimal)this.BrakePct;
            telemetry.Car.ClutchPct = (decimal)this.ClutchPct;
            telemetry.Car.SteeringPct = (decimal)this.SteeringPct;
            telemetry.Car.Handbrake.IsEquipped = true;
            telemetry.Car.Handbrake.IsEngaged = this.IsHandbrakeOn;

            //Gear and shifting
            telemetry.Car.Gear = (int)this.Gear;
            // NumGears grows to the highest gear seen so far and is never lowered by this method.
            if (this.Gear > telemetry.Car.NumGears) telemetry.Car.NumGears = (int)this.Gear;

            //Tyre lockups
            telemetry.Car.FrontLeft.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_FL) < 0.1f && this.SpeedKPH > 0;
            // A wheel counts as locked when it turns slower than 0.1 rad/s in either direction
            // while the car has any positive speed. For example, 0.05 rad/s at 40 km/h sets the
            // flag.
            telemetry.Car.FrontRight.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_FR) < 0.1f && this.SpeedKPH > 0;
            telemetry.Car.RearLeft.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_RL) < 0.1f && this.SpeedKPH > 0;
            telemetry.Car.RearRight.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_RR) < 0.1f && this.SpeedKPH > 0;

            //Session info

            //Game state
            telemetry.SessionInfo.GameState = this.IsRaceOn ? GameStates.Playing : GameStates.Menu;

            //Race state
            telemetry.SessionInfo.RaceState = this.IsRaceOn ? RaceStates.Racing : RaceStates.Starting;

            //SessionType
            telemetry.SessionInfo.SessionType = this.IsRaceOn ? SessionTypes.Race : SessionTypes.None;

            //Car ID
            telemetry.Car.CarID = _carOrdinal.ToString();
            // The class is handled the same way: the raw integer becomes both the ID and the
            // suffix of the display name.
            telemetry.Car.CarName = "Car " + _carOrdinal.ToString();

            //Car Class
            telemetry.Car.ClassID = _carClass.ToString();
            telemetry.Car.ClassName = "Class " + _carClass.ToString();

            //Track ID - Not given
            telemetry.Track.TrackName = "";
            // The track name is always cleared to an empty string and the length set to 0 on every
            // update.
            telemetry.Track.TrackLength = 0;

            telemetry.SessionInfo.ElapsedSessionTime = (decimal)this.CurrentRaceTime;
            // ElapsedSessionTime takes the current race time, and the remaining time is always set
            // to −1.
            telemetry.SessionInfo.SessionTimeRemaining = -1;

            //Ensure driver for player listed
            string playerName = "Player";
            // The driver is keyed by the fixed name "Player". It is added on the first call only,
            // and later calls update the same Driver object.
            if (!telemetry.Drivers.ContainsKey(playerName)) telemetry.Drivers.Add(playerName, new Driver(playerName, "Driver " + playerName, true));
            Driver dr = telemetry.Drivers[playerName];
            dr.CurrentLapNum = this.LapNumber;
            dr.CurrentPosition = this.RacePosition;
            dr.CurrentSectorNum = 1;
            dr.CurrentLapTime = (decimal)this.CurrentLapTime;
            // These per-lap details are always set to fixed values: sector 1, lap valid, and zero
            // sector times.
            dr.CurrentLapInvalid = false; //Ugh, no idea

            dr.CurrentSector1Time = 0; //Ugh, no idea
            dr.CurrentSector2Time = 0; //Ugh, no idea
            dr.CurrentSector3Time = 0; //Ugh, no idea
            dr.LapDistance = (decimal)this.DistanceTraveled;

            // The previous lap is updated with the last lap time before the current lap is
            // updated. Both calls receive the same lap number and position used above.
            dr.UpdatePreviousLap((decimal)this.LastLapTime);
            // Apart from lap number, position and current lap time, the arguments are fixed:
            // sector 1, zero times, false flags, empty strings and a white tyre symbol.
            dr.UpdateCurrentLap(this.LapNumber, 1, this.RacePosition, 
                (decimal)this.CurrentLapTime, 0, 0, 0, false, false, "", "", TyreSymbolColors.White);
            
            //Update the race order
            telemetry.RaceOrder[0] = dr;

            // RaceOrder slot 0 always holds this single driver, and its world coordinates are
            // copied straight from the packet.
            dr.X = this.PositionX;
            dr.Y = this.PositionY;
            dr.Z = this.PositionZ;

            //Set the number of car spots
            telemetry.SessionInfo.SessionNumPlayers = 1;

            // These engine values are derived only from RPM, not read from the packet. At 7000
            // RPM: oil pressure 280, oil temperature 120 + floor(14) = 134, water pressure 231,
            // water temperature 120 + floor(3.5) = 123, fuel pressure 140.
            telemetry.Car.OilPressureKPA = (decimal)(this.CurrentEngineRpm * 0.04f);
            telemetry.Car.OilTempC = 120 + System.Math.Floor(telemetry.Car.RPM * 0.002m);
            telemetry.Car.WaterPressureKPA = (decimal)(this.CurrentEngineRpm * 0.033f);
            telemetry.Car.WaterTempC = 120 + System.Math.Floor(telemetry.Car.RPM * 0.0005m);
            telemetry.Car.FuelPressureKPA = (decimal)(this.CurrentEngineRpm * 0.02f);
        }

        public override string ToString()
        {
            // Prints the raw race-on integer, not the IsRaceOn boolean, along with the timestamp.
            return string.Format("RaceOn: {0}, TimeStamp: {1}", _isRaceOn, TimestampMS);
        }
    }
}
