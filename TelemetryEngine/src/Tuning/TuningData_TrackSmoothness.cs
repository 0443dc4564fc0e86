/*
 * Holds four smoothness ratings and a lap time as plain settable values; Clone returns a typed
 * copy made field by field.
 */
namespace TelemetryEngine.Tuning
{
    public class TuningData_TrackSmoothness
    {
        public decimal Rating_WeightedAvg { get; set; }

        public decimal Rating_PeakAvg { get; set; }

        public decimal Rating_OffroadWeightedAvg { get; set; }

        public decimal Rating_OffroadPeakAvg { get; set; }

        public decimal LapTime { get; set; }

        /// <summary>
        /// Every member is a decimal, so the copy is fully independent of the original.
        /// </summary>
        public TuningData_TrackSmoothness Clone()
        {
            return new TuningData_TrackSmoothness
            {
                Rating_PeakAvg = Rating_PeakAvg,
                Rating_WeightedAvg = Rating_WeightedAvg,
                Rating_OffroadPeakAvg = Rating_OffroadPeakAvg,
                Rating_OffroadWeightedAvg = Rating_OffroadWeightedAvg,
                LapTime = LapTime
            };
        }
    }
}
