/*
 * Plain holder for a lap time and a peak spring-travel average; Clone returns a typed
 * field-by-field copy.
 */
namespace TelemetryEngine.Tuning
{
    public class TuningData_Offroad
    {
        public decimal LapTime { get; set; }

        public decimal PeakSpringTravelAvg { get; set; }

        public TuningData_Offroad Clone()
        {
            return new TuningData_Offroad
            {
                PeakSpringTravelAvg = PeakSpringTravelAvg,
                LapTime = LapTime
            };
        }
    }
}
