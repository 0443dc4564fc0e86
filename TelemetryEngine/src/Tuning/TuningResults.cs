/*
 * Accumulates session-wide tuning statistics from a stream of telemetry samples, one call to
 * Update per sample. Each call raises running peaks, limiter times and wheel rolling
 * circumference. On a lap change it folds the finished lap's slip durations into minimum, average
 * and fastest groups and records smoothness and off-road figures. It then classifies the current
 * g-force vector into a traction zone and direction, and credits the time since the previous
 * sample to per-tyre slip buckets. Previous-sample state (_lastEventTime, _lastLapNumber,
 * _lastGear, LastTractionZone) carries between calls, so samples must arrive in session-time
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelemetryEngine.Extensions;
using TelemetryEngine.Telemetry;

namespace TelemetryEngine.Tuning
{
    /// <summary>
    /// Values are powers of two so they can be combined as flags, but Update assigns exactly one
    /// zone per sample. DeadZone is both the initial value and the zone forced for low combined
    /// g-force.
    /// </summary>
    [Flags] public enum TractionZone
    {
        None = 0,
        DeadZone = 1,
        Braking = 2,
        CornerEntry = 4,
        MidCorner = 8,
        CornerExit = 16,
        Accelerating = 32,
    }
    /// <summary>
    /// Each angle band in Update maps to one of the four non-None values; None is only the starting
    /// value of LastTractionDirection.
    /// </summary>
    [Flags] public enum TractionDirection
    {
        None = 0,
        StraightLine_Acceleration = 1,
        StraightLine_Braking = 2,
        LeftTurn = 4,
        RightTurn = 8
    }
    public class TuningResults : ICloneable
    {
        // driver, diff, chassis
        Dictionary<int, TuningDataGroup_Slip> _lapSlipDurations = new Dictionary<int, TuningDataGroup_Slip>();
        /// <summary>
        /// Holds, for each slip field, the running minimum across completed laps, updated through
        /// UpdateMinSlipStats at each lap change.
        /// </summary>
        TuningDataGroup_Slip _minSlipValuesGroup = new TuningDataGroup_Slip();
        /// <summary>
        /// Holds the incremental mean of each slip field over the _avgLapCount laps folded in so
        /// far.
        /// </summary>
        TuningDataGroup_Slip _avgSlipValuesGroup = new TuningDataGroup_Slip();
        /// <summary>
        /// Holds, per data group, the slip data of the lap with the lowest lap time seen, replaced
        /// whole when a faster lap completes.
        /// </summary>
        TuningDataGroup_Slip _fastestSlipValuesGroup = new TuningDataGroup_Slip();

        public TuningResults_Springs Springs = new TuningResults_Springs();

        /// <summary>
        /// When true, the lap-number threshold for averaging is 2 instead of 1, so lap 1 never
        /// enters the averages or _avgLapCount.
        /// </summary>
        bool _bExcludFirstLapFromAvg = true;

        /// <summary>
        /// Session time of the last processed sample. The value 0 means no sample has been
        /// processed yet, which blocks slip crediting on the first sample.
        /// </summary>
        decimal _lastEventTime = 0;
        /// <summary>
        /// Session time at which the cooldown countdown was last advanced or re-armed, used to
        /// measure how much of the countdown has elapsed.
        /// </summary>
        decimal _otgLastSampleDT = 0;
        /// <summary>
        /// Lap number seen on the previous processed sample. It stays 0 until the first racing
        /// sample, which stops that first lap from counting as a completed lap.
        /// </summary>
        int _lastLapNumber = 0;
        /// <summary>
        /// Number of laps folded into the averages. It is used as the sample count in the
        /// incremental-mean formulas, so it must be incremented before those are called.
        /// </summary>
        int _avgLapCount = 0;
        /// <summary>
        /// Gear from the previous sample, used to choose which OnLimiterInGearMS slot to refresh.
        /// </summary>
        int _lastGear;

        /// <summary>
        /// Running sum of metres-per-revolution readings. It is divided by
        /// RollingCircumferenceSamples to publish the mean.
        /// </summary>
        decimal _rollingCircumferenceSum = 0;

        RevLimiterDetectionHelper _limiterHelper = new RevLimiterDetectionHelper();
        OscillationHelper _oscillationHelper = new OscillationHelper();
        OffroadHelper _offroadHelper = new OffroadHelper();

        #region > Data Normal <

        /// <summary>
        /// Zone of the previous processed sample. Update compares it with the new zone to decide
        /// whether the interval can be credited as slip time.
        /// </summary>
        public TractionZone LastTractionZone { get; private set; } = TractionZone.DeadZone;
        public TractionDirection LastTractionDirection { get; private set; } = TractionDirection.None;

        /// <summary>
        /// Highest lap number left behind so far. It only grows, so a lap number that drops after a
        /// restart does not lower it.
        /// </summary>
        public int MaxCompletedLapNumber { get; private set; } = 0;
        /// <summary>
        /// Counts every processed lap change, including a change to a lower lap number, so it can
        /// differ from MaxCompletedLapNumber.
        /// </summary>
        public int CompletedLapCount { get; private set; } = 0;
        /// <summary>
        /// Seconds of active driving, built from short gaps between samples at the end of Update.
        /// </summary>
        public decimal ElapsedDrivingTime { get; private set; } = 0;
        /// <summary>
        /// Read from the session flags on the first racing sample and again each time a new highest
        /// lap completes.
        /// </summary>
        public bool IsFromTimeBasedLaps { get; private set; } = false;

        // Driver Averages
        public TuningDataGroup_Slip SlipValuesGroupForLap(int lapNum)
        {
            // A missing lap gets an empty group on first request, so callers never receive null.
            // Merely asking for a lap therefore adds an entry that Clone will copy.
            if (!_lapSlipDurations.ContainsKey(lapNum)) _lapSlipDurations.Add(lapNum, new TuningDataGroup_Slip());
            return _lapSlipDurations[lapNum];
        }

        public TuningDataGroup_Slip SlipMinimums => _minSlipValuesGroup;
        public TuningDataGroup_Slip SlipAverages => _avgSlipValuesGroup;
        public TuningDataGroup_Slip SlipFastest => _fastestSlipValuesGroup;

        /// <summary>
        /// Either the car's reported gear count or, when the car reports none, the highest gear
        /// seen. Update chooses which.
        /// </summary>
        public int NumGears { get; set; } = 0;
        public int MaxRPM { get; set; } = 0;
        public int PeakRPM { get; set; } = 0;
        public decimal PeakHorsePower { get; set; } = 0;
        public int PeakHorsePowerRPM { get; set; } = 0;
        public decimal PeakTorqueNM { get; set; } = 0;
        public int PeakTorqueRPM { get; set; } = 0;
        public decimal TopSpeedKPH { get; set; } = 0;
        public int TopSpeedRPM { get; set; } = 0;
        public bool OnLimiter { get; set; } = false;
        public decimal OnLimiterAtSpeedKPH { get; set; } = 0;
        public bool WasLimiterHit { get; set; } = false;

        /// <summary>
        /// One slot per gear number 0–15, refreshed from the limiter helper for the gear of the
        /// previous sample.
        /// </summary>
        public int[] OnLimiterInGearMS { get; set; } = new int[16];


        /// <summary>
        /// Stays 0 until 25 qualifying samples exist, after which it is the mean of all samples
        /// taken so far.
        /// </summary>
        public decimal RollingCircumferenceM { get; set; } = 0;
        public int RollingCircumferenceSamples { get; set; } = 0;

        public short DynoRPMInterval = 250;
        public decimal[] DynoHP { get; set; } = new decimal[80];
        public decimal[] DynoTorqueNM { get; set; } = new decimal[80];

        public decimal ZeroTo100KphTime { get; set; } = 0;
        public decimal ZeroTo100KphStartTime { get; set; } = decimal.MinusOne;

        /// <summary>
        /// All four extremes start at 0, so a minimum can only go negative and a maximum only
        /// positive; a session with only positive lateral g keeps MinGForceLat at 0.
        /// </summary>
        public float MinGForceLat { get; set; } = 00f;
        public float MaxGForceLat { get; set; } = 00f;
        public float MinGForceLong { get; set; } = 00f;
        public float MaxGForceLong { get; set; } = 00f;

        /// <summary>
        /// These oscillation figures are copied from the oscillation helper after each sample
        /// processed outside the cooldown, so they lag during cooldown.
        /// </summary>
        public decimal OscillationsTotalDistanceM { get; set; } = 0;
        public decimal OscillationsTotalElapsedSec { get; set; } = 0;
        public decimal OscillationsCount { get; set; } = 0;
        public decimal OscillationsPerSec { get; set; } = 0;
        public decimal OscillationsPerMeter { get; set; } = 0;
        public decimal OscillationsPer100Samples { get; set; } = 0;
        public decimal OscillationsPer100AvgMax { get; set; } = 0;
        public decimal OscillationsPer100AvgMin { get; set; } = 0;
        public decimal OscillationsPer100LastPeakCount { get; set; } = 0;


        /// <summary>
        /// Keyed by lap number and filled by the oscillation helper. At a lap change, the finished
        /// lap's list feeds the smoothness rating.
        /// </summary>
        public Dictionary<int, List<int>> OscillationsResults = new Dictionary<int, List<int>>();
        /// <summary>
        /// Keyed by lap number and handed to the oscillation helper each sample; Clone copies it
        /// entry by entry.
        /// </summary>
        public Dictionary<int, decimal> LapDistanceByLap = new Dictionary<int, decimal>();
        /// <summary>
        /// Keyed by lap number and filled by the off-road helper. At a lap change, the finished
        /// lap's values are averaged into OffroadExtents.
        /// </summary>
        public Dictionary<int, List<float>> OffroadSpringTravelResults = new Dictionary<int, List<float>>();
        #endregion

        #region > Data Averaged/Min <

        /// <summary>
        /// Applies a per-field running minimum to the six slip durations and writes them back
        /// through Set. For example, a stored IF of 0 with a source of 40 becomes 40, and a later
        /// source of 30 then lowers it to 30.
        /// </summary>
        void UpdateMinSlipStats(TuningData_SlipDuration source, TuningData_SlipDuration stats)
        {
            // A stored value of 0 is treated as "unset", so any source value replaces it. This
            // means a lap with zero slip never becomes the minimum once a non-zero value is
            // stored. It also means a later lap can overwrite a stored 0.
            decimal min_IF = (stats.IF_SlipDurationMS == 0 || source.IF_SlipDurationMS < stats.IF_SlipDurationMS) ? source.IF_SlipDurationMS : stats.IF_SlipDurationMS;
            decimal min_IR = (stats.IR_SlipDurationMS == 0 || source.IR_SlipDurationMS < stats.IR_SlipDurationMS) ? source.IR_SlipDurationMS : stats.IR_SlipDurationMS;
            decimal min_OF = (stats.OF_SlipDurationMS == 0 || source.OF_SlipDurationMS < stats.OF_SlipDurationMS) ? source.OF_SlipDurationMS : stats.OF_SlipDurationMS;
            decimal min_OR = (stats.OR_SlipDurationMS == 0 || source.OR_SlipDurationMS < stats.OR_SlipDurationMS) ? source.OR_SlipDurationMS : stats.OR_SlipDurationMS;
            decimal min_BF = (stats.BF_SlipDurationMS == 0 || source.BF_SlipDurationMS < stats.BF_SlipDurationMS) ? source.BF_SlipDurationMS : stats.BF_SlipDurationMS;
            decimal min_BR = (stats.BR_SlipDurationMS == 0 || source.BR_SlipDurationMS < stats.BR_SlipDurationMS) ? source.BR_SlipDurationMS : stats.BR_SlipDurationMS;

            // Set takes the outer, inner and both values for front and then rear, in that order,
            // not the order computed above.
            stats.Set(min_OF, min_IF, min_BF, min_IR, min_OR, min_BR);
        }
        /// <summary>
        /// This is an incremental mean, where samples is the count including this source. For
        /// example, with a stored average of 10 and samples=3, a source of 16 gives (10*2+16)/3 =
        /// 12. A samples value of 0 would divide by zero.
        /// </summary>
        void UpdateAvgSlipStats(int samples, TuningData_SlipDuration source, TuningData_SlipDuration stats)
        {
            decimal avg_IF = ((stats.IF_SlipDurationMS * (samples - 1)) + source.IF_SlipDurationMS) / (decimal)samples;
            decimal avg_IR = ((stats.IR_SlipDurationMS * (samples - 1)) + source.IR_SlipDurationMS) / (decimal)samples;
            decimal avg_OF = ((stats.OF_SlipDurationMS * (samples - 1)) + source.OF_SlipDurationMS) / (decimal)samples;
            decimal avg_OR = ((stats.OR_SlipDurationMS * (samples - 1)) + source.OR_SlipDurationMS) / (decimal)samples;
            decimal avg_BF = ((stats.BF_SlipDurationMS * (samples - 1)) + source.BF_SlipDurationMS) / (decimal)samples;
            decimal avg_BR = ((stats.BR_SlipDurationMS * (samples - 1)) + source.BR_SlipDurationMS) / (decimal)samples;
            stats.Set(avg_OF, avg_IF, avg_BF, avg_IR, avg_OR, avg_BR);
        }
        /// <summary>
        /// Uses the same incremental mean as the slip version, in float. For example, a stored
        /// minimum of 0.2 with samples=2 and a source of 0.4 gives (0.2*1+0.4)/2 = 0.3. With
        /// samples=0 the float division yields infinity or NaN rather than throwing.
        /// </summary>
        void UpdateAvgSpringStats(int samples, TuningData_SpringExtents source, TuningData_SpringExtents stats)
        {
            float avg_IF_Min = ((stats.IF_SpringMin * (samples - 1)) + source.IF_SpringMin) / samples;
            float avg_IF_Max = ((stats.IF_SpringMax * (samples - 1)) + source.IF_SpringMax) / samples;
            float avg_IR_Min = ((stats.IR_SpringMin * (samples - 1)) + source.IR_SpringMin) / samples;
            float avg_IR_Max = ((stats.IR_SpringMax * (samples - 1)) + source.IR_SpringMax) / samples;
            float avg_OF_Min = ((stats.OF_SpringMin * (samples - 1)) + source.OF_SpringMin) / samples;
            float avg_OF_Max = ((stats.OF_SpringMax * (samples - 1)) + source.OF_SpringMax) / samples;
            float avg_OR_Min = ((stats.OR_SpringMin * (samples - 1)) + source.OR_SpringMin) / samples;
            float avg_OR_Max = ((stats.OR_SpringMax * (samples - 1)) + source.OR_SpringMax) / samples;
            stats.Set(avg_IF_Min, avg_IF_Max, avg_IR_Min, avg_IR_Max, avg_OF_Min, avg_OF_Max, avg_OR_Min, avg_OR_Max);
        }
        /// <summary>
        /// Applies the same incremental float mean to the minimum and maximum pressure of each
        /// corner. A stored FL maximum of 30 with samples=3 and a source of 33 gives (30*2+33)/3 =
        /// 31.
        /// </summary>
        void UpdateAvgTyrePressureStats(int samples, TuningData_TyrePressures source, TuningData_TyrePressures stats)
        {
            float avg_FL_Min = ((stats.FL_PressureMin * (samples - 1)) + source.FL_PressureMin) / samples;
            float avg_FL_Max = ((stats.FL_PressureMax * (samples - 1)) + source.FL_PressureMax) / samples;
            float avg_FR_Min = ((stats.FR_PressureMin * (samples - 1)) + source.FR_PressureMin) / samples;
            float avg_FR_Max = ((stats.FR_PressureMax * (samples - 1)) + source.FR_PressureMax) / samples;
            float avg_RL_Min = ((stats.RL_PressureMin * (samples - 1)) + source.RL_PressureMin) / samples;
            float avg_RL_Max = ((stats.RL_PressureMax * (samples - 1)) + source.RL_PressureMax) / samples;
            float avg_RR_Min = ((stats.RR_PressureMin * (samples - 1)) + source.RR_PressureMin) / samples;
            float avg_RR_Max = ((stats.RR_PressureMax * (samples - 1)) + source.RR_PressureMax) / samples;
            stats.Set(avg_FL_Min, avg_FL_Max, avg_FR_Min, avg_FR_Max, avg_RL_Min, avg_RL_Max, avg_RR_Min, avg_RR_Max);
        }
        #endregion

        #region > Track Condition Data <

        /// <summary>
        /// Holds at most one smoothness rating per lap, added only at that lap's change and never
        /// overwritten.
        /// </summary>
        public Dictionary<int, TuningData_TrackSmoothness> TrackSmoothnessRatings = new Dictionary<int, TuningData_TrackSmoothness>();
        /// <summary>
        /// Holds at most one off-road entry per lap, added at that lap's change with the rounded
        /// mean spring travel.
        /// </summary>
        public Dictionary<int, TuningData_Offroad> OffroadExtents = new Dictionary<int, TuningData_Offroad>();

        #endregion

        #region > Duration Helpers (for OTG) <

        /// <summary>
        /// While this is true, Update skips slip crediting, spring updates and oscillation updates.
        /// The off-road helper and driving-time accumulation still run.
        /// </summary>
        public bool OTGCooldownActive => _otgCountdownMs > 0;
        /// <summary>
        /// Length of the cooldown in milliseconds, reloaded in full each time a wheel reports no
        /// data.
        /// </summary>
        int _otgDelayMs = 2000;
        int _otgCountdownMs = 0;

        #endregion

        /// <summary>
        /// Collections and nested groups are copied into new instances, so the clone does not share
        /// them with this object. DynoHP and DynoTorqueNM are not copied.
        /// </summary>
        public object Clone()
        {
            // The initializer can set private setters and fields because it runs inside the class.
            // The three helper objects are not assigned here, so the clone starts with fresh
            // helpers, and _lapSlipDurations is replaced by an empty dictionary that is filled
            // below.
            TuningResults new_Results = new TuningResults
            {
                LastTractionDirection = LastTractionDirection,
                LastTractionZone = LastTractionZone,
                MaxCompletedLapNumber = MaxCompletedLapNumber,
                IsFromTimeBasedLaps = IsFromTimeBasedLaps,
                CompletedLapCount = CompletedLapCount,
                ElapsedDrivingTime = ElapsedDrivingTime,

                _avgSlipValuesGroup = (TuningDataGroup_Slip)_avgSlipValuesGroup.Clone(),
                _fastestSlipValuesGroup = (TuningDataGroup_Slip)_fastestSlipValuesGroup.Clone(),
                _bExcludFirstLapFromAvg = _bExcludFirstLapFromAvg,
                _lapSlipDurations = new Dictionary<int, TuningDataGroup_Slip>(),
                Springs = (TuningResults_Springs)Springs.Clone(),
                _lastEventTime = _lastEventTime,
                _lastLapNumber = _lastLapNumber,
                _avgLapCount = _avgLapCount,
                _minSlipValuesGroup = (TuningDataGroup_Slip)_minSlipValuesGroup.Clone(),

                _lastGear = _lastGear,

                OnLimiterAtSpeedKPH = OnLimiterAtSpeedKPH,
                _rollingCircumferenceSum = _rollingCircumferenceSum,

                NumGears = NumGears,
                MaxRPM = MaxRPM,
                OscillationsCount = OscillationsCount,
                OscillationsPerMeter = OscillationsPerMeter,
                OscillationsPerSec = OscillationsPerSec,
                OscillationsPer100Samples = OscillationsPer100Samples,
                OscillationsPer100AvgMax = OscillationsPer100AvgMax,
                OscillationsPer100AvgMin = OscillationsPer100AvgMin,
                OscillationsTotalDistanceM = OscillationsTotalDistanceM,
                OscillationsTotalElapsedSec = OscillationsTotalElapsedSec,
                OscillationsPer100LastPeakCount = OscillationsPer100LastPeakCount,
                PeakRPM = PeakRPM,
                PeakHorsePower = PeakHorsePower,
                PeakHorsePowerRPM = PeakHorsePowerRPM,
                PeakTorqueNM = PeakTorqueNM,
                PeakTorqueRPM = PeakTorqueRPM,
                TopSpeedKPH = TopSpeedKPH,
                TopSpeedRPM = TopSpeedRPM,
                MaxGForceLat = MaxGForceLat,
                MaxGForceLong = MaxGForceLong,
                MinGForceLat = MinGForceLat,
                MinGForceLong = MinGForceLong,
                OnLimiter = OnLimiter,
                RollingCircumferenceM = RollingCircumferenceM,
                RollingCircumferenceSamples = RollingCircumferenceSamples,
                WasLimiterHit = WasLimiterHit,
                ZeroTo100KphStartTime = ZeroTo100KphStartTime,
                ZeroTo100KphTime = ZeroTo100KphTime,

                _otgCountdownMs = _otgCountdownMs,
                _otgDelayMs = _otgDelayMs,
                _otgLastSampleDT = _otgLastSampleDT
            };
            // Copies element by element into the clone's own 16-slot array, so the two objects do
            // not share the limiter array.
            for (int i = 0; i < OnLimiterInGearMS.Length; i++) new_Results.OnLimiterInGearMS[i] = OnLimiterInGearMS[i];
            // Each list is copied into a new list, so later additions to this object's per-lap
            // lists do not appear in the clone.
            foreach (KeyValuePair<int, List<int>> kvp in OscillationsResults)
            {
                new_Results.OscillationsResults.Add(kvp.Key, new List<int>());
                new_Results.OscillationsResults[kvp.Key].AddRange(kvp.Value);
            }
            foreach (KeyValuePair<int, List<float>> kvp in OffroadSpringTravelResults)
            {
                new_Results.OffroadSpringTravelResults.Add(kvp.Key, new List<float>());
                new_Results.OffroadSpringTravelResults[kvp.Key].AddRange(kvp.Value);
            }
            // The values are decimals, so copying the pairs is enough to separate the
            // dictionaries.
            foreach (KeyValuePair<int, decimal> kvp in LapDistanceByLap)
            {
                new_Results.LapDistanceByLap.Add(kvp.Key, kvp.Value);
            }
            // Each rating is cloned rather than shared, so editing a rating in one object leaves
            // the other untouched.
            foreach (KeyValuePair<int, TuningData_TrackSmoothness> kvp in TrackSmoothnessRatings)
            {
                new_Results.TrackSmoothnessRatings.Add(kvp.Key, kvp.Value.Clone());
            }
            foreach (KeyValuePair<int, TuningData_Offroad> kvp in OffroadExtents)
            {
                new_Results.OffroadExtents.Add(kvp.Key, kvp.Value.Clone());
            }

            // Fills the empty dictionary set in the initializer with clones of each lap's slip
            // group.
            foreach (KeyValuePair<int, TuningDataGroup_Slip> kvp in _lapSlipDurations) new_Results._lapSlipDurations.Add(kvp.Key, (TuningDataGroup_Slip)kvp.Value.Clone());

            return new_Results;
        }

        #region > Calc/Synch Data <

        /// <summary>
        /// Processes one telemetry sample. Sections run in a fixed order that matters: the
        /// lap-change block reads _lastLapNumber before it is overwritten, and slip timing compares
        /// against _lastEventTime and LastTractionZone before the final lines replace them. Any
        /// early return leaves all previous-sample state untouched, so the next processed sample
        /// measures its gap from the last processed one.
        /// </summary>
        public void Update(Telemetry.Telemetry telemetry)
        {
            Driver localDriver = telemetry.Player;
            // With no player there is nothing to attribute, so the sample is ignored before any
            // state changes.
            if (localDriver == null) return;
            if (localDriver.CurrentLapNum <= 0)
            {
                // disabled
                return;
            }

            bool bRaceJustFinished = false;
            // When the race ends, one more update is let through so the final lap change is still
            // processed. The next call then sees matching lap numbers and returns at the state
            // check.
            if (telemetry.SessionInfo.RaceState == RaceStates.Finished
                && localDriver.CurrentLapNum > 0
                && _lastLapNumber != localDriver.CurrentLapNum)
                bRaceJustFinished = true;

            // Samples outside a race return here without updating any state, unless this is the
            // single extra sample allowed after the finish.
            if (telemetry.SessionInfo.RaceState != RaceStates.Racing && !bRaceJustFinished) return;

            #region Standard Fields

            // Both are running maxima that only ever rise. Starting again from zero needs a new
            // instance.
            if (telemetry.Car.MaxRPM > MaxRPM) MaxRPM = telemetry.Car.MaxRPM;
            if (telemetry.Car.RPM > PeakRPM) PeakRPM = telemetry.Car.RPM;

            // When the car reports a gear count, that count is used. Otherwise the highest gear
            // seen so far is used.
            if (telemetry.Car.NumGears > 0)
            {
                // A reported gear count overrides any count inferred earlier from observed gears.
                if (NumGears != telemetry.Car.NumGears) NumGears = telemetry.Car.NumGears;
            }
            else if (telemetry.Car.Gear > NumGears)
            {
                // With no reported count, reaching 5th gear for the first time sets NumGears to 5.
                NumGears = telemetry.Car.Gear;
            }

            // The RPM is stored together with the peak. Strict > keeps the RPM of the first sample
            // when a later one merely ties.
            if (telemetry.Car.HorsePower > PeakHorsePower)
            {
                PeakHorsePower = telemetry.Car.HorsePower;
                PeakHorsePowerRPM = telemetry.Car.RPM;
            }

            if (telemetry.Car.TorqueNM > PeakTorqueNM)
            {
                PeakTorqueNM = telemetry.Car.TorqueNM;
                PeakTorqueRPM = telemetry.Car.RPM;
            }

            if (telemetry.Car.SpeedKPH > TopSpeedKPH)
            {
                TopSpeedKPH = telemetry.Car.SpeedKPH;
                TopSpeedRPM = telemetry.Car.RPM;
            }

            // Each axis keeps its own minimum and maximum independently, so the extremes can come
            // from different samples.
            if (telemetry.Car.GForceLat < MinGForceLat) MinGForceLat = telemetry.Car.GForceLat;
            if (telemetry.Car.GForceLat > MaxGForceLat) MaxGForceLat = telemetry.Car.GForceLat;
            if (telemetry.Car.GForceLong < MinGForceLong) MinGForceLong = telemetry.Car.GForceLong;
            if (telemetry.Car.GForceLong > MaxGForceLong) MaxGForceLong = telemetry.Car.GForceLong;
            #endregion

            // Limiter hits
            _limiterHelper.Update(telemetry);
            // OnLimiterInGearMS has 16 slots, so gears outside 0–15 are not recorded. The value is
            // stored for the gear from the previous sample.
            if (_lastGear >= 0 && _lastGear < 16)
            {
                // Shifting from 3rd to 4th on this sample refreshes slot 3 with the helper's
                // gear-3 time. Slot 4 is refreshed on the next sample.
                OnLimiterInGearMS[_lastGear] = _limiterHelper.GetTimeOnLimiter(_lastGear);
                WasLimiterHit = _limiterHelper.WasLimiterHit;
            }
            // Stored after the slot update so that the next sample refreshes the gear used during
            // this one.
            _lastGear = telemetry.Car.Gear;

            #region Rolling Circ Measure

            // Wheel circumference is sampled only while coasting between 30 and 100 km/h with
            // throttle and brake under 2%, and only until 1000 samples.
            if (RollingCircumferenceSamples < 1000
                && telemetry.Car.SpeedKPH >= 30
                && telemetry.Car.SpeedKPH <= 100
                && telemetry.Car.ThrottlePct < 2
                && telemetry.Car.BrakePct < 2)
            {
                // Remains 0 when neither candidate wheel qualifies, which skips the sample below.
                decimal revsPerSec = 0;
                // FWD cars use the front-left wheel and all others the rear-left. A slipping or
                // locked wheel is skipped so that the ratio reflects true rolling.
                if (telemetry.Car.DriveTrain == DriveTrainTypes.FWD
                    && telemetry.Car.FrontLeft.WheelRevolutionsPerSecond > 0
                    && !telemetry.Car.FrontLeft.IsTyreSlipping
                    && !telemetry.Car.FrontLeft.TyreIsLocked)
                    revsPerSec = telemetry.Car.FrontLeft.WheelRevolutionsPerSecond;
                else if (telemetry.Car.RearLeft.WheelRevolutionsPerSecond > 0
                    && !telemetry.Car.RearLeft.IsTyreSlipping
                    && !telemetry.Car.RearLeft.TyreIsLocked)
                    revsPerSec = telemetry.Car.RearLeft.WheelRevolutionsPerSecond;

                if (revsPerSec > 0)
                {
                    // 1km/h = 0.277m/sec - calc m/sec
                    decimal mPerSec = ((telemetry.Car.SpeedKPH) / 3.6M);
                    // At 72 km/h, 72/3.6 = 20 m/s; with the wheel turning 10 rev/s, one revolution
                    // covers 2.0 m.
                    decimal mPerRevolution = mPerSec / revsPerSec;
                    // Both the sum and the sample count advance only for accepted readings, so the
                    // mean ignores skipped samples.
                    _rollingCircumferenceSum += mPerRevolution;
                    RollingCircumferenceSamples++;
                    // The published circumference waits for 25 samples so that early noisy
                    // readings do not show.
                    if (RollingCircumferenceSamples >= 25)
                    {
                        // The mean covers every sample including the first 24, which only delays
                        // when the value is published.
                        RollingCircumferenceM = (_rollingCircumferenceSum / RollingCircumferenceSamples);
                    }
                }
            }
            #endregion

            #region Lap change
            // A lap change is processed only after a real previous lap (>0), so the first lap seen
            // in a session is not counted as completed.
            if (_lastLapNumber != localDriver.CurrentLapNum && _lastLapNumber > 0)
            {
                // Guards against a lap number that goes down, so only a new highest lap updates
                // the maximum and re-reads the session flag.
                if (_lastLapNumber > MaxCompletedLapNumber)
                {
                    MaxCompletedLapNumber = _lastLapNumber;
                    // The time-based-laps flag is refreshed here so it reflects the session at the
                    // moment a new highest lap completes.
                    IsFromTimeBasedLaps = telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps);
                }
                // Counts this change toward CompletedLapCount, which Clone copies with the other
                // lap totals.
                if (_lastLapNumber > 0) CompletedLapCount++;

                // The finished lap's group may be all zeros, for example when the cooldown blocked
                // slip crediting for the whole lap.
                TuningDataGroup_Slip sgSource = SlipValuesGroupForLap(_lastLapNumber);
                // Incremented once per lap change, before the loop, so all three data groups use
                // the same count. With lap 1 excluded, 1→2 leaves it at 0 and 2→3 makes it 1, so
                // the first average equals lap 2's values.
                if (_lastLapNumber >= (_bExcludFirstLapFromAvg ? 2 : 1)) _avgLapCount++;

                // Index 0 is chassis, 1 differential and 2 driver. The same mapping is used when
                // slip time is credited further down.
                for (int iDatagroup = 0; iDatagroup < 3; iDatagroup++)
                {
                    TuningData_Slip slipSource = (iDatagroup == 0 ? sgSource.Chassis : (iDatagroup == 1 ? sgSource.Differential : sgSource.Driver));
                    TuningData_Slip slipMinSource = (iDatagroup == 0 ? _minSlipValuesGroup.Chassis : (iDatagroup == 1 ? _minSlipValuesGroup.Differential : _minSlipValuesGroup.Driver));
                    TuningData_Slip slipAvgSource = (iDatagroup == 0 ? _avgSlipValuesGroup.Chassis : (iDatagroup == 1 ? _avgSlipValuesGroup.Differential : _avgSlipValuesGroup.Driver));
                    TuningData_Slip slipFastestSource = (iDatagroup == 0 ? _fastestSlipValuesGroup.Chassis : (iDatagroup == 1 ? _fastestSlipValuesGroup.Differential : _fastestSlipValuesGroup.Driver));

                    // Replaces the running current-lap time written during the lap with the
                    // official last-lap time, when one exists.
                    if (telemetry.Player.LastLap != null) slipSource.LapTime = telemetry.Player.LastLap.LapTime;

                    #region min

                    // The same five zones are minimised separately, so a lap's slip durations can
                    // set the minimum in one zone but not another.
                    UpdateMinSlipStats(slipSource.Acceleration, slipMinSource.Acceleration);
                    UpdateMinSlipStats(slipSource.Braking, slipMinSource.Braking);
                    UpdateMinSlipStats(slipSource.CornerEntry, slipMinSource.CornerEntry);
                    UpdateMinSlipStats(slipSource.CornerExit, slipMinSource.CornerExit);
                    UpdateMinSlipStats(slipSource.MidCorner, slipMinSource.MidCorner);
                    // A lap time of 0 is ignored here, and a stored 0 is treated as unset, so the
                    // first positive lap time always becomes the minimum.
                    if (slipSource.LapTime > 0 && (slipMinSource.LapTime == 0 || slipSource.LapTime < slipMinSource.LapTime))
                        slipMinSource.LapTime = slipSource.LapTime;

                    #endregion

                    #region averages

                    // The average sample count is the number of laps averaged so far, not the
                    // lap number. With the first lap excluded, lap 1 is not averaged.
                    if (_lastLapNumber >= (_bExcludFirstLapFromAvg ? 2 : 1))
                    {

                        // This is the count of averaged laps, already including the lap being
                        // folded in, as the incremental mean requires.
                        int nSamples = _avgLapCount;

                        UpdateAvgSlipStats(nSamples, slipSource.Acceleration, slipAvgSource.Acceleration);
                        UpdateAvgSlipStats(nSamples, slipSource.Braking, slipAvgSource.Braking);
                        UpdateAvgSlipStats(nSamples, slipSource.CornerEntry, slipAvgSource.CornerEntry);
                        UpdateAvgSlipStats(nSamples, slipSource.CornerExit, slipAvgSource.CornerExit);
                        UpdateAvgSlipStats(nSamples, slipSource.MidCorner, slipAvgSource.MidCorner);

                        // The lap time uses the same incremental mean: an average of 90 s with
                        // nSamples=2 and a new lap of 88 s gives (90+88)/2 = 89 s.
                        slipAvgSource.LapTime = ((slipAvgSource.LapTime * (nSamples - 1)) + slipSource.LapTime) / nSamples;
                    }

                    #endregion

                    #region fastest laps

                    // if brand new or a new peak
                    if (slipFastestSource.LapTime == 0 || slipSource.LapTime < slipFastestSource.LapTime)
                    {
                        // The whole lap's slip data for this group replaces the fastest entry, so
                        // every zone in it comes from that single lap.
                        if (iDatagroup == 0) _fastestSlipValuesGroup.Chassis = slipSource;
                        else if (iDatagroup == 1) _fastestSlipValuesGroup.Differential = slipSource;
                        else if (iDatagroup == 2) _fastestSlipValuesGroup.Driver = slipSource;
                    }
                    #endregion

                }
                // Springs receives the lap just finished and the averaged-lap count, after that
                // count has been incremented for this lap.
                Springs.UpdateForLapChange(telemetry, _lastLapNumber, _avgLapCount);


                // Each completed lap gets at most one smoothness rating and one off-road entry.
                // Both need a positive last-lap time, and a rating is stored only when its
                // weighted average is above 0.
                if (OscillationsResults.ContainsKey(_lastLapNumber) && !TrackSmoothnessRatings.ContainsKey(_lastLapNumber) && telemetry.Player?.LastLap?.LapTime > 0)
                {
                    // The rating is built from the oscillation counts recorded for the lap just
                    // finished.
                    TrackSmoothnessHelper tsh = new TrackSmoothnessHelper(OscillationsResults[_lastLapNumber]);
                    // A rating of 0 or less is not stored, so the lap can still be rated if this
                    // check runs again for that lap number.
                    if (tsh.SmoothnessRating_WeightedAvg > 0)
                    {
                        TrackSmoothnessRatings.Add(_lastLapNumber, new TuningData_TrackSmoothness()
                        {
                            LapTime = telemetry.Player.LastLap.LapTime,
                            Rating_PeakAvg = tsh.SmoothnessRating_PeakAvg,
                            Rating_WeightedAvg = tsh.SmoothnessRating_WeightedAvg,
                            Rating_OffroadPeakAvg = tsh.SmoothnessRating_OffroadPeakAvg,
                            Rating_OffroadWeightedAvg = tsh.SmoothnessRating_OffroadWeightedAvg
                        });
                    }
                }

                // For example, values of 0.2, 0.3 and 0.35 give 0.85/3 ≈ 0.2833, stored as 0.28.
                if (OffroadSpringTravelResults.ContainsKey(_lastLapNumber) && !OffroadExtents.ContainsKey(_lastLapNumber) && telemetry.Player?.LastLap?.LapTime > 0)
                {
                    // calc averages as sub data
                    float avgPeakSpringTravel = 0;
                    // This is the mean spring travel for the lap, rounded to 2 places away from
                    // zero; an empty list gives 0.
                    if (OffroadSpringTravelResults[_lastLapNumber].Count > 0) avgPeakSpringTravel = OffroadSpringTravelResults[_lastLapNumber].Sum() / OffroadSpringTravelResults[_lastLapNumber].Count;

                    OffroadExtents.Add(_lastLapNumber, new TuningData_Offroad()
                    {
                        LapTime = telemetry.Player.LastLap.LapTime,
                        PeakSpringTravelAvg = (decimal)Math.Round(avgPeakSpringTravel, 2, MidpointRounding.AwayFromZero)
                    });
                }

            }
            // On the first racing sample the flag is read at once, so it is set before any lap has
            // completed.
            if (_lastLapNumber == 0 && localDriver.CurrentLapNum > 0)
                IsFromTimeBasedLaps = telemetry.SessionInfo.SessionInfoFlags.HasFlag(SessionInfoFlags.SessionUsesRaceTimeGeneratedLaps);
            // Written after the lap-change block, so the next sample compares against this lap.
            _lastLapNumber = localDriver.CurrentLapNum;
            #endregion

            #region Circular sector

            // Magnitude of the combined g vector, with longitudinal g negated. A lateral 0.3 and
            // longitudinal -0.4 give 0.5.
            float hypotenuse = Math.Abs(MathExtensions.Dist(0, 0, telemetry.Car.GForceLat, -telemetry.Car.GForceLong));
            float angle = MathExtensions.XYToDegrees(0, 0, telemetry.Car.GForceLat, -telemetry.Car.GForceLong);

            #endregion

            TractionZone tractionZone = TractionZone.DeadZone;
            TractionDirection tractionDirection = TractionDirection.None;

            // north
            // rotate angle to start at 0deg and move clockwise  
            angle -= 90;
            if (angle < 0) angle += 360;
            angle %= 360;
            // tweaks to sectors

            int rng_right_LR = 10;
            // These widths shape the band boundaries in degrees; changing one moves the edges of
            // several adjoining bands at once.
            int rng_center = 20;
            int rng_left_LR = 15;

            #region Sector/Direction Logic

            // The angle runs clockwise from 0 = braking (deceleration). It passes 90 = left
            // mid-corner and 180 = acceleration, then 270 = right mid-corner. Bands are ±15°
            // around 0 and 180; mid-corner spans 80–110 on the left and 250–280 on the right, so
            // the bands are asymmetric. Adjoining boundaries use >= and <=, so the first matching
            // branch wins.
            if (angle >= 360 - rng_left_LR || angle <= rng_left_LR)
            {
                // Braking covers 345°–360° and 0°–15°, a 30° band that wraps through zero.
                tractionZone = TractionZone.Braking;
                tractionDirection = TractionDirection.StraightLine_Braking;
            }
            else if (angle >= rng_left_LR && angle <= (90 - rng_right_LR))
            { tractionZone = TractionZone.CornerEntry; tractionDirection = TractionDirection.LeftTurn; }
            else if (angle >= (90 - rng_right_LR) && angle <= (90 + rng_center))
            { tractionZone = TractionZone.MidCorner; tractionDirection = TractionDirection.LeftTurn; }
            else if (angle >= (90 + rng_center) && angle < 180 - rng_left_LR)
            { tractionZone = TractionZone.CornerExit; tractionDirection = TractionDirection.LeftTurn; }

            else if (angle >= 180 - rng_left_LR && angle <= 180 + rng_left_LR)
            {
                // Acceleration covers 165°–195°, matching the width of the braking band.
                tractionZone = TractionZone.Accelerating;
                tractionDirection = TractionDirection.StraightLine_Acceleration;
            }

            else if (angle >= 180 + rng_left_LR && angle < 270 - rng_center)
            { tractionZone = TractionZone.CornerExit; tractionDirection = TractionDirection.RightTurn; }
            else if (angle >= 270 - rng_center && angle <= 270 + rng_right_LR)
            { tractionZone = TractionZone.MidCorner; tractionDirection = TractionDirection.RightTurn; }
            else if (angle >= 270 + rng_right_LR && angle <= 360 - rng_left_LR)
            { tractionZone = TractionZone.CornerEntry; tractionDirection = TractionDirection.RightTurn; }
            #endregion

            #region Sector adjusters

            // Below 0.2 g combined, the sample counts as DeadZone whatever its angle. The
            // direction is still kept and passed to Springs and the oscillation helper.
            if (hypotenuse <= 0.2f)
            {
                // almost nothing going on here
                tractionZone = TractionZone.DeadZone;
            }

            #endregion

            #region > Measuring Slip Timings <

            // Starts true and is cleared below when the interval cannot be attributed to one zone.
            bool bCanMeasuredSlip = true;
            // Slip time is credited only when the previous sample fell in the same traction zone
            // and session time has not gone backwards. The interval between samples is then
            // attributed to that zone; a zone change, the first sample (_lastEventTime of 0) or a
            // session restart makes the gap unattributable.
            if ((_lastEventTime == 0 || tractionZone != LastTractionZone)
                || telemetry.SessionInfo.ElapsedSessionTime < _lastEventTime)
            {
                bCanMeasuredSlip = false;
            }

            // This is true when any of the four FM7 fields on the front-left wheel is non-zero,
            // and false only when all four are zero. The three blocks after it repeat the same
            // test for the other wheels.
            bool frontLeftHasData = (telemetry.Car.FrontLeft.FM7_SpringTravelRatio == 0
                            && telemetry.Car.FrontLeft.FM7_TyreSlip == 0
                            && telemetry.Car.FrontLeft.FM7_TyreSlipAngle == 0
                            && telemetry.Car.FrontLeft.FM7_TyreSlipRatio == 0) ? false : true;
            bool frontRightHasData = (telemetry.Car.FrontRight.FM7_SpringTravelRatio == 0
                            && telemetry.Car.FrontRight.FM7_TyreSlip == 0
                            && telemetry.Car.FrontRight.FM7_TyreSlipAngle == 0
                            && telemetry.Car.FrontRight.FM7_TyreSlipRatio == 0) ? false : true;
            bool rearLeftHasData = (telemetry.Car.RearLeft.FM7_SpringTravelRatio == 0
                            && telemetry.Car.RearLeft.FM7_TyreSlip == 0
                            && telemetry.Car.RearLeft.FM7_TyreSlipAngle == 0
                            && telemetry.Car.RearLeft.FM7_TyreSlipRatio == 0) ? false : true;
            bool rearRightHasData = (telemetry.Car.RearRight.FM7_SpringTravelRatio == 0
                            && telemetry.Car.RearRight.FM7_TyreSlip == 0
                            && telemetry.Car.RearRight.FM7_TyreSlipAngle == 0
                            && telemetry.Car.RearRight.FM7_TyreSlipRatio == 0) ? false : true;

            // If any wheel reports all four FM7 fields as zero, the cooldown is re-armed to the
            // full _otgDelayMs. Slip, spring and oscillation measurement then stays off until that
            // many milliseconds of session time pass with every wheel reporting data again.
            if ((!frontLeftHasData
               || !frontRightHasData
               || !rearLeftHasData
               || !rearRightHasData)
                && telemetry.SessionInfo.ElapsedSessionTime > 0)
            {
                // Trigger cooldown period and refresh time elapsed
                _otgCountdownMs = _otgDelayMs;
                _otgLastSampleDT = telemetry.SessionInfo.ElapsedSessionTime;
            }
            else if (_otgCountdownMs > 0)
            {
                // Cooldown period active - count down
                int msDiff = (int)((telemetry.SessionInfo.ElapsedSessionTime - _otgLastSampleDT) * 1000);
                // With the countdown at 2000, a previous sample at 10.0 s and this one at 10.5 s,
                // msDiff is 500 and 1500 ms remain. The cast truncates fractions of a millisecond.
                _otgCountdownMs -= msDiff;
                // Clamped at 0 so OTGCooldownActive turns false and the countdown branch stops
                // running.
                if (_otgCountdownMs < 0) _otgCountdownMs = 0;
                // Moves the reference point forward so the next sample subtracts only its own gap.
                _otgLastSampleDT = telemetry.SessionInfo.ElapsedSessionTime;
            }

            // Springs, oscillations and slip are all skipped while the cooldown runs, so samples
            // near a data dropout do not affect them.
            if (!OTGCooldownActive)
            {
                if (bCanMeasuredSlip)
                {
                    // prepare
                    decimal nSeconds = telemetry.SessionInfo.ElapsedSessionTime - _lastEventTime;

                    // Credits the current lap, creating its group on the first credited sample of
                    // that lap.
                    TuningDataGroup_Slip sg = SlipValuesGroupForLap(localDriver.CurrentLapNum);
                    for (int iDatagroup = 0; iDatagroup < 3; iDatagroup++)
                    {
                        // loop through each
                        TuningData_Slip slip = (iDatagroup == 0 ? sg.Chassis : (iDatagroup == 1 ? sg.Differential : sg.Driver));

                        // Chassis uses the generic slip flag, while differential and driver use
                        // their own per-wheel flag variants, so the three groups can differ for
                        // the same sample.
                        bool fl_tyreSlipping = (iDatagroup == 0 ? telemetry.Car.FrontLeft.IsTyreSlipping : (iDatagroup == 1 ? telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDiff : telemetry.Car.FrontLeft.FM7_IsTyreSlipping_TuneDriver));
                        bool fr_tyreSlipping = (iDatagroup == 0 ? telemetry.Car.FrontRight.IsTyreSlipping : (iDatagroup == 1 ? telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDiff : telemetry.Car.FrontRight.FM7_IsTyreSlipping_TuneDriver));
                        bool rl_tyreSlipping = (iDatagroup == 0 ? telemetry.Car.RearLeft.IsTyreSlipping : (iDatagroup == 1 ? telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDiff : telemetry.Car.RearLeft.FM7_IsTyreSlipping_TuneDriver));
                        bool rr_tyreSlipping = (iDatagroup == 0 ? telemetry.Car.RearRight.IsTyreSlipping : (iDatagroup == 1 ? telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDiff : telemetry.Car.RearRight.FM7_IsTyreSlipping_TuneDriver));

                        // set the lap time + the new slip duration to this
                        slip.LapTime = telemetry.Player.CurrentLap?.LapTime ?? 0;

                        // When no duration record comes back for the zone, nothing is credited for
                        // this data group on this sample.
                        TuningData_SlipDuration durationData = slip.DurationsForTractionZone(tractionZone);
                        if (durationData != null)
                        {
                            // Each of these is either 0 or the full interval, since at most one
                            // front and one rear branch adds to them.
                            decimal fl_sd = 0, rl_sd = 0, fr_sd = 0, rr_sd = 0;
                            decimal fl_sd_f = 0, rl_sd_f = 0;
                            // In a left turn, the tyre credited from a single slipping front tyre
                            // is the opposite-side variable. The rear is credited to its own side.
                            // In a right turn this mapping flips: front goes to its own side and
                            // rear goes to the opposite side. Both tyres slipping on one axle is
                            // credited to the *_f (both) bucket instead.
                            if (tractionDirection.HasFlag(TractionDirection.LeftTurn))
                            {
                                // Both front tyres slipping goes to the both-tyres bucket; only a
                                // single slipping tyre reaches the per-side variables.
                                if (fl_tyreSlipping && fr_tyreSlipping)
                                    fl_sd_f += nSeconds;
                                else if (fl_tyreSlipping)
                                    fr_sd += nSeconds;
                                else if (fr_tyreSlipping)
                                    fl_sd += nSeconds;

                                // The rear axle uses the same precedence: both tyres first, then
                                // the left tyre, then the right.
                                if (rl_tyreSlipping && rr_tyreSlipping)
                                    rl_sd_f += nSeconds;
                                else if (rl_tyreSlipping)
                                    rl_sd += nSeconds;
                                else if (rr_tyreSlipping)
                                    rr_sd += nSeconds;
                            }
                            else if (tractionDirection.HasFlag(TractionDirection.RightTurn))
                            {
                                // The front axle in a right turn credits each tyre to its own
                                // side, the reverse of the left-turn front mapping.
                                if (fl_tyreSlipping && fr_tyreSlipping)
                                    fl_sd_f += nSeconds;
                                else if (fl_tyreSlipping)
                                    fl_sd += nSeconds;
                                else if (fr_tyreSlipping)
                                    fr_sd += nSeconds;

                                // The rear axle in a right turn credits each tyre to the opposite
                                // side, the reverse of the left-turn rear mapping.
                                if (rl_tyreSlipping && rr_tyreSlipping)
                                    rl_sd_f += nSeconds;
                                else if (rl_tyreSlipping)
                                    rr_sd += nSeconds;
                                else if (rr_tyreSlipping)
                                    rl_sd += nSeconds;
                            }
                            else if (tractionDirection.HasFlag(TractionDirection.StraightLine_Acceleration) || tractionDirection.HasFlag(TractionDirection.StraightLine_Braking))
                            {
                                // In a straight line only both-tyre slip is credited; a single
                                // slipping tyre adds nothing.
                                fl_sd_f += fl_tyreSlipping && fr_tyreSlipping ? nSeconds : 0;
                                rl_sd_f += rl_tyreSlipping && rr_tyreSlipping ? nSeconds : 0;
                            }
                            // add
                            durationData.Update(fl_sd, fr_sd, fl_sd_f, rl_sd, rr_sd, rl_sd_f);
                        }
                    }
                }
                // Runs whenever the cooldown is off, even when slip was not credited because the
                // zone changed.
                Springs.Update(telemetry, localDriver, tractionZone, tractionDirection);
                // The helper writes into the per-lap collections owned by this object, so Clone
                // copies its results.
                _oscillationHelper.Update(telemetry, tractionZone, tractionDirection, OscillationsResults, LapDistanceByLap);
                // The public oscillation figures are refreshed from the helper after every update,
                // so they are not preserved across the fresh helper a clone starts with.
                OscillationsTotalDistanceM = _oscillationHelper.TotalDistanceM;
                OscillationsTotalElapsedSec = _oscillationHelper.TotalElapsedSec;
                OscillationsCount = (decimal)_oscillationHelper.TotalCount;
                OscillationsPerSec = _oscillationHelper.AvgPerSec;
                OscillationsPerMeter = _oscillationHelper.AvgPerMeter;
                OscillationsPer100Samples = (decimal)_oscillationHelper.AvgPeakSamples;
                OscillationsPer100AvgMax = _oscillationHelper.AvgMaxPeakPer100m;
                OscillationsPer100AvgMin = _oscillationHelper.AvgMinPeakPer100m;
                OscillationsPer100LastPeakCount = (decimal)_oscillationHelper.Last100mSamplePeakCount;
            }

            #endregion

            // Runs on every racing sample, including during the cooldown.
            _offroadHelper.Update(telemetry, OffroadSpringTravelResults);


            // Driving time counts only gaps under 1 s above 32 km/h, so pauses, reloads and
            // standing still are excluded.
            decimal nSecondsDrivingTime = telemetry.SessionInfo.ElapsedSessionTime - _lastEventTime;
            // A previous sample at 100.00 s and this one at 100.05 s at 80 km/h adds 0.05 s. A gap
            // of exactly 1 s, or any negative gap, adds nothing.
            if (nSecondsDrivingTime > 0 && nSecondsDrivingTime < 1 && telemetry.Car.SpeedKPH > 32) ElapsedDrivingTime += nSecondsDrivingTime;


            // feed back
            _lastEventTime = telemetry.SessionInfo.ElapsedSessionTime;
            // These must stay the final writes, since the next call's slip check compares against
            // them.
            LastTractionZone = tractionZone;
            LastTractionDirection = tractionDirection;
        }

        /// <summary>
        /// Passes this instance itself rather than a clone, so the result sees its current state.
        /// </summary>
        public OptimisedTuningResult GetOptimisedResult(decimal cutOffPercent = 1.5M, decimal minLapTimeSec = 0, bool bForceCombineAllResults = false)
        {
            return new OptimisedTuningResult(this, cutOffPercent, minLapTimeSec, bForceCombineAllResults);
        }
    }
    #endregion

}
