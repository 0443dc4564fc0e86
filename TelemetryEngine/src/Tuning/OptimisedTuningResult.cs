/*
 * Reduces per-lap tuning data held in a TuningResults to one set of figures. The parameterised
 * constructor runs four calculations, each filling its own properties. Spring and slip groups are
 * collected for every completed lap and ordered by lap time. Unless all results are forced
 * together, those groups are then trimmed to laps within a percentage of the fastest. Smoothness
 * ratings and the off-road spring-travel average are either pooled over every lap's raw samples or
 * taken from the lap with the shortest positive lap time. The parameterless constructor leaves
 * both lists empty and every figure at zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TelemetryEngine.Telemetry;

namespace TelemetryEngine.Tuning
{
    public class OptimisedTuningResult
    {
        #region Construction

        /// <summary>
        /// Filled only by the parameterised constructor, which leaves it sorted by chassis lap time
        /// with the fastest lap first.
        /// </summary>
        public List<TuningDataGroup_Slip> LapSlipDurations { get; set; } = new List<TuningDataGroup_Slip>();
        /// <summary>
        /// Filled only by the parameterised constructor, which leaves it sorted by the All group's
        /// lap time with the fastest lap first.
        /// </summary>
        public List<TuningDataGroup_Springs> LapSpringExtents { get; set; } = new List<TuningDataGroup_Springs>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _offroad_PeakSpringTravelAvg = 0M;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _trackSmoothnessRating_WeightedAvg = 0M;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _trackSmoothnessRating_PeakAvg = 0M;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _trackSmoothnessRating_OffroadWeightedAvg = 0M;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private decimal _trackSmoothnessRating_OffroadPeakAvg = 0M;

        public decimal Offroad_PeakSpringTravelAvg { get => _offroad_PeakSpringTravelAvg; set => _offroad_PeakSpringTravelAvg = value; }
        public decimal TrackSmoothnessRating_WeightedAvg { get => _trackSmoothnessRating_WeightedAvg; set => _trackSmoothnessRating_WeightedAvg = value; }
        public decimal TrackSmoothnessRating_PeakAvg { get => _trackSmoothnessRating_PeakAvg; set => _trackSmoothnessRating_PeakAvg = value; }
        public decimal TrackSmoothnessRating_OffroadWeightedAvg { get => _trackSmoothnessRating_OffroadWeightedAvg; set => _trackSmoothnessRating_OffroadWeightedAvg = value; }
        public decimal TrackSmoothnessRating_OffroadPeakAvg { get => _trackSmoothnessRating_OffroadPeakAvg; set => _trackSmoothnessRating_OffroadPeakAvg = value; }

        public OptimisedTuningResult()
        {
        }

        /// <summary>
        /// cutOffPercent is a percentage, so the default 1.5 keeps laps up to 1.5% slower than the
        /// fastest. minLapTimeSec removes shorter laps before that limit is applied.
        /// bForceCombineAllResults keeps every lap with a positive time and switches the smoothness
        /// and off-road figures to pooled samples.
        /// </summary>
        public OptimisedTuningResult(TuningResults tuningResults, decimal cutOffPercent = 1.5M, decimal minLapTimeSec = 0M, bool bForceCombineAllResults = false)
        {
            // Each call writes its own properties and only reads tuningResults, so the order of
            // the four calls does not change the result.
            CalculateOptimisedResults_Springs(tuningResults, cutOffPercent, minLapTimeSec, bForceCombineAllResults);
            CalculateOptimisedResults_Slip(tuningResults, cutOffPercent, minLapTimeSec, bForceCombineAllResults);
            CalculateOptimisedResults_TrackSmoothnessRating(tuningResults, cutOffPercent, minLapTimeSec, bForceCombineAllResults);
            CalculateOptimisedResults_OffroadPeakSpringTravelAvg(tuningResults, cutOffPercent, minLapTimeSec, bForceCombineAllResults);
        }

        private void CalculateOptimisedResults_Springs(TuningResults tuningResults, decimal cutOffPercent, decimal minLapTimeSec, bool bForceCombineAllResults)
        {
            // Laps are read from 1 up to and including MaxCompletedLapNumber, so lap 0 is not
            // included.
            for (int lap = 1; lap <= tuningResults.MaxCompletedLapNumber; lap++)
            {
                var lapResult = tuningResults.Springs.SpringsGroupForLap(lap);
                // A lap is left out when it has no positive time or is shorter than minLapTimeSec;
                // with minLapTimeSec at 0, only the first test can drop a lap.
                if (lapResult.All.LapTime <= 0 || lapResult.All.LapTime < minLapTimeSec)
                    continue;

                LapSpringExtents.Add(lapResult);
            }

            // With no laps collected the list stays empty, and the cut-off below, which calls
            // First(), is not reached.
            if (LapSpringExtents.Count == 0)
                return;

            //Order by duration to figure out how many results lie within our threshold
            LapSpringExtents = LapSpringExtents.OrderBy(e => e.All.LapTime).ToList();

            // Forced combining keeps every collected lap, sorted but not trimmed.
            if (bForceCombineAllResults)
                return;

            TuningDataGroup_Springs fastestLap = LapSpringExtents.First();
            // Example: a fastest lap of 80 s with cutOffPercent 1.5 gives 80 × 1.015 = 81.2 s. An
            // 81.1 s lap is kept and an 81.3 s lap is dropped.
            decimal cutOffLapTime = (fastestLap.All.LapTime * (1M + (cutOffPercent / 100M)));

            LapSpringExtents = LapSpringExtents.Where(e => e.All.LapTime <= cutOffLapTime).ToList();
        }

        /// <summary>
        /// Same steps as the springs pass, but lap times are read from the chassis slip group.
        /// </summary>
        private void CalculateOptimisedResults_Slip(TuningResults tuningResults, decimal cutOffPercent, decimal minLapTimeSec, bool bForceCombineAllResults)
        {
            for (int lap = 1; lap <= tuningResults.MaxCompletedLapNumber; lap++)
            {
                var lapResult = tuningResults.SlipValuesGroupForLap(lap);
                if (lapResult.Chassis.LapTime <= 0 || lapResult.Chassis.LapTime < minLapTimeSec)
                    continue;

                LapSlipDurations.Add(lapResult);
            }

            if (LapSlipDurations.Count == 0)
                return;

            //Order by duration to figure out how many results lie within our threshold
            LapSlipDurations = LapSlipDurations.OrderBy(e => e.Chassis.LapTime).ToList();

            if (bForceCombineAllResults)
                return;

            // After sorting, the first entry is the fastest lap, and the limit is scaled from its
            // chassis time in the same way as for springs.
            TuningDataGroup_Slip fastestLap = LapSlipDurations.First();
            decimal cutOffLapTime = (fastestLap.Chassis.LapTime * (1M + (cutOffPercent / 100M)));

            LapSlipDurations = LapSlipDurations.Where(e => e.Chassis.LapTime <= cutOffLapTime).ToList();
        }

        private void CalculateOptimisedResults_TrackSmoothnessRating(TuningResults tuningResults, decimal cutOffPercent, decimal minLapTimeSec, bool bForceCombineAllResults)
        {
            // Forced mode joins every lap's oscillation counts into one list and takes all four
            // ratings from a TrackSmoothnessHelper built on that pooled history.
            if (bForceCombineAllResults)
            {
                var historyAll = new List<int>();
                foreach(var h in tuningResults.OscillationsResults)
                {
                    historyAll.AddRange(h.Value);
                }

                var summedOscillations = new TrackSmoothnessHelper(historyAll);
                TrackSmoothnessRating_PeakAvg = summedOscillations.SmoothnessRating_PeakAvg;
                TrackSmoothnessRating_WeightedAvg = summedOscillations.SmoothnessRating_WeightedAvg;
                TrackSmoothnessRating_OffroadPeakAvg = summedOscillations.SmoothnessRating_OffroadPeakAvg;
                TrackSmoothnessRating_OffroadWeightedAvg = summedOscillations.SmoothnessRating_OffroadWeightedAvg;
            }
            else
            {
                // Otherwise the lap with the shortest positive lap time supplies its stored
                // ratings. If no lap qualifies, FirstOrDefault yields a default pair whose Value
                // is null, and each rating falls back to 0.
                var shortestLap = tuningResults.TrackSmoothnessRatings.Where(e => e.Value.LapTime > 0).OrderBy(e => e.Value.LapTime).FirstOrDefault();
                TrackSmoothnessRating_PeakAvg = shortestLap.Value == null ? 0M : shortestLap.Value.Rating_PeakAvg;
                TrackSmoothnessRating_WeightedAvg = shortestLap.Value == null ? 0M : shortestLap.Value.Rating_WeightedAvg;
                TrackSmoothnessRating_OffroadPeakAvg = shortestLap.Value == null ? 0M : shortestLap.Value.Rating_OffroadPeakAvg;
                TrackSmoothnessRating_OffroadWeightedAvg = shortestLap.Value == null ? 0M : shortestLap.Value.Rating_OffroadWeightedAvg;
            }
        }

        private void CalculateOptimisedResults_OffroadPeakSpringTravelAvg(TuningResults tuningResults, decimal cutOffPercent, decimal minLapTimeSec, bool bForceCombineAllResults)
        {
            //IF no valid on-road, combine all off-road for the avg reported - for calcs below
            if (bForceCombineAllResults)
            {
                var all = new List<float>();
                foreach(var lap in tuningResults.OffroadSpringTravelResults)
                {
                    all.AddRange(lap.Value);
                }

                // An empty pool leaves the average unchanged, which is 0 after construction.
                // Example: samples 0.2, 0.35 and 0.4 sum to 0.95; divided by 3 that is 0.3166…,
                // which rounds to 0.32.
                if (all.Count > 0)
                    Offroad_PeakSpringTravelAvg = (decimal)Math.Round((double)(all.Sum() / all.Count()), 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                //Since we only care about the shortest lap for on-road time, we just use the shortest lap the tuningresults finished here
                var shortestLap = tuningResults.OffroadExtents.Where(e => e.Value.LapTime > 0).OrderBy(e => e.Value.LapTime).FirstOrDefault();
                // Uses the stored average of the lap with the shortest positive lap time, or 0
                // when no lap qualifies.
                Offroad_PeakSpringTravelAvg = shortestLap.Value == null ? 0M : shortestLap.Value.PeakSpringTravelAvg;
            }
        }

        #endregion //Construction
    }
}
