/*
 * Holds the track smoothness slider state and turns a rating into a signed adjustment. Callers
 * supply a running average as a sum and a count. GetAvgSmoothnessRating reduces these to the
 * nearest half step, and CalculateTrackAdjustment clamps that average, or Smoothness_Rating, to
 * 0–4 and recentres it on zero.
 */
using Newtonsoft.Json;
using System;

namespace TuningEngine.Tune.Sliders
{
    public class TrackSmoothnessAdjustment
    {
        [JsonProperty("Class_Offset")]
        public int Class_Offset { get; set; }


        [JsonProperty("Smoothness_Rating")]
        public decimal Smoothness_Rating { get; set; }


        /// <summary>
        /// Stored in JSON as "HasAppliedForSuspension", not the property name, so renaming either
        /// side changes which key is read.
        /// </summary>
        [JsonProperty("HasAppliedForSuspension")]
        public bool HasBeenAppliedForSuspension { get; set; }


        [JsonProperty("AvgRating_Count")]
        public decimal AvgRating_Count { get; set; }


        [JsonProperty("AvgRating_Sum")]
        public decimal AvgRating_Sum { get; set; }


        /// <summary>
        /// Returns 0 while the count is zero or less, which also avoids dividing by zero. With sum
        /// 7 and count 3: 2.333, doubled 4.667, rounded to 5, halved to 2.5.
        /// </summary>
        public decimal GetAvgSmoothnessRating()
        {
            if (AvgRating_Count <= 0)
                return 0;

            decimal tRating = AvgRating_Sum / AvgRating_Count;

            // ROUND TO NEAREST 0.5
            tRating = Math.Round(tRating * 2, MidpointRounding.AwayFromZero) / 2;

            return tRating;
        }

        /// <summary>
        /// Returns 0 when no ratings have been counted, even if Smoothness_Rating is set. Otherwise
        /// the result lies between -2 and 2: a rating of 3.5 gives 1.5, and 5 clamps to 4 and gives
        /// 2.
        /// </summary>
        public decimal CalculateTrackAdjustment(bool bFromCurrentAverage = false)
        {
            if (AvgRating_Count <= 0)
                return 0;

            decimal tRating;
            if (bFromCurrentAverage)
                tRating = this.GetAvgSmoothnessRating();
            else
                tRating = this.Smoothness_Rating;

            if (tRating < 0)
                tRating = 0;

            if (tRating > 4)
                tRating = 4;

            tRating -= 2;

            return tRating;
        }



        public TrackSmoothnessAdjustment Clone()
        {
            return new TrackSmoothnessAdjustment()
            {
                Smoothness_Rating = Smoothness_Rating,
                Class_Offset = Class_Offset,
                AvgRating_Count = AvgRating_Count,
                AvgRating_Sum = AvgRating_Sum
            };
        }

        public string ToDebugString()
        {
            string rtnString = "TRACK SMOOTHNESS SLIDER\r\n";
            rtnString += string.Format("Class_Offset: {0}\r\n", Class_Offset);
            rtnString += string.Format("Smoothness_Rating: {0}\r\n", Smoothness_Rating);
            rtnString += string.Format("HasBeenAppliedForSuspension: {0}\r\n", HasBeenAppliedForSuspension);
            rtnString += string.Format("AvgRating_Count: {0}\r\n", AvgRating_Count);
            rtnString += string.Format("AvgRating_Sum: {0}\r\n", AvgRating_Sum);


            return rtnString;
        }
    }
}
