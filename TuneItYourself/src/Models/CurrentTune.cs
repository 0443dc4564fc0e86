/*
 * Holds one user's tune in progress: the entered car data, the slider state and how far the
 * chassis and gearing steps have got, all serialised with Newtonsoft.Json. The two calculators are
 * built lazily from those values and are never stored. The chassis calculator produces the Tune
 * that the rest of the code reads. Save persists the object and, once a tuning mode is set, keeps
 * that Tune as PreviousTune so the next change check can flag which result sections moved. Gearing
 * is tuned over repeated telemetry runs: UpdateGearingCalculator compares each run with the
 * current targets, raises the target speed, swaps in a new gear calculator and finally settles on
 * the best run seen. The reset methods clear chosen parts of the state and drop calculators so the
 * next read rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TelemetryEngine.Tuning;
using TuneItYourself.Services;
using TuningEngine.Enums;
using TuningEngine.FM7;
using TuningEngine.Tune;
using TuningEngine.Tune.Gearing;

namespace TuneItYourself.Models
{
    /// <summary>
    /// Every public property is marked either JsonProperty or JsonIgnore, so only the marked data
    /// is written. The calculators, Tune and PreviousTune start empty after loading, and the
    /// calculators are rebuilt from UserParams and Sliders on first use.
    /// </summary>
    public class CurrentTune
    {
        /// <summary>
        /// Each new instance gets a fresh Guid; when the object is deserialised, a stored TuneID
        /// overwrites it through the setter.
        /// </summary>
        [JsonProperty("TuneID")]
        public Guid TuneID { get; set; } = System.Guid.NewGuid();

        [JsonProperty("TuneVersion")]
        public int TuneVersion { get; set; }

        /// <summary>
        /// While this is None, Save still persists the object but leaves PreviousTune as it was.
        /// </summary>
        [JsonProperty("TuningMode")]
        public TuningEngine.Enums.TuningModes TuningMode { get; set; }

        /// <summary>
        /// ToCalculatedTuneResultViewModel compares this by declared order with DataEntry, so any
        /// later step counts as having chassis results.
        /// </summary>
        [JsonProperty("TuningStep_Chassis")]
        public TuningEngine.Enums.TuningSteps_Chassis TuningStep_Chassis { get; set; }

        /// <summary>
        /// UpdateGearingCalculator moves this to Step1_GearRatios on the first usable run and to
        /// TuneComplete when finished. Any value past Step0_DataEntry makes
        /// ToCalculatedTuneResultViewModel export gear ratios.
        /// </summary>
        [JsonProperty("TuningStep_Gearing")]
        public TuningEngine.Enums.TuningSteps_Gearing TuningStep_Gearing { get; set; }

        [JsonProperty("UserParams")]
        public UserParams UserParams { get; set; } = new UserParams();

        /// <summary>
        /// CreateChassisCalculator hands Sliders to the calculator when it is built.
        /// ResetChassisAnalysis swaps in new Sliders and then clears the calculator, so the rebuilt
        /// one receives them.
        /// </summary>
        [JsonProperty("Sliders")]
        public TuneAdjustment Sliders { get; set; } = new TuneAdjustment();

        //
        // 1 code should touch this.. only use ChassisCalculator.CurrentTune
        //
        [JsonIgnore]
        public Tune Tune { get { return this.ChassisCalculator?.CurrentTune ?? new Tune(Units.Imperial); } }

        // used internally so we can track changes/differences
        [JsonIgnore]
        public Tune PreviousTune { get; private set; }

        /// <summary>
        /// Backing field for ChassisCalculator; null means the next read builds a calculator from
        /// the current UserParams and Sliders.
        /// </summary>
        ICalculator _chassisCalculator = null;

        /// <summary>
        /// Backing field for GearCalculator; null means the next read builds one from UserParams,
        /// including its targets and speed adjustment.
        /// </summary>
        GearCalculator _gearCalculator = null;

        public CurrentTune()
        {
            this.UserParams = new UserParams();
            // GameID is taken from App.GameInterface when the object is constructed.
            this.UserParams.GameID = App.GameInterface;

            // sliders live outside calc as they are reset even if we keep the rest of the user params + calculator is reset
            this.Sliders = new TuneAdjustment();
        }

        /// <summary>
        /// Lazily built. The first read after construction, after loading, or after anything sets
        /// this to null calls CreateChassisCalculator, and the same instance is returned until it
        /// is cleared again. The private setter is only used to clear it. Reading Tune goes through
        /// this getter, so reading Tune also builds the calculator.
        /// </summary>
        [JsonIgnore]
        public ICalculator ChassisCalculator
        {
            get
            {
                if (_chassisCalculator == null)
                {
                    _chassisCalculator = this.CreateChassisCalculator(this.UserParams, this.Sliders);
                }
                return _chassisCalculator;
            }
            private set
            {
                _chassisCalculator = value;
            }
        }

        /// <summary>
        /// Same lazy pattern as ChassisCalculator. UpdateGearingCalculator also assigns a newly
        /// built candidate here when a run finds more speed, and the resets set it to null.
        /// </summary>
        [JsonIgnore]
        public GearCalculator GearCalculator
        {
            get
            {
                if (_gearCalculator == null)
                {
                    _gearCalculator = this.CreateGearCalculator(this.UserParams);
                }
                return _gearCalculator;
            }
            private set
            {
                _gearCalculator = value;
            }
        }

        [JsonIgnore]
        public bool HasUserValues_Gearing
        {
            // True only when PowerRPM, TorqueRPM and tyre circumference are all above zero.
            // ResetInitialAnalysis zeroes all three, so this turns false after that reset.
            get { return this.UserParams.PowerRPM > 0 && this.UserParams.TorqueRPM > 0 && this.UserParams.TyreCircumferenceM > 0M; }
        }

        [JsonIgnore]
        public bool HasUserValues_Chassis
        {
            // Checks PercentFront alone. None of the reset methods change PercentFront, so this
            // keeps its value across them.
            get { return this.UserParams.PercentFront > 0; }
        }

        /// <summary>
        /// The chassis steps run DataEntry, TrackAnalysis, RideHeight, Suspension, Brakes,
        /// TuneComplete. This getter only reports the successor and never changes
        /// TuningStep_Chassis.
        /// </summary>
        [JsonIgnore]
        public TuningEngine.Enums.TuningSteps_Chassis NextStep
        {
            get
            {
                switch (this.TuningStep_Chassis)
                {
                    case TuningEngine.Enums.TuningSteps_Chassis.DataEntry:
                        {
                            return TuningEngine.Enums.TuningSteps_Chassis.TrackAnalysis;
                        }
                    case TuningEngine.Enums.TuningSteps_Chassis.TrackAnalysis:
                        {
                            // Off-road tuning skips RideHeight and goes straight from
                            // TrackAnalysis to Suspension.
                            if (this.UserParams.OptimiseForOffroad)
                            {
                                return TuningEngine.Enums.TuningSteps_Chassis.Suspension;
                            }
                            return TuningEngine.Enums.TuningSteps_Chassis.RideHeight;
                        }
                    case TuningEngine.Enums.TuningSteps_Chassis.RideHeight:
                        {
                            return TuningEngine.Enums.TuningSteps_Chassis.Suspension;
                        }
                    case TuningEngine.Enums.TuningSteps_Chassis.Suspension:
                        {
                            return TuningEngine.Enums.TuningSteps_Chassis.Brakes;
                        }
                    case TuningEngine.Enums.TuningSteps_Chassis.Brakes:
                        {
                            return TuningEngine.Enums.TuningSteps_Chassis.TuneComplete;
                        }
                    // TuneComplete and any unlisted value both map to TuneComplete, so the
                    // sequence stops there.
                    default:
                        {
                            return TuningEngine.Enums.TuningSteps_Chassis.TuneComplete;
                        }
                }
            }
        }

        /// <summary>
        /// Compares each section of PreviousTune with the current Tune and turns on the matching
        /// flags in the passed object, then returns whether any section differed. Apart from the
        /// differential pair, flags are only ever set to true, so flags the caller already turned
        /// on stay on. With no PreviousTune, nothing is marked and true is returned.
        /// </summary>
        public bool EnableVisibilityForChangedTuneValues(TuneResultsVisibility visibility)
        {
            if (this.PreviousTune == null)
            {
                return true;
            }

            bool changes = false;

            // Aero differences count only when adjustable aero is installed, so a car without it
            // never gets the aero section from this check.
            if (this.UserParams.AdjustableAeroInstalled && this.PreviousTune.Aero.DiffersFrom(this.Tune.Aero))
            {
                visibility.Section_Aero = true;
                changes = true;
            }
            if (this.PreviousTune.Alignment.DiffersFrom_Camber(this.Tune.Alignment))
            {
                visibility.Section_Alignment_Camber = true;
                changes = true;
            }
            if (this.PreviousTune.Alignment.DiffersFrom_ToeCaster(this.Tune.Alignment))
            {
                visibility.Section_Alignment_ToeAndCaster = true;
                changes = true;
            }
            if (this.PreviousTune.ARB.DiffersFrom(this.Tune.ARB))
            {
                visibility.Section_AntiRollBars = true;
                changes = true;
            }
            if (this.PreviousTune.Brakes.DiffersFrom(this.Tune.Brakes))
            {
                visibility.Section_Brakes = true;
                changes = true;
            }
            if (this.PreviousTune.Damping.DiffersFrom(this.Tune.Damping))
            {
                visibility.Section_Damping = true;
                changes = true;
            }
            if (this.PreviousTune.Differential.DiffersFrom(this.Tune.Differential))
            {
                // These two flags are assigned, not only raised: RWD shows just the rear
                // differential, FWD just the front, and any other drive type both. This can turn
                // off a differential flag the caller had set.
                visibility.Section_Differential_Front = this.UserParams.DriveType != DriveTypes.RWD;
                visibility.Section_Differential_Rear = this.UserParams.DriveType != DriveTypes.FWD;
                changes = true;
            }
            if (this.PreviousTune.RideHeight.DiffersFrom(this.Tune.RideHeight))
            {
                visibility.Section_Springs_RideHeight = true;
                changes = true;
            }
            if (this.PreviousTune.Springs.DiffersFrom(this.Tune.Springs))
            {
                // A spring change turns on both the springs section and its unable-to-use hint.
                visibility.Section_Springs_Springs = true;
                visibility.Section_Springs_Springs_UnableToUseHint = true;
                changes = true;
            }
            if (this.PreviousTune.Tyres.DiffersFrom(this.Tune.Tyres))
            {
                visibility.Section_TyrePressures = true;
                changes = true;
            }
            if (this.PreviousTune.RollCenter.FrontDiffersFrom(this.Tune.RollCenter))
            {
                visibility.Section_Geometry_RollCenterFront = true;
                changes = true;
            }
            if (this.PreviousTune.RollCenter.RearDiffersFrom(this.Tune.RollCenter))
            {
                visibility.Section_Geometry_RollCenterRear = true;
                changes = true;
            }
            if (this.PreviousTune.AntiGeometry.DiveDiffersFrom(this.Tune.AntiGeometry))
            {
                visibility.Section_Geometry_AntiGeometryDive = true;
                changes = true;
            }
            if (this.PreviousTune.AntiGeometry.SquatDiffersFrom(this.Tune.AntiGeometry))
            {
                visibility.Section_Geometry_AntiGeometrySquat = true;
                changes = true;
            }
            return changes;
        }

        /// <summary>
        /// Runs the same comparison against a throwaway visibility object, so only the boolean
        /// result matters. The null check gives the same answer the comparison method would.
        /// </summary>
        public bool HasTuneChanged()
        {
            if (this.PreviousTune == null)
            {
                return true;
            }

            TuneResultsVisibility visibility = new TuneResultsVisibility();
            return this.EnableVisibilityForChangedTuneValues(visibility);
        }

        /// <summary>
        /// Persists through TuneStorageService, passing bSyncWithRSCloud along, and disposes the
        /// service before continuing. The baseline update comes after the await, so if saving
        /// throws, PreviousTune keeps the older tune.
        /// </summary>
        public async Task Save(bool bSyncWithRSCloud = false)
        {
            using (TuneStorageService svc = new TuneStorageService())
            {
                await svc.SaveTuneParams(this, bSyncWithRSCloud);
            }

            if (this.TuningMode != TuningModes.None)
            {
                // The current Tune becomes the baseline for the next HasTuneChanged or
                // EnableVisibilityForChangedTuneValues call.
                this.PreviousTune = this.Tune;
            }
        }

        /// <summary>
        /// Maps a chassis step to a status resource string: DataEntry is not started, TuneComplete
        /// is optimised, and every step between is in progress.
        /// </summary>
        public string GetTuneStatus(TuningEngine.Enums.TuningSteps_Chassis step)
        {
            switch (step)
            {
                case TuningEngine.Enums.TuningSteps_Chassis.DataEntry:
                    {
                        return Resources.Strings.TuneStatus_NotStarted;
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.TuneComplete:
                    {
                        return Resources.Strings.TuneStatus_Optimised;
                    }
                default:
                    {
                        return Resources.Strings.TuneStatus_InProgress;
                    }
            }
        }

        /// <summary>
        /// Same mapping for the gearing steps, keyed on Step0_DataEntry and TuneComplete.
        /// </summary>
        public string GetTuneStatus(TuningEngine.Enums.TuningSteps_Gearing step)
        {
            switch (step)
            {
                case TuningEngine.Enums.TuningSteps_Gearing.Step0_DataEntry:
                    {
                        return Resources.Strings.TuneStatus_NotStarted;
                    }
                case TuningEngine.Enums.TuningSteps_Gearing.TuneComplete:
                    {
                        return Resources.Strings.TuneStatus_Optimised;
                    }
                default:
                    {
                        return Resources.Strings.TuneStatus_InProgress;
                    }
            }
        }

        /// <summary>
        /// Unlike GetTuneStatus, these labels are literal English text; a step not listed falls
        /// back to its enum name.
        /// </summary>
        public string GetStepLabel(TuningEngine.Enums.TuningSteps_Chassis step)
        {
            switch (step)
            {
                case TuningEngine.Enums.TuningSteps_Chassis.DataEntry:
                    {
                        return "Data Entry";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.TrackAnalysis:
                    {
                        return "Track Analysis";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.RideHeight:
                    {
                        return "Ride Height Analysis";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.Suspension:
                    {
                        return "Suspension Analysis";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.Brakes:
                    {
                        return "Braking Analysis";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.TuneComplete:
                    {
                        return "Tune Complete";
                    }
                default:
                    {
                        return step.ToString();
                    }
            }
        }

        /// <summary>
        /// Only the four steps that need a driving session have a description. DataEntry,
        /// TuneComplete and any other value return an empty string.
        /// </summary>
        public string GetStepDesc(TuningEngine.Enums.TuningSteps_Chassis step)
        {
            switch (step)
            {
                case TuningEngine.Enums.TuningSteps_Chassis.TrackAnalysis:
                    {
                        return "Complete a short session to analyse the track characteristics.";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.RideHeight:
                    {
                        return "Complete a short session to check the ride height of the vehicle.";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.Suspension:
                    {
                        return "Complete a longer session to check the suspension of your vehicle.";
                    }
                case TuningEngine.Enums.TuningSteps_Chassis.Brakes:
                    {
                        return "Complete a short session to check the braking efficency of your vehicle.";
                    }
                default:
                    {
                        return "";
                    }
            }
        }

        /// <summary>
        /// Clears the car details and engine figures, sets both gear counts back to five, and sets
        /// TuningMode to None so Save stops updating PreviousTune. It leaves the calculators and
        /// both step fields untouched.
        /// </summary>
        public void ResetInitialAnalysis()
        {
            this.TuningMode = TuningModes.None;
            this.UserParams.CarID = string.Empty;
            this.UserParams.DriveType = DriveTypes.RWD;
            this.UserParams.CarClass = FM7_CarClasses.E;
            this.UserParams.MaxRPM = 0;
            this.UserParams.Power = 0;
            this.UserParams.PowerRPM = 0;
            this.UserParams.Torque = 0;
            this.UserParams.TorqueRPM = 0;
            this.UserParams.TyreCircumferenceM = 0M;
            this.UserParams.NumGears = FM7_Gears.Five;
            this.UserParams.TargetNumGears = FM7_Gears.Five;
        }

        /// <summary>
        /// Clears every target, actual and best value used by UpdateGearingCalculator. With
        /// BestTopSpeed at zero, the next usable run becomes the new best. With TargetTopSpeed at
        /// zero, that run is treated as the first gearing run.
        /// </summary>
        public void ResetGearingAnalysis()
        {
            this.TuningStep_Gearing = TuningSteps_Gearing.Step0_DataEntry;
            this.UserParams.TargetTopSpeed = 0;
            this.UserParams.TargetTopSpeedRPM = 0;
            this.UserParams.TargetTopSpeedAdjustment = 0;
            this.UserParams.GearTuningRunCount = 0;
            this.UserParams.ActualPeakRPM = 0;
            this.UserParams.ActualTargetGearOnLimiterMS = 0;
            this.UserParams.ActualTopGear = 0;
            this.UserParams.ActualTopSpeed = 0;
            this.UserParams.ActualTopSpeedRPM = 0;
            this.UserParams.BestPeakRPM = 0;
            this.UserParams.BestTargetNumGears = 0;
            this.UserParams.BestTargetTopSpeed = 0;
            this.UserParams.BestTargetTopSpeedRPM = 0;
            this.UserParams.BestTopGear = 0;
            this.UserParams.BestTopSpeed = 0;
            this.UserParams.BestTopSpeedRPM = 0;
            // The next GearCalculator read rebuilds the calculator from the zeroed targets.
            this.GearCalculator = null; //reset the calculator so it starts fresh
        }

        /// <summary>
        /// Sliders are replaced before the calculator is cleared, so the rebuilt calculator starts
        /// from the default sliders. The class range is widened back to D through X, the UserParams defaults.
        /// </summary>
        public void ResetChassisAnalysis()
        {
            this.TuningStep_Chassis = TuningSteps_Chassis.DataEntry;

            this.Sliders = new TuneAdjustment(); //reset back to its default

            this.ChassisCalculator = null; //reset the calculator so it starts fresh
            this.UserParams.MinCarClass = FM7_CarClasses.D;
            this.UserParams.MaxCarClass = FM7_CarClasses.X;
        }

        /// <summary>
        /// Drops both calculators so their next reads rebuild them from the current UserParams and
        /// Sliders.
        /// </summary>
        public void ResetCalculators()
        {
            this.ChassisCalculator = null;
            this.GearCalculator = null;
        }

        /// <summary>
        /// Processes one gearing telemetry run. It records a higher gear count, stashes the run as
        /// best if it is the fastest so far, and decides whether the targets were met. If they were
        /// not, it computes a higher target speed and a new gear calculator. Every decision is
        /// added to a trace, which the finally block hands to the gear calculator even when the
        /// method returns early or throws.
        /// </summary>
        public void UpdateGearingCalculator(TuningResults results)
        {
            List<string> trace = new List<string>();
            trace.Add("-- Update Gearing Calculator trace --");
            try
            {
                // NUM GEARS
                if (results.NumGears > (int)this.UserParams.NumGears
                    && results.NumGears >= 4
                    && results.NumGears <= 10)
                {
                    trace.Add(string.Format("  - detected gears higher than previously recorded, updating from {0} to {1}", this.UserParams.NumGears, (FM7_Gears)(byte)results.NumGears));
                    this.UserParams.NumGears = (FM7_Gears)(byte)results.NumGears; //adjust maximum gears to whatever user just did during a run
                }
                // TargetNumGears chooses which gear's limiter time is read below, so it is filled
                // from NumGears before that lookup.
                if (this.UserParams.TargetNumGears == FM7_Gears.Unknown)
                {
                    trace.Add(string.Format("  - target num gears not yet defined, setting to {0}", this.UserParams.NumGears));
                    this.UserParams.TargetNumGears = this.UserParams.NumGears;
                }

                // limiter hits in threshold in ms
                int limiterThresholdMS = 500;

                // speed threshold in percent
                decimal speedDeltaThresholdPercent = 3M; //decimalised percent
                // rpm delta threshold in percent
                decimal rpmDeltaThresholdPercent = 10M; //decimalised percent

                string speedUnitLabel = this.UserParams.Units == Units.Imperial ? "mph" : "kph";
                // Speeds are kept in the user's unit. Results arrive in KPH, are converted to mph
                // for Imperial, and are then rounded to a whole number (Math.Round on a decimal
                // rounds halves to even). For example, 200 kph gives 124.27 and then 124 mph.
                decimal actualTopSpeed = Math.Round(this.UserParams.Units == Units.Imperial ? results.TopSpeedKPH * 0.621371M : results.TopSpeedKPH);
                ushort actualTopSpeedRPM = (ushort)results.TopSpeedRPM;
                ushort actualPeakRPM = (ushort)results.PeakRPM;
                int actualTopGear = results.NumGears;
                // Limiter time is read from the array slot indexed by the target gear's numeric
                // value. An index outside the array gives 0, which later counts as not touching
                // the limiter.
                int msOnLimiter = (int)this.UserParams.TargetNumGears >= 0 && (int)this.UserParams.TargetNumGears < results.OnLimiterInGearMS.Length
                                    ? results.OnLimiterInGearMS[((int)this.UserParams.TargetNumGears)] : 0;// time spent on limiter in ms

                int targetTopSpeed = this.UserParams.TargetTopSpeed;
                int targetTopSpeedRPM = this.UserParams.TargetTopSpeedRPM;

                // An unusable run returns before anything else is recorded, though the gear count
                // updates above have already happened. The finally block still attaches the trace.
                if (actualTopSpeed == 0 || actualTopSpeedRPM == 0 || actualPeakRPM == 0)
                {
                    trace.Add("  - aborting, required actual values are zero! telemetry data not usable.");
                    return;
                }

                // BestTopSpeed is zero after ResetGearingAnalysis, so the first usable run always
                // becomes the best. The best target is the target that produced this run, or the
                // run's own speed and rpm when no target existed yet.
                if (actualTopSpeed > this.UserParams.BestTopSpeed)
                {
                    // stash best so far
                    this.UserParams.BestPeakRPM = actualPeakRPM;
                    this.UserParams.BestTargetNumGears = (FM7_Gears)(byte)actualTopGear;
                    this.UserParams.BestTargetTopSpeed = targetTopSpeed == 0 ? (int)actualTopSpeed : targetTopSpeed;
                    this.UserParams.BestTargetTopSpeedRPM = targetTopSpeed == 0 ? actualTopSpeedRPM : targetTopSpeedRPM;
                    this.UserParams.BestTopGear = actualTopGear;
                    this.UserParams.BestTopSpeed = actualTopSpeed;
                    this.UserParams.BestTopSpeedRPM = actualTopSpeedRPM;
                }

                trace.Add("  - checking for optimised tune..");
                // Once gearing is complete, neither the threshold check nor the new-target block
                // runs. A faster run can still update the best values above, and the actuals are
                // still written at the end.
                if (this.TuningStep_Gearing == TuningSteps_Gearing.TuneComplete)
                {
                    //already optimised
                    trace.Add("  - already completed. OPTIMISED = TRUE");
                }
                else if (this.UserParams.TargetTopSpeed == 0)
                {
                    //first run, nothing to compare to yet
                    trace.Add("  - target top speed is zero, ie first run of gearing test. OPTIMISED = FALSE");
                    // A first run only sets the step to the gear ratios step. It stays below TuneComplete, so the
                    // block below still runs and sets the first real targets.
                    this.TuningStep_Gearing = TuningSteps_Gearing.Step1_GearRatios;
                }

                else if (this.UserParams.TargetTopSpeed > 0)
                {
                    // Tolerances scale with the current targets: 3% of speed and 10% of rpm. A 150
                    // mph target at 7000 rpm allows 4.5 mph and 700 rpm.
                    decimal speedThreshold = this.UserParams.TargetTopSpeed * (speedDeltaThresholdPercent / 100M);//decimalised percent
                    decimal rpmThreshold = this.UserParams.TargetTopSpeedRPM * (rpmDeltaThresholdPercent / 100M);//decimalised percent

                    trace.Add(string.Format("  - target top speed is {0}, time on limiter in target gear ({1}) is {2}ms", this.UserParams.TargetTopSpeed, this.UserParams.TargetNumGears, msOnLimiter));

                    // The targets can only count as met when less than 500 ms was spent on the
                    // limiter in the target gear; otherwise the run is always treated as not
                    // optimised.
                    if (msOnLimiter < limiterThresholdMS)
                    {
                        //didnt exceed max revs for threshold time, hybrids can do this so dont fret too much
                        decimal speedDelta = Math.Abs(this.UserParams.TargetTopSpeed - actualTopSpeed);
                        decimal rpmDelta = Math.Abs(this.UserParams.TargetTopSpeedRPM - actualTopSpeedRPM);

                        trace.Add(string.Format("  - target vs actual speed delta is {0} {1}, rpm delta is {2}.", speedDelta, speedUnitLabel, rpmDelta));
                        trace.Add(string.Format("  - speed threshold ({0}%) is {1} {2}, rpm threshold ({3}%) is {4}", speedDeltaThresholdPercent, speedThreshold, speedUnitLabel, rpmDeltaThresholdPercent, rpmThreshold));

                        // Both deltas must be within tolerance. For example, 147 mph at 6500 rpm
                        // against a target of 150 at 7000 gives deltas of 3 and 500, so the tune
                        // completes.
                        if (speedDelta <= speedThreshold && rpmDelta <= rpmThreshold)
                        {
                            // Setting TuneComplete here skips the new-target block below, so
                            // bOptimised stays false. The run's actuals are then stored at the
                            // end, and the best values are not copied over them.
                            this.TuningStep_Gearing = TuningSteps_Gearing.TuneComplete;
                            trace.Add("      - deltas within threshold, OPTIMISED = TRUE");
                        }
                        else
                        {
                            trace.Add("      - deltas exceed threshold, OPTIMISED = FALSE");
                        }
                    }
                    else
                    {
                        trace.Add(string.Format("  - time spent on limiter exceeds threshold of {0}ms, OPTIMISED = FALSE", limiterThresholdMS));
                    }
                }

                bool bOptimised = false;
                if (this.TuningStep_Gearing != TuningSteps_Gearing.TuneComplete)
                {
                    // Counted only for runs that lead to new targets; the count feeds the
                    // more-than-three-runs check below.
                    this.UserParams.GearTuningRunCount++;

                    trace.Add("  - calculating new targets..");
                    decimal multiplier = 1.00M; //start off at 100%
                    // Only more than 500 ms raises the base by 5%. Exactly 500 ms, or any time
                    // from 1 to 499 ms, falls to the final else and keeps 100%.
                    if (msOnLimiter > limiterThresholdMS)
                    {
                        multiplier = 1.05M; //5% increase on ratios
                        trace.Add(string.Format("    - base target multiplier is {0}, time on limiter in target gear ({1}) of {2}ms exceeds threshold of {3}ms", multiplier, this.UserParams.TargetNumGears, msOnLimiter, limiterThresholdMS));

                        // Beyond 1000 ms, another 5% is added per second over. For example, 3000
                        // ms gives 1.05 + 2 × 0.05 = 1.15.
                        if (msOnLimiter >= 1000)
                        {
                            // bump it up some more
                            multiplier += ((msOnLimiter - 1000) / 1000.00M) * 0.05M;// 5% increase per 1000ms over 1000ms
                            trace.Add(string.Format("    - time on limiter exceeds 1000ms, increasing target base multiplier (+5% per 1sec) to {0}", multiplier));
                        }
                    }
                    else if (msOnLimiter == 0)
                    {
                        // With no limiter time at all, the extra comes from the gap between the
                        // target rpm and the run's top-speed rpm. Before any target exists,
                        // PowerRPM stands in for the target rpm.
                        trace.Add(string.Format("    - base target multiplier is {0}, time on limiter in target gear ({1}) is {2}ms (limiter not considered hit)", multiplier, this.UserParams.TargetNumGears, msOnLimiter));

                        //not hit the limit
                        int rpmDelta = (this.UserParams.TargetTopSpeedRPM > 0 ? this.UserParams.TargetTopSpeedRPM : this.UserParams.PowerRPM) - actualTopSpeedRPM;
                        // Only the part over 1000 rpm counts. A target of 7000 against a run at
                        // 5500 gives a gap of 1500, adding 0.5 × 0.05 for a multiplier of 1.025.
                        if (rpmDelta > 1000)
                        {
                            // bump it up a bit..
                            multiplier += (rpmDelta - 1000) / 1000.00M * 0.05M; // 5% increase per 1000rpm over 1000rpm
                            trace.Add(string.Format("    - rpm variance {0} exceeds threshold 1000, increasing target base multiplier (+5% per 1000 rpm) to {1}", rpmDelta, multiplier));
                        }
                    }
                    else
                    {
                        trace.Add(string.Format("    - base target multiplier is {0}", multiplier));
                    }

                    // However long the limiter time or wide the rpm gap, the target speed never
                    // grows by more than 50%, before the unit cap below applies.
                    if (multiplier > 1.5M)
                    {
                        //cap the multiplier
                        multiplier = 1.5M;
                        trace.Add(string.Format("    - base target multiplier exceeds maximum, reducing to {0}", multiplier));
                    }

                    // A second cap limits each step to 20 mph, or 32 in metric, over the run's
                    // speed.
                    int maxUnitIncrease = this.UserParams.Units == Units.Imperial ? 20/*mph*/ : 32;/*kmh*/
                    decimal rpmReduction = 7M;//percent

                    // The cast truncates. For example, 124 mph × 1.15 = 142.6 gives 142, an 18 mph
                    // rise that passes; 124 × 1.5 = 186 would be a 62 mph rise and is cut to 144.
                    int targetTopSpeedInt = (int)(actualTopSpeed * multiplier); //convert the outcome to an int to round down
                    if ((decimal)targetTopSpeedInt - actualTopSpeed > (decimal)maxUnitIncrease)
                    {
                        trace.Add(string.Format("    - target increase exceeds max increase limit, restricting increase to {0}", maxUnitIncrease));
                        targetTopSpeedInt = (int)(actualTopSpeed + maxUnitIncrease);
                    }

                    // The rpm target depends only on MaxRPM, 7% below it: 8000 gives 7440,
                    // whatever the run did.
                    int targetTopSpeedRPMInt = (int)(this.UserParams.MaxRPM - ((decimal)this.UserParams.MaxRPM * (rpmReduction / 100M)));
                    trace.Add(string.Format("    - targetTopSpeed is {0} {1}. Calculated as actualTopSpeed ({2}) * multipler ({3}) rounded to whole number.", targetTopSpeedInt, speedUnitLabel, actualTopSpeed, multiplier));
                    trace.Add(string.Format("    - targetTopSpeedRPM is {0}. Calculated as max rpm ({1}) reduced by {2}%, rounded to whole number.", targetTopSpeedRPMInt, this.UserParams.MaxRPM, rpmReduction));

                    trace.Add("    - calculating new gear ratios..");

                    // calc gears needed to hit 'target' speed
                    GearCalculator currentCalc = this.GearCalculator; // grab previous calc

                    // The candidate is built from the new targets with no
                    // TargetTopSpeedAdjustment. Reading this.GearCalculator just above builds the
                    // current calculator from UserParams if it had been cleared, so there is
                    // always something to compare against.
                    GearCalculator updatedCalc = this.CreateGearCalculator(
                        this.UserParams.Units,
                        this.UserParams.Weight,
                        this.UserParams.Power,
                        this.UserParams.PowerRPM,
                        this.UserParams.Torque,
                        this.UserParams.TorqueRPM,
                        this.UserParams.TyreCircumferenceM,
                        (byte)this.UserParams.TargetNumGears,
                        targetTopSpeedInt,
                        targetTopSpeedRPMInt);

                    // If the new targets produce the same ratios as the current ones, further runs
                    // would change nothing, so the gearing is finalised.
                    if (updatedCalc.IsEquivilant(currentCalc))
                    {
                        bOptimised = true;
                        trace.Add("  - Gear ratios for updated targets match previous gear ratios, OPTIMISE = TRUE");
                    }
                    else if (this.UserParams.GearTuningRunCount > 3 && actualTopSpeed < this.UserParams.ActualTopSpeed && this.UserParams.TargetTopSpeed > 0)
                    {
                        // After more than three counted runs, a run slower than the previous run's
                        // ActualTopSpeed ends tuning. ActualTopSpeed still holds the earlier run
                        // here because this run's actuals are only written at the end.
                        bOptimised = true;
                        trace.Add("  - Gear ratios for updated targets were worse so go back to best, OPTIMISE = TRUE");
                    }
                    else
                    {
                        trace.Add("  - we found more speed, so keep trying further tweaks, OPTIMISE = FALSE");
                        // Only this branch moves the targets and GearCalculator forward; the
                        // finally block then hands the trace to this new calculator.
                        this.UserParams.TargetTopSpeed = targetTopSpeedInt;
                        this.UserParams.TargetTopSpeedRPM = targetTopSpeedRPMInt;
                        bOptimised = false;
                        this.GearCalculator = updatedCalc;
                    }
                }
                if (bOptimised)
                {
                    // Finalising copies the best values over the targets and actuals. The
                    // actual-value writes at the end of this method are then skipped, so those
                    // actuals are kept.
                    this.UpdateGearingFinaliseFromBest(); //make sure we dont finalise on a run that made things worse..
                    trace.Add(string.Format("    - finalised to best results of target {0} @ {1}, actual {2} @ {3}"
                        , this.UserParams.TargetTopSpeed, this.UserParams.TargetTopSpeedRPM, this.UserParams.ActualTopSpeed, this.UserParams.ActualTopSpeedRPM));
                }

                trace.Add("    - finished.");

                trace.Add("----- per gear time on limiter -----");
                // Gears are numbered from 1, matching the index used for the target gear above;
                // gears beyond the array's length are left out.
                for (int i = 1; i <= (int)this.UserParams.NumGears; i++)
                {
                    if (i < results.OnLimiterInGearMS.Length)
                    {
                        trace.Add(string.Format(" Gear: {0}, time on limiter: {1}ms", i, results.OnLimiterInGearMS[i]));
                    }
                }
                trace.Add("-------------------------------------");

                // The values stored here are what the slower-run check compares against on the
                // next call.
                if (!bOptimised)
                {
                    this.UserParams.ActualPeakRPM = actualPeakRPM;
                    //update user params with what they have managed to acheive
                    this.UserParams.ActualTopSpeed = actualTopSpeed;
                    this.UserParams.ActualTopSpeedRPM = actualTopSpeedRPM;
                    this.UserParams.ActualTopGear = actualTopGear;
                    this.UserParams.ActualTargetGearOnLimiterMS = msOnLimiter;
                }
            }
            catch (Exception ex)
            {
                // Any failure is only recorded in the trace and is not rethrown; changes already
                // made to UserParams stay.
                trace.Add("EXCEPTION: " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early return. The trace goes to whichever
                // calculator is current at that point, which is the new candidate if one was
                // accepted.
                this.GearCalculator?.SetLogicTrace(trace);
            }
        }

        /// <summary>
        /// Marks gearing complete and copies every Best value over the targets and actuals,
        /// clearing the speed adjustment and limiter time. GearCalculator is not replaced here; it
        /// keeps its ratios until something clears it, and it is then rebuilt from these targets.
        /// </summary>
        public void UpdateGearingFinaliseFromBest()
        {
            //finalise to best results
            this.TuningStep_Gearing = TuningSteps_Gearing.TuneComplete; //finalise
            this.UserParams.TargetTopSpeed = this.UserParams.BestTargetTopSpeed;
            this.UserParams.TargetTopSpeedRPM = this.UserParams.BestTargetTopSpeedRPM;
            this.UserParams.TargetTopSpeedAdjustment = 0;
            this.UserParams.ActualTopSpeed = this.UserParams.BestTopSpeed;
            this.UserParams.ActualTopSpeedRPM = this.UserParams.BestTopSpeedRPM;
            this.UserParams.ActualTopGear = this.UserParams.BestTopGear;
            this.UserParams.ActualPeakRPM = this.UserParams.BestPeakRPM;
            this.UserParams.ActualTargetGearOnLimiterMS = 0;
        }

        /// <summary>
        /// PercentFront is passed one lower, with zero kept at zero: 52 becomes 51. All other
        /// UserParams values and the Sliders go straight to the FM7 calculator.
        /// </summary>
        ICalculator CreateChassisCalculator(UserParams userParams, TuneAdjustment sliders)
        {
            byte percFrontMinus1 = userParams.PercentFront > 0 ? (byte)(userParams.PercentFront - 1) : (byte)0;
            return new TuningEngine.FM7.Calculator(
                userParams.GameID,
                userParams.Units,
                userParams.CarClass,
                userParams.DriveType,
                userParams.Weight,
                percFrontMinus1,
                userParams.MinFrontAero,
                userParams.MinRearAero,
                userParams.MaxFrontAero,
                userParams.MaxRearAero,
                userParams.AeroOptimisation,
                userParams.Power,
                userParams.MinRideHeightFront,
                userParams.MinRideHeightRear,
                userParams.MaxRideHeightFront,
                userParams.MaxRideHeightRear,
                userParams.RollCenterFront,
                userParams.RollCenterRear,
                userParams.AntiDiveFront,
                userParams.AntiSquatRear,
                userParams.MinCarClass,
                userParams.MaxCarClass,
                userParams.BalanceAdjustment,
                userParams.DifferentialAdjustment,
                userParams.WeatherAdjustment,
                userParams.OptimiseForOffroad,
                sliders);
        }

        /// <summary>
        /// Used by the lazy GearCalculator getter. Unlike the candidate built in
        /// UpdateGearingCalculator, this path includes TargetTopSpeedAdjustment.
        /// </summary>
        GearCalculator CreateGearCalculator(UserParams userParams)
        {
            return this.CreateGearCalculator(
                userParams.Units,
                userParams.Weight,
                userParams.Power,
                userParams.PowerRPM,
                userParams.Torque,
                userParams.TorqueRPM,
                userParams.TyreCircumferenceM,
                (byte)userParams.TargetNumGears,
                userParams.TargetTopSpeed,
                userParams.TargetTopSpeedRPM,
                userParams.TargetTopSpeedAdjustment);
        }

        /// <summary>
        /// The adjustment is folded into the target speed rather than passed separately: a target
        /// of 150 with an adjustment of -5 builds a calculator for 145.
        /// </summary>
        GearCalculator CreateGearCalculator(
            Units unit,
            decimal weight,
            decimal power,
            int powerRPM,
            decimal torque,
            int torqueRPM,
            decimal tyreCircumferenceM,
            byte targetNumGears,
            decimal targetTopSpeed,
            int targetTopSpeedRPM,
            int targetTopSpeedAdjustment = 0)
        {
            return new GearCalculator(
                unit,
                weight,
                power,
                powerRPM,
                torque,
                torqueRPM,
                tyreCircumferenceM,
                targetNumGears,
                targetTopSpeed + targetTopSpeedAdjustment,
                targetTopSpeedRPM);
        }

        /// <summary>
        /// Asks whether the suggested suspension values are too stiff or too soft, maps the answer
        /// to -1 or 1, and asks the calculator for a fallback class. False means nothing changed.
        /// On success, only the class and class range in UserParams are updated; the held
        /// calculator is not replaced in this method.
        /// </summary>
        public async Task<bool> HandleError_UnableToUseResults(Xamarin.Forms.ContentPage contentPage)
        {
            if (this.ChassisCalculator == null)
            {
                return false;
            }

            string txtTooStiff = "Too Stiff";
            string txtTooSoft = "Too Soft";
            string result = await PopupManager.ShowActionSheet(contentPage, "Unable to use results?", "Select '" + txtTooStiff + "' if the values are higher than you can set or select '" + txtTooSoft + "' if the values are lower than you can set.", new List<string> { txtTooStiff, txtTooSoft });
            // Stays 0 when neither option was picked, which returns false before the calculator is
            // asked.
            int stiffness = 0;
            string error = "";
            if (result == txtTooStiff)
            {
                // user currently at softest setting, so can't go softer.. need to switch to a stiffer class
                error = "The requested adjustment cannot be made, the car is already at the softest settings!";
                stiffness = -1;// MORE stiffness please..
            }
            else if (result == txtTooSoft)
            {
                // user currently at stiffest setting, so can't go stiffer.. need to switch to a softer class
                error = "The requested adjustment cannot be made, the car is already at the stiffest settings!";
                stiffness = 1;// LESS stiffness please..
            }
            if (stiffness == 0)
            {
                return false;
            }

            var unableToUseResult = this.ChassisCalculator.UnableToUse_Suspension(stiffness);
            // When the calculator does not report UnableToTune, the error chosen above is shown
            // and no class values change.
            if (!unableToUseResult.UnableToTune)
            {
                await PopupManager.ShowAlert(contentPage, "Unable to use results", error, "Ok");
                return false;
            }
            // The accessible class becomes the current class, and the stock boundaries become the
            // allowed class range.
            this.UserParams.CarClass = unableToUseResult.AccessibleCarClass;
            this.UserParams.MinCarClass = unableToUseResult.LowerStockBoundaryCarClass;
            this.UserParams.MaxCarClass = unableToUseResult.UpperStockBoundaryCarClass;
            PopupManager.ShowAlert(contentPage, "Tune has changed", "The tune values shown have been updated, please update your in game tune settings to match.", "Ok");
            return true;
        }

        public void ApplyBalanceAdjustmentChange(int balanceAdjustment)
        {
            // This and the three methods below pass a single user adjustment to the chassis
            // calculator, creating it first if needed; none of them writes the value into
            // UserParams.
            this.ChassisCalculator?.ApplyBalanceAdjustmentChange(balanceAdjustment);
        }

        public void ApplyDifferentialAdjustmentChange(int differentialAdjustment)
        {
            this.ChassisCalculator?.ApplyDifferentialAdjustmentChange(differentialAdjustment);
        }

        public void ApplyWeatherAdjustmentChange(int weatherAdjustment)
        {
            this.ChassisCalculator?.ApplyWeatherAdjustmentChange(weatherAdjustment);
        }

        public void ApplyAeroOptimisationChange(AeroOptimisations aeroOptimisation)
        {
            this.ChassisCalculator?.ApplyAeroOptimisationChange(aeroOptimisation);
        }

        /// <summary>
        /// Builds the upload view model section by section. Chassis values are filled once the
        /// chassis step is past DataEntry, and gear values once gearing is past Step0_DataEntry. A
        /// skipped section is left unset.
        /// </summary>
        public RSCloudPublic.ViewModels.TIY_CalculatedTuneResultViewModel ToCalculatedTuneResultViewModel()
        {
            RSCloudPublic.ViewModels.TIY_CalculatedTuneResultViewModel tuneResult = new RSCloudPublic.ViewModels.TIY_CalculatedTuneResultViewModel();
            // Relies on the enum's declared order; reading Tune inside this block builds the
            // chassis calculator if needed.
            if (this.TuningStep_Chassis > TuningSteps_Chassis.DataEntry)
            {
                tuneResult.User_BalanceAdjustment = this.UserParams.BalanceAdjustment;
                tuneResult.User_DifferentialAdjustment = this.UserParams.DifferentialAdjustment;
                tuneResult.User_WeatherAdjustment = this.UserParams.WeatherAdjustment;
                tuneResult.Aero_FrontKG = this.Tune.Aero.FrontKG;
                tuneResult.Aero_FrontLB = this.Tune.Aero.FrontLB;
                tuneResult.Aero_RearKG = this.Tune.Aero.RearKG;
                tuneResult.Aero_RearLB = this.Tune.Aero.RearLB;
                tuneResult.Alignment_Camber_Front = this.Tune.Alignment.Camber_Front;
                tuneResult.Alignment_Camber_Rear = this.Tune.Alignment.Camber_Rear;
                tuneResult.Alignment_Caster_Front = this.Tune.Alignment.Caster_Front;
                tuneResult.Alignment_Toe_Front = this.Tune.Alignment.Toe_Front;
                tuneResult.Alignment_Toe_Rear = this.Tune.Alignment.Toe_Rear;
                tuneResult.ARB_Front = this.Tune.ARB.Front;
                tuneResult.ARB_Rear = this.Tune.ARB.Rear;
                tuneResult.Brakes_Balance = this.Tune.Brakes.Balance;
                tuneResult.Brakes_Pressure = this.Tune.Brakes.Pressure;
                tuneResult.Damping_Bump_Front = this.Tune.Damping.Bump_Front;
                tuneResult.Damping_Bump_Rear = this.Tune.Damping.Bump_Rear;
                tuneResult.Damping_Rebound_Front = this.Tune.Damping.Rebound_Front;
                tuneResult.Damping_Rebound_Rear = this.Tune.Damping.Rebound_Rear;
                tuneResult.Diff_Accel_Front = this.Tune.Differential.Accel_Front;
                tuneResult.Diff_Accel_Rear = this.Tune.Differential.Accel_Rear;
                tuneResult.Diff_Decel_Front = this.Tune.Differential.Decel_Front;
                tuneResult.Diff_Decel_Rear = this.Tune.Differential.Decel_Rear;
                tuneResult.Diff_Split = this.Tune.Differential.Split;
                tuneResult.RideHeight_FrontCM = this.Tune.RideHeight.FrontCM;
                tuneResult.RideHeight_FrontIN = this.Tune.RideHeight.FrontIN;
                tuneResult.RideHeight_RearCM = this.Tune.RideHeight.RearCM;
                tuneResult.RideHeight_RearIN = this.Tune.RideHeight.RearIN;
                tuneResult.Springs_FrontKG_MM = this.Tune.Springs.FrontKG_MM;
                tuneResult.Springs_FrontLB_IN = this.Tune.Springs.FrontLB_IN;
                tuneResult.Springs_RearKG_MM = this.Tune.Springs.RearKG_MM;
                tuneResult.Springs_RearLB_IN = this.Tune.Springs.RearLB_IN;
                tuneResult.Tyres_Pressure_FrontBAR = this.Tune.Tyres.Pressure_FrontBAR;
                tuneResult.Tyres_Pressure_FrontPSI = this.Tune.Tyres.Pressure_FrontPSI;
                tuneResult.Tyres_Pressure_RearBAR = this.Tune.Tyres.Pressure_RearBAR;
                tuneResult.Tyres_Pressure_RearPSI = this.Tune.Tyres.Pressure_RearPSI;
            }
            if (this.TuningStep_Gearing > TuningSteps_Gearing.Step0_DataEntry)
            {
                var calc = this.GearCalculator;
                // All ten ratios are copied whatever TargetNumGears is; the gear count itself goes
                // in Gear_OptimiseForNumGears.
                tuneResult.Gear_1st = calc.Ratio_1st;
                tuneResult.Gear_2nd = calc.Ratio_2nd;
                tuneResult.Gear_3rd = calc.Ratio_3rd;
                tuneResult.Gear_4th = calc.Ratio_4th;
                tuneResult.Gear_5th = calc.Ratio_5th;
                tuneResult.Gear_6th = calc.Ratio_6th;
                tuneResult.Gear_7th = calc.Ratio_7th;
                tuneResult.Gear_8th = calc.Ratio_8th;
                tuneResult.Gear_9th = calc.Ratio_9th;
                tuneResult.Gear_10th = calc.Ratio_10th;
                tuneResult.Gear_FinalDrive = calc.Ratio_FinalDrive;
                tuneResult.Gear_OptimiseForNumGears = (byte)this.UserParams.TargetNumGears;
                // ActualTopSpeed is in the user's unit, so that unit is copied as is and the other
                // is converted and rounded to one decimal. For example, 124 mph gives 124 ×
                // 1.60934 = 199.56, so 199.6 kph.
                tuneResult.Gear_TopSpeedKPH = this.UserParams.Units == Units.Imperial ? Math.Round(this.UserParams.ActualTopSpeed * 1.60934M, 1) : this.UserParams.ActualTopSpeed;
                tuneResult.Gear_TopSpeedMPH = this.UserParams.Units == Units.Metric ? Math.Round(this.UserParams.ActualTopSpeed * 0.621371M, 1) : this.UserParams.ActualTopSpeed;
                tuneResult.Gear_TopSpeedRPM = this.UserParams.ActualTopSpeedRPM;
            }
            return tuneResult;
        }

        /// <summary>
        /// Combines the debug text from UserParams with the track smoothness figures; each part is
        /// skipped when its object is null.
        /// </summary>
        public string GetTuneParamsDebugString()
        {
            string debugInfo = "";
            if (this.UserParams != null)
            {
                debugInfo += this.UserParams.ToDebugString();
            }
            if (this.Sliders?.TrackSmoothness != null)
            {
                // A zero count gives an average of 0 instead of dividing by zero.
                decimal total = this.Sliders.TrackSmoothness.AvgRating_Count == 0 ? 0M : (this.Sliders.TrackSmoothness.AvgRating_Sum / this.Sliders.TrackSmoothness.AvgRating_Count);
                debugInfo += $"Avg Smoothness Rating ({this.Sliders.TrackSmoothness.AvgRating_Sum} / {this.Sliders.TrackSmoothness.AvgRating_Count}) = {total} (rounded: {this.Sliders.TrackSmoothness.GetAvgSmoothnessRating()})\r\n";
                debugInfo += $"Applied Smoothness Rating is {this.Sliders.TrackSmoothness.Smoothness_Rating})\r\n";
                debugInfo += $"Note: The applied Smoothness rating only gets set upon completion of track analysis and on first suspension run)\r\n";
            }
            return debugInfo;
        }

    }
}
