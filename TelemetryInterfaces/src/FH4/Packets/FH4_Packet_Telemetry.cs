/*
 * Decodes one fixed-size 324-byte telemetry datagram into typed fields, then copies them into a
 * shared TelemetryEngine Telemetry object, converting units and deriving some values on the way.
 * Populate must run first. It reads every field in the byte order of the remarks table from a
 * BinaryReader positioned at 0, and it rejects streams whose final length or position is not
 * _PACKET_SIZE_. Update then turns the raw values into percentages, km/h, horsepower, Celsius,
 * revolutions per second and degrees, classifies tyre slip by drivetrain, and fills car, session
 * and single-driver state. Several steps in Update read values left in the Telemetry object by the
 * previous call, such as speed, elapsed time, fuel capacity, gear count and session flags, so
 * successive packets are expected to go to the same object.
 */
using System;
using System.IO;
using TelemetryEngine.Extensions;
using TelemetryEngine.Telemetry;

/// <remarks>
/// sled-prop Property Name	     Data Type	Offset	Comments                                                                     
/// /Data format Sled Dash		     324 Bytes                                                                
/// is_race_on				S32	0			= 1 when race is on. = 0 when in menus/race stopped …
/// timestamp_ms			U32	4			Can overflow to 0 eventually
/// engine_max_rpm			F32	8
/// engine_idle_rpm			F32	12
/// current_engine_rpm		F32	16
/// acceleration_x			F32	20			In the car's local space; X = right, Y = up, Z = forward
/// acceleration_y			F32	24
/// acceleration_z			F32	28
/// velocity_x				F32	32			In the car's local space; X = right, Y = up, Z = forward
/// velocity_y				F32	36
/// velocity_z				F32	40
/// angular_velocity_x		F32	44			In the car's local space; X = pitch, Y = yaw, Z = roll
/// angular_velocity_y		F32	48
/// angular_velocity_z		F32	52
/// yaw						F32	56
/// pitch					F32	60
/// roll					F32	64
/// normalized_suspension_travel_front_left	F32	68		Suspension travel normalized: 0.0f = max stretch; 1.0 = max compression
/// normalized_suspension_travel_front_right	F32	72	
/// normalized_suspension_travel_rear_left	F32	76	
/// normalized_suspension_travel_rear_right	F32	80	
/// tire_slip_ratio_front_left	F32	84		Tire normalized slip ratio, = 0 means 100% grip and |ratio| > 1.0 means loss of grip.
/// tire_slip_ratio_front_right	F32	88
/// tire_slip_ratio_rear_left	F32	92
/// tire_slip_ratio_rear_right	F32	96
/// wheel_rotation_speed_front_left	F32	100		Wheel rotation speed radians/sec.
/// wheel_rotation_speed_front_right	F32	104
/// wheel_rotation_speed_rear_left	F32	108
/// wheel_rotation_speed_rear_right	F32	112
/// wheel_on_rumble_strip_front_left	S32	116		= 1 when wheel is on rumble strip, = 0 when off.
/// wheel_on_rumble_strip_front_right	S32	120
/// wheel_on_rumble_strip_rear_left	S32	124
/// wheel_on_rumble_strip_rear_right	S32	128
/// wheel_in_puddle_depth_front_left	F32	132		= from 0 to 1, where 1 is the deepest puddle
/// wheel_in_puddle_depth_front_right	F32	136
/// wheel_in_puddle_depth_rear_left	F32	140
/// wheel_in_puddle_depth_rear_right	F32	144
/// surface_rumble_front_left	F32	148		Non-dimensional surface rumble values passed to controller force feedback
/// surface_rumble_front_right	F32	152
/// surface_rumble_rear_left	F32	156
/// surface_rumble_rear_right	F32	160
/// tire_slip_angle_front_left	F32	164		Tire normalized slip angle, = 0 means 100% grip and |angle| > 1.0 means loss of grip.
/// tire_slip_angle_front_right	F32	168
/// tire_slip_angle_rear_left	F32	172
/// tire_slip_angle_rear_right	F32	176
/// tire_combined_slip_front_left	F32	180		Tire normalized combined slip, = 0 means 100% grip and |slip| > 1.0 means loss of grip.
/// tire_combined_slip_front_right	F32	184
/// tire_combined_slip_rear_left	F32	188
/// tire_combined_slip_rear_right	F32	192
/// suspension_travel_meters_front_left	F32	196		Actual suspension travel in meters
/// suspension_travel_meters_front_right	F32	200
/// suspension_travel_meters_rear_left	F32	204
/// suspension_travel_meters_rear_right	F32	208
/// car_ordinal				S32	212			Unique ID of the car make/model, // cars.data*
/// car_class				S32	216			Between 0 (D -- worst cars) and 7 (X class -- best cars) inclusive, // PF4_ClassName
/// car_performance_index	S32	220			Between 100 (slowest car) and 999 (fastest car) inclusive
/// drivetrain_type			S32	224			Corresponds to EDrivetrainType; 0 = FWD, 1 = RWD, 2 = AWD, // PF4_Drivetrain_String
/// num_cylinders			S32	228			Number of cylinders in the engine
/// -12-bytes	(not used)	-	232			Only visible on FH4 dataout
/// position_x	F32	244				In world space X = right, Y = up, Z = forward
/// position_y	F32	248
/// position_z	F32	252
/// speed					F32	256			In meters per second
/// power	F32	260			In watts // U_hp_W
/// torque	F32	264			In newton meter // U_torque_nm
/// tire_temp_front_left	F32	268			
/// tire_temp_front_right	F32	272
/// tire_temp_rear_left		F32	276
/// tire_temp_rear_right	F32	280
/// boost			F32	284			
/// fuel			F32	288			Fuel capacity is normalized to 1 for the purpose of this output
/// distance_traveled			F32	292
/// best_lap					F32	296
/// last_lap					F32	300
/// current_lap					F32	304
/// current_race_time			F32	308
/// lap_number					U16	312
/// race_position				U8	314
/// accel						U8	315
/// brake						U8	316
/// clutch						U8	317
/// hand_brake					U8	318			Additional handbrake filed in FWSDK 0x05
/// gear						U8	319			
/// steer						S8	320
/// normalized_driving_line		S8	321			
/// normalized_AI_brake_difference	S8	322
/// Total						323			
/// unused						1	0x00	323			
/// Grand Total					324			
/// </remarks>
namespace TelemetryInterfaces.FH4.Packets
{
    /// <summary>
    /// Holds one decoded packet. Fields keep their values until the next Populate, and the computed
    /// properties convert the raw values on every read instead of caching them.
    /// </summary>
    public class FH4_Packet_Telemetry
    {
        /// <summary>
        /// Slip thresholds for Update, compared with combined slip rounded to two places. From 1.4
        /// up to 1.6 sets IsTyreSlipping, from 1.6 up to 1.9 sets FM7_IsTyreSlipping_TuneDiff, and
        /// 1.9 or more sets FM7_IsTyreSlipping_TuneDriver.
        /// </summary>
        private const float tuning_Chassis = 1.4f;
        private const float tuning_Diff    = 1.6f;
        private const float tuning_Driver  = 1.9f;
        /// <summary>
        /// Multiplier from radians per second to revolutions per second, so 31.4 rad/s becomes
        /// about 5.0.
        /// </summary>
        private const double _rad2rev = 0.159155;

        #region Structure Depiction
        /// <summary>
        /// Kept as the raw Int32 so ToString can show it. IsRaceOn treats any value above zero as
        /// true, so zero and negative values both read as off.
        /// </summary>
        private int _isRaceOn;
        public bool IsRaceOn => _isRaceOn > 0;
        public uint TimestampMS { get; private set; }

        public float EngineMaxRpm { get; private set; }
        public float EngineIdleRpm { get; private set; }
        public float CurrentEngineRpm { get; private set; }

        public float AccelerationX { get; private set; }
        public float AccelerationY { get; private set; }
        public float AccelerationZ { get; private set; }
        /// <summary>
        /// Lateral G is the negated X acceleration times 0.102, so an AccelerationX of -10 gives
        /// 1.02 and +10 gives -1.02. GForceLong keeps the sign of Z, so +5 gives 0.51.
        /// </summary>
        public float GForceLat => -AccelerationX * 0.102f;
        public float GForceLong => AccelerationZ * 0.102f;

        public float VelocityX { get; private set; }
        public float VelocityY { get; private set; }
        public float VelocityZ { get; private set; }

        public float AngularVelocityX { get; private set; }
        public float AngularVelocityY { get; private set; }
        public float AngularVelocityZ { get; private set; }

        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public float Roll { get; private set; }

        // Suspension Travel is from 0.0 (Max stretched) to 100.0 (max compressed/bottoming out)

        float _normalizedSuspensionTravelFrontLeft;
        float _normalizedSuspensionTravelFrontRight;
        float _normalizedSuspensionTravelRearLeft;
        float _normalizedSuspensionTravelRearRight;

        /// <summary>
        /// The four normalized travel fields come from offsets 68 to 80. These properties scale
        /// them by 100, so 0.25 reads as 25, while Update passes the unscaled ratios on as
        /// FM7_SpringTravelRatio.
        /// </summary>
        public float SuspensionTravelPct_FL => this._normalizedSuspensionTravelFrontLeft * 100;
        public float SuspensionTravelPct_FR => this._normalizedSuspensionTravelFrontRight * 100;
        public float SuspensionTravelPct_RL => this._normalizedSuspensionTravelRearLeft * 100;
        public float SuspensionTravelPct_RR => this._normalizedSuspensionTravelRearRight * 100;

        float _tireSlipRatioFrontLeft;
        float _tireSlipRatioFrontRight;
        float _tireSlipRatioRearLeft;
        float _tireSlipRatioRearRight;

        /// <summary>
        /// Exposed unchanged here; Update rounds them to two places before passing them on as
        /// FM7_TyreSlipRatio.
        /// </summary>
        public float TireSlipRatio_FL => this._tireSlipRatioFrontLeft;
        public float TireSlipRatio_FR => this._tireSlipRatioFrontRight;
        public float TireSlipRatio_RL => this._tireSlipRatioRearLeft;
        public float TireSlipRatio_RR => this._tireSlipRatioRearRight;

        float _wheelRotationSpeedFrontLeft;
        float _wheelRotationSpeedFrontRight;
        float _wheelRotationSpeedRearLeft;
        float _wheelRotationSpeedRearRight;

        /// <summary>
        /// Signed radians per second as sent. Update uses these both for revolutions per second and
        /// for the locked-wheel test, where the absolute value is taken.
        /// </summary>
        public float WheelRotationSpeedRadians_FL => this._wheelRotationSpeedFrontLeft;
        public float WheelRotationSpeedRadians_FR => this._wheelRotationSpeedFrontRight;
        public float WheelRotationSpeedRadians_RL => this._wheelRotationSpeedRearLeft;
        public float WheelRotationSpeedRadians_RR => this._wheelRotationSpeedRearRight;

        /// <summary>
        /// Raw Int32 flags; any positive value counts as on the strip in the IsOnRumbleStrip
        /// properties.
        /// </summary>
        private int _wheelOnRumbleStripFrontLeft;
        private int _wheelOnRumbleStripFrontRight;
        private int _wheelOnRumbleStripRearLeft;
        private int _wheelOnRumbleStripRearRight;

        public bool IsOnRumbleStrip_FL => this._wheelOnRumbleStripFrontLeft > 0;
        public bool IsOnRumbleStrip_FR => this._wheelOnRumbleStripFrontRight > 0;
        public bool IsOnRumbleStrip_RL => this._wheelOnRumbleStripRearLeft > 0;
        public bool IsOnRumbleStrip_RR => this._wheelOnRumbleStripRearRight > 0;

        /// <summary>
        /// Puddle depth and surface rumble are read from offsets 132 to 160 and kept privately.
        /// Populate must still read them so that every later field lands on its right offset.
        /// </summary>
        private float _wheelInPuddleDepthFrontLeft;
        private float _wheelInPuddleDepthFrontRight;
        private float _wheelInPuddleDepthRearLeft;
        private float _wheelInPuddleDepthRearRight;

        private float _surfaceRumbleFrontLeft;
        private float _surfaceRumbleFrontRight;
        private float _surfaceRumbleRearLeft;
        private float _surfaceRumbleRearRight;

        float _tireSlipAngleFrontLeft;
        float _tireSlipAngleFrontRight;
        float _tireSlipAngleRearLeft;
        float _tireSlipAngleRearRight;

        public float TireSlipAngle_FL => this._tireSlipAngleFrontLeft;
        public float TireSlipAngle_FR => this._tireSlipAngleFrontRight;
        public float TireSlipAngle_RL => this._tireSlipAngleRearLeft;
        public float TireSlipAngle_RR => this._tireSlipAngleRearRight;

        float _tireCombinedSlipFrontLeft;
        float _tireCombinedSlipFrontRight;
        float _tireCombinedSlipRearLeft;
        float _tireCombinedSlipRearRight;

        /// <summary>
        /// Combined slip is the value Update rounds and then compares with the three tuning
        /// thresholds.
        /// </summary>
        public float TireSlip_FL => this._tireCombinedSlipFrontLeft;
        public float TireSlip_FR => this._tireCombinedSlipFrontRight;
        public float TireSlip_RL => this._tireCombinedSlipRearLeft;
        public float TireSlip_RR => this._tireCombinedSlipRearRight;

        /// <summary>
        /// Suspension travel is 0.0 at full stretch to 1.0 at full compression.
        /// This is unlike Forza 7 which are 0.0 is full compression and PP1.0 at full stretch.
        /// To use the FM7 calculations and compensate for this difference, it is marked with FM7_
        /// The values are Float Min & Max limits from the Setup screen (KV) and the Ride Height from Tab 1
        /// K_GetLnchTyr_FM7_TyreSpringPct(float RrH)
        /// </summary>
        public float SuspensionTravelMetersFrontLeft { get; private set; }
        public float SuspensionTravelMetersFrontRight { get; private set; }
        public float SuspensionTravelMetersRearLeft { get; private set; }
        public float SuspensionTravelMetersRearRight { get; private set; }

        /// <summary>
        /// Car identity and layout values from offsets 212 to 228. Update builds ID and name
        /// strings from ordinal and class, adds one to the drivetrain code for DriveTrainTypes, and
        /// uses the raw code 0, 1 or 2 to pick the slip rules.
        /// </summary>
        private int _carOrdinal;
        private int _carClass;
        private int _carPerformanceIndex;
        private int _drivetrainType;
        private int _numCylinders;

        /// <summary>
        /// World-space position, copied to the player driver's X, Y and Z near the end of Update.
        /// </summary>
        public float PositionX { get; private set; }
        public float PositionY { get; private set; }
        public float PositionZ { get; private set; }

        /// <summary>
        /// Metres per second as sent; SpeedKPH multiplies by 3.6, so 30 m/s reads as 108 km/h.
        /// </summary>
        private float _speed;

        public float SpeedKPH => this._speed * 3.6f;

        private float _power;

        /// <summary>
        /// Power arrives in watts and is scaled by 0.00134102, so 100000 W reads as about 134.1.
        /// </summary>
        public float HP => _power * 0.00134102f;

        private float _torque;

        public float Torque => this._torque;

        private float _tireTempFrontLeft;
        private float _tireTempFrontRight;
        private float _tireTempRearLeft;
        private float _tireTempRearRight;

        /// <summary>
        /// Converts as from Fahrenheit to Celsius: 212 reads as 100 and 32 as 0.
        /// </summary>
        public float TyreTempC_FL => (this._tireTempFrontLeft - 32.0f) * (5.0f / 9.0f);
        public float TyreTempC_FR => (this._tireTempFrontRight - 32.0f) * (5.0f / 9.0f);
        public float TyreTempC_RL => (this._tireTempRearLeft - 32.0f) * (5.0f / 9.0f);
        public float TyreTempC_RR => (this._tireTempRearRight - 32.0f) * (5.0f / 9.0f);

        private float _boost;
        private float _fuel;

        /// <summary>
        /// Fuel is normalized to 1 in the packet, so a raw 0.4 reads as 40.
        /// </summary>
        public float FuelPct => _fuel * 100;

        /// <summary>
        /// Times are stored as sent. Update uses CurrentRaceTime and CurrentLapTime to choose how
        /// laps are counted, and passes LastLapTime on as the previous lap.
        /// </summary>
        public float DistanceTraveled { get; private set; }
        public float BestLapTime { get; private set; }
        public float LastLapTime { get; private set; }
        public float CurrentLapTime { get; private set; }
        public float CurrentRaceTime { get; private set; }

        private ushort _lapNumber;
        /// <summary>
        /// The packet's lap counter is reported one higher: a raw 0 gives lap 1 and a raw 2 gives
        /// lap 3.
        /// </summary>
        public int LapNumber => _lapNumber + 1;

        public byte RacePosition { get; private set; }

        private byte _accel;
        private byte _brake;
        private byte _clutch;
        private byte _gear;
        private byte _handBrake;

        /// <summary>
        /// Pedal bytes range from 0 to 255 and are divided by 2.55, with the cast truncating: 255
        /// gives 100, 128 gives 50 (from 50.2) and 0 gives 0.
        /// </summary>
        public byte ThrottlePct => (byte)(_accel / 2.55f);
        public byte BrakePct => (byte)(_brake / 2.55f);
        public byte ClutchPct => (byte)(_clutch / 2.55f);

        /// <summary>
        /// Maps the raw gear byte: 0 becomes -1, any value above 10 becomes 0, and 1 to 10 pass
        /// through. So 3 stays 3 and 11 becomes 0.
        /// </summary>
        public sbyte Gear => (sbyte)((_gear == 0) ? -1 : ((_gear > 10) ? 0 : _gear));

        public bool IsHandbrakeOn => _handBrake > 0;

        private sbyte _steer;

        /// <summary>
        /// Steering arrives as a signed byte and is divided by 1.27, with the cast truncating
        /// toward zero: 127 gives 100, -64 gives -50 (from -50.4), and -128 gives -100 (from
        /// -100.8).
        /// </summary>
        public sbyte SteeringPct => (sbyte)(_steer / 1.27f);

        /// <summary>
        /// Read from offsets 321 and 322 and kept privately.
        /// </summary>
        private sbyte _normalizedDrivingLine;
        private sbyte _normalizedAIBrakeDifference;

        /// <summary>
        /// Expected total length of one packet. Populate compares both the stream length and the
        /// final read position with it, so it must equal the sum of every read there plus the
        /// skipped and pad bytes.
        /// </summary>
        public static int _PACKET_SIZE_ = 324;

        /// <summary>
        /// Leaves every field at its default. An Update before any Populate would publish those
        /// values, such as a gear of -1 from the zero gear byte and lap 1 from the zero lap
        /// counter.
        /// </summary>
        public FH4_Packet_Telemetry()
        {
        }

        /// <summary>
        /// Fills every field from exactly one packet. The reader must start at position 0, or an
        /// exception is thrown before anything is read. A stream shorter than 324 bytes makes one
        /// of the reads throw partway, after earlier fields have already been overwritten. A longer
        /// one is read up to offset 324 and then rejected by the length check, after all fields
        /// have been replaced.
        /// </summary>
        public void Populate(BinaryReader r)
        {
            if (r.BaseStream.Position != 0) throw new Exception("FH4_Telemetry(r): Unexpected stream position, expected 0!");
            // The order of these reads is the layout: moving or dropping one shifts every later
            // field onto the wrong bytes. BinaryReader decodes the multi-byte values as
            // little-endian.
            this._isRaceOn = r.ReadInt32();
            this.TimestampMS = r.ReadUInt32();
            this.EngineMaxRpm = r.ReadSingle();
            this.EngineIdleRpm = r.ReadSingle();
            this.CurrentEngineRpm = r.ReadSingle();
            this.AccelerationX = r.ReadSingle();
            this.AccelerationY = r.ReadSingle();
            this.AccelerationZ = r.ReadSingle();
            this.VelocityX = r.ReadSingle();
            this.VelocityY = r.ReadSingle();
            this.VelocityZ = r.ReadSingle();
            this.AngularVelocityX = r.ReadSingle();
            this.AngularVelocityY = r.ReadSingle();
            this.AngularVelocityZ = r.ReadSingle();
            this.Yaw = r.ReadSingle();
            this.Pitch = r.ReadSingle();
            this.Roll = r.ReadSingle();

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

            // These five Int32 values end at offset 232. The 12 bytes after them are read and
            // discarded, so the position data starts at 244 as the table lists.
            _carOrdinal = r.ReadInt32();
            _carClass = r.ReadInt32();
            _carPerformanceIndex = r.ReadInt32();
            _drivetrainType = r.ReadInt32();
            _numCylinders = r.ReadInt32();

            // FD3 - Start
            r.ReadBytes(12); // 232
            // FD3 - End

            this.PositionX = r.ReadSingle();
            this.PositionY = r.ReadSingle();
            this.PositionZ = r.ReadSingle();

            this._speed = r.ReadSingle();
            _power = r.ReadSingle();
            _torque = r.ReadSingle();

            _tireTempFrontLeft = r.ReadSingle();
            _tireTempFrontRight = r.ReadSingle();
            _tireTempRearLeft = r.ReadSingle();
            _tireTempRearRight = r.ReadSingle();

            _boost = r.ReadSingle();
            _fuel = r.ReadSingle();

            this.DistanceTraveled = r.ReadSingle();
            this.BestLapTime = r.ReadSingle();
            this.LastLapTime = r.ReadSingle();
            this.CurrentLapTime = r.ReadSingle();
            this.CurrentRaceTime = r.ReadSingle();

            // Lap number is the only U16. Race position and the control values that follow are
            // single bytes, with steering and the two normalized values read as signed.
            this._lapNumber = r.ReadUInt16();
            this.RacePosition = r.ReadByte();

            _accel = r.ReadByte();
            _brake = r.ReadByte();
            _clutch = r.ReadByte();
            // Hand brake comes before gear in the packet, at offsets 318 and 319, the reverse of
            // the field declaration order.
            _handBrake = r.ReadByte();
            _gear = r.ReadByte();

            _steer = r.ReadSByte();
            _normalizedDrivingLine = r.ReadSByte();
            _normalizedAIBrakeDifference = r.ReadSByte();

            // Discards the pad byte at offset 323, bringing the position to 324 so the checks that
            // follow can pass.
            r.ReadByte();

            // FD4 Start
            if (r.BaseStream.Length != _PACKET_SIZE_) throw new Exception("FH4_Telemetry(r): Unexpected stream length! " + r.BaseStream.Length);
            if (r.BaseStream.Position != _PACKET_SIZE_) throw new Exception("FH4_Telemetry(r): Unexpected stream position! " + r.BaseStream.Position);
            // FD4 End
        }
        #endregion

        /// <summary>
        /// Copies the packet into the shared Telemetry object. Earlier steps feed later ones. The
        /// previous SpeedKPH and ElapsedSessionTime are read before being overwritten. The slip
        /// flags use the rounded FM7_TyreSlip values written just above them. The race-time lap
        /// flag set in the lap section decides how LapDistance and the previous lap are filled.
        /// </summary>
        public void Update(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            // FD1 Start
            telemetry.Car.MaxRPM = (int)EngineMaxRpm;
            telemetry.Car.RPM = (int)CurrentEngineRpm;
            // Shift light: full above 90% of max RPM, ramping over the 1000 RPM below that. With
            // MaxRPM 8000, lightsRPM is 7200. RPM 7500 gives 100, 6000 gives 0, and 6700 gives
            // (6700 - 6200) * 0.1 = 50. RPM exactly at lightsRPM falls in the ramp and also yields
            // 100.
            int lightsRPM = (int)(telemetry.Car.MaxRPM * 0.9);
            if (telemetry.Car.RPM > lightsRPM) { telemetry.Car.ShiftIndicatorPercentage = 100; }
            else if (telemetry.Car.RPM < lightsRPM - 1000) { telemetry.Car.ShiftIndicatorPercentage = 0; }
            else { telemetry.Car.ShiftIndicatorPercentage = (telemetry.Car.RPM - (lightsRPM - 1000)) * 0.1m; }
            // FD1 End

            telemetry.Car.GForceLat = this.GForceLat;
            telemetry.Car.GForceLong = this.GForceLong;

            // Average SpeedKPH with the one from last Engine Update
            // FD2 Start
            decimal averageSpeedKPH = (telemetry.Car.SpeedKPH + (decimal)this.SpeedKPH) / 2;
            // averageSpeedKPH was computed from the value still held from the previous Update, so
            // it must be taken before this overwrite. The distance estimate further down uses it.
            telemetry.Car.SpeedKPH = (decimal)this.SpeedKPH;
            // FD2 End
            telemetry.Car.HorsePower = (decimal)this.HP;
            telemetry.Car.TorqueNM = (decimal)this.Torque;
            // The raw 0 to 2 drivetrain code is shifted by one before the cast, so 0 maps to enum
            // value 1.
            telemetry.Car.DriveTrain = (DriveTrainTypes)(byte)(_drivetrainType + 1);

            telemetry.Car.FrontLeft.TyreTempC = this.TyreTempC_FL;
            telemetry.Car.FrontRight.TyreTempC = this.TyreTempC_FR;
            telemetry.Car.RearLeft.TyreTempC = this.TyreTempC_RL;
            telemetry.Car.RearRight.TyreTempC = this.TyreTempC_RR;

            // Radians per second times _rad2rev; 62.8 rad/s gives about 10 revolutions per second.
            telemetry.Car.FrontLeft.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_FL * _rad2rev);
            telemetry.Car.FrontRight.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_FR * _rad2rev);
            telemetry.Car.RearLeft.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_RL * _rad2rev);
            telemetry.Car.RearRight.WheelRevolutionsPerSecond = (decimal)(this.WheelRotationSpeedRadians_RR * _rad2rev);

            // Slip values are rounded to two places here, and the drivetrain blocks below compare
            // against these rounded values. So 1.596 counts as 1.6 and lands in the TuneDiff band.
            telemetry.Car.FrontLeft.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_FL, 2);
            telemetry.Car.FrontRight.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlipRatio = (float)Math.Round(this.TireSlipRatio_RR, 2);

            telemetry.Car.FrontLeft.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_FL, 2);
            telemetry.Car.FrontRight.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlipAngle = (float)Math.Round(this.TireSlipAngle_RR, 2);

            telemetry.Car.FrontLeft.FM7_TyreSlip = (float)Math.Round(this.TireSlip_FL, 2);
            telemetry.Car.FrontRight.FM7_TyreSlip = (float)Math.Round(this.TireSlip_FR, 2);
            telemetry.Car.RearLeft.FM7_TyreSlip = (float)Math.Round(this.TireSlip_RL, 2);
            telemetry.Car.RearRight.FM7_TyreSlip = (float)Math.Round(this.TireSlip_RR, 2);

            telemetry.Car.FrontLeft.FM7_SpringTravel = SuspensionTravelMetersFrontLeft;
            telemetry.Car.FrontRight.FM7_SpringTravel = SuspensionTravelMetersFrontRight;
            telemetry.Car.RearLeft.FM7_SpringTravel = SuspensionTravelMetersRearLeft;
            telemetry.Car.RearRight.FM7_SpringTravel = SuspensionTravelMetersRearRight;

            // Passes the raw 0 to 1 ratios, not the percentage properties.
            telemetry.Car.FrontLeft.FM7_SpringTravelRatio = this._normalizedSuspensionTravelFrontLeft;
            telemetry.Car.FrontRight.FM7_SpringTravelRatio = this._normalizedSuspensionTravelFrontRight;
            telemetry.Car.RearLeft.FM7_SpringTravelRatio = this._normalizedSuspensionTravelRearLeft;
            telemetry.Car.RearRight.FM7_SpringTravelRatio = this._normalizedSuspensionTravelRearRight;

            telemetry.Car.FrontLeft.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_FL;
            telemetry.Car.FrontRight.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_FR;
            telemetry.Car.RearLeft.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_RL;
            telemetry.Car.RearRight.FM7_IsOnRumbleStrip = this.IsOnRumbleStrip_RR;

            // FM7 overrides
            telemetry.Car.FM7_YawDegrees = this.Yaw.RadiansToDegrees();
            // Converted by the RadiansToDegrees extension from TelemetryEngine.Extensions.
            telemetry.Car.FM7_PitchDegrees = this.Pitch.RadiansToDegrees();
            telemetry.Car.FM7_RollDegrees = this.Roll.RadiansToDegrees();

            // On the driven axle, slip is split into three bands at 1.4, 1.6 and 1.9. On the other
            // axle, IsTyreSlipping covers the whole 1.4 to 1.9 range and only TuneDriver is set
            // above it, so TuneDiff is not written there. In FWD, a rear slip of 1.7 sets
            // IsTyreSlipping while a front slip of 1.7 sets TuneDiff. For codes other than 0, 1
            // and 2, no flag is written and each keeps what the previous Update left.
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
                // Mirror of the FWD case: front wheels get the two-band rule and rear wheels the
                // three-band rule.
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
                // All four wheels use the three-band rule.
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

            // Both level fields receive the percentage. This method only raises FuelCapacity, to
            // the highest percentage seen: readings of 60, 80 and 70 leave it at 80.
            telemetry.Car.FuelLevelPct = (decimal)this.FuelPct;
            telemetry.Car.FuelLevel = (decimal)this.FuelPct;
            if ((decimal)this.FuelPct > telemetry.Car.FuelCapacity) telemetry.Car.FuelCapacity = (decimal)this.FuelPct;
            telemetry.Car.ThrottlePct = (decimal)this.ThrottlePct;
            telemetry.Car.BrakePct = (decimal)this.BrakePct;
            telemetry.Car.ClutchPct = (decimal)this.ClutchPct;
            telemetry.Car.SteeringPct = (decimal)this.SteeringPct;
            // Always reports a handbrake fitted, since the packet carries its state at offset 318.
            telemetry.Car.Handbrake.IsEquipped = true;
            telemetry.Car.Handbrake.IsEngaged = this.IsHandbrakeOn;
            telemetry.Car.Gear = (int)Gear;
            // NumGears is raised to the highest gear seen and is never lowered here. Values of -1
            // or 0 raise it only if it is lower still.
            if (Gear > telemetry.Car.NumGears) telemetry.Car.NumGears = Gear;
            // A wheel is taken as locked when it turns slower than 0.1 rad/s, either way, while the
            // car is moving.
            telemetry.Car.FrontLeft.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_FL) < 0.1f && this.SpeedKPH > 0; // This is a hack, use tyre pressure
            telemetry.Car.FrontRight.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_FR) < 0.1f && this.SpeedKPH > 0; // This is a hack, use tyre pressure
            telemetry.Car.RearLeft.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_RL) < 0.1f && this.SpeedKPH > 0; // This is a hack, use tyre pressure
            telemetry.Car.RearRight.TyreIsLocked = Math.Abs(this.WheelRotationSpeedRadians_RR) < 0.1f && this.SpeedKPH > 0; // This is a hack, use tyre pressure

            // One flag drives all three session fields: race on gives Playing, Racing and Race;
            // otherwise Menu, Starting and Practice.
            telemetry.SessionInfo.GameState = IsRaceOn ? GameStates.Playing : GameStates.Menu;
            telemetry.SessionInfo.RaceState = IsRaceOn ? RaceStates.Racing : RaceStates.Starting;
            telemetry.SessionInfo.SessionType = IsRaceOn ? SessionTypes.Race : SessionTypes.Practice;
            // Only numeric identifiers come in the packet, so names are built from them; ordinal
            // 2400 gives "Car 2400". Track name and length are cleared on every call.
            telemetry.Car.CarID = _carOrdinal.ToString();
            telemetry.Car.CarName = "Car " + _carOrdinal.ToString();
            telemetry.Car.ClassID = _carClass.ToString();
            telemetry.Car.ClassName = "Class " + _carClass.ToString();
            telemetry.Track.TrackName = "";
            telemetry.Track.TrackLength = 0;

            // Report time change from last engine rev, because DataOut does not send lap times
            // FD2 Start
            decimal deltaTimeMonitor = (decimal)CurrentRaceTime - telemetry.SessionInfo.ElapsedSessionTime;
            // deltaTimeMonitor was computed from the previous ElapsedSessionTime before this
            // overwrite, so it is the race time elapsed since the last Update; the distance
            // estimate below uses it. SessionTimeRemaining is set to -1 on every call.
            telemetry.SessionInfo.ElapsedSessionTime = (decimal)CurrentRaceTime;
            telemetry.SessionInfo.SessionTimeRemaining = -1;

            string driverName = "Player";
            // A single entry keyed "Player" is created on the first call and reused afterwards, so
            // its lap distance and lap history carry over between packets.
            if (!telemetry.Drivers.ContainsKey(driverName))
            {
                bool isCurrent = true;
                telemetry.Drivers.Add(driverName, new Driver(driverName, "Driver " + driverName, isCurrent));
            }
            Driver driver = telemetry.Drivers[driverName];

            int currentLapNum = 0;
            decimal currentLapTime = 0;
            // Three cases pick the lap number and lap time. Out of a race, both are 0. With a lap
            // counter past the first lap, or a running first-lap time, the packet values are used.
            // Otherwise laps are generated from race time.
            if (!IsRaceOn)
            {
                currentLapNum = 0;
                currentLapTime = 0;
            }
            else if (LapNumber > 1 || (LapNumber == 1 && CurrentLapTime > 0))
            {
                // Real lap data is present, so the race-time flag is removed. XOR runs only after
                // HasFlag confirms the flag is set, so here it can only clear it.
                currentLapNum = LapNumber;
                currentLapTime = (decimal)CurrentLapTime;
                if (telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps)) telemetry.SessionInfo.SessionInfoFlags ^= SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps;
            }
            else // LapNumber == 1 && CurrentLapTime == 0
            {
                // Reached when LapNumber is 1 and CurrentLapTime is 0 or less. Laps are 60-second
                // slices of race time: 130 s gives floor(130 / 60) + 1 = 3, 59 s gives 1, and 0 or
                // below gives 0. The lap time is the whole race time, and the flag marks the
                // session as using generated laps.
                currentLapNum = (int)((CurrentRaceTime <= 0) ? 0 : Math.Floor(CurrentRaceTime / 60.0f) + 1.0);
                currentLapTime = (decimal)CurrentRaceTime;
                telemetry.SessionInfo.SessionInfoFlags |= SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps;
            }

            // The packet has no sector data, so the driver is always placed in sector 1 with zero
            // sector times and a valid lap.
            driver.CurrentLapNum = currentLapNum;
            driver.CurrentPosition = RacePosition;
            driver.CurrentSectorNum = 1;
            driver.CurrentLapTime = currentLapTime;
            driver.CurrentLapInvalid = false;
            driver.CurrentSector1Time = 0;
            driver.CurrentSector2Time = 0;
            driver.CurrentSector3Time = 0;

            // With no distance in the packet and generated laps active, LapDistance is accumulated
            // from speed and elapsed time. Otherwise it is overwritten with DistanceTraveled,
            // including a zero when the flag is clear.
            if (this.DistanceTraveled == 0 && telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps))
            {
                // If we don't have a DistanceTraveled calculate the distance traveled in timespan using estimated speed in KM/H; convert to KM/S to meters
                if (deltaTimeMonitor > 0 && deltaTimeMonitor < 1)
                {
                    // Only steps strictly between 0 and 1 second count, so a pause, a restart or a
                    // jump in race time adds nothing. With an average of 108 km/h (30 m/s) and a
                    // step of 0.5 s, 15 m is added.
                    decimal speedInMeters = averageSpeedKPH / 3.6m;
                    driver.LapDistance += speedInMeters * deltaTimeMonitor;
                }
            }
            else
            {
                driver.LapDistance = (decimal)this.DistanceTraveled;
            }
            // The previous lap is first given the packet's LastLapTime. With generated laps past
            // lap 1, it is then given (lap - 1) * 60 seconds, for example 120 on lap 3.
            driver.UpdatePreviousLap((decimal)this.LastLapTime);
            driver.UpdateCurrentLap(currentLapNum, 1, RacePosition, currentLapTime, 0, 0, 0, false, false, "", "", TyreSymbolColors.White);
            if (currentLapNum > 1 && telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps))
                driver.UpdatePreviousLap((decimal)((currentLapNum - 1) * 60));
            // The player always fills slot 0 of RaceOrder and is counted as the only participant.
            telemetry.RaceOrder[0] = driver;
            driver.X = this.PositionX;
            driver.Y = this.PositionY;
            driver.Z = this.PositionZ;
            telemetry.SessionInfo.SessionNumPlayers = 1;
            // FD2 End
            telemetry.Car.OilPressureKPA = (decimal)(CurrentEngineRpm * 0.04f);
            // Engine pressures and temperatures are not in the packet and are derived from RPM
            // alone. At 6000 RPM: oil pressure is 240, oil temperature 120 + floor(12) = 132,
            // water pressure 198, water temperature 123 and fuel pressure 120.
            telemetry.Car.OilTempC = 120 + Math.Floor(telemetry.Car.RPM * 0.002m);
            telemetry.Car.WaterPressureKPA = (decimal)(CurrentEngineRpm * 0.033f);
            telemetry.Car.WaterTempC = 120 + Math.Floor(telemetry.Car.RPM * 0.0005m);
            telemetry.Car.FuelPressureKPA = (decimal)(CurrentEngineRpm * 0.02f);
        }

        /// <summary>
        /// Shows the raw race flag and timestamp, for example "RaceOn: 1, TimeStamp: 123456".
        /// </summary>
        public override string ToString()
        {
            return $"RaceOn: {this._isRaceOn}, TimeStamp: {this.TimestampMS}";
        }
    }
}
