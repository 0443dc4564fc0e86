/*
 * Two enumerations of spring and slip sources with explicit numeric values.
 */
namespace TelemetryEngine.Tuning
{
	public enum TuningSpringSources
	{
		All = 0,
		NoRumble = 1
	}

	public enum TuningSlipSources
	{
		Chassis = 0,
		Differential = 1,
		Driver = 2
	}
}
