/*
 * Keeps two spring data sets side by side, one named All and one NoRumble, with a deep Clone and a
 * lookup by source.
 */
namespace TelemetryEngine.Tuning
{
    public class TuningDataGroup_Springs
    {
        public TuningData_Springs All { get; set; } = new TuningData_Springs();

        public TuningData_Springs NoRumble { get; set; } = new TuningData_Springs();

        public object Clone()
        {
            return new TuningDataGroup_Springs
            {
                All = (TuningData_Springs)All.Clone(),
                NoRumble = (TuningData_Springs)NoRumble.Clone()
            };
        }

        /// <summary>
        /// Returns the stored instance itself; an unmatched source gives null.
        /// </summary>
        public TuningData_Springs Get(TuningSpringSources springSource)
        {
            if (springSource == TuningSpringSources.All)
                return All;

            if (springSource == TuningSpringSources.NoRumble)
                return NoRumble;

            return null;
        }
    }
}
