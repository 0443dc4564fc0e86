/*
 * Holds every per-tune input as one object serialized to JSON through Newtonsoft: car details,
 * aero and ride-height ranges, gearing and top-speed figures, engine RPM values and balance
 * adjustments. JsonProperty keys fix the stored format, and several keys differ from their C#
 * names, so changing the attribute text would leave values saved under the old key unread.
 * DifferentialAdjustment falls back lazily to BalanceAdjustment. RequiresInitialRun is derived and
 * not stored, and ToDebugString renders most fields as text.
 */
using Newtonsoft.Json;
using TuningEngine.Enums;

namespace TuneItYourself.Models
{
    /// <summary>
    /// Serialised to convert to Json representation
    /// </summary>
    public class UserParams
    {
        [JsonProperty("Units")]
        public Units Units { get; set; }

        [JsonProperty("TuneName")]
        public string TuneName { get; set; } = "";

        [JsonProperty("GameID")]
        public GameIDs GameID { get; set; }

        [JsonProperty("CarID")]
        public string CarID { get; set; } = string.Empty;

        [JsonProperty("DriveType")]
        public DriveTypes DriveType { get; set; }

        [JsonProperty("CarClass")]
        public FM7_CarClasses CarClass { get; set; }

        [JsonProperty("MinCarClass")]
        public FM7_CarClasses MinCarClass { get; set; } = FM7_CarClasses.D;

        [JsonProperty("MaxCarClass")]
        public FM7_CarClasses MaxCarClass { get; set; } = FM7_CarClasses.X;

        [JsonProperty("Weight")]
        public int Weight { get; set; }

        [JsonProperty("Power")]
        public int Power { get; set; }

        [JsonProperty("Torque")]
        public int Torque { get; set; }

        /// <summary>
        /// Stored as a byte, which holds 0 to 255.
        /// </summary>
        [JsonProperty("PercentFront")]
        public byte PercentFront { get; set; }

        [JsonProperty("AdjustableAeroInstalled")]
        public bool AdjustableAeroInstalled { get; set; } = true;

        /// <summary>
        /// The stored key stays FrontAeroWeight while the C# name carries the Deprecated_ prefix,
        /// so older JSON still fills this property. ToDebugString leaves it out.
        /// </summary>
        [JsonProperty("FrontAeroWeight")]
        public int Deprecated_FrontAeroWeight { get; set; }

        [JsonProperty("MinFrontAero")]
        public int MinFrontAero { get; set; }

        [JsonProperty("MaxFrontAero")]
        public int MaxFrontAero { get; set; }

        [JsonProperty("MinRearAero")]
        public int MinRearAero { get; set; }

        [JsonProperty("MaxRearAero")]
        public int MaxRearAero { get; set; }

        [JsonProperty("AeroOptimisation")]
        public AeroOptimisations AeroOptimisation { get; set; }

        [JsonProperty("OptimiseForOffroad")]
        public bool OptimiseForOffroad { get; set; }

        [JsonProperty("AeroGripPct")]
        public int AeroGripPct { get; set; }


        [JsonProperty("MinRideHeightFront")]
        public decimal MinRideHeightFront { get; set; }

        [JsonProperty("MinRideHeightRear")]
        public decimal MinRideHeightRear { get; set; }

        [JsonProperty("MaxRideHeightFront")]
        public decimal MaxRideHeightFront { get; set; }

        [JsonProperty("MaxRideHeightRear")]
        public decimal MaxRideHeightRear { get; set; }

        /// <summary>
        /// A zero here, like a zero Power, makes RequiresInitialRun true.
        /// </summary>
        [JsonProperty("TyreCircumferenceM")]
        public decimal TyreCircumferenceM { get; set; }
        [JsonProperty("TargetTopSpeed")]
        public int TargetTopSpeed { get; set; }
        [JsonProperty("TargetTopSpeedRPM")]
        public int TargetTopSpeedRPM { get; set; }
        [JsonProperty("TargetTopSpeedAdjustment")]
        public int TargetTopSpeedAdjustment { get; set; }
        /// <summary>
        /// New instances start with Five for the current and target gear counts, as does
        /// BestTargetNumGears further down.
        /// </summary>
        [JsonProperty("NumGears")]
        public FM7_Gears NumGears { get; set; } = FM7_Gears.Five;
        /// <summary>
        /// The gears we intend to use
        /// </summary>
        [JsonProperty("TargetNumGears")]
        public FM7_Gears TargetNumGears { get; set; } = FM7_Gears.Five;
        /// <summary>
        /// The UI-prefixed JSON keys map to unprefixed C# names, here and for the next three
        /// properties.
        /// </summary>
        [JsonProperty("UIRollCenterFront")]
        public decimal RollCenterFront { get; set; }
        [JsonProperty("UIRollCenterRear")]
        public decimal RollCenterRear { get; set; }
        [JsonProperty("UIAntiDiveFront")]
        public decimal AntiDiveFront { get; set; }
        [JsonProperty("UIAntiSquatRear")]
        public decimal AntiSquatRear { get; set; }
        /// <summary>
        /// BalanceAdjustment also seeds DifferentialAdjustment when that has no value of its own;
        /// see that getter below.
        /// </summary>
        [JsonProperty("BalanceAdjustment")]
        public int BalanceAdjustment { get; set; }
        /// <summary>
        /// Stays null until DifferentialAdjustment is first set or read, which lets data without
        /// that key take on BalanceAdjustment.
        /// </summary>
        private int? _differentialAdjustment = null;

        [JsonProperty("DifferentialAdjustment")]
        public int DifferentialAdjustment
        {
            // On the first read with nothing set, the current BalanceAdjustment is copied in and
            // kept. With BalanceAdjustment 3 the getter returns 3, and a later change of
            // BalanceAdjustment to 5 still leaves it at 3. Serializing reads this getter, so the
            // copied value is what gets written out.
            get
            {
                if (!_differentialAdjustment.HasValue)
                    _differentialAdjustment = BalanceAdjustment;
                return _differentialAdjustment.Value;
            }
            set => _differentialAdjustment = value;
        }


        [JsonProperty("WeatherAdjustment")]
        public int WeatherAdjustment { get; set; }
        [JsonProperty("MaxRPM")]
        public int MaxRPM { get; set; }
        [JsonProperty("ActualPeakRPM")]
        public int ActualPeakRPM { get; set; }
        [JsonProperty("PowerRPM")]
        public int PowerRPM { get; set; }
        [JsonProperty("TorqueRPM")]
        public int TorqueRPM { get; set; }
        [JsonProperty("ActualTopSpeed")]
        public decimal ActualTopSpeed { get; set; }
        [JsonProperty("ActualTopSpeedRPM")]
        public int ActualTopSpeedRPM { get; set; }
        [JsonProperty("ActualTopGear")]
        public int ActualTopGear { get; set; }
        /// <summary>
        /// The stored key is ActualOnRevLimitMS, not the property name.
        /// </summary>
        [JsonProperty("ActualOnRevLimitMS")]
        public int ActualTargetGearOnLimiterMS { get; set; }
        [JsonProperty("GearTuningRunCount")]
        public int GearTuningRunCount { get; set; }
        [JsonProperty("BestTargetTopSpeed")]
        public int BestTargetTopSpeed { get; set; }
        [JsonProperty("BestTargetTopSpeedRPM")]
        public int BestTargetTopSpeedRPM { get; set; }
        [JsonProperty("BestTopSpeed")]
        public decimal BestTopSpeed { get; set; }
        [JsonProperty("BestTopSpeedRPM")]
        public int BestTopSpeedRPM { get; set; }
        [JsonProperty("BestTopGear")]
        public int BestTopGear { get; set; }
        [JsonProperty("BestPeakRPM")]
        public int BestPeakRPM { get; set; }
        [JsonProperty("BestTargetNumGears")]
        public FM7_Gears BestTargetNumGears { get; set; } = FM7_Gears.Five;
        /// <summary>
        /// Computed from Power and TyreCircumferenceM and excluded from JSON; it stays true while
        /// either is still 0, as on a freshly created instance.
        /// </summary>
        [JsonIgnore]
        public bool RequiresInitialRun { get => Power == 0 || TyreCircumferenceM == 0; }
        /// <summary>
        /// Builds CRLF-separated "name: value" lines for most fields. Labels do not always match
        /// the JSON keys (MinAeroFront for MinFrontAero), and decimals are formatted with the
        /// current culture.
        /// </summary>
        public string ToDebugString()
        {
            // The last line reads the backing field directly, so an adjustment that was never set
            // or read prints as an empty string instead of the BalanceAdjustment fallback.
            return "Units: " + Units.ToString() + "\r\nDriveType: " + DriveType.ToString() +
                "\r\nCarID: " + CarID +
                "\r\nCarClass: " + CarClass.ToString() +
                "\r\nMinCarClass: " + MinCarClass.ToString() +
                "\r\nMaxCarClass: " + MaxCarClass.ToString() +
                "\r\nWeight: " + Weight.ToString() +
                "\r\nPower: " + Power.ToString() +
                "\r\nTorque: " + Torque.ToString() +
                "\r\nPercentFront: " + PercentFront.ToString() +
                "\r\nAdjustableAeroInstalled: " + AdjustableAeroInstalled.ToString() +
                "\r\nMinRideHeightFront: " + MinRideHeightFront.ToString() +
                "\r\nMinRideHeightRear: " + MinRideHeightRear.ToString() +
                "\r\nMaxRideHeightFront: " + MaxRideHeightFront.ToString() +
                "\r\nMaxRideHeightRear: " + MaxRideHeightRear.ToString() +
                "\r\nRollCenterFront: " + RollCenterFront.ToString() +
                "\r\nRollCenterRear: " + RollCenterRear.ToString() +
                "\r\nAntiDiveFront: " + AntiDiveFront.ToString() +
                "\r\nAntiSquatRear: " + AntiSquatRear.ToString() +
                "\r\nMinAeroFront: " + MinFrontAero.ToString() +
                "\r\nMinAeroRear: " + MinRearAero.ToString() +
                "\r\nMaxAeroFront: " + MaxFrontAero.ToString() +
                "\r\nMaxAeroRear: " + MaxRearAero.ToString() +
                "\r\nOptimiseAero:" + AeroOptimisation.ToString() +
                "\r\nTyreCircumferenceM: " + TyreCircumferenceM.ToString() +
                "\r\nNumGears: " + NumGears.ToString() +
                "\r\nMaxRPM: " + MaxRPM.ToString() +
                "\r\nActualPeakRPM: " + ActualPeakRPM.ToString() +
                "\r\nPowerRPM: " + PowerRPM.ToString() +
                "\r\nTorqueRPM: " + TorqueRPM.ToString() +
                "\r\nTargetNumGears: " + TargetNumGears.ToString() +
                "\r\nTargetTopSpeed: " + TargetTopSpeed.ToString() +
                "\r\nTargetTopSpeedRPM: " + TargetTopSpeedRPM.ToString() +
                "\r\nActualTopGear: " + ActualTopGear.ToString() +
                "\r\nActualTopSpeed: " + ActualTopSpeed.ToString() +
                "\r\nActualTopSpeedRPM: " + ActualTopSpeedRPM.ToString() +
                "\r\nActualTargetGearOnLimiterMS: " + ActualTargetGearOnLimiterMS.ToString() +
                "\r\nBalance Adjustment: " + BalanceAdjustment.ToString() +
                "\r\nDiff Adjustment: " + _differentialAdjustment.ToString();
        }
    }
}
