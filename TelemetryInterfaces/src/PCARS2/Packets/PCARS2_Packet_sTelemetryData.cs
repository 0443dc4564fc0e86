using System;
using System.IO;
using System.Linq;
using TelemetryEngine.Extensions;
using TelemetryEngine.Telemetry;
using TelemetryInterfaces.PCARS2.Helpers;

namespace TelemetryInterfaces.PCARS2.Packets {
    /// <summary>
    /// struct sTelemetryData from sdk_v1.6.1. Contains real-time and environment data for the current participant.
    /// 559 bytes
    /// </summary>
    public class PCARS2_Packet_sTelemetryData : PCARS2_PacketBase {
        /// <summary>
        /// Exact byte length of a full telemetry packet, checked against both the stream length and
        /// the final read position.
        /// </summary>
        private const int _SIZE_ = 559;

        #region Private fields
        private byte sUnfilteredThrottle;

        private byte sUnfilteredBrake;

        private sbyte sUnfilteredSteering;

        private byte sUnfilteredClutch;

        private byte sCarFlags;

        private short sOilTempCelsius;

        private ushort sOilPressureKPa;

        private short sWaterTempCelsius;

        private ushort sWaterPressureKpa;

        private ushort sFuelPressureKpa;

        private byte sFuelCapacity;

        private byte sBrake;

        private byte sThrottle;

        private byte sClutch;

        private float sFuelLevel;

        private float sSpeed;

        private ushort sRpm;

        private ushort sMaxRpm;

        private sbyte sSteering;

        private byte sGearNumGears;

        private byte sBoostAmount;

        private byte sCrashState;

        private float sOdometerKM;

        private float sEngineSpeed;

        private float sEngineTorque;

        private byte sHandBrake;

        private byte sAeroDamage;

        private byte sEngineDamage;

        private float sTurboBoostPressure;
        #endregion

        #region Private property getters
        public sbyte sViewedParticipantIndex { get; private set; } = 0;

        private float[] sOrientation = new float[3];

        private float[] sLocalVelocity = new float[3];

        private float[] sWorldVelocity = new float[3];

        private float[] sAngularVelocity = new float[3];

        private float[] sLocalAcceleration = new float[3];

        private float[] sWorldAcceleration = new float[3];

        private float[] sExtentsCentre = new float[3];

        private byte[] sTyreFlags = new byte[4];

        private byte[] sTerrain = new byte[4];

        private float[] sTyreY = new float[4];

        private float[] sTyreRPS = new float[4];

        private byte[] sTyreTemp = new byte[4];

        private float[] sTyreHeightAboveGround = new float[4];

        private byte[] sTyreWear = new byte[4];

        private byte[] sBrakeDamage = new byte[4];

        private byte[] sSuspensionDamage = new byte[4];

        private short[] sBrakeTempCelsius = new short[4];

        private ushort[] sTyreTreadTemp = new ushort[4];

        private ushort[] sTyreLayerTemp = new ushort[4];

        private ushort[] sTyreCarcassTemp = new ushort[4];

        private ushort[] sTyreRimTemp = new ushort[4];

        private ushort[] sTyreInternalAirTemp = new ushort[4];

        private ushort[] sTyreTempLeft = new ushort[4];

        private ushort[] sTyreTempCenter = new ushort[4];

        private ushort[] sTyreTempRight = new ushort[4];

        private float[] sWheelLocalPositionY = new float[4];

        private float[] sRideHeight = new float[4];

        private float[] sSuspensionTravel = new float[4];

        private float[] sSuspensionVelocity = new float[4];

        private ushort[] sSuspensionRideHeight = new ushort[4];

        private ushort[] sAirPressure = new ushort[4];

        private byte[] sWings = new byte[2];

        public uint sJoyPad0 { get; private set; } = 0;

        public byte sDPad { get; private set; } = 0;

        public string TyreCompound_FL { get; private set; } = "";

        public string TyreCompound_FR { get; private set; } = "";

        public string TyreCompound_RL { get; private set; } = "";

        public string TyreCompound_RR { get; private set; } = "";

        private float[] sFullPosition = new float[3];

        public byte sBrakeBias { get; private set; } = 0;

        public uint sTickCount { get; private set; } = 0;
        #endregion

        #region Public property getters
        /// <summary>
        /// Percentage of throttle being applied, from 0 - 100
        /// 
        /// Note: In PCARS2 API, this field use unfiltered value by default
        /// </summary>
        public byte ThrottlePct => (byte)(sUnfilteredThrottle / 2.55m);

        /// <summary>
        /// Percentage of brake being applied, from 0 - 100
        /// 
        /// Note: In PCARS2 API, this field use unfiltered value by default
        /// </summary>
        public byte BrakePct => (byte)(sUnfilteredBrake / 2.55m);

        /// <summary>
        /// Percentage of clutch being applied, from 0 - 100
        /// 
        /// Note: In PCARS2 API, this field use unfiltered value by default
        /// </summary>
        public byte ClutchPct => (byte)(sUnfilteredClutch / 2.55m);

        /// <summary>
        /// Steering, from -100 (full left) to 100 (full right)
        /// 
        /// Note: In PCARS2 API, this field use unfiltered value by default
        /// </summary>
        public sbyte SteeringPct => (sbyte)(sUnfilteredSteering / 1.27m);

        /// <summary>
        /// Each car flag is one bit of sCarFlags, bit 0 through bit 7 in the order of these
        /// properties; any nonzero masked bit counts as set.
        /// </summary>
        public bool HeadLightsOn => (sCarFlags & 1) > 0;

        public bool EngineRunning => (sCarFlags & (1 << 1)) > 0;

        public bool EngineWarning => (sCarFlags & (1 << 2)) > 0;

        public bool PitLimiter => (sCarFlags & (1 << 3)) > 0;

        public bool ABSOn => (sCarFlags & (1 << 4)) > 0;

        public bool HandbrakeOn => (sCarFlags & (1 << 5)) > 0;

        public bool StabilityControlOn => (sCarFlags & (1 << 6)) > 0;

        public bool TractionControlOn => (sCarFlags & (1 << 7)) > 0;

        public decimal OilTempCelsius => sOilTempCelsius;

        /// <summary>
        /// Passed through unchanged; the wire value is already in kPa.
        /// </summary>
        public decimal OilPressureKPa => sOilPressureKPa;// decimal = kpa

        public decimal WaterTempCelsius => sWaterTempCelsius;

        public decimal WaterPressureKpa => sWaterPressureKpa;// decimal = kpa

        public decimal FuelPressureKpa => sFuelPressureKpa;// decimal = kpa

        public decimal FuelCapacity => sFuelCapacity;

        /// <summary>
        /// Percentage of full fuel, value from 0 - 1.0
        /// </summary>
        public decimal FuelLevel => (decimal)sFuelLevel;

        /// <summary>
        /// The raw speed is in metres per second; 3.6 converts it to km/h, so 20 m/s reads as 72
        /// kph.
        /// </summary>
        public decimal Speed => (decimal)sSpeed * 3.6m; // kph

        public ushort RPM => sRpm;

        public ushort MaxRPM => sMaxRpm;

        /// <summary>
        /// The low four bits hold the current gear and the high four bits the gear count, so each
        /// is limited to 0..15; 0x63 reads as gear 3 of 6.
        /// </summary>
        public sbyte Gear => (sbyte)(sGearNumGears & 15);

        /// <summary>
        /// The shift moves the high nibble down and the mask drops any sign or higher bits, giving
        /// 0..15.
        /// </summary>
        public byte NumGears => (byte)((sGearNumGears >> 4) & 15);

        public decimal OdometerKM => (decimal)sOdometerKM;

        public float OrientationX => sOrientation[0];

        public float OrientationY => sOrientation[1];

        public float OrientationZ => sOrientation[2];

        /// <summary>
        /// Yaw, converted from radians to degrees and negated
        /// </summary>
        public float Orientation => -1 * OrientationY.RadiansToDegrees();

        public float LocalAccelerationX => sLocalAcceleration[0];

        public float LocalAccelerationY => sLocalAcceleration[1];

        public float LocalAccelerationZ => sLocalAcceleration[2];

        /// <summary>
        /// Acceleration in m/s² times 0.102 (about 1/9.81) gives g; 9.81 m/s² gives about 1.0 g.
        /// </summary>
        public float GForceLat => LocalAccelerationX * 0.102f;

        /// <summary>
        /// Local Z is negated so that forward acceleration reads as positive longitudinal g.
        /// </summary>
        public float GForceLong => -LocalAccelerationZ * 0.102f;

        public decimal TyreRPS_FL       => (decimal)sTyreRPS[0];
        public decimal TyreRPS_FR       => (decimal)sTyreRPS[1];
        public decimal TyreRPS_RL       => (decimal)sTyreRPS[2];
        public decimal TyreRPS_RR       => (decimal)sTyreRPS[3];

        public byte TyreTempC_FL        => sTyreTemp[0];
        public byte TyreTempC_FR        => sTyreTemp[1];
        public byte TyreTempC_RL        => sTyreTemp[2];
        public byte TyreTempC_RR        => sTyreTemp[3];

        /// <summary>
        /// Raw 0..255 bytes are divided by 2.55 to give 0..100; for example 128 gives about 50.2.
        /// This is done in double and then cast to decimal, so results carry double rounding.
        /// </summary>
        public decimal TyreWearPct_FL   => (decimal)(sTyreWear[0] / 2.55);
        public decimal TyreWearPct_FR   => (decimal)(sTyreWear[1] / 2.55);
        public decimal TyreWearPct_RL   => (decimal)(sTyreWear[2] / 2.55);
        public decimal TyreWearPct_RR   => (decimal)(sTyreWear[3] / 2.55);

        public decimal BrakeDamagePct_FL => (decimal)(sBrakeDamage[0] / 2.55);
        public decimal BrakeDamagePct_FR => (decimal)(sBrakeDamage[1] / 2.55);
        public decimal BrakeDamagePct_RL => (decimal)(sBrakeDamage[2] / 2.55);
        public decimal BrakeDamagePct_RR => (decimal)(sBrakeDamage[3] / 2.55);

        public decimal SuspensionDamagePct_FL => (decimal)(sSuspensionDamage[0] / 2.55);
        public decimal SuspensionDamagePct_FR => (decimal)(sSuspensionDamage[1] / 2.55);
        public decimal SuspensionDamagePct_RL => (decimal)(sSuspensionDamage[2] / 2.55);
        public decimal SuspensionDamagePct_RR => (decimal)(sSuspensionDamage[3] / 2.55);

        public short BrakeTempCelsius_FL => sBrakeTempCelsius[0];    // Recorded brake temperatures in celsius
        public short BrakeTempCelsius_FR => sBrakeTempCelsius[1];
        public short BrakeTempCelsius_RL => sBrakeTempCelsius[2];
        public short BrakeTempCelsius_RR => sBrakeTempCelsius[3];

        /// <summary>
        /// These readings arrive in Kelvin as unsigned 16-bit values and are converted to Celsius
        /// by KelvinToC.
        /// </summary>
        public decimal TyreTreadTemp_FL => sTyreTreadTemp[0].KelvinToC();
        public decimal TyreTreadTemp_FR => sTyreTreadTemp[1].KelvinToC();
        public decimal TyreTreadTemp_RL => sTyreTreadTemp[2].KelvinToC();
        public decimal TyreTreadTemp_RR => sTyreTreadTemp[3].KelvinToC();

        public decimal TyreLayerTemp_FL => sTyreLayerTemp[0].KelvinToC();
        public decimal TyreLayerTemp_FR => sTyreLayerTemp[1].KelvinToC();
        public decimal TyreLayerTemp_RL => sTyreLayerTemp[2].KelvinToC();
        public decimal TyreLayerTemp_RR => sTyreLayerTemp[3].KelvinToC();

        public decimal TyreCarcassTemp_FL => sTyreCarcassTemp[0].KelvinToC();
        public decimal TyreCarcassTemp_FR => sTyreCarcassTemp[1].KelvinToC();
        public decimal TyreCarcassTemp_RL => sTyreCarcassTemp[2].KelvinToC();
        public decimal TyreCarcassTemp_RR => sTyreCarcassTemp[3].KelvinToC();

        public decimal TyreRimTemp_FL => sTyreRimTemp[0].KelvinToC();
        public decimal TyreRimTemp_FR => sTyreRimTemp[1].KelvinToC();
        public decimal TyreRimTemp_RL => sTyreRimTemp[2].KelvinToC();
        public decimal TyreRimTemp_RR => sTyreRimTemp[3].KelvinToC();

        public decimal TyreInternalAirTemp_FL => sTyreInternalAirTemp[0].KelvinToC();
        public decimal TyreInternalAirTemp_FR => sTyreInternalAirTemp[1].KelvinToC();
        public decimal TyreInternalAirTemp_RL => sTyreInternalAirTemp[2].KelvinToC();
        public decimal TyreInternalAirTemp_RR => sTyreInternalAirTemp[3].KelvinToC();

        /// <summary>
        /// Same Kelvin-to-Celsius conversion as the decimal temperatures, cast to float for the
        /// edge readings.
        /// </summary>
        public float TyreTempLeft_FL => (float)sTyreTempLeft[0].KelvinToC();
        public float TyreTempLeft_FR => (float)sTyreTempLeft[1].KelvinToC();
        public float TyreTempLeft_RL => (float)sTyreTempLeft[2].KelvinToC();
        public float TyreTempLeft_RR => (float)sTyreTempLeft[3].KelvinToC();

        public float TyreTempCenter_FL => (float)sTyreTempCenter[0].KelvinToC();
        public float TyreTempCenter_FR => (float)sTyreTempCenter[1].KelvinToC();
        public float TyreTempCenter_RL => (float)sTyreTempCenter[2].KelvinToC();
        public float TyreTempCenter_RR => (float)sTyreTempCenter[3].KelvinToC();

        public float TyreTempRight_FL => (float)sTyreTempRight[0].KelvinToC();
        public float TyreTempRight_FR => (float)sTyreTempRight[1].KelvinToC();
        public float TyreTempRight_RL => (float)sTyreTempRight[2].KelvinToC();
        public float TyreTempRight_RR => (float)sTyreTempRight[3].KelvinToC();

        public float RideHeight_FL => sRideHeight[0];
        public float RideHeight_FR => sRideHeight[1];
        public float RideHeight_RL => sRideHeight[2];
        public float RideHeight_RR => sRideHeight[3];

        public ushort AirPressure_FL => sAirPressure[0];
        public ushort AirPressure_FR => sAirPressure[1];
        public ushort AirPressure_RL => sAirPressure[2];
        public ushort AirPressure_RR => sAirPressure[3];

        /// <summary>
        /// Power in horsepower from torque and RPM: 7120.656 folds the 2π/60 rpm-to-rad/s factor
        /// and the watts-per-horsepower factor into one divisor; for example 400 Nm at 7000 RPM
        /// gives about 393 HP. Zero or negative torque reports 0.
        /// </summary>
        private decimal HP                       => sEngineTorque <= 0 ? 0 : (decimal)(sEngineTorque * this.RPM / 7120.656);
        /// <summary>
        /// Negative torque, such as under engine braking, is reported as 0 so the displayed torque
        /// never goes below zero.
        /// </summary>
        private decimal Torque                   => sEngineTorque <= 0 ? 0 : (decimal)sEngineTorque; // in NM
        public byte WingFront                    => sWings[0];
        public byte WingRear                     => sWings[1];
        public bool HandBrakeEngaged             => sHandBrake > 0;

        /// <summary>
        /// 0..255 scaled to 0..100 percent in decimal; 255 gives exactly 100.
        /// </summary>
        public decimal AeroDamagePct             => sAeroDamage / 2.55m;
        public decimal EngineDamagePct           => sEngineDamage / 2.55m;
        /// <summary>
        /// Passed through from the wire float; read as kPa.
        /// </summary>
        public decimal TurboBoostPressure        => (decimal)sTurboBoostPressure; // in KPA

        public float FullPositionX               => sFullPosition[0];   // World space position
        public float FullPositionY               => sFullPosition[1];
        public float FullPositionZ               => sFullPosition[2];
        /// <summary>
        /// The raw byte is scaled from 0..127 to 0..100; the wire value is a fraction of 127, so 127
        /// means 100 percent front.
        /// </summary>
        public byte BrakeBiasPct                 => (byte)(sBrakeBias / 1.27m); // Brake percentage is BrakeBias / 127.0f
        #endregion

        #region Population
        /// <summary>
        /// Populates this packet object's fields using data from a binary reader stream (file or bytestream)
        /// </summary>
        /// <param name="r">containing the data as from a struct definition PacketBase_Header</param>
        public void Populate(BinaryReader r) {
            // Reads the shared packet header first; this method reads the rest of the packet after
            // it.
            this.PopulateHeader(r);

            // PopulateHeader must leave the stream exactly at offset 12; every later read is
            // positional, so a header of any other length would shift every field and this check
            // stops it early rather than letting the trailing size checks fail.
            if (r.BaseStream.Position != 12) throw new Exception("PCARS2_Packet_sTelemetryData(r): Unexpected stream position, expected header to have been read!");

            // The read order below is the wire layout; reordering any two reads, or changing a
            // read's width, shifts every later field.
            this.sViewedParticipantIndex = r.ReadSByte();               // Currently viewed participant index

            this.sUnfilteredThrottle =  r.ReadByte();                   // Currently viewed participant throttle input ( from 0.0f to 1.0f) 參賽者當前油門输入(从 0.0f 到 1.0f)
            this.sUnfilteredBrake =     r.ReadByte();                   // Currently viewed participant brake input ( from 0.0f to 1.0f) 參賽者當前剎車输入(从 0.0f 到 1.0f)
            this.sUnfilteredSteering =  r.ReadSByte();                  // Currently viewed participant steering input ( from -1.0f to 1.0f) 參賽者當前轉向輸入 (從 -1.0f 到 1.0f)
            this.sUnfilteredClutch =    r.ReadByte();                   // Currently viewed participant clutch input ( from 0.0f to 1.0f) 參賽者當前離合器輸入 (從 0.0f 到 1.0f)
            //////////////////////////////////////////////////////////////////////////
            // Car state                                                            // 汽車狀態
            this.sCarFlags =            r.ReadByte();                   // Car flags
            this.sOilTempCelsius =      r.ReadInt16();                  // Oil temperature (Celsius) 油溫（攝氏）
            this.sOilPressureKPa =      r.ReadUInt16();                 // Oil pressure (kPa) 油壓 (kPa)
            this.sWaterTempCelsius =    r.ReadInt16();                  // Water temperature (Celsius) 水溫 (攝氏)
            this.sWaterPressureKpa =    r.ReadUInt16();                 // Water pressure (kPa) 水壓（千帕）
            this.sFuelPressureKpa =     r.ReadUInt16();                 // Fuel pressure (kPa) 燃油壓力 (kPa)
            this.sFuelCapacity =        r.ReadByte();                   // Fuel capacity
            this.sBrake =               r.ReadByte();                   // Filtered brake being applied ( 0.0f->1.0f ) 施加的濾波器制動(0.0f->1.0f)
            this.sThrottle =            r.ReadByte();                   // Filtered throttle being applied ( 0.0f->1.0f ) 濾波器油門正在應用 ( 0.0f->1.0f )
            this.sClutch =              r.ReadByte();                   // Filtered clutch being applied ( 0.0f->1.0f ) 濾波器離合器已應用(0.0f->1.0f)
            this.sFuelLevel =           r.ReadSingle();                 // Fuel level ( 0.0f->1.0f ) 燃油水平 ( 0.0f->1.0f )
            this.sSpeed =               r.ReadSingle();                 // Speed in meters per second 速度（米/秒）
            this.sRpm =                 r.ReadUInt16();                 // Rotations per minute 轉速/分鐘
            this.sMaxRpm =              r.ReadUInt16();                 // Maximum RPM 最高轉速
            this.sSteering =            r.ReadSByte();                  // Steering ( -1.0f (full left) to 1.0f (full right) ) 轉向 ( -1.0f (全左) 至 1.0f (全右) )
            this.sGearNumGears =        r.ReadByte();                   // Gear and number of gears 檔位和齒輪數
            this.sBoostAmount =         r.ReadByte();                   // Boost amount
            this.sCrashState =          r.ReadByte();                   // Crash state 暈倒狀態
            this.sOdometerKM =          r.ReadSingle();                 // Odometer KM 里程表 KM
            //////////////////////////////////////////////////////////////////////////
            // Motion and Device Related                                            // 運動和設備相關
            for (int i = 0; i < this.sOrientation.Length; i++)          // Orientations 方向
                this.sOrientation[i] =      r.ReadSingle();

            for (int i = 0; i < this.sLocalVelocity.Length; i++)        // Velocities 速度
                this.sLocalVelocity[i] =    r.ReadSingle();             // Velocity in local space (meters per second)

            for (int i = 0; i < this.sWorldVelocity.Length; i++)        // Meters per second
                this.sWorldVelocity[i] =    r.ReadSingle();

            for (int i = 0; i < this.sAngularVelocity.Length; i++)      // Radians per second
                this.sAngularVelocity[i] =  r.ReadSingle();

            for (int i = 0; i < this.sLocalAcceleration.Length; i++)    // Accelerations
                this.sLocalAcceleration[i] = r.ReadSingle();            // Acceleration in local space (meters per second) 加速度 本地空间 (每秒米)

            for (int i = 0; i < this.sWorldAcceleration.Length; i++)    // Acceleration in world space (meters per second) 世界空間中的加速度（米/秒）
                this.sWorldAcceleration[i] =r.ReadSingle();             // X, Y, Z

            for (int i = 0; i < this.sExtentsCentre.Length; i++)        // Local space x,y,z Local space x、y、z
                this.sExtentsCentre[i] =    r.ReadSingle();             // Local space x,y,z

            //////////////////////////////////////////////////////////////////////////
            // Wheels / Tyres                                                           // 輪胎
            for (int i = 0; i < this.sTyreFlags.Length; i++)            // Front left, front right, rear left, rear right FL, FR, RL, RR // 前左、前右、後左、後右 FL、FR、RL、RR
                this.sTyreFlags[i] =        r.ReadByte();               // Tyre flags   Tyre 標誌

            for (int i = 0; i < this.sTerrain.Length; i++)              // Terrain material the tyres are on   輪胎所處的地形材料
                this.sTerrain[i] =          r.ReadByte();

            for (int i = 0; i < this.sTyreY.Length; i++)                // World space y position of the tyres   輪胎在世界空間的 y 位置
                this.sTyreY[i] =            r.ReadSingle();

            for (int i = 0; i < this.sTyreRPS.Length; i++)              // Rotations per second of the tyres   輪胎每秒轉數
                this.sTyreRPS[i] =          r.ReadSingle();

            for (int i = 0; i < this.sTyreTemp.Length; i++)             // Tyre temperatures centre  輪胎溫度中心
                this.sTyreTemp[i] =         r.ReadByte();

            for (int i = 0; i < this.sTyreHeightAboveGround.Length; i++)// Height of the tyre above the ground  輪胎距離地面的高度
                this.sTyreHeightAboveGround[i] = r.ReadSingle();

            for (int i = 0; i < this.sTyreWear.Length; i++)             // Tyre wear    Tyre 磨損
                this.sTyreWear[i] =         r.ReadByte();

            for (int i = 0; i < this.sBrakeDamage.Length; i++)          // Brake damage 制動損壞
                this.sBrakeDamage[i] =      r.ReadByte();

            for (int i = 0; i < this.sSuspensionDamage.Length; i++)     // Suspension damage    懸掛損壞
                this.sSuspensionDamage[i] = r.ReadByte();

            for (int i = 0; i < this.sBrakeTempCelsius.Length; i++)     // Optional direct-brake temperature telemetry
                this.sBrakeTempCelsius[i] = r.ReadInt16();              // Brake temperatures (Celsius)   制動溫度 (攝氏)

            for (int i = 0; i < this.sTyreTreadTemp.Length; i++)        // Optional per-tyre extensions.....    可選的每輪胎擴展.....
                this.sTyreTreadTemp[i] =    r.ReadUInt16();             // Tyre tread temperatures (Kelvin)     輪胎胎面溫度（開爾文）

            for (int i = 0; i < this.sTyreLayerTemp.Length; i++)        // Tyre layer temperatures (Kelvin)     輪胎層溫度（開爾文）
                this.sTyreLayerTemp[i] =    r.ReadUInt16();

            for (int i = 0; i < this.sTyreCarcassTemp.Length; i++)      // Tyre carcass temperatures (Kelvin)   輪胎胎體溫度（開爾文）
                this.sTyreCarcassTemp[i] =  r.ReadUInt16();

            for (int i = 0; i < this.sTyreRimTemp.Length; i++)          // Tyre rim temperatures (Kelvin)  輪胎輪輞溫度（開爾文）
                this.sTyreRimTemp[i] =      r.ReadUInt16();

            for (int i = 0; i < this.sTyreInternalAirTemp.Length; i++)  // Tyre internal air temperatures (Kelvin) 輪胎內部空氣溫度（開爾文）
                this.sTyreInternalAirTemp[i] = r.ReadUInt16();

            //////////////////////////////////////////////////////////////////////////
            for (int i = 0; i < this.sTyreTempLeft.Length; i++)         // Tyre temperatures left   Tyre 溫度左邊
                this.sTyreTempLeft[i] =     r.ReadUInt16();

            for (int i = 0; i < this.sTyreTempCenter.Length; i++)       // Tyre temperatures center Tyre 温度中心
                this.sTyreTempCenter[i] =   r.ReadUInt16();

            for (int i = 0; i < this.sTyreTempRight.Length; i++)        // Tyre temperatures right  Tyre 溫度正確
                this.sTyreTempRight[i] =    r.ReadUInt16();

            for (int i = 0; i < this.sWheelLocalPositionY.Length; i++)  // Wheel local position y
                this.sWheelLocalPositionY[i] = r.ReadSingle();

            for (int i = 0; i < this.sRideHeight.Length; i++)           // Ride height  底盤離地間隙
                this.sRideHeight[i] =       r.ReadSingle();

            for (int i = 0; i < this.sSuspensionTravel.Length; i++)     // Suspension travel    懸架行程
                this.sSuspensionTravel[i] = r.ReadSingle();

            for (int i = 0; i < this.sSuspensionVelocity.Length; i++)   // Suspension velocity
                this.sSuspensionVelocity[i] = r.ReadSingle();

            for (int i = 0; i < this.sSuspensionRideHeight.Length; i++) // Optional suspension telemetry 可選懸架遙測
                this.sSuspensionRideHeight[i] = r.ReadUInt16();         // Suspension ride height

            for (int i = 0; i < this.sAirPressure.Length; i++)          // Optional air pressure telemetry  可選氣壓遙測
                this.sAirPressure[i] = r.ReadUInt16();                  // Air pressure (PSI)   空氣壓力

            //////////////////////////////////////////////////////////////////////////
            // Car Damage                                                               // 汽車損壞
            this.sEngineSpeed =         r.ReadSingle();                 // Engine speed (RPM)  發動機轉速（轉/分鐘）
            this.sEngineTorque =        r.ReadSingle();                 // Engine torque (Newton Meters)   发动机扭矩（牛顿米）

            for (int i = 0; i < this.sWings.Length; i++)                // Wings
                this.sWings[i] =            r.ReadByte();

            this.sHandBrake =           r.ReadByte();                   // Hand brake 手刹车
            this.sAeroDamage =          r.ReadByte();                   // Aero damage percentage   空氣動力損壞百分比
            this.sEngineDamage =        r.ReadByte();                   // Engine damage percentage 發動機損壞百分比

            //////////////////////////////////////////////////////////////////////////
            // Joypad                                                               // 搖桿
            this.sJoyPad0 =             r.ReadUInt32();                 // Joy bit-field
            this.sDPad =                r.ReadByte();                   // Dpad bit-field

            //////////////////////////////////////////////////////////////////////////
            // Tyre compounds                                                       // 輪胎化合物
            this.TyreCompound_FL =      PCARS2_StringHelper.CleanString(r.ReadBytes(40));    // Tyre compound (front-left)     輪胎化合物（左前）
            this.TyreCompound_FR =      PCARS2_StringHelper.CleanString(r.ReadBytes(40));    // Tyre compound (front-right)   輪胎化合物（右前）
            this.TyreCompound_RL =      PCARS2_StringHelper.CleanString(r.ReadBytes(40));    // Tyre compound (rear-left)     輪胎化合物（左後）
            this.TyreCompound_RR =      PCARS2_StringHelper.CleanString(r.ReadBytes(40));   

            //////////////////////////////////////////////////////////////////////////
            // Turbo boost                                                          // 渦輪加壓
            this.sTurboBoostPressure =  r.ReadSingle();                 // Turbo boost pressure

            //////////////////////////////////////////////////////////////////////////
            // Full Position                                                        // 完整职位
            for (int i = 0; i < this.sFullPosition.Length; i++)         // World space X Y Z position 世界空間 XYZ 位置
                this.sFullPosition[i] =     r.ReadSingle();

            this.sBrakeBias =           r.ReadByte();                   // Brake percentage is BrakeBias / 127.0f
            this.sTickCount =           r.ReadUInt32();                 // Tick count   滴答聲

            // The stream must be exactly 559 bytes and fully consumed; a packet of a different
            // layout throws here, after all fields have already been overwritten, so a failed call
            // leaves this object holding mixed data from the bad packet.
            if (r.BaseStream.Length != _SIZE_) throw new Exception("PCARS2_Struct_sTelemetryData(r): Unexpected stream length!");
            // The reads above must total 559 bytes from offset 0; adding, removing or resizing any
            // read without changing _SIZE_ makes every packet throw here.
            if (r.BaseStream.Position != _SIZE_) throw new Exception("PCARS2_Struct_sTelemetryData(r): Unexpected stream position!");
        }
        #endregion

        #region Update
        /// <summary>
        /// Update the passed in telemetry instance with the data in this packet
        /// </summary>
        /// <param name="telemetry">instance being updated</param>
        public void Update(Telemetry telemetry) {
            Car c = telemetry.Car;
            c.ThrottlePct               = this.ThrottlePct;
            c.BrakePct                  = this.BrakePct;
            c.ClutchPct                 = this.ClutchPct;
            c.SteeringPct               = this.SteeringPct;
            c.HeadlightsOn              = this.HeadLightsOn;
            c.EngineOn                  = this.EngineRunning;
            c.EngineWarningOn           = this.EngineWarning;
            c.PitLimiter.IsEngaged      = this.PitLimiter;
            c.ABS.IsEngaged             = this.ABSOn;
            // HandbrakeOn is bit 5 of the car flags, and it is stored as IsEquipped, while
            // IsEngaged below comes from the separate sHandBrake byte.
            c.Handbrake.IsEquipped      = this.HandbrakeOn;
            c.SC.IsEngaged              = this.StabilityControlOn;
            c.TC.IsEngaged              = this.TractionControlOn;
            c.OilPressureKPA            = this.OilPressureKPa;
            c.OilTempC                  = this.OilTempCelsius;
            c.WaterPressureKPA          = this.WaterPressureKpa;
            c.WaterTempC                = this.WaterTempCelsius;
            c.FuelPressureKPA           = this.FuelPressureKpa;
            c.FuelCapacity              = this.FuelCapacity;
            // FuelLevel is a 0..1 fraction, so the amount is fraction times capacity; for example
            // 0.25 of a 100 capacity gives 25, and times 100 below gives 25 percent.
            c.FuelLevel                 = this.FuelLevel * this.FuelCapacity;
            c.FuelLevelPct              = this.FuelLevel * 100;
            c.SpeedKPH                  = this.Speed;
            c.RPM                       = this.RPM;
            c.MaxRPM                    = this.MaxRPM;
            c.NumGears                  = this.NumGears;
            c.Gear                      = this.Gear;
            c.OdometerKM                = this.OdometerKM;
            c.Orientation               = this.Orientation;
            c.GForceLat                 = this.GForceLat;
            c.GForceLong                = this.GForceLong;
            c.HorsePower                = this.HP;
            c.TorqueNM                  = this.Torque;
            c.FrontWing                 = this.WingFront;
            c.RearWing                  = this.WingRear;
            // Set from the separate hand brake byte, where any nonzero value counts as engaged.
            c.Handbrake.IsEngaged       = this.HandBrakeEngaged;
            c.DamageAeroPct             = this.AeroDamagePct;
            c.DamageEnginePct           = this.EngineDamagePct;
            c.TurboBoostPressureKPA     = this.TurboBoostPressure;
            c.BrakeBiasPct              = this.BrakeBiasPct;

            // Player may be null, for instance before participant data has arrived; position is
            // only copied when it exists, while all car fields are always written.
            if (telemetry.Player != null) {
                telemetry.Player.X      = this.FullPositionX;
                telemetry.Player.Y      = this.FullPositionY;
                telemetry.Player.Z      = this.FullPositionZ;
            }

            c.FrontLeft.BrakeDamagePct  = this.BrakeDamagePct_FL;
            c.FrontLeft.BrakeTempC      = this.BrakeTempCelsius_FL;
            c.FrontLeft.RideHeightMM    = this.RideHeight_FL;
            c.FrontLeft.SuspensionDamagePct= this.SuspensionDamagePct_FL;
            c.FrontLeft.TyreCenterTempC = this.TyreTempCenter_FL;
            // On the left-side wheels the right edge of the tyre is the inner edge, so Right maps
            // to inner and Left to outer; the right-side wheels below swap this.
            c.FrontLeft.TyreInnerTempC  = this.TyreTempRight_FL;
            c.FrontLeft.TyreOuterTempC  = this.TyreTempLeft_FL;
            // A wheel counts as locked when it turns under one revolution per second while brake
            // input is over 10 percent and speed is over 1 kph; for example 0.4 rev/s, 50 percent
            // brake and 80 kph gives true.
            c.FrontLeft.TyreIsLocked    = this.TyreRPS_FL < 1 && this.BrakePct > 10 && this.Speed > 1;
            c.FrontLeft.TyreName        = this.TyreCompound_FL;
            c.FrontLeft.TyrePressureKPA = this.AirPressure_FL;
            // Slip is not derived from this packet, so it is cleared on every update.
            c.FrontLeft.IsTyreSlipping  = false;
            c.FrontLeft.TyreTempC       = this.TyreTempC_FL;
            c.FrontLeft.TyreWearPct     = this.TyreWearPct_FL;
            c.FrontLeft.WheelRevolutionsPerSecond = this.TyreRPS_FL;

            c.FrontRight.BrakeDamagePct = this.BrakeDamagePct_FR;
            c.FrontRight.BrakeTempC     = this.BrakeTempCelsius_FR;
            c.FrontRight.RideHeightMM   = this.RideHeight_FR;
            c.FrontRight.SuspensionDamagePct = this.SuspensionDamagePct_FR;
            c.FrontRight.TyreCenterTempC= this.TyreTempCenter_FR;
            // On the right-side wheels the left edge faces the car, so Left maps to inner and
            // Right to outer, the mirror of the left-side wheels.
            c.FrontRight.TyreInnerTempC = this.TyreTempLeft_FR;
            c.FrontRight.TyreOuterTempC = this.TyreTempRight_FR;
            c.FrontRight.TyreIsLocked   = this.TyreRPS_FR < 1 && this.BrakePct > 10 && this.Speed > 1;
            c.FrontRight.TyreName       = this.TyreCompound_FR;
            c.FrontRight.TyrePressureKPA= this.AirPressure_FR;
            c.FrontRight.IsTyreSlipping = false;
            c.FrontRight.TyreTempC      = this.TyreTempC_FR;
            c.FrontRight.TyreWearPct    = this.TyreWearPct_FR;
            c.FrontRight.WheelRevolutionsPerSecond = this.TyreRPS_FR;

            c.RearLeft.BrakeDamagePct   = this.BrakeDamagePct_RL;
            c.RearLeft.BrakeTempC       = this.BrakeTempCelsius_RL;
            c.RearLeft.RideHeightMM     = this.RideHeight_RL;
            c.RearLeft.SuspensionDamagePct= this.SuspensionDamagePct_RL;
            c.RearLeft.TyreCenterTempC  = this.TyreTempCenter_RL;
            c.RearLeft.TyreInnerTempC   = this.TyreTempRight_RL;
            c.RearLeft.TyreOuterTempC   = this.TyreTempLeft_RL;
            c.RearLeft.TyreIsLocked     = this.TyreRPS_RL < 1 && this.BrakePct > 10 && this.Speed > 1;
            c.RearLeft.TyreName         = this.TyreCompound_RL;
            c.RearLeft.TyrePressureKPA  = this.AirPressure_RL;
            c.RearLeft.IsTyreSlipping   = false;
            c.RearLeft.TyreTempC        = this.TyreTempC_RL;
            c.RearLeft.TyreWearPct      = this.TyreWearPct_RL;
            c.RearLeft.WheelRevolutionsPerSecond = this.TyreRPS_RL;

            c.RearRight.BrakeDamagePct  = this.BrakeDamagePct_RR;
            c.RearRight.BrakeTempC      = this.BrakeTempCelsius_RR;
            c.RearRight.RideHeightMM    = this.RideHeight_RR;
            c.RearRight.SuspensionDamagePct= this.SuspensionDamagePct_RR;
            c.RearRight.TyreCenterTempC = this.TyreTempCenter_RR;
            c.RearRight.TyreInnerTempC  = this.TyreTempLeft_RR;
            c.RearRight.TyreOuterTempC  = this.TyreTempRight_RR;
            c.RearRight.TyreIsLocked    = this.TyreRPS_RR < 1 && this.BrakePct > 10 && this.Speed > 1;
            c.RearRight.TyreName        = this.TyreCompound_RR;
            c.RearRight.TyrePressureKPA = this.AirPressure_RR;
            c.RearRight.IsTyreSlipping  = false;
            c.RearRight.TyreTempC       = this.TyreTempC_RR;
            c.RearRight.TyreWearPct     = this.TyreWearPct_RR;
            c.RearRight.WheelRevolutionsPerSecond = this.TyreRPS_RR;
        }
        #endregion
    }
}
