/*
 * Collects spring-travel statistics for the player's car, grouped by lap and by traction zone, in
 * two variants: All takes every sample, and NoRumble takes only samples where no tyre is on a
 * rumble strip. Update runs once per telemetry sample. It records each lap's spring-travel
 * extents, tyre pressures and rising-edge counts of springs reaching their travel limit, and it
 * feeds the same values into session-wide min/max groups. UpdateForLapChange runs once when a lap
 * ends; it folds that lap into running averages and keeps the fastest lap's group. Between samples
 * the class keeps the previous at-limit state per corner, so a limit hit is counted once rather
 * than on every sample.
 */
using System;
using System.Collections.Generic;
using TelemetryEngine.Extensions;
using TelemetryEngine.Telemetry;

namespace TelemetryEngine.Tuning
{
    public class TuningResults_Springs : ICloneable
    {
        #region Private Vars

        /// <summary>
        /// Maps a lap number to that lap's group. Entries are created on demand by
        /// SpringsGroupForLap.
        /// </summary>
        private Dictionary<int, TuningDataGroup_Springs> _lapSpringExtents = new Dictionary<int, TuningDataGroup_Springs>();
        private TuningDataGroup_Springs                  _minMaxSpringValues = new TuningDataGroup_Springs();
        private TuningDataGroup_Springs                  _avgSpringValues    = new TuningDataGroup_Springs();
        private TuningDataGroup_Springs                  _fastestSpringValues= new TuningDataGroup_Springs();
        /// <summary>
        /// When true, lap 1 is left out of the running averages, although it can still become the
        /// fastest lap.
        /// </summary>
        private bool                                     _bExcludFirstLapFromAvg = true;

        /// <summary>
        /// At-limit state of each corner from the previous All-variant sample, compared with the
        /// current sample so that only a change from false to true is counted.
        /// </summary>
        private bool _lastTravelLimitsHitFL = false;
        private bool _lastTravelLimitsHitFR = false;
        private bool _lastTravelLimitsHitRL = false;
        private bool _lastTravelLimitsHitRR = false;

        /// <summary>
        /// Same as above for the NoRumble variant. These are only written when the NoRumble pass
        /// runs, so they keep their values while any tyre is on a rumble strip.
        /// </summary>
        private bool _lastTravelLimitsNoRumbleHitFL = false;
        private bool _lastTravelLimitsNoRumbleHitFR = false;
        private bool _lastTravelLimitsNoRumbleHitRL = false;
        private bool _lastTravelLimitsNoRumbleHitRR = false;

        #endregion
        #region Constructor Methods

        public TuningResults_Springs()
        {
        }

        #endregion

        /// <summary>
        /// Get-or-create lookup: any int is accepted as a lap number, and even a read adds an empty
        /// group for a lap not seen before.
        /// </summary>
        public TuningDataGroup_Springs SpringsGroupForLap(int lapNum)
        {
            // Ensure we have an entry
            if (!_lapSpringExtents.ContainsKey(lapNum))
                _lapSpringExtents.Add(lapNum, new TuningDataGroup_Springs());

            return _lapSpringExtents[lapNum];
        }

        /// <summary>
        /// These return the live groups, not copies, so a caller that changes them changes this
        /// object's statistics.
        /// </summary>
        public TuningDataGroup_Springs SpringExtents  { get { return _minMaxSpringValues; } }
        public TuningDataGroup_Springs SpringAverages { get { return _avgSpringValues; } }
        public TuningDataGroup_Springs SpringFastest  { get { return _fastestSpringValues; } }

        /// <summary>
        /// Builds a copy that shares no groups with this one: each summary group is cloned, and the
        /// lap dictionary is rebuilt with cloned values. The first-lap exclusion flag and the
        /// previous-sample limit flags are not copied, so the clone starts from their defaults
        /// (true and false).
        /// </summary>
        public object Clone()
        {
            TuningResults_Springs c = new TuningResults_Springs()
            {
                _avgSpringValues = (TuningDataGroup_Springs)_avgSpringValues.Clone(),
                _fastestSpringValues = (TuningDataGroup_Springs)_fastestSpringValues.Clone(),
                _lapSpringExtents = new Dictionary<int, TuningDataGroup_Springs>(),
                _minMaxSpringValues = (TuningDataGroup_Springs)_minMaxSpringValues.Clone(),
            };

            foreach (KeyValuePair<int, TuningDataGroup_Springs> pair in _lapSpringExtents)
                c._lapSpringExtents.Add(pair.Key, pair.Value.Clone() as TuningDataGroup_Springs);

            return c;
        }

        /// <summary>
        /// Running mean per value: new = (old × (samples − 1) + latest) / samples. For example, an
        /// average of 0.4 over two laps and a new lap at 0.7 with samples 3 gives (0.8 + 0.7) / 3 =
        /// 0.5. With samples 1 the result is just the latest value. With samples 0 the float
        /// division gives infinity or NaN instead of throwing.
        /// </summary>
        private void UpdateAvgSpringStats(int samples, TuningData_SpringExtents source, TuningData_SpringExtents stats)
        {
            float fIFMinValue = (stats.IF_SpringMin * (samples - 1) + source.IF_SpringMin) / samples;
            float fIFMaxValue = (stats.IF_SpringMax * (samples - 1) + source.IF_SpringMax) / samples;
            float fIRMinValue = (stats.IR_SpringMin * (samples - 1) + source.IR_SpringMin) / samples;
            float fIRMaxValue = (stats.IR_SpringMax * (samples - 1) + source.IR_SpringMax) / samples;

            float fOFMinValue = (stats.OF_SpringMin * (samples - 1) + source.OF_SpringMin) / samples;
            float fOFMaxValue = (stats.OF_SpringMax * (samples - 1) + source.OF_SpringMax) / samples;
            float fORMinValue = (stats.OR_SpringMin * (samples - 1) + source.OR_SpringMin) / samples;
            float fORMaxValue = (stats.OR_SpringMax * (samples - 1) + source.OR_SpringMax) / samples;

            stats.Set(fIFMinValue, fIFMaxValue, fIRMinValue, fIRMaxValue, fOFMinValue, fOFMaxValue, fORMinValue, fORMaxValue);
        }

        /// <summary>
        /// Call once when a lap ends, with the number of the finished lap and the number of laps
        /// averaged so far including it, so the running averages count each lap once.
        /// </summary>
        public void UpdateForLapChange(Telemetry.Telemetry telemetry, int lastLapNumber, int averagedLapCount)
        {
            // Creates an empty group if Update never recorded anything for this lap.
            var lastLapData = SpringsGroupForLap(lastLapNumber);

            // Pass 0 handles the All variant and pass 1 the NoRumble variant, each paired with its
            // own lap data, averages and fastest group.
            for (int i = 0; i < 2; i++)
            {
                var data         = (i == 0) ? lastLapData.All                   : lastLapData.NoRumble;
                var stats        = (i == 0) ? _avgSpringValues.All              : _avgSpringValues.NoRumble;
                var bestLapStats = (i == 0) ? _fastestSpringValues.All          : _fastestSpringValues.NoRumble;

                // Update lap time
                if (telemetry.Player.LastLap != null) { data.LapTime = telemetry.Player.LastLap.LapTime; }
                
                // With the exclusion on, only laps numbered 2 or higher are averaged. The
                // averagedLapCount passed in must count only laps that got through this gate. For
                // example, lap 2 is then the first averaged lap with samples 1, so the averages
                // become exactly lap 2's values.
                if (lastLapNumber >= ((_bExcludFirstLapFromAvg == true) ? 2 : 1))
                {
                    // The sample count is the number of laps averaged so far, not the lap number.
                    int samples = averagedLapCount;

                    UpdateAvgSpringStats(samples, data.Acceleration, stats.Acceleration);
                    UpdateAvgSpringStats(samples, data.Braking        , stats.Braking);
                    UpdateAvgSpringStats(samples, data.CornerEntry    , stats.CornerEntry);
                    UpdateAvgSpringStats(samples, data.CornerExit     , stats.CornerExit);
                    UpdateAvgSpringStats(samples, data.MidCorner      , stats.MidCorner);

                    // The lap time is averaged with the same running-mean formula as the spring
                    // values.
                    stats.LapTime = (stats.LapTime * (samples - 1) + data.LapTime) / samples;
                }

                // Check for fastest
                if (bestLapStats.LapTime == 0 || data.LapTime < bestLapStats.LapTime)
                {
                    // A fastest lap time of 0 means none is recorded yet, so the first lap checked
                    // (lap 1 included) is taken. After that a lap only replaces it if it is
                    // strictly faster, so a tie keeps the earlier lap.
                    if (i == 0) _fastestSpringValues.All = data; else _fastestSpringValues.NoRumble = data;
                }
            }
        }

        /// <summary>
        /// Called for each telemetry sample. The lap group is chosen by player.CurrentLapNum, while
        /// the lap time comes from telemetry.Player.CurrentLap.
        /// </summary>
        public void Update(Telemetry.Telemetry telemetry, Driver player, TractionZone tractionZone, TractionDirection tractionDirection)
        {
            var lapData = SpringsGroupForLap(player.CurrentLapNum);

            for (int i = 0; i < 2; i++)
            {
                // Skip the NoRumble pass while any tyre is on a rumble strip
                if (i == 1 && (telemetry.Car.FrontLeft.FM7_IsOnRumbleStrip == true || 
                               telemetry.Car.FrontRight.FM7_IsOnRumbleStrip== true ||
                               telemetry.Car.RearLeft.FM7_IsOnRumbleStrip  == true ||
                               telemetry.Car.RearRight.FM7_IsOnRumbleStrip == true))
                {
                    // Skipping this pass also leaves the NoRumble previous-limit flags untouched.
                    // When the car leaves the strip, edges are therefore detected against the
                    // state from before it.
                    continue;
                }

                var data      = (i == 0) ? lapData.All                : lapData.NoRumble;
                var minMaxGroup = (i == 0) ? _minMaxSpringValues.All    : _minMaxSpringValues.NoRumble;

                // Overwritten on every sample, so it holds the latest running lap time, or 0 while
                // there is no current lap.
                data.LapTime = (telemetry.Player.CurrentLap == null) ? 0 : telemetry.Player.CurrentLap.LapTime;

                // A travel ratio of 1 means the spring is fully compressed, so anything at or
                // above 0.995 is treated as at the limit.
                float fTravelLimitRatio = 0.995f;

                bool   bFLIsAtTravelLimit = (telemetry.Car.FrontLeft.FM7_SpringTravelRatio  >= fTravelLimitRatio) ? true : false;
                bool   bFRIsAtTravelLimit = (telemetry.Car.FrontRight.FM7_SpringTravelRatio >= fTravelLimitRatio) ? true : false;
                bool   bRLIsAtTravelLimit = (telemetry.Car.RearLeft.FM7_SpringTravelRatio   >= fTravelLimitRatio) ? true : false;
                bool   bRRIsAtTravelLimit = (telemetry.Car.RearRight.FM7_SpringTravelRatio  >= fTravelLimitRatio) ? true : false;

                // Each corner's pressure is converted from kPa to PSI and rounded to one decimal
                // before being recorded, whatever the traction zone.
                data.Pressures.Update((float)Math.Round(telemetry.Car.FrontLeft.TyrePressureKPA.KPaToPSI(), 1),
                                      (float)Math.Round(telemetry.Car.FrontRight.TyrePressureKPA.KPaToPSI(),1),
                                      (float)Math.Round(telemetry.Car.RearLeft.TyrePressureKPA.KPaToPSI(), 1),
                                      (float)Math.Round(telemetry.Car.RearRight.TyrePressureKPA.KPaToPSI(),1));

                var dataSpringExtents = data.SpringsForTractionZone(tractionZone);
                // This returns from the whole method, not only this pass. If it happens on pass 0,
                // the NoRumble pass and both sets of flag updates are skipped for this sample.
                if (dataSpringExtents == null)
                    return;

                // For any traction direction not handled below, these stay 0, no limit hits are
                // counted, and the zeros are still passed to the extents updates.
                float IF_SpringValue = 0.0f;
                float IR_SpringValue = 0.0f;
                float OF_SpringValue = 0.0f;
                float OR_SpringValue = 0.0f;

                // The previous flags are read by corner in the order FL, FR, RL, RR, even though
                // the local names use inner/outer front/rear.
                bool Last_IF_SpringTravelLimitRatioReached = (i == 0) ? _lastTravelLimitsHitFL : _lastTravelLimitsNoRumbleHitFL;
                bool Last_IR_SpringTravelLimitRatioReached = (i == 0) ? _lastTravelLimitsHitFR : _lastTravelLimitsNoRumbleHitFR;
                bool Last_OF_SpringTravelLimitRatioReached = (i == 0) ? _lastTravelLimitsHitRL : _lastTravelLimitsNoRumbleHitRL;
                bool Last_OR_SpringTravelLimitRatioReached = (i == 0) ? _lastTravelLimitsHitRR : _lastTravelLimitsNoRumbleHitRR;

                if (tractionDirection == TractionDirection.LeftTurn)
                {
                    // For a left turn, IF takes front-right, IR takes front-left, OF takes
                    // rear-left and OR takes rear-right.
                    IF_SpringValue = telemetry.Car.FrontRight.FM7_SpringTravelRatio;
                    IR_SpringValue = telemetry.Car.FrontLeft.FM7_SpringTravelRatio;
                    OF_SpringValue = telemetry.Car.RearLeft.FM7_SpringTravelRatio;
                    OR_SpringValue = telemetry.Car.RearRight.FM7_SpringTravelRatio;

                    // Each counter goes up by 1 only when the corner is at the limit now and was
                    // not at the previous sample; a spring held at the limit over many samples
                    // counts once. The corners are paired with the counters exactly as written.
                    data.OF_TravelLimitReached += (Last_IR_SpringTravelLimitRatioReached == false && bFRIsAtTravelLimit == true) ? 1 : 0;
                    data.IF_TravelLimitReached += (Last_IF_SpringTravelLimitRatioReached == false && bFLIsAtTravelLimit == true) ? 1 : 0;
                    data.IR_TravelLimitReached += (Last_OF_SpringTravelLimitRatioReached == false && bRLIsAtTravelLimit == true) ? 1 : 0;
                    data.OR_TravelLimitReached += (Last_OR_SpringTravelLimitRatioReached == false && bRRIsAtTravelLimit == true) ? 1 : 0;
                }
                // This is a separate if, not an else-if, so after a left turn the conditions are
                // tested again, but neither branch matches.
                if (tractionDirection == TractionDirection.RightTurn)
                {
                    // Right turns and both straight-line directions use the same mapping: IF is
                    // front-left, IR front-right, OF rear-right and OR rear-left.
                    IF_SpringValue = telemetry.Car.FrontLeft.FM7_SpringTravelRatio;
                    IR_SpringValue = telemetry.Car.FrontRight.FM7_SpringTravelRatio;
                    OF_SpringValue = telemetry.Car.RearRight.FM7_SpringTravelRatio;
                    OR_SpringValue = telemetry.Car.RearLeft.FM7_SpringTravelRatio;

                    data.OF_TravelLimitReached += (Last_IF_SpringTravelLimitRatioReached == false && bFLIsAtTravelLimit == true) ? 1 : 0;
                    data.IF_TravelLimitReached += (Last_IR_SpringTravelLimitRatioReached == false && bFRIsAtTravelLimit == true) ? 1 : 0;
                    data.IR_TravelLimitReached += (Last_OR_SpringTravelLimitRatioReached == false && bRRIsAtTravelLimit == true) ? 1 : 0;
                    data.OR_TravelLimitReached += (Last_OF_SpringTravelLimitRatioReached == false && bRLIsAtTravelLimit == true) ? 1 : 0;
                }
                else if (tractionDirection == TractionDirection.StraightLine_Acceleration ||
                         tractionDirection == TractionDirection.StraightLine_Braking)
                {
                    IF_SpringValue = telemetry.Car.FrontLeft.FM7_SpringTravelRatio;
                    IR_SpringValue = telemetry.Car.FrontRight.FM7_SpringTravelRatio;
                    OF_SpringValue = telemetry.Car.RearRight.FM7_SpringTravelRatio;
                    OR_SpringValue = telemetry.Car.RearLeft.FM7_SpringTravelRatio;

                    data.OF_TravelLimitReached += (Last_IF_SpringTravelLimitRatioReached == false && bFLIsAtTravelLimit == true) ? 1 : 0;
                    data.IF_TravelLimitReached += (Last_IR_SpringTravelLimitRatioReached == false && bFRIsAtTravelLimit == true) ? 1 : 0;
                    data.IR_TravelLimitReached += (Last_OR_SpringTravelLimitRatioReached == false && bRRIsAtTravelLimit == true) ? 1 : 0;
                    data.OR_TravelLimitReached += (Last_OF_SpringTravelLimitRatioReached == false && bRLIsAtTravelLimit == true) ? 1 : 0;
                }

                // Update 
                dataSpringExtents.Update(IF_SpringValue, IR_SpringValue, OF_SpringValue, OR_SpringValue);
                // The same four values also update the session-wide min/max group for this zone.
                // Unlike the per-lap lookup above, this lookup result is not checked for null.
                minMaxGroup.SpringsForTractionZone(tractionZone).Update(IF_SpringValue, IR_SpringValue, OF_SpringValue, OR_SpringValue);

                // Check Hard Braking & Acceleration
                if (tractionDirection == TractionDirection.StraightLine_Acceleration && telemetry.Car.ThrottlePct >= 50)
                {
                    // A sample counts as hard acceleration only on a straight with throttle at 50%
                    // or more; 49.9% does not count. Hard braking below uses the same rule with
                    // brake pedal.
                    data.HardAcceleration.Update(IF_SpringValue, IR_SpringValue, OF_SpringValue, OR_SpringValue);
                    minMaxGroup.HardAcceleration.Update(IF_SpringValue, IR_SpringValue, OF_SpringValue, OR_SpringValue);
                }
                else if (tractionDirection == TractionDirection.StraightLine_Braking && telemetry.Car.BrakePct >= 50)
                {
                    data.HardBraking.Update(IF_SpringValue, IR_SpringValue, OF_SpringValue, OR_SpringValue);
                    minMaxGroup.HardBraking.Update(IF_SpringValue, IR_SpringValue, OF_SpringValue, OR_SpringValue);
                }

                // The current flags are stored only after the counts above, so the next sample
                // compares against this one. Each variant keeps its own flags.
                if (i == 0)
                {
                    _lastTravelLimitsHitFL = bFLIsAtTravelLimit;
                    _lastTravelLimitsHitFR = bFRIsAtTravelLimit;
                    _lastTravelLimitsHitRL = bRLIsAtTravelLimit;
                    _lastTravelLimitsHitRR = bRRIsAtTravelLimit;
                }
                else
                {
                    _lastTravelLimitsNoRumbleHitFL = bFLIsAtTravelLimit;
                    _lastTravelLimitsNoRumbleHitFR = bFRIsAtTravelLimit;
                    _lastTravelLimitsNoRumbleHitRL = bRLIsAtTravelLimit;
                    _lastTravelLimitsNoRumbleHitRR = bRRIsAtTravelLimit;
                }
            }
        }

    }
}
