/*
 * Holds one snapshot of a car's telemetry state: identity and class, engine, fuel, damage and aero
 * values, driver inputs, warning and light flags, four per-wheel CarComponent objects and five
 * DriverAid objects. Every member is a plain settable value with a default, and nothing is
 * computed from other members except ClassShortName. Clone builds a new Car that copies each
 * scalar member. The wheel components and driver aids in the copy come from their own Clone calls
 * rather than the original references, so a snapshot can be kept while the live instance keeps
 * being updated.
 */
using System;
using System.Diagnostics;

namespace TelemetryEngine.Telemetry
{
    /// <summary>
    /// Implements ICloneable so that a caller can take a frozen copy of the whole state through
    /// Clone.
    /// </summary>
    public class Car : ICloneable
    {
        #region Props / Fields

        /// <summary>
        /// CarID and ClassID default to null, while the two name properties default to empty
        /// strings, so code reading them must allow for both.
        /// </summary>
        public string CarID     { get; set; } = null;
        public string CarName   { get; set; } = string.Empty;
        public string ClassID   { get; set; } = null;
        public string ClassName { get; set; } = string.Empty;
        /// <summary>
        /// Returns at most the first four characters of ClassName; for example "Formula" gives
        /// "Form" and "GT3" stays "GT3". A null ClassName makes the Length call throw, even though
        /// it defaults to an empty string.
        /// </summary>
        public string ClassShortName { get { return (ClassName.Length <= 4) ? ClassName : ClassName.Substring(0,4); } }

        /// <summary>
        /// This is a public field rather than a property, and Clone copies it like the properties.
        /// </summary>
        public DriveTrainTypes DriveTrain = DriveTrainTypes.Unknown;

        /// <summary>
        /// These are starting values only (8000 RPM and 4 gears) until a telemetry source
        /// overwrites them.
        /// </summary>
        public int MaxRPM       { get; set; } = 8000;
        public int NumGears     { get; set; } = 4    ;

        /// <summary>
        /// Hides the backing field in the debugger so that only the OdometerKM property is shown;
        /// the same pattern is used for each private decimal below.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _odometerKM = 0m;
        public decimal OdometerKM { get { return _odometerKM; } set { _odometerKM = value; } }

        /// <summary>
        /// A public field, copied by Clone along with the properties.
        /// </summary>
        public decimal ShiftIndicatorPercentage = 0m;


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _horsePower = 0m;
        public decimal HorsePower { get { return _horsePower; } set { _horsePower = value; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _torqueNM = 0m;
        public decimal TorqueNM { get { return _torqueNM; } set { _torqueNM = value; } }
        
        public float Orientation { get; set; } = 0.0f;
        public float GForceLong  { get; set; } = 0.0f;
        public float GForceLat   { get; set; } = 0.0f;
        public int RPM           { get; set; } = 0;

        public float FM7_YawDegrees   { get; set; }
        public float FM7_PitchDegrees { get; set; }
        public float FM7_RollDegrees  { get; set; }

        /// <summary>
        /// The default capacity of 60 applies until a source sets a real value. FuelLevelPct is
        /// stored separately and is not derived from FuelLevel and this capacity.
        /// </summary>
        public decimal FuelCapacity { get; set; } = 60m;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _fuelLevel = 0m;
        public decimal FuelLevel { get { return _fuelLevel; } set { _fuelLevel = value; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _fuelLevelPct = 0m;
        public decimal FuelLevelPct { get { return _fuelLevelPct; } set { _fuelLevelPct = value; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _fuelMix = 0m;
        public decimal FuelMix { get { return _fuelMix; } set { _fuelMix = value; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _fuelUsePerLap = 0m;
        public decimal FuelUsePerLap { get { return _fuelUsePerLap; } set { _fuelUsePerLap = value; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _fuelUsePerMin = 0m;
        public decimal FuelUsePerMin { get { return _fuelUsePerMin; } set { _fuelUsePerMin = value; } }

        public decimal DamageAeroPct         { get; set; } = 0m;

        public decimal DamageEnginePct       { get; set; } = 0m;

        public decimal DamageTransmissionPct { get; set; } = 0m;

        public decimal FrontWing { get; set; } = 0m;

        public decimal RearWing { get; set; } = 0m;

        public decimal TurboBoostPressureKPA { get; set; } = 0m;

        /// <summary>
        /// Each car starts with its own four wheel component instances, so the corners are non-null
        /// by default. Assigning null to any of them makes Clone throw when it calls Clone on that
        /// corner.
        /// </summary>
        public CarComponent   FrontLeft      { get; set; } = new CarComponent();

        public CarComponent   FrontRight     { get; set; } = new CarComponent();

        public CarComponent   RearLeft       { get; set; } = new CarComponent();

        public CarComponent   RearRight      { get; set; } = new CarComponent();

        /// <summary>
        /// Each driver aid also starts as its own instance, and Clone calls Clone on each one, so
        /// none of them may be set to null before cloning.
        /// </summary>
        public DriverAid       ABS           { get; set; } = new DriverAid();

        public DriverAid       TC            { get; set; } = new DriverAid();


        public DriverAid       SC            { get; set; } = new DriverAid();

        public DriverAid       Handbrake     { get; set; } = new DriverAid();

        public DriverAid       PitLimiter    { get; set; } = new DriverAid();


        public decimal BrakeBiasPct { get; set; } = 0;

        public int             Gear          { get; set; } = 0;

        public decimal         SpeedKPH      { get; set; } = 0m;

        public decimal         ThrottlePct   { get; set; } = 0m;


        public decimal         BrakePct      { get; set; } = 0m;


        public decimal         ClutchPct     { get; set; } = 0m;

        public decimal         SteeringPct   { get; set; } = 0m;

        public bool            EngineWarningOn { get; set; } = false;


        public decimal         OilTempC           { get; set; } = 0m;

        public decimal         OilPressureKPA     { get; set; } = 0m;

        public decimal         WaterTempC         { get; set; } = 0m;

        public decimal         WaterPressureKPA   { get; set; } = 0m;

        public decimal         FuelPressureKPA    { get; set; } = 0m;

        /// <summary>
        /// This is the only flag that defaults to true; the other flags start as false.
        /// </summary>
        public bool            EngineOn           { get; set; } = true;

        public bool            HeadlightsOn       { get; set; } = false;

        public bool            WipersOn           { get; set; } = false;

        #endregion
        #region Constructor Methods

        public Car()
        {
        }

        #endregion

        #region ICloneable

        /// <summary>
        /// Returns a new Car rather than this instance. Strings and value types are copied
        /// directly. The four CarComponent and five DriverAid members are produced by their own
        /// Clone methods, so the copy does not hold the same wheel objects. A newly added member
        /// must also be added to this initializer, or the copy keeps its default value.
        /// </summary>
        public object Clone()
        {
            return new Car()
            {
                ABS = (DriverAid)this.ABS.Clone(),
                BrakeBiasPct = BrakeBiasPct,
                BrakePct = BrakePct,
                CarID = CarID,
                CarName = CarName,
                ClassID = ClassID,
                ClassName = ClassName,
                ClutchPct = ClutchPct,
                DamageAeroPct = DamageAeroPct,
                DamageEnginePct = DamageEnginePct,
                DamageTransmissionPct = DamageTransmissionPct,
                DriveTrain = DriveTrain,
                EngineOn = EngineOn,
                EngineWarningOn = EngineWarningOn,
                FM7_PitchDegrees = FM7_PitchDegrees,
                FM7_RollDegrees = FM7_RollDegrees,
                FM7_YawDegrees = FM7_YawDegrees,
                FrontLeft = (CarComponent)FrontLeft.Clone(),
                FrontRight = (CarComponent)FrontRight.Clone(),
                FrontWing = FrontWing,
                FuelCapacity = FuelCapacity,
                FuelLevel = FuelLevel,
                FuelLevelPct = FuelLevelPct,
                FuelMix = FuelMix,
                FuelPressureKPA = FuelPressureKPA,
                FuelUsePerLap = FuelUsePerLap,
                FuelUsePerMin = FuelUsePerMin,
                Gear = Gear,
                GForceLat = GForceLat,
                GForceLong = GForceLong,
                Handbrake = (DriverAid)this.Handbrake.Clone(),
                HeadlightsOn = HeadlightsOn,
                HorsePower = HorsePower,
                MaxRPM = MaxRPM,
                NumGears = NumGears,
                OdometerKM = OdometerKM,
                OilPressureKPA = OilPressureKPA,
                OilTempC = OilTempC,
                Orientation = Orientation,
                PitLimiter = (DriverAid)this.PitLimiter.Clone(),
                RearLeft = (CarComponent)RearLeft.Clone(),
                RearRight = (CarComponent)RearRight.Clone(),
                RearWing = RearWing,
                RPM = RPM,
                SC = (DriverAid)this.SC.Clone(),
                ShiftIndicatorPercentage = ShiftIndicatorPercentage,
                SpeedKPH = SpeedKPH,
                SteeringPct = SteeringPct,
                TC = (DriverAid)this.TC.Clone(),
                ThrottlePct = ThrottlePct,
                TorqueNM = TorqueNM,
                TurboBoostPressureKPA = TurboBoostPressureKPA,
                WaterPressureKPA = WaterPressureKPA,
                WaterTempC = WaterTempC,
                WipersOn = WipersOn
            };
        }
        #endregion
    }
}
