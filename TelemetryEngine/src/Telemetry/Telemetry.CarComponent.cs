using System;
using System.Diagnostics;

namespace TelemetryEngine.Telemetry
{
    /// <summary>
    /// The telemetry state of one wheel: tyre, brake and suspension values. Clone copies it field
    /// by field.
    /// </summary>
    public class CarComponent : ICloneable
    {
        #region Props / Members

        public string TyreName { get; set; } = string.Empty;
        public string TyreSymbol { get; set; } = string.Empty;
        public TyreSymbolColors TyreSymbolColor { get; set;} = TyreSymbolColors.White;
        public bool TyreIsLocked { get; set; } = false;
        public float TyreTempC { get; set; }
        public float TyreCenterTempC { get; set; }
        public float TyreInnerTempC { get; set; }
        public float TyreOuterTempC { get; set; }
        public float TyrePressureKPA { get; set; }
        public float BrakeTempC { get; set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _tyreGrip = 0m;
        public decimal TyreGrip { get { return _tyreGrip; } set { _tyreGrip = value; } }

        public decimal TyreWearPct { get; set; }


        /// <summary>
        /// Separate from the FM7_IsTyreSlipping_* flags, which use their own thresholds.
        /// </summary>
        public bool IsTyreSlipping { get; set; } = false;   // Does slip ratio/angle exceed arbitrary thresholds

        public decimal BrakeDamagePct { get; set; }

        public decimal SuspensionDamagePct { get; set; }

        // Shared Mem vars


        public float RideHeightMM { get; set; } // Actual suspension height.  This is
                                                // the length (from the tyre contact
                                                // point to Hub center) minus Pushrod 
                                                // length

        public decimal WheelRevolutionsPerSecond { get; set; } = 0;

        public float FM7_TyreSlipRatio { get; set; }	    // longitudinal slip at the tyre (a.k.a. Slip Ratio)
        public float FM7_TyreSlipAngle { get; set; }	    // lateral slip - the angle between the 
                                                    // direction the wheel is pointing to the direction
                                                    // it is moving (Slip Angle)

        public float FM7_TyreSlip { get; set; }			    // the combined slip angle/ratio
        public float FM7_SpringTravel { get; set; }         // The amount the spring has been compressed.
        /// <summary>
        /// Range 0 to 1. TuningResults_Springs counts a travel-limit hit at 0.995 or more.
        /// </summary>
        public float FM7_SpringTravelRatio { get; set; }    // Ratio the spring has been compressed. 0 = no compression, 1 = fully compressed, i.e. spring travel limit reached
        /// <summary>
        /// While this is true on any wheel, TuningResults_Springs skips its NoRumble samples.
        /// </summary>
        public bool FM7_IsOnRumbleStrip { get; set; }       // Whether the tyre is on a rumble strip
        public bool FM7_IsTyreSlipping_TuneDiff { get; set; }    // Whether Slip [ratio or angle] is crossing an arbitrary diff-tune threshold
        public bool FM7_IsTyreSlipping_TuneDriver { get; set; }  // Whether Slip [ratio or angle] is crossing an arbitrary driver-tune threshold

        #endregion
        #region Constructor Methods

        public CarComponent()
        {
        }

        #endregion

        #region ICloneable
        /// <summary>
        /// Every property is listed here by hand. A new property must be added to this list, or the
        /// copy will keep its default. Strings are immutable, so sharing them is fine.
        /// </summary>
        public object Clone()
        {
            return new CarComponent()
            {
                BrakeDamagePct = BrakeDamagePct,
                BrakeTempC = BrakeTempC,
                FM7_SpringTravel = FM7_SpringTravel,
                FM7_SpringTravelRatio = FM7_SpringTravelRatio,
                FM7_TyreSlip = FM7_TyreSlip,
                FM7_TyreSlipAngle = FM7_TyreSlipAngle,
                FM7_TyreSlipRatio = FM7_TyreSlipRatio,
                FM7_IsOnRumbleStrip = FM7_IsOnRumbleStrip,
                FM7_IsTyreSlipping_TuneDiff = FM7_IsTyreSlipping_TuneDiff,
                FM7_IsTyreSlipping_TuneDriver = FM7_IsTyreSlipping_TuneDriver,
                IsTyreSlipping = IsTyreSlipping,
                RideHeightMM = RideHeightMM,
                SuspensionDamagePct = SuspensionDamagePct,
                TyreCenterTempC = TyreCenterTempC,
                TyreGrip = TyreGrip,
                TyreInnerTempC = TyreInnerTempC,
                TyreIsLocked = TyreIsLocked,
                TyreName = TyreName,
                TyreOuterTempC = TyreOuterTempC,
                TyrePressureKPA = TyrePressureKPA,
                TyreSymbol = TyreSymbol,
                TyreSymbolColor = this.TyreSymbolColor,
                TyreTempC = TyreTempC,
                TyreWearPct = TyreWearPct,
                WheelRevolutionsPerSecond = WheelRevolutionsPerSecond
            };
        }
        #endregion
    }
}
