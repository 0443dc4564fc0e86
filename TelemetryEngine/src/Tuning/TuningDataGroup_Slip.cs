/*
 * Holds one set of slip timings per slip source and deep-copies them as a group.
 */
namespace TelemetryEngine.Tuning
{
    public class TuningDataGroup_Slip
    {
        public TuningData_Slip Chassis { get; set; } = new TuningData_Slip();

        public TuningData_Slip Differential { get; set; } = new TuningData_Slip();

        public TuningData_Slip Driver { get; set; } = new TuningData_Slip();

        /// <summary>
        /// Each part is cloned, so changing the copy leaves this group's instances untouched.
        /// </summary>
        public object Clone()
        {
            return new TuningDataGroup_Slip
            {
                Chassis = (TuningData_Slip)Chassis.Clone(),
                Differential = (TuningData_Slip)Differential.Clone(),
                Driver = (TuningData_Slip)Driver.Clone()
            };
        }

        /// <summary>
        /// Returns the live instance, not a copy, and returns null for any source other than the
        /// three handled.
        /// </summary>
        public TuningData_Slip Get(TuningSlipSources slipSource)
        {
            if (slipSource == TuningSlipSources.Chassis)
                return Chassis;

            if (slipSource == TuningSlipSources.Differential)
                return Differential;

            if (slipSource == TuningSlipSources.Driver)
                return Driver;

            return null;
        }
    }
}
