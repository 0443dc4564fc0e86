/*
 * Decodes one fixed-layout telemetry packet from a BinaryReader into private fields, exposes them
 * through getters that unpack bit fields and rescale raw bytes, and pushes the result into a
 * shared Telemetry model. Callers run Populate first, which fills every field from the stream and
 * throws unless exactly 1367 bytes were read, then Update, which writes session, driver, car and
 * track values and ends with UpdateRaceStatistics. Update keeps state between packets in the same
 * instance: the player slot, the spectated slot, and a countdown after the participant count
 * drops, during which drivers are rematched to slots by comparing sector times. Update reads and
 * modifies the caller's driverNamesByIndex array in place. ResetState clears that tracking so the
 * next Update picks the player slot again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using TelemetryEngine.Extensions;

namespace TelemetryInterfaces.PCARS1.Packets
{
    /// <summary>
    /// The player, spectator and countdown fields keep their values between calls to Update, so the
    /// outcome of one packet depends on which packets this same instance has already processed.
    /// </summary>
    public class PCARS1_Packet_Telemetry : PCARS1_PacketBase
    {
        // small temp stuff
        private int _temp_waitOnStringsCount = 0;
        /// <summary>
        /// The countdown above is set to 8 when the participant count drops and goes down by one on
        /// each later packet; while it is above zero, drivers must pass a timing match before they
        /// are updated, and vacated names are not cleared. This delta holds how many slots the
        /// count shrank by. It is set only in the packet where the drop is seen and zeroed on the
        /// next packet, and it bounds the search over vacated slots.
        /// </summary>
        private int _temp_numPlayersDelta = 0;

        // spectating
        private int _spectator_ParticipantIndex = -1;

        // player
        private int _player_ParticipantIndex = -1;
        /// <summary>
        /// Player slot chosen by Update, -1 until a packet arrives with a race state above Invalid.
        /// The lock is set only when that first choice is slot 0. A locked player index stays put
        /// when the viewed slot changes, and the viewed slot is recorded as the spectated one
        /// instead.
        /// </summary>
        private bool _player_ParticipantIndexIsLocked = false;

        // unpacked data
        private byte sGameSessionState; // Bits 0-3: Game state, Bits 4-7: Session state
        /// <summary>
        /// Slot the game is currently showing; Update compares it with the player slot to decide
        /// whether another car is being spectated.
        /// </summary>
        private sbyte sViewedParticipantIndex;
        /// <summary>
        /// Count of live entries at the front of sParticipantInfo; Update treats zero or a negative
        /// value as no participants and stops its driver loop at this index.
        /// </summary>
        private sbyte sNumParticipants;
        /// <summary>
        /// Unfiltered pedal bytes run 0..255 and the steering value is a signed byte; ThrottlePct,
        /// BrakePct, ClutchPct and SteeringPct rescale these to percentages.
        /// </summary>
        private byte sUnfilteredThrottle;
        private byte sUnfilteredBrake;
        private sbyte sUnfilteredSteering;
        private byte sUnfilteredClutch;
        /// <summary>
        /// RaceState, Invalid, ABSActive and BoostActive each mask a part of this byte; bits 6 and
        /// 7 are not read by any getter.
        /// </summary>
        private byte sRaceStateFlags; // Bits 0-2: Race State, 3 Invalid, 4 ABS, 5 Boost
        private byte sLapsInEvent;
        /// <summary>
        /// Times arrive as raw floats. Update converts the personal and world bests to decimal for
        /// SessionInfo, and copies the current sector times only onto the player's driver.
        /// </summary>
        private float sBestLapTime;
        private float sLastLapTime;
        private float sCurrentTime;
        private float sSplitTimeAhead;
        private float sSplitTimeBehind;
        private float sSplitTime;
        /// <summary>
        /// Read through TimeLeft, which turns any value above 100000 into -1.
        /// </summary>
        private float sEventTimeRemaining;
        private float sPersonalFastestLapTime;
        private float sWorldFastestLapTime;
        private float sCurrentSector1Time;
        private float sCurrentSector2Time;
        private float sCurrentSector3Time;
        private float sFastestSector1Time;
        private float sFastestSector2Time;
        private float sFastestSector3Time;
        private float sPersonalFastestSector1Time;
        private float sPersonalFastestSector2Time;
        private float sPersonalFastestSector3Time;
        private float sWorldFastestSector1Time;
        private float sWorldFastestSector2Time;
        private float sWorldFastestSector3Time;
        private ushort sJoyPad;
        /// <summary>
        /// Flag and FlagReason split this byte into its low and high nibbles.
        /// </summary>
        private byte sHighestFlag; // Bits 0-3: Highest flag color, Bits 4-7: Local yellow flag reason
        /// <summary>
        /// PitMode and PitSchedule split this byte the same way; Update treats any PitMode above
        /// zero as the player being in the pits.
        /// </summary>
        private byte sPitModeSchedule; // Bits 0-3: Car pit mode, Bits 4-7: Pit schedule
        private short sOilTempCelsius;
        private ushort sOilPressureKPa;
        private short sWaterTempCelsius;
        private ushort sWaterPressureKpa;
        private ushort sFuelPressureKpa;
        /// <summary>
        /// One bit per feature, from 0x1 for headlights up to 0x80 for traction control; each bool
        /// getter tests a single bit.
        /// </summary>
        private byte sCarFlags;
        /// <summary>
        /// Whole-unit capacity in one byte; Update multiplies it by sFuelLevelFraction to get the
        /// fuel level.
        /// </summary>
        private byte sFuelCapacity;
        private byte sBrake;
        private byte sThrottle;
        private byte sClutch;
        private sbyte sSteering;
        private float sFuelLevelFraction;
        /// <summary>
        /// Scaled by 3.6 in both Speed and SpeedKPH.
        /// </summary>
        private float sSpeed;
        private ushort sRpm;
        private ushort sMaxRpm;
        /// <summary>
        /// Gear and NumGears read the two nibbles and report the value 0xF as -1.
        /// </summary>
        private byte sGearNumGears; // Bits 0-3: gear, bits 4-7: num gears
        private byte sBoostAmount;
        private sbyte sEnforcedPitStopLap;
        private byte sCrashState; // Bits 0-3: Crash state, Bits 4-7: Joypad
        private float sOdometerKM;

        /// <summary>
        /// Populate fills each vector as three consecutive floats, in the order the arrays are
        /// declared. The getters read sOrientation and sLocalAcceleration.
        /// </summary>
        private float[] sOrientation = new float[3];
        private float[] sLocalVelocity = new float[3];
        private float[] sWorldVelocity = new float[3];
        private float[] sAngularVelocity = new float[3];
        private float[] sLocalAcceleration = new float[3];
        private float[] sWorldAcceleration = new float[3];
        private float[] sExtentsCentre = new float[3];
        /// <summary>
        /// Per-wheel arrays hold four values, indexed 0 front-left, 1 front-right, 2 rear-left and
        /// 3 rear-right, matching the _FL, _FR, _RL and _RR getters.
        /// </summary>
        private byte[] sTyreFlags = new byte[4]; // Bits 0-2: attached, inflated, is on ground
        private byte[] sTerrain = new byte[4]; // TERRAIN_MATERIALS id

        private float[] sTyreY = new float[4];
        private float[] sTyreRPS = new float[4];
        private float[] sTyreSlipSpeed = new float[4];
        /// <summary>
        /// Whole degrees returned unchanged by the TyreTempC getters, unlike the ushort
        /// temperatures below, which pass through KelvinToC.
        /// </summary>
        private byte[] sTyreTemp = new byte[4]; // TYRE_TEMP
        /// <summary>
        /// Grip byte on a 0..255 scale; the TyreGrip getters divide by 2.55, so 255 gives 100.
        /// </summary>
        private byte[] sTyreGrip = new byte[4]; // TYRE_GRIP
        private float[] sTyreHeightAboveGround = new float[4];
        private float[] sTyreLateralStiffness = new float[4];
        /// <summary>
        /// Wear and damage bytes use the same 0..255 scale. Their Pct getters divide by the double
        /// 2.55 before the decimal cast, so 51 gives 20.
        /// </summary>
        private byte[] sTyreWear = new byte[4]; // TYRE_WEAR
        private byte[] sBrakeDamage = new byte[4]; // BRAKE_DAMAGE
        private byte[] sSuspensionDamage = new byte[4]; // SUSPENSION_DAMAGE
        private short[] sBrakeTempCelsius = new short[4];
        /// <summary>
        /// Raw unsigned values that the matching getters pass through the KelvinToC extension.
        /// </summary>
        private UInt16[] sTyreTreadTemp = new UInt16[4];
        private UInt16[] sTyreLayerTemp = new UInt16[4];
        private UInt16[] sTyreCarcassTemp = new UInt16[4];
        private UInt16[] sTyreRimTemp = new UInt16[4];
        private UInt16[] sTyreInternalAirTemp = new UInt16[4];
        private float[] sWheelLocalPositionY = new float[4];
        private float[] sRideHeight = new float[4];
        private float[] sSuspensionTravel = new float[4];
        private float[] sSuspensionVelocity = new float[4];
        /// <summary>
        /// Returned unchanged by the AirPressure getters and copied into each wheel's
        /// TyrePressureKPA.
        /// </summary>
        private ushort[] sAirPressure = new ushort[4];

        /// <summary>
        /// sEngineTorque feeds HP and Torque, both of which report zero when the torque is zero or
        /// negative.
        /// </summary>
        private float sEngineSpeed;
        private float sEngineTorque;
        private byte sAeroDamage;
        private byte sEngineDamage;
        private sbyte sAmbientTemperature;
        private sbyte sTrackTemperature;
        /// <summary>
        /// Byte returned unchanged as RainDensityPct.
        /// </summary>
        private byte sRainDensity;
        private sbyte sWindSpeed;
        private sbyte sWindDirectionX;
        private sbyte sWindDirectionY;

        /// <summary>
        /// Fixed at 56 slots, and every slot is rebuilt on each Populate; Update walks only the
        /// first sNumParticipants of them.
        /// </summary>
        private PCARS1_Packet_ParticipantInfo[] sParticipantInfo = new PCARS1_Packet_ParticipantInfo[56];
        private float sTrackLength;
        /// <summary>
        /// Front wing value at index 0, rear wing value at index 1.
        /// </summary>
        private byte[] sWings = new byte[2];
        private byte sDPad;

        #region Unpacked getters as in the packet
        /// <summary>
        /// Maps the low nibble of sGameSessionState: 0 Invalid, 1 and 5 Exited, 2 and 4 InGame, 3
        /// InGame_Paused, 6 and 7 Spectating, and 8 to 15 Invalid. IsValidStateForTelemetry and
        /// IsValidStateForRSCloud accept only InGame, so raw 3 (paused) fails both.
        /// </summary>
        public TelemetryEngine.Telemetry.GameStates GameState { get { return mGameStateRaw == 0 ? TelemetryEngine.Telemetry.GameStates.Invalid : mGameStateRaw == 1 ? TelemetryEngine.Telemetry.GameStates.Exited : mGameStateRaw == 2 ? TelemetryEngine.Telemetry.GameStates.InGame : mGameStateRaw == 3 ? TelemetryEngine.Telemetry.GameStates.InGame_Paused : mGameStateRaw == 4 ? TelemetryEngine.Telemetry.GameStates.InGame : mGameStateRaw == 5 ? TelemetryEngine.Telemetry.GameStates.Exited : mGameStateRaw == 6 ? TelemetryEngine.Telemetry.GameStates.Spectating : mGameStateRaw == 7 ? TelemetryEngine.Telemetry.GameStates.Spectating : TelemetryEngine.Telemetry.GameStates.Invalid; } }
        /// <summary>
        /// Maps the high nibble: 0 NotSet, 1 PracticeOrTestSession, 2 Qualify, 3 SuperPole, 4 and 5
        /// Race, 6 Other. Unlike the other two maps, values 7 to 15 fall back to
        /// PracticeOrTestSession rather than to a not-set value.
        /// </summary>
        public TelemetryEngine.Telemetry.SessionTypes SessionType { get { return mSessionStateRaw == 0 ? TelemetryEngine.Telemetry.SessionTypes.NotSet : mSessionStateRaw == 1 ? TelemetryEngine.Telemetry.SessionTypes.PracticeOrTestSession : mSessionStateRaw == 2 ? TelemetryEngine.Telemetry.SessionTypes.Qualify : mSessionStateRaw == 3 ? TelemetryEngine.Telemetry.SessionTypes.SuperPole : mSessionStateRaw == 4 ? TelemetryEngine.Telemetry.SessionTypes.Race : mSessionStateRaw == 5 ? TelemetryEngine.Telemetry.SessionTypes.Race : mSessionStateRaw == 6 ? TelemetryEngine.Telemetry.SessionTypes.Other : TelemetryEngine.Telemetry.SessionTypes.PracticeOrTestSession; } }
        /// <summary>
        /// The mask leaves raw values 0..7. Values 0 and 7 give Invalid, and 1 to 6 map in order to
        /// NotStarted, Racing, Finished, Disqualified, Retired and DNF.
        /// </summary>
        public TelemetryEngine.Telemetry.RaceStates RaceState { get { return mRaceStateRaw == 0 ? TelemetryEngine.Telemetry.RaceStates.Invalid : mRaceStateRaw == 1 ? TelemetryEngine.Telemetry.RaceStates.NotStarted : mRaceStateRaw == 2 ? TelemetryEngine.Telemetry.RaceStates.Racing : mRaceStateRaw == 3 ? TelemetryEngine.Telemetry.RaceStates.Finished : mRaceStateRaw == 4 ? TelemetryEngine.Telemetry.RaceStates.Disqualified : mRaceStateRaw == 5 ? TelemetryEngine.Telemetry.RaceStates.Retired : mRaceStateRaw == 6 ? TelemetryEngine.Telemetry.RaceStates.DNF : TelemetryEngine.Telemetry.RaceStates.Invalid; } }
        /// <summary>
        /// Example: an sGameSessionState of 0x42 gives a game raw value of 2 (InGame) and a session
        /// raw value of 4 (Race).
        /// </summary>
        private byte mGameStateRaw { get { return (byte)(sGameSessionState & 0xf); } }
        private byte mSessionStateRaw { get { return (byte)((sGameSessionState & 0xf0)>> 4); } }
        private byte mRaceStateRaw { get { return (byte)(sRaceStateFlags & 0x7); } }

        public sbyte AmbientTempC { get { return sAmbientTemperature; } }
        public sbyte TrackTempC { get { return sTrackTemperature; } }
        public byte RainDensityPct { get { return sRainDensity; } }
        public sbyte WindSpeedKPH { get { return sWindSpeed; } } 

        /// <summary>
        /// Any remaining time above 100000 becomes -1, which SessionInfo receives as
        /// SessionTimeRemaining; 900.5 passes through as 900.5.
        /// </summary>
        public decimal TimeLeft { get { return sEventTimeRemaining > 100000f ? -1 : (decimal)sEventTimeRemaining; } }

        public float CurrentLapTime { get { return sCurrentTime; } }
        /// <summary>
        /// Bit 3 of sRaceStateFlags. A value of 0x28 sets both Invalid and BoostActive while the
        /// race state bits read 0.
        /// </summary>
        public bool Invalid { get { return ((sRaceStateFlags & 0x8) > 0); } }        
        public bool ABSActive { get { return ((sRaceStateFlags & 0x10) > 0); } }
        public bool BoostActive { get { return ((sRaceStateFlags & 0x20) > 0); } }
        /// <summary>
        /// Multiplies by 3.6, so an sSpeed of 50 gives 180. Speed below computes the same value and
        /// is the one used in the wheel-lock check.
        /// </summary>
        public decimal SpeedKPH { get { return (decimal)sSpeed * 3.6m; } }
        public byte Flag { get { return (byte)(sHighestFlag & 0xf); } }
        public byte FlagReason { get { return (byte)((sHighestFlag & 0xf0) >> 4); } }
        public byte PitMode { get { return (byte)(sPitModeSchedule & 0xf); } }
        public byte PitSchedule { get { return (byte)((sPitModeSchedule & 0xf0) >> 4); } }
        public byte CrashState { get { return (byte)(sCrashState & 0xf); } }
        public byte JoyPad2 { get { return (byte)((sCrashState & 0xf0) >> 4); } }

        /// <summary>
        /// Decimal division followed by a truncating byte cast: 255 gives 100, and 128 gives
        /// 50.196, which becomes 50.
        /// </summary>
        public byte ThrottlePct { get { return (byte)((decimal)sUnfilteredThrottle / 2.55m); } }
        public byte BrakePct { get { return (byte)((decimal)sUnfilteredBrake / 2.55m); } }
        public byte ClutchPct { get { return (byte)((decimal)sUnfilteredClutch / 2.55m); } }
        /// <summary>
        /// Divides the signed value by 1.27: 127 gives 100, -127 gives -100, and -128 gives
        /// -100.78, which is truncated toward zero to -100.
        /// </summary>
        public sbyte SteeringPct { get { return (sbyte)((decimal)sUnfilteredSteering / 1.27m); } }

        public bool HeadLightsOn { get { return ((sCarFlags & 0x1) > 0); } }

        public bool EngineRunning { get { return ((sCarFlags & 0x2) > 0); } }
        public bool EngineWarning { get { return ((sCarFlags & 0x4) > 0); } }
        public bool PitLimiter { get { return ((sCarFlags & 0x8) > 0); } }

        public bool ABSOn { get { return ((sCarFlags & 0x10) > 0); } }
        public bool HandbrakeOn { get { return ((sCarFlags & 0x20) > 0); } }
        public bool StabilityControlOn { get { return ((sCarFlags & 0x40) > 0); } }
        /// <summary>
        /// Reports false while the pit limiter bit is set, even when bit 0x80 is on; Update writes
        /// this combined value to TC.IsEngaged.
        /// </summary>
        public bool TractionControlOn { get { return (((sCarFlags & 0x80) > 0) && !PitLimiter); } }

        public decimal OilTempCelsius { get { return (decimal)sOilTempCelsius; } }
        public decimal OilPressureKPa { get { return (decimal)sOilPressureKPa; } }
        public decimal WaterTempCelsius { get { return (decimal)sWaterTempCelsius; } }
        public decimal WaterPressureKpa { get { return (decimal)sWaterPressureKpa; } }
        public decimal FuelPressureKpa { get { return (decimal)sFuelPressureKpa; } }
        public decimal FuelCapacity { get { return (decimal)sFuelCapacity; } }
        public decimal FuelLevelFraction { get { return (decimal)sFuelLevelFraction; } }

        public decimal Speed { get { return (decimal)sSpeed * 3.6m; } }
        public ushort RPM { get { return sRpm; } }
        public ushort MaxRPM { get { return sMaxRpm; } }

        /// <summary>
        /// Example: an sGearNumGears of 0x6F gives Gear -1 and NumGears 6, and 0x63 gives gear 3 of
        /// 6.
        /// </summary>
        public sbyte Gear { get { return ((sGearNumGears & 0xf) == 0xf ? (sbyte)-1 : (sbyte)(sGearNumGears & 0xf)); } }
        public sbyte NumGears { get { return ((sGearNumGears & 0xf0) >> 4) == 0xf ? (sbyte)-1 : (sbyte)((sGearNumGears & 0xf0) >> 4); } }
        public decimal OdometerKM { get { return (decimal)sOdometerKM; } }

        public float OrientationX { get { return sOrientation[0]; } }
        public float OrientationY { get { return sOrientation[1]; } }
        public float OrientationZ { get { return sOrientation[2]; } }
        /// <summary>
        /// Negated Y orientation after RadiansToDegrees. Update writes it to the car and to the
        /// player driver's OrientationRad; other drivers get 0.
        /// </summary>
        public float Orientation { get { return -1 * OrientationY.RadiansToDegrees(); } }

        public float LocalAccelerationX { get { return sLocalAcceleration[0]; } }
        public float LocalAccelerationY { get { return sLocalAcceleration[1]; } }
        public float LocalAccelerationZ { get { return sLocalAcceleration[2]; } }
        /// <summary>
        /// Lateral and longitudinal acceleration are scaled by 0.102, with the Z axis negated for
        /// GForceLong, so a LocalAccelerationZ of -10 gives a GForceLong of 1.02.
        /// </summary>
        public float GForceLat { get { return LocalAccelerationX * 0.102f; } }
        public float GForceLong { get { return -LocalAccelerationZ * 0.102f; } }

        public decimal TyreRPS_FL { get { return (decimal)sTyreRPS[0]; } }
        public decimal TyreRPS_FR { get { return (decimal)sTyreRPS[1]; } }
        public decimal TyreRPS_RL { get { return (decimal)sTyreRPS[2]; } }
        public decimal TyreRPS_RR { get { return (decimal)sTyreRPS[3]; } }

        public decimal TyreGrip_FL { get { return (decimal)sTyreGrip[0] / 2.55m; } }
        public decimal TyreGrip_FR { get { return (decimal)sTyreGrip[1] / 2.55m; } }
        public decimal TyreGrip_RL { get { return (decimal)sTyreGrip[2] / 2.55m; } }
        public decimal TyreGrip_RR { get { return (decimal)sTyreGrip[3] / 2.55m; } }

        public byte TyreTempC_FL { get { return sTyreTemp[0]; } }
        public byte TyreTempC_FR { get { return sTyreTemp[1]; } }
        public byte TyreTempC_RL { get { return sTyreTemp[2]; } }
        public byte TyreTempC_RR { get { return sTyreTemp[3]; } }

        /// <summary>
        /// Divides in double before the decimal cast, so results can carry binary rounding; 128
        /// gives about 50.196.
        /// </summary>
        public decimal TyreWearPct_FL { get { return (decimal)(sTyreWear[0] / 2.55); } }
        public decimal TyreWearPct_FR { get { return (decimal)(sTyreWear[1] / 2.55); } }
        public decimal TyreWearPct_RL { get { return (decimal)(sTyreWear[2] / 2.55); } }
        public decimal TyreWearPct_RR { get { return (decimal)(sTyreWear[3] / 2.55); } }

        public decimal BrakeDamagePct_FL { get { return (decimal)(sBrakeDamage[0] / 2.55); } }
        public decimal BrakeDamagePct_FR { get { return (decimal)(sBrakeDamage[1] / 2.55); } }
        public decimal BrakeDamagePct_RL { get { return (decimal)(sBrakeDamage[2] / 2.55); } }
        public decimal BrakeDamagePct_RR { get { return (decimal)(sBrakeDamage[3] / 2.55); } }

        public decimal SuspensionDamagePct_FL { get { return (decimal)(sSuspensionDamage[0] / 2.55); } }
        public decimal SuspensionDamagePct_FR { get { return (decimal)(sSuspensionDamage[1] / 2.55); } }
        public decimal SuspensionDamagePct_RL { get { return (decimal)(sSuspensionDamage[2] / 2.55); } }
        public decimal SuspensionDamagePct_RR { get { return (decimal)(sSuspensionDamage[3] / 2.55); } }

        /// <summary>
        /// Signed shorts returned unchanged and copied to each wheel's BrakeTempC.
        /// </summary>
        public short BrakeTempCelsius_FL { get { return sBrakeTempCelsius[0]; } }
        public short BrakeTempCelsius_FR { get { return sBrakeTempCelsius[1]; } }
        public short BrakeTempCelsius_RL { get { return sBrakeTempCelsius[2]; } }
        public short BrakeTempCelsius_RR { get { return sBrakeTempCelsius[3]; } }

        /// <summary>
        /// Each of these getters passes its raw ushort through KelvinToC.
        /// </summary>
        public decimal TyreTreadTemp_FL { get { return sTyreTreadTemp[0].KelvinToC(); } }
        public decimal TyreTreadTemp_FR { get { return sTyreTreadTemp[1].KelvinToC(); } }
        public decimal TyreTreadTemp_RL { get { return sTyreTreadTemp[2].KelvinToC(); } }
        public decimal TyreTreadTemp_RR { get { return sTyreTreadTemp[3].KelvinToC(); } }

        public decimal TyreLayerTemp_FL { get { return sTyreLayerTemp[0].KelvinToC(); } }
        public decimal TyreLayerTemp_FR { get { return sTyreLayerTemp[1].KelvinToC(); } }
        public decimal TyreLayerTemp_RL { get { return sTyreLayerTemp[2].KelvinToC(); } }
        public decimal TyreLayerTemp_RR { get { return sTyreLayerTemp[3].KelvinToC(); } }

        public decimal TyreCarcassTemp_FL { get { return sTyreCarcassTemp[0].KelvinToC(); } }
        public decimal TyreCarcassTemp_FR { get { return sTyreCarcassTemp[1].KelvinToC(); } }
        public decimal TyreCarcassTemp_RL { get { return sTyreCarcassTemp[2].KelvinToC(); } }
        public decimal TyreCarcassTemp_RR { get { return sTyreCarcassTemp[3].KelvinToC(); } }

        public decimal TyreRimTemp_FL { get { return sTyreRimTemp[0].KelvinToC(); } }
        public decimal TyreRimTemp_FR { get { return sTyreRimTemp[1].KelvinToC(); } }
        public decimal TyreRimTemp_RL { get { return sTyreRimTemp[2].KelvinToC(); } }
        public decimal TyreRimTemp_RR { get { return sTyreRimTemp[3].KelvinToC(); } }

        public decimal TyreInternalAirTemp_FL { get { return sTyreInternalAirTemp[0].KelvinToC(); } }
        public decimal TyreInternalAirTemp_FR { get { return sTyreInternalAirTemp[1].KelvinToC(); } }
        public decimal TyreInternalAirTemp_RL { get { return sTyreInternalAirTemp[2].KelvinToC(); } }
        public decimal TyreInternalAirTemp_RR { get { return sTyreInternalAirTemp[3].KelvinToC(); } }

        /// <summary>
        /// Returned unchanged; Update stores them in each wheel's RideHeightMM.
        /// </summary>
        public float RideHeight_FL { get { return sRideHeight[0]; } }
        public float RideHeight_FR { get { return sRideHeight[1]; } }
        public float RideHeight_RL { get { return sRideHeight[2]; } }
        public float RideHeight_RR { get { return sRideHeight[3]; } }

        public ushort AirPressure_FL { get { return sAirPressure[0]; } }
        public ushort AirPressure_FR { get { return sAirPressure[1]; } }
        public ushort AirPressure_RL { get { return sAirPressure[2]; } }
        public ushort AirPressure_RR { get { return sAirPressure[3]; } }

        /// <summary>
        /// Torque times RPM divided by 7120.656, computed in double and then cast. A torque of 300
        /// at 6000 RPM gives about 252.8. Any torque at or below zero returns 0.
        /// </summary>
        public decimal HP { get { return sEngineTorque > 0 ? (decimal)(sEngineTorque * sRpm / 7120.656) : decimal.Zero; } }
        public decimal Torque { get { return sEngineTorque > 0 ? (decimal)sEngineTorque : decimal.Zero; } }

        public byte WingFront { get { return sWings[0]; } }
        public byte WingRear { get { return sWings[1]; } }

        /// <summary>
        /// Damage bytes divided by 2.55 in decimal, so 255 gives 100.
        /// </summary>
        public decimal AeroDamagePct { get { return (decimal)sAeroDamage / 2.55m; } }
        public decimal EngineDamagePct { get { return (decimal)sEngineDamage / 2.55m; } }
        #endregion

        #region Derived getters and load methods
        /// <summary>
        /// True only for InGame; paused and spectating states both fail.
        /// </summary>
        public bool IsValidStateForTelemetry { get { return GameState == TelemetryEngine.Telemetry.GameStates.InGame; } }
        /// <summary>
        /// Uses enum ordering: any SessionType declared after NotSet and any RaceState declared
        /// after Invalid pass, provided GameState is InGame.
        /// </summary>
        public bool IsValidStateForRSCloud { get { return GameState == TelemetryEngine.Telemetry.GameStates.InGame && SessionType > TelemetryEngine.Telemetry.SessionTypes.NotSet && RaceState > TelemetryEngine.Telemetry.RaceStates.Invalid; } }

        /// <summary>
        /// Player slot as tracked by Update, or -1 before one has been chosen and after ResetState.
        /// </summary>
        public int ParticipantID { get { return _player_ParticipantIndex; } }

        public PCARS1_Packet_ParticipantInfo PlayerInfo
        {
            get
            {
                // Returns null when the packet lists no participants or when the player slot lies
                // outside 0..55.
                if (sNumParticipants <= 0) return null;

                if (ParticipantID < 0 || ParticipantID >= 56) return null;

                return sParticipantInfo[ParticipantID];
            }
        }

        #region Populate
        /// <summary>
        /// Reads the header through PopulateHeader and then every field in declaration order. The
        /// read order is the wire layout, so inserting, removing or retyping any read shifts every
        /// field after it. Throws if the stream is not exactly 1367 bytes long or if reading did
        /// not end at byte 1367.
        /// </summary>
        public void Populate(BinaryReader r)
        {
            // load our extended header
            PopulateHeader(r);

            // load remaining data
            sGameSessionState = r.ReadByte();
            // Fields declared signed are read with ReadSByte, so raw bytes 128..255 arrive as
            // -128..-1.
            sViewedParticipantIndex = r.ReadSByte();
            sNumParticipants = r.ReadSByte();
            sUnfilteredThrottle = r.ReadByte();
            sUnfilteredBrake = r.ReadByte();
            sUnfilteredSteering = r.ReadSByte();
            sUnfilteredClutch = r.ReadByte();
            sRaceStateFlags = r.ReadByte();
            sLapsInEvent = r.ReadByte();
            // Each ReadSingle consumes four little-endian bytes.
            sBestLapTime = r.ReadSingle();
            sLastLapTime = r.ReadSingle();
            sCurrentTime = r.ReadSingle();
            sSplitTimeAhead = r.ReadSingle();
            sSplitTimeBehind = r.ReadSingle();
            sSplitTime = r.ReadSingle();
            sEventTimeRemaining = r.ReadSingle();
            sPersonalFastestLapTime = r.ReadSingle();
            sWorldFastestLapTime = r.ReadSingle();
            sCurrentSector1Time = r.ReadSingle();
            sCurrentSector2Time = r.ReadSingle();
            sCurrentSector3Time = r.ReadSingle();
            sFastestSector1Time = r.ReadSingle();
            sFastestSector2Time = r.ReadSingle();
            sFastestSector3Time = r.ReadSingle();
            sPersonalFastestSector1Time = r.ReadSingle();
            sPersonalFastestSector2Time = r.ReadSingle();
            sPersonalFastestSector3Time = r.ReadSingle();
            sWorldFastestSector1Time = r.ReadSingle();
            sWorldFastestSector2Time = r.ReadSingle();
            sWorldFastestSector3Time = r.ReadSingle();
            // Two-byte values follow; ReadInt16 and ReadUInt16 choose the signedness field by
            // field.
            sJoyPad = r.ReadUInt16();
            sHighestFlag = r.ReadByte();
            sPitModeSchedule = r.ReadByte();
            sOilTempCelsius = r.ReadInt16();
            sOilPressureKPa = r.ReadUInt16();
            sWaterTempCelsius = r.ReadInt16();
            sWaterPressureKpa = r.ReadUInt16();
            sFuelPressureKpa = r.ReadUInt16();
            sCarFlags = r.ReadByte();
            sFuelCapacity = r.ReadByte();
            sBrake = r.ReadByte();
            sThrottle = r.ReadByte();
            sClutch = r.ReadByte();
            sSteering = r.ReadSByte();
            sFuelLevelFraction = r.ReadSingle();
            sSpeed = r.ReadSingle();
            sRpm = r.ReadUInt16();
            sMaxRpm = r.ReadUInt16();
            sGearNumGears = r.ReadByte();
            sBoostAmount = r.ReadByte();
            sEnforcedPitStopLap = r.ReadSByte();
            sCrashState = r.ReadByte();
            sOdometerKM = r.ReadSingle();

            // Vectors are laid out as three consecutive floats each, not interleaved by axis.
            for (var i = 0; i < 3; i++) sOrientation[i] = r.ReadSingle();
            for (var i = 0; i < 3; i++) sLocalVelocity[i] = r.ReadSingle();
            for (var i = 0; i < 3; i++) sWorldVelocity[i] = r.ReadSingle();
            for (var i = 0; i < 3; i++) sAngularVelocity[i] = r.ReadSingle();
            for (var i = 0; i < 3; i++) sLocalAcceleration[i] = r.ReadSingle();
            for (var i = 0; i < 3; i++) sWorldAcceleration[i] = r.ReadSingle();
            for (var i = 0; i < 3; i++) sExtentsCentre[i] = r.ReadSingle();

            // Each per-wheel block is four consecutive values, one per wheel, and each block is
            // complete before the next begins.
            for (var i = 0; i < 4; i++) sTyreFlags[i] = r.ReadByte();
            for (var i = 0; i < 4; i++) sTerrain[i] = r.ReadByte();

            for (var i = 0; i < 4; i++) sTyreY[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sTyreRPS[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sTyreSlipSpeed[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sTyreTemp[i] = r.ReadByte();
            for (var i = 0; i < 4; i++) sTyreGrip[i] = r.ReadByte();
            for (var i = 0; i < 4; i++) sTyreHeightAboveGround[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sTyreLateralStiffness[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sTyreWear[i] = r.ReadByte();

            for (var i = 0; i < 4; i++) sBrakeDamage[i] = r.ReadByte();

            for (var i = 0; i < 4; i++) sSuspensionDamage[i] = r.ReadByte();

            for (var i = 0; i < 4; i++) sBrakeTempCelsius[i] = r.ReadInt16();

            for (var i = 0; i < 4; i++) sTyreTreadTemp[i] = r.ReadUInt16();
            for (var i = 0; i < 4; i++) sTyreLayerTemp[i] = r.ReadUInt16();
            for (var i = 0; i < 4; i++) sTyreCarcassTemp[i] = r.ReadUInt16();
            for (var i = 0; i < 4; i++) sTyreRimTemp[i] = r.ReadUInt16();
            for (var i = 0; i < 4; i++) sTyreInternalAirTemp[i] = r.ReadUInt16();

            for (var i = 0; i < 4; i++) sWheelLocalPositionY[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sRideHeight[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sSuspensionTravel[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sSuspensionVelocity[i] = r.ReadSingle();
            for (var i = 0; i < 4; i++) sAirPressure[i] = r.ReadUInt16();

            sEngineSpeed = r.ReadSingle();
            sEngineTorque = r.ReadSingle();

            sAeroDamage = r.ReadByte();
            sEngineDamage = r.ReadByte();

            sAmbientTemperature = r.ReadSByte();
            sTrackTemperature = r.ReadSByte();
            sRainDensity = r.ReadByte();
            sWindSpeed = r.ReadSByte();
            sWindDirectionX = r.ReadSByte();
            sWindDirectionY = r.ReadSByte();

            // Each participant entry is constructed from the reader and consumes its own bytes.
            // All 56 are read whatever sNumParticipants says, because the length checks below
            // expect the full layout.
            for (var i = 0; i < 56; i++) sParticipantInfo[i] = new PCARS1_Packet_ParticipantInfo(r);

            sTrackLength = r.ReadSingle();

            sWings[0] = r.ReadByte();
            sWings[1] = r.ReadByte();

            sDPad = r.ReadByte();

            // Both checks run after every read. The first rejects a buffer of any other size; the
            // second rejects reads that consumed more or fewer bytes than the buffer holds. A
            // stream too short for the reads would already have thrown EndOfStreamException from
            // BinaryReader.
            if(r.BaseStream.Length != 1367L)
                throw new Exception("PCARS1_Packet_Telemetry(r): Unexpected stream length!");

            if (r.BaseStream.Position != 1367L)
                throw new Exception("PCARS1_Packet_Telemetry(r): Unexpected stream position!");
        }
        #endregion

        /// <summary>
        /// Pushes this packet into the shared model in a fixed order: the RS cloud flag, player and
        /// spectator tracking, the participant-drop countdown, SessionInfo, each live driver, the
        /// car, the track, and finally UpdateRaceStatistics. driverNamesByIndex maps slots to keys
        /// in telemetry.Drivers and is indexed by slot, including slots just past the live count.
        /// Its entries can be cleared or moved here.
        /// </summary>
        public void Update(TelemetryEngine.Telemetry.Telemetry telemetry, string[] driverNamesByIndex)
        {
            telemetry.IsValidStateForRSCloud = IsValidStateForRSCloud;

            #region Baseline Player Determination
            // First choice of the player slot. It happens only while no slot is set and the race
            // state is above Invalid, and it takes whichever slot is being viewed. For example, a
            // first valid packet viewing slot 0 sets player 0 and locks it, while one viewing slot
            // 3 sets player 3 unlocked.
            if (_player_ParticipantIndex < 0 && RaceState > TelemetryEngine.Telemetry.RaceStates.Invalid)
            {
                if (_player_ParticipantIndex != sViewedParticipantIndex)
                    DebugOutput($"_player_ParticipantIndex set to {sViewedParticipantIndex}");

                // Setting player index to index being watched
                _player_ParticipantIndex = sViewedParticipantIndex;
                _player_ParticipantIndexIsLocked = sViewedParticipantIndex == 0;
            }
            #endregion


            #region Spectator Determination
            // don't index into the ticker if we're spectating at the moment
            if (_player_ParticipantIndex != sViewedParticipantIndex)
            {
                // will only be false once a day by choice..(locked player can spectate others)
                if (!_player_ParticipantIndexIsLocked)
                {
                    // Unlocked: the player slot follows the view, so a later packet viewing slot 5
                    // makes slot 5 the player and clears any spectated slot.
                    DebugOutput($"_player_ParticipantIndex changed to {sViewedParticipantIndex}");

                    if (_spectator_ParticipantIndex > -1)
                        DebugOutput($"_spectator_ParticipantIndex changed to -1");

                    // we're forcing a change from what might be a spectated car to the actual player, signal the new car
                    _player_ParticipantIndex = sViewedParticipantIndex;

                    // and lose the spectator index as well
                    _spectator_ParticipantIndex = -1;
                }
                else
                {
                    // Locked: the player slot stays put and the viewed slot is recorded as
                    // spectated, which makes SessionInfo.IsSpectator true below.
                    if (_spectator_ParticipantIndex != sViewedParticipantIndex)
                        DebugOutput($"_spectator_ParticipantIndex changed to {sViewedParticipantIndex}");

                    // track spectating
                    _spectator_ParticipantIndex = sViewedParticipantIndex;
                }
            }

            else
            {
                // can't be spectating since we're the player
                _spectator_ParticipantIndex = -1;
            }
            #endregion

            #region Housekeeping Setup
            // Local aliases for the shared model objects; here r is SessionInfo, not the reader
            // used in Populate.
            TelemetryEngine.Telemetry.Car p = telemetry.Car;
            TelemetryEngine.Telemetry.SessionInfo r = telemetry.SessionInfo;
            TelemetryEngine.Telemetry.Track t = telemetry.Track;
            Dictionary<string, TelemetryEngine.Telemetry.Driver> d = telemetry.Drivers;

            // default this value which will get assigned most likely when we update laps
            IsPlayerLapBeingRepeated = false;

            // if we have already fully loaded the driver info for this race...
            if (sNumParticipants > 0 && sNumParticipants != telemetry.SessionInfo.SessionNumPlayers)
                DebugOutput(string.Format("numCars changed from {0} to {1}.", telemetry.SessionInfo.SessionNumPlayers, sNumParticipants));

            // Compares against the SessionNumPlayers stored by the previous Update, so it must run
            // before SessionInfo.SessionNumPlayers is overwritten below. Example: 10 players
            // before and 8 now sets the countdown to 8 and the delta to 2.
            if (sNumParticipants > 0 && sNumParticipants < telemetry.SessionInfo.SessionNumPlayers)
            {
                _temp_waitOnStringsCount = 8;
                _temp_numPlayersDelta = telemetry.SessionInfo.SessionNumPlayers - sNumParticipants;
            }

            else if (_temp_waitOnStringsCount > 0)
            {
                // Any later packet without a new drop counts down and zeroes the delta, so the
                // vacated-slot search below can only run in the packet that saw the drop.
                _temp_waitOnStringsCount--;
                _temp_numPlayersDelta = 0;

                // Reaching zero without a timing match only logs; after that, normal updates and
                // name cleanup resume.
                if (_temp_waitOnStringsCount == 0)
                    DebugOutput($"Strings update was not received, player data may become out of sync!");
            }
            #endregion

            #region (global) Telemetry updating
            // record the game state
            r.AmbientTempC = AmbientTempC;
            // Session-wide values are copied on every packet, whatever the player or spectator
            // status.
            r.EnforcedPitStopLap = sEnforcedPitStopLap;
            r.GameState = GameState;
            r.IsPaused = GameState == TelemetryEngine.Telemetry.GameStates.InGame_Paused;
            // Spectator when the game says so or when a spectated slot is being tracked; the
            // driver loop may recompute this if the player slot moves.
            r.IsSpectator = GameState == TelemetryEngine.Telemetry.GameStates.Spectating || _spectator_ParticipantIndex > -1;
            r.PersonalBest.LapTime = (decimal)sPersonalFastestLapTime;
            r.PersonalBest.Sector1Time = (decimal)sPersonalFastestSector1Time;
            r.PersonalBest.Sector2Time = (decimal)sPersonalFastestSector2Time;
            r.PersonalBest.Sector3Time = (decimal)sPersonalFastestSector3Time;
            r.RaceState = RaceState;
            r.RainDensityPct = RainDensityPct;
            r.SessionNumLaps = sLapsInEvent;
            // Overwrites the count that the drop check above compared against.
            r.SessionNumPlayers = sNumParticipants;
            r.SessionTimeRemaining = TimeLeft;
            r.SessionType = SessionType;
            r.TrackTempC = TrackTempC;
            r.WindDirectionX = sWindDirectionX;
            r.WindDirectionY = sWindDirectionY;
            r.WindSpeedKPH = WindSpeedKPH;
            r.WorldBest.LapTime = (decimal)sWorldFastestLapTime;
            r.WorldBest.Sector1Time = (decimal)sWorldFastestSector1Time;
            r.WorldBest.Sector2Time = (decimal)sWorldFastestSector2Time;
            r.WorldBest.Sector3Time = (decimal)sWorldFastestSector3Time;

            // One timestamp shared by every UpdateRaceSplits call for this packet.
            DateTime nowDate = DateTime.Now;

            // Update our driver listing
            for (var i = 0; i < 56; ++i)
            {
                // Stops at the first slot past the live count. While no countdown is running, it
                // first clears that single slot's name and RaceOrder entry, so at most one stale
                // slot is cleared per packet. With zero participants the loop ends at slot 0
                // without clearing anything.
                if (i >= sNumParticipants)
                {
                    // only clear entries if we have already gotten a player names strings update
                    if (sNumParticipants > 0 && _temp_waitOnStringsCount == 0)
                    {
                        // wipe out string entries..if present
                        if(!string.IsNullOrEmpty(driverNamesByIndex[i]))
                        {
                            // clear the string mapping
                            if (driverNamesByIndex.Length > i) driverNamesByIndex[i] = null;

                            // clear the position
                            if (telemetry.RaceOrder.Length > i) telemetry.RaceOrder[i] = null;
                        }
                    }

                    break;
                }

                // track by index
                string driverGUID = "IDX_" + i.ToString();
                // Lookup prefers the name mapped to this slot. If there is none, or Drivers has no
                // such key, the slot falls back to an IDX_<i> key, which is created on first use
                // with the display name Driver <i>.
                TelemetryEngine.Telemetry.Driver curDriver = null;

                // sometimes driver name strings aren't set before this is called, and we'll get an IDX_I, so default to that
                if (!string.IsNullOrEmpty(driverNamesByIndex[i]))
                {
                    // RELIANCY DANGER:
                    // if we don't have a properly formed driver ticker, but we had this set earlier..we'll be screwy
                    if (d.ContainsKey(driverNamesByIndex[i])) curDriver = d[driverNamesByIndex[i]];
                }

                if (curDriver == null)
                {
                    // track by index using a driver guid
                    if (!d.ContainsKey(driverGUID))
                    {
                        d.Add(driverGUID, new TelemetryEngine.Telemetry.Driver(driverGUID, "Driver " + i, false));
                        System.Diagnostics.Debug.WriteLine("  New Driver added: " + driverGUID);
                    }

                    curDriver = d[driverGUID];
                }

                // make sure we have this in our ticker..if not, wait for next packet
                if (curDriver == null) continue;

                // tick is this slot's participant entry from the current packet; driverMatched
                // stays true unless the countdown requires a timing match.
                PCARS1_Packet_ParticipantInfo tick = sParticipantInfo[i];
                bool driverMatched = true;


                // really.. the only way to match is to see a new sample is actually a repeat
                // driver CCurD could be anything during a recording session, but we want to verify tick is EXACTLY new for this driver (and not a lap repeated by someone else)

                // by this point we should have received the basic packet strings
                if (_temp_waitOnStringsCount > 0)
                {
                    // try match by current ticker driver
                    driverMatched = IsPlayerMatchFromTiming(telemetry, curDriver, tick.sCurrentLap, tick.Sector, tick.LastSectorTime);

                    // if not matched, special check...how do I proceed below if not matched? It IS supposed to be matched...
                    if (!driverMatched)
                    {
                        // this should really never happen, however...
                        if (tick.LastSectorTime > 0M)
                        {
                            // ..sneaky timing could match wrong player pos vs index (though if you're the player..I don't know why command "qpos" would screw up time indexed?)
                            for (int j = sNumParticipants; j < (sNumParticipants + _temp_numPlayersDelta); j++)
                            {
                                // what if our index position is blank while it should be i?
                                if (string.IsNullOrEmpty(driverNamesByIndex[j]))
                                    continue;

                                // no such person in the driver ticker? maybe they didn't update the ticker yet? risky move..
                                if (!d.ContainsKey(driverNamesByIndex[j]))
                                    continue;

                                // Reached only when the slot's own driver fails the timing check
                                // and the entry reports a positive last sector time. j walks the
                                // vacated slots, so an sNumParticipants of 8 with a delta of 2
                                // tries slots 8 and 9, skipping empty names and names missing from
                                // Drivers.
                                TelemetryEngine.Telemetry.Driver player = d[driverNamesByIndex[j]];

                                // okay..another check..how the hell did this happen?
                                if (player == null || string.IsNullOrEmpty(player.DriverName))
                                    continue;

                                // now perform the same match check
                                if (IsPlayerMatchFromTiming(telemetry, player, tick.sCurrentLap, tick.Sector, tick.LastSectorTime))
                                {
                                    // On a match, the driver previously in slot i is treated as
                                    // having left: plugins are notified and the matched driver's
                                    // name moves from slot j to slot i.
                                    DebugOutput($"  ::: matched timing to {player.DriverName} (l:{player.CurrentLapNum},s:{player.CurrentSectorNum}), for lastST: {tick.LastSectorTime}");
                                    DebugOutput($"  :-> Swapping {player.DriverName} @ pos {j} with {curDriver.DriverName} @ pos {i}");
                                    DebugOutput($"  -> {curDriver.DriverName} @ index {j} has left the session.");

                                    // do plugin notify
                                    telemetry.NotifyDriverHasLeftSession(curDriver.DriverName);

                                    // IMPORTANT (DANGER):
                                    // now we have to SWAP newPlayer's info back to index "i"
                                    // this check will find the driver out of order..then "swap again" to put him back into the right place (lookup)
                                    driverNamesByIndex[i] = player.DriverName;
                                    driverNamesByIndex[j] = null;

                                    // The rest of this iteration updates the moved driver with
                                    // slot i's participant data.
                                    curDriver = player;

                                    // wow, just in time! there we go
                                    if (_player_ParticipantIndex == j && !_player_ParticipantIndexIsLocked)
                                    {
                                        // If the unlocked player was in the vacated slot, the
                                        // player slot moves to i and the spectated slot is
                                        // recomputed against the viewed slot.
                                        DebugOutput($"  -> PLAYER's participant index is now {i}");
                                        _player_ParticipantIndex = i;

                                        if (sViewedParticipantIndex == _player_ParticipantIndex)
                                        {
                                            if (_spectator_ParticipantIndex >= 0)
                                                DebugOutput($"  -> SPECTATOR's participant index is being reset to -1");

                                            _spectator_ParticipantIndex = -1;
                                        }

                                        else
                                        {
                                            if (_spectator_ParticipantIndex != sViewedParticipantIndex)
                                                DebugOutput($"  -> SPECTATOR's participant index is being SET to {_spectator_ParticipantIndex}");

                                            _spectator_ParticipantIndex = sViewedParticipantIndex;
                                        }

                                        // update our spectator status one last time
                                        r.IsSpectator = GameState == TelemetryEngine.Telemetry.GameStates.Spectating || _spectator_ParticipantIndex > -1;
                                    }

                                    // One successful match ends the countdown for all later slots
                                    // and packets, so the remaining slots in this loop skip the
                                    // timing check.
                                    _temp_waitOnStringsCount = 0;
                                    _temp_numPlayersDelta = 0;
                                    driverMatched = true;

                                    break;
                                }
                            }
                        }
                    }

                    // Still unmatched: this driver is left untouched for this packet.
                    if (!driverMatched)
                        continue;
                }

                // driver that's currently connected
                curDriver.HasLeftSession = false;
                // Only the slot equal to the tracked player index counts as the player; a
                // spectated slot does not.
                curDriver.IsPlayer = (i == _player_ParticipantIndex);

                if (curDriver.IsPlayer)
                {
                    curDriver.Car = telemetry.Car;
                    // The flag nibble is cast only when it names a defined Flags value and becomes
                    // NotSet otherwise. FlagReason is always NotSet here.
                    curDriver.Flag = Enum.IsDefined(typeof(TelemetryEngine.Telemetry.Flags), Flag) ? (TelemetryEngine.Telemetry.Flags)Flag : TelemetryEngine.Telemetry.Flags.NotSet;
                    curDriver.FlagReason = TelemetryEngine.Telemetry.FlagReasons.NotSet;
                }

                // grab coordinate data, always update this
                curDriver.X = tick.X;
                curDriver.Y = tick.Y;
                curDriver.Z = tick.Z;

                // if the current sector isn't the same as in the last ticker ref, then handle the change
                bool detectedNewSector = false;

                // new sector change
                if (curDriver.CurrentSectorNum != tick.Sector && tick.LastSectorTime > 0)
                    detectedNewSector = true;

                // Both checks compare the driver's stored lap and sector with the tick before
                // CurrentLapNum and CurrentSectorNum are overwritten below, so moving those
                // assignments above them would disable both. A new sector needs a changed sector
                // number and a positive last sector time. A repeated lap means the tick shows the
                // same lap while the driver was last in sector 3.
                bool playerLapIsRepeated = false;

                // current transition
                if (tick.sCurrentLap == curDriver.CurrentLapNum && curDriver.CurrentSectorNum == 3)
                    playerLapIsRepeated = true;

                // update current ticker values no matter what
                curDriver.LapDistance = (decimal)tick.LapDistance;
                // Pit state and orientation exist only for the player, taken from this packet's
                // own fields; other drivers get false and 0.
                curDriver.InPits = curDriver.IsPlayer ? (PitMode > 0) : false;
                curDriver.OrientationRad = curDriver.IsPlayer ? Orientation : 0;
                curDriver.RaceState = RaceState;
                curDriver.CurrentLapNum = tick.sCurrentLap;
                curDriver.CurrentSectorNum = tick.Sector;
                curDriver.CurrentPosition = tick.Position;

                // player gets additional updates
                if (curDriver.IsPlayer)
                {
                    // Lap time, lap validity and the live sector times come from the packet's
                    // player fields, so they are written only for the player.
                    curDriver.CurrentLapTime = (decimal)sCurrentTime;
                    curDriver.CurrentLapInvalid = Invalid;

                    curDriver.CurrentSector1Time = (decimal)sCurrentSector1Time;
                    curDriver.CurrentSector2Time = (decimal)sCurrentSector2Time;
                    curDriver.CurrentSector3Time = (decimal)sCurrentSector3Time;
                }

                // update starting position 
                if (telemetry.SessionInfo.SessionType == TelemetryEngine.Telemetry.SessionTypes.Race && curDriver.StartingPosition <= 0)
                {
                    // Set once per driver during a Race session, from the first position seen
                    // while StartingPosition is zero or less.
                    curDriver.StartingPosition = tick.Position;
                }

                // update race splits purely on participant ticker, not race stats..
                if (curDriver.CurrentLapNum > 0 && telemetry.SessionInfo.SessionType == TelemetryEngine.Telemetry.SessionTypes.Race && curDriver.CurrentPosition > 0 && curDriver.LapDistance > 0)
                    telemetry.UpdateRaceSplits(curDriver, nowDate);

                // update invalids/times..only on sector change
                TelemetryEngine.Telemetry.LapInfo curLap = curDriver.GetLapInfo(tick.sCurrentLap);

                // Sector times are written only when a change is detected, and the time reported
                // belongs to the sector just finished. Entering sector 2 records sector 1,
                // entering sector 3 records sector 2, and entering sector 1 records the previous
                // lap's sector 3.
                if (detectedNewSector)
                {
                    switch (tick.Sector)
                    {
                        case 1:
                            // "end" of lap detection..reference last time for "current lap's/current ticker" sector "Sector3Time"
                            if (playerLapIsRepeated)
                            {
                                // Repeated lap: the driver was in sector 3 of lap N and now shows
                                // sector 1 of the same lap N, so the sector 3 time is attached to
                                // lap N itself rather than to N - 1.
                                DebugOutput($"Detected repeated lap for {curDriver.DriverName} -> lap: {tick.sCurrentLap}, sect: {tick.Sector}, lastSectorTime: {tick.LastSectorTime}, last sector time will be linked to this lap s3");
                                
                                // IMPORTANT: here's the trick..a repeated lap means only part of the times are set/updated normally
                                // Example: Laps driven: 1,2,3(1st timing),3(2nd timing),4,5 BUT ultimately..the laptimes will be: s1,s2,s3,*s3(2nd),s1,s2 - shifted by 1 lap
                                curDriver.UpdateLapSector3Time_PC1(tick.sCurrentLap, tick.LastSectorTime);
                                // The public flag is raised only for the player's driver; it was
                                // reset to false earlier in this call.
                                if (curDriver.IsPlayer) IsPlayerLapBeingRepeated = true;
                            }

                            else if(tick.sCurrentLap > 1)
                            {
                                // Normal lap change: entering lap 5 sector 1 stores the time as
                                // lap 4 sector 3. On lap 1 nothing is stored because there is no
                                // earlier lap.
                                curDriver.UpdateLapSector3Time_PC1(tick.sCurrentLap - 1, tick.LastSectorTime);
                            }

                            break;
                        case 2:
                            // "middle" of lap detection..reference last time for "current lap's/current ticker" sector "Sector1Time"
                            curDriver.UpdateCurrentLapSectorTime(tick.sCurrentLap, 1, tick.Position, tick.LastSectorTime, tick.Invalid, curDriver.InPits);
                            break;
                        case 3:
                            // "late" lap detection..reference last time for "current lap's/current ticker" sector "Sector2Time"
                            curDriver.UpdateCurrentLapSectorTime(tick.sCurrentLap, 2, tick.Position, tick.LastSectorTime, tick.Invalid, curDriver.InPits);
                            // After the switch, curLap (fetched for the tick's lap) takes the
                            // tick's invalid flag and position on every packet. PitOut or PitIn is
                            // set when a pitting driver is in sector 1 or sector 3. A driver whose
                            // position falls within RaceOrder is stored at index position - 1.
                            break;
                    }
                }

                // each sector (maybe), can update invalid if it changed (it never changes back to valid (see story of PC1 weirdness))
                curLap.Invalid = tick.Invalid;

                // sanity check! if this state ticks between positions (god forbid it does), then whatever..lag or accidental
                curLap.Position = tick.Position;

                // detect these for the heck of it (this is incase an inpits tick gets missed, we need to maintain state!)
                if (curDriver.InPits && tick.Sector == 1)
                    curLap.PitOut = true;

                else if (curDriver.InPits && tick.Sector == 3)
                    curLap.PitIn = true;

                // add driver reference to specific race position
                if (curDriver.CurrentPosition > 0 && curDriver.CurrentPosition <= telemetry.RaceOrder.Length)
                    telemetry.RaceOrder[curDriver.CurrentPosition - 1] = curDriver;
            }
            #endregion

            #region Car Updating
            // Car values come straight from this packet's top-level fields, whatever slot is being
            // viewed or spectated.
            p.ABS.IsEngaged = ABSOn;
            p.BrakePct = BrakePct;
            p.ClutchPct = ClutchPct;
            p.DamageAeroPct = AeroDamagePct;
            p.DamageEnginePct = EngineDamagePct;
            p.EngineOn = EngineRunning;
            p.EngineWarningOn = EngineWarning;
            p.FrontWing = WingFront;
            p.FuelCapacity = FuelCapacity;
            // Fraction times capacity in decimal, so 0.25 with a capacity of 80 gives 20;
            // FuelLevelPct below turns the same 0.25 into 25.
            p.FuelLevel = FuelLevelFraction * FuelCapacity;
            p.FuelLevelPct = (decimal)(sFuelLevelFraction * 100);
            p.FuelPressureKPA = FuelPressureKpa;
            p.Gear = Gear;
            p.GForceLat = GForceLat;
            p.GForceLong = GForceLong;
            p.Handbrake.IsEngaged = HandbrakeOn;
            p.HeadlightsOn = HeadLightsOn;
            p.HorsePower = HP;
            p.MaxRPM = MaxRPM;
            p.NumGears = NumGears;
            p.OdometerKM = OdometerKM;
            p.OilPressureKPA = OilPressureKPa;
            p.OilTempC = OilTempCelsius;
            p.Orientation = Orientation;
            p.PitLimiter.IsEngaged = PitLimiter;
            p.RearWing = WingRear;
            p.RPM = RPM;
            p.SC.IsEngaged = StabilityControlOn;
            p.SpeedKPH = SpeedKPH;
            p.SteeringPct = SteeringPct;
            p.TC.IsEngaged = TractionControlOn;
            p.ThrottlePct = ThrottlePct;
            p.TorqueNM = Torque;
            p.WaterPressureKPA = WaterPressureKpa;
            p.WaterTempC = WaterTempCelsius;

            p.FrontLeft.BrakeDamagePct = BrakeDamagePct_FL;
            p.FrontLeft.BrakeTempC = BrakeTempCelsius_FL;
            p.FrontLeft.RideHeightMM = RideHeight_FL;
            p.FrontLeft.SuspensionDamagePct = SuspensionDamagePct_FL;
            p.FrontLeft.TyreGrip = TyreGrip_FL;
            // A wheel counts as locked when it turns at under one revolution per second while the
            // brake is above 10 percent and Speed is above 1. IsTyreSlipping is set to false on
            // every packet.
            p.FrontLeft.TyreIsLocked = ((TyreRPS_FL < 1 && BrakePct > 10 && Speed > 1) ? true : false);
            p.FrontLeft.TyrePressureKPA = AirPressure_FL;
            p.FrontLeft.IsTyreSlipping = false;
            p.FrontLeft.TyreTempC = TyreTempC_FL;
            p.FrontLeft.TyreWearPct = TyreWearPct_FL;
            p.FrontLeft.WheelRevolutionsPerSecond = TyreRPS_FL;

            p.FrontRight.BrakeDamagePct = BrakeDamagePct_FR;
            p.FrontRight.BrakeTempC = BrakeTempCelsius_FR;
            p.FrontRight.RideHeightMM = RideHeight_FR;
            p.FrontRight.SuspensionDamagePct = SuspensionDamagePct_FR;
            p.FrontRight.TyreGrip = TyreGrip_FR;
            p.FrontRight.TyreIsLocked = ((TyreRPS_FR < 1 && BrakePct > 10 && Speed > 1) ? true : false);
            p.FrontRight.TyrePressureKPA = AirPressure_FR;
            p.FrontRight.IsTyreSlipping = false;
            p.FrontRight.TyreTempC = TyreTempC_FR;
            p.FrontRight.TyreWearPct = TyreWearPct_FR;
            p.FrontRight.WheelRevolutionsPerSecond = TyreRPS_FR;

            p.RearLeft.BrakeDamagePct = BrakeDamagePct_RL;
            p.RearLeft.BrakeTempC = BrakeTempCelsius_RL;
            p.RearLeft.RideHeightMM = RideHeight_RL;
            p.RearLeft.SuspensionDamagePct = SuspensionDamagePct_RL;
            p.RearLeft.TyreGrip = TyreGrip_RL;
            p.RearLeft.TyreIsLocked = ((TyreRPS_RL < 1 && BrakePct > 10 && Speed > 1) ? true : false);
            p.RearLeft.TyrePressureKPA = AirPressure_RL;
            p.RearLeft.IsTyreSlipping = false;
            p.RearLeft.TyreTempC = TyreTempC_RL;
            p.RearLeft.TyreWearPct = TyreWearPct_RL;
            p.RearLeft.WheelRevolutionsPerSecond = TyreRPS_RL;

            p.RearRight.BrakeDamagePct = BrakeDamagePct_RR;
            p.RearRight.BrakeTempC = BrakeTempCelsius_RR;
            p.RearRight.RideHeightMM = RideHeight_RR;
            p.RearRight.SuspensionDamagePct = SuspensionDamagePct_RR;
            p.RearRight.TyreGrip = TyreGrip_RR;
            p.RearRight.TyreIsLocked = ((TyreRPS_RR < 1 && BrakePct > 10 && Speed > 1) ? true : false);
            p.RearRight.TyrePressureKPA = AirPressure_RR;
            p.RearRight.IsTyreSlipping = false;
            p.RearRight.TyreTempC = TyreTempC_RR;
            p.RearRight.TyreWearPct = TyreWearPct_RR;
            p.RearRight.WheelRevolutionsPerSecond = TyreRPS_RR;
            #endregion

            #region Track Updating
            // Track length is copied on every packet, converted to decimal.
            t.TrackLength = (decimal)sTrackLength;
            #endregion

            // update main stats based on loaded data
            telemetry.UpdateRaceStatistics();
        }

        /// <summary>
        /// Checks whether driver p's stored lap and sector equal the tick's, and whether the time
        /// just reported equals a sector time p already has. In sector 2 it compares lap N's
        /// Sector1Time, in sector 3 lap N's Sector2Time, and in sector 1 the previous lap's
        /// Sector3Time. Sector 1 on lap 1, or any lap or sector mismatch, returns false. Example:
        /// tick lap 4, sector 3, last time 31.2 matches a driver at lap 4 sector 3 whose lap 4
        /// Sector2Time is 31.2.
        /// </summary>
        private bool IsPlayerMatchFromTiming(TelemetryEngine.Telemetry.Telemetry telemetry, TelemetryEngine.Telemetry.Driver p, int sCurrentLap, int sSector, decimal sLastSectorTime)
        {
            bool retVal = false;

            // exact lap,sect check..plugin should always validate this first at least
            if (p.CurrentLapNum == sCurrentLap && p.CurrentSectorNum == sSector)
            {
                if (sSector > 1)
                {
                    TelemetryEngine.Telemetry.LapInfo lapCur = p.GetLapInfo(sCurrentLap);

                    // if the last sector gave us as ST match for the same lap/sect..woot we found it exactly as something that should be match
                    if ((sSector == 2 && lapCur.Sector1Time == sLastSectorTime) ||
                        (sSector == 3 && lapCur.Sector2Time == sLastSectorTime))
                        retVal = true;

                    else
                        DebugOutput($"  -:- checking {p.DriverName} (l:{p.CurrentLapNum},s:{p.CurrentSectorNum}), curS1: {lapCur.Sector1Time}, curS2: {lapCur.Sector2Time}, lastST: {sLastSectorTime}");
                }

                else if (sSector == 1 && sCurrentLap > 1)
                {
                    // Sector 1 looks one lap back because the sector just finished belongs to the
                    // previous lap.
                    TelemetryEngine.Telemetry.LapInfo lapPrev = p.GetLapInfo(sCurrentLap - 1);

                    // and the same case for a sector 1 event too, although we must look at the last lap for this..
                    if (lapPrev.Sector3Time == sLastSectorTime)
                        retVal = true;

                    else
                        DebugOutput($"  -:- checking {p.DriverName} (l:{p.CurrentLapNum},s:{p.CurrentSectorNum}), prevS3: {lapPrev.Sector3Time}, lastST: {sLastSectorTime}");
                }
            }

            return retVal;
        }
        #endregion

        #region Control
        /// <summary>
        /// Clears the countdown and delta, both slot indexes and the player lock, so the next
        /// Update with a valid race state picks the player slot from the viewed slot again. Parsed
        /// packet fields and IsPlayerLapBeingRepeated keep their values.
        /// </summary>
        public void ResetState()
        {
            DebugOutput("State is being reset (participant+spectator also reset)");

            // small temp stuff
            _temp_numPlayersDelta = 0;
            _temp_waitOnStringsCount = 0;

            // spectating
            _spectator_ParticipantIndex = -1;

            // player
            _player_ParticipantIndex = -1;
            _player_ParticipantIndexIsLocked = false;
        }
        #endregion

        /// <summary>
        /// Messages get a fixed class-name prefix before going to Debug output.
        /// </summary>
        private void DebugOutput(string message)
        {
            // only write debug output if the debugger is attached..otherwise it takes too much time when not debugging
            if (Debugger.IsAttached) Debug.WriteLine("PCARS1_Packet_Telemetry: " + message);
        }

        /// <summary>
        /// Public field reset to false at the start of each Update and raised when the player's
        /// slot completes a repeated lap, so it reflects only the latest packet.
        /// </summary>
        public bool IsPlayerLapBeingRepeated = false;
    }
}
