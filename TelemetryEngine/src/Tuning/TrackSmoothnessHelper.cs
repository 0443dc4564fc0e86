/*
 * Scores track smoothness from per-sector oscillation counts, all inside the constructor. Each
 * count is rescaled to a percentage of the spread between the smallest and largest count. The
 * percentages are tallied into twenty 5-point buckets, and each bucket's share of sectors feeds
 * four ratings snapped to the nearest 0.5. The off-road ratings repeat the work without the two
 * lowest buckets. Callers read the results from the properties afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelemetryEngine.Tuning
{
    public class TrackSmoothnessHelper
    {
        public List<OscValue> Oscillations { get; private set; }
        /// <summary>
        /// Created at declaration, so it is an empty list, not null, after an early return for
        /// fewer than four counts; Oscillations stays null in that case.
        /// </summary>
        public List<OscStats> OscillationStats = new List<OscStats>();
        public int OscillationRange { get; private set; } = 0;
        public int TotalRecordedSectors { get; private set; } = 0;

        public decimal SmoothnessRating_WeightedAvg { get; private set; } = 0;
        public decimal SmoothnessRating_PeakAvg { get; private set; } = 0;
        public decimal SmoothnessRating_OffroadWeightedAvg { get; private set; } = 0;
        public decimal SmoothnessRating_OffroadPeakAvg { get; private set; } = 0;

        public TrackSmoothnessHelper(List<int> oscillationCounts)
        {
            if (oscillationCounts.Count < 4)   // Need length of at least 20%
                return;

            {
                decimal minCount = oscillationCounts.Min();
                decimal maxCount = oscillationCounts.Max();
                OscillationRange = (int)(maxCount - minCount);
                // Counts 10, 20, 30, 40 give range 30 and percentages 0, 33.33, 66.67 and 100.
                // When all counts are equal the range is 0, and every percentage is set to 0
                // instead of dividing.
                Oscillations = oscillationCounts.Select(e => new OscValue { Count = e, ZeroedCount = (int)(e - minCount), Percentage = OscillationRange <= 0 ? 0 : ((e - minCount) / OscillationRange) * 100 }).ToList();
            }

            TotalRecordedSectors = Oscillations.Count;
            int offroadTotalPctLapInRange = 0;
            decimal offroadSumPctTimesRating = 0;
            int totalPctLapInRange = 0;
            decimal SumPctTimesRating = 0;
            // Bucket bounds 5 to 100 give ratings 0.5 to 10 in steps of 0.5.
            for (int i = 5; i <= 100; i += 5)
            {
                int valueCount;

                // Only the first bucket includes its lower end, so sectors at 0 percent land
                // there; every later bucket covers (i-5, i].
                if (i == 5)
                    valueCount = OscillationRange <= 0 ? 0 : Oscillations.Where(e => e.Percentage <= i).Count();
                else
                    valueCount = OscillationRange <= 0 ? 0 : Oscillations.Where(e => e.Percentage > i - 5 && e.Percentage <= i).Count();

                OscStats stat = new OscStats
                {
                    FrequencyCount = valueCount,
                    PctLapInRange = TotalRecordedSectors <= 0 ? 0 : (int)decimal.Round(((decimal)valueCount / TotalRecordedSectors) * 100),
                    Rating = (decimal)i / 10
                };

                OscillationStats.Add(stat);

                totalPctLapInRange += stat.PctLapInRange;
                SumPctTimesRating += stat.Rating * stat.PctLapInRange;
                if (i > 10)
                {
                    offroadTotalPctLapInRange += stat.PctLapInRange;
                    offroadSumPctTimesRating += stat.Rating * stat.PctLapInRange;
                }
            }

            // Doubling, rounding away from zero and halving snaps the mean to 0.5. In the example,
            // shares of 25 at ratings 0.5, 3.5, 7 and 10 give 5.25; doubled that is 10.5, which
            // rounds to 11, so the rating is 5.5.
            if (totalPctLapInRange > 0)
                SmoothnessRating_WeightedAvg= decimal.Round((SumPctTimesRating / totalPctLapInRange) * 2, MidpointRounding.AwayFromZero) / 2;

            // Without the two lowest buckets the example gives 512.5/75 ≈ 6.83, which snaps to 7.
            if (offroadTotalPctLapInRange > 0)
                SmoothnessRating_OffroadWeightedAvg = decimal.Round((offroadSumPctTimesRating / offroadTotalPctLapInRange) * 2, MidpointRounding.AwayFromZero) / 2;

            if (TotalRecordedSectors > 0 && OscillationStats.Count > 0 && OscillationRange > 0)
            {
                int maxPeakPct = OscillationStats.OrderByDescending(e => e.PctLapInRange).First().PctLapInRange;    // Find the highest percentage peak.

                int peakCount = 0;
                decimal peakSum = 0;
                // All buckets tied for the largest share are averaged together. In the example all
                // four hold 25, so their mean of 5.25 snaps to 5.5.
                foreach (OscStats counter in OscillationStats.Where(e => e.PctLapInRange == maxPeakPct))
                {
                    peakCount++;
                    peakSum += counter.Rating;
                }

                if (peakCount > 0)
                    SmoothnessRating_PeakAvg = decimal.Round((peakSum / peakCount) * 2, MidpointRounding.AwayFromZero) / 2;


                // Now do it again, but find the highest off-road peak.
                maxPeakPct = OscillationStats.Where(e => e.Rating > 1).OrderByDescending(e => e.PctLapInRange).First().PctLapInRange;    // Find the highest percentage peak.

                int offRoadpeakCount = 0;
                decimal offRoadpeakSum = 0;
                foreach (OscStats counter in OscillationStats.Where(e => e.Rating > 1 && e.PctLapInRange == maxPeakPct))
                {
                    offRoadpeakCount++;
                    offRoadpeakSum += counter.Rating;
                }

                if (offRoadpeakCount > 0)
                    SmoothnessRating_OffroadPeakAvg = decimal.Round((offRoadpeakSum / offRoadpeakCount) * 2, MidpointRounding.AwayFromZero) / 2;
            }
        }

        public class OscValue
        {
            public int Count { get; set; }
            public int ZeroedCount { get; set; }
            public decimal Percentage { get; set; }
        }

        public class OscStats
        {
            public int FrequencyCount { get; set; }
            public int PctLapInRange { get; set; }
            public decimal Rating { get; set; }
        }
    }
}
