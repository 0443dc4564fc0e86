/*
 * Formats second counts as clock-style strings, dropping the hour and minute fields while they are
 * zero. For example, 83.5 gives "1:23.500" and 5.25 gives "5.250".
 */
namespace TelemetryEngine.Extensions
{
	public static class ValueExtensions
	{
		public static string ToLapTimeString(this decimal lapTime)
		{
			// Zero or negative lap times mean no time is set, so they render as an empty string.
			if (lapTime <= 0m)
				return string.Empty;

			System.TimeSpan ts = System.TimeSpan.FromSeconds((double)lapTime);

			if ((int)ts.TotalHours > 0)
				return ts.ToString(@"h\:mm\:ss\.fff");
			else if ((int)ts.TotalMinutes > 0)
				return ts.ToString(@"m\:ss\.fff");
			return ts.ToString(@"s\.fff");
		}

		public static string ToGapTimeString(this decimal gapTime)
		{
			// Unlike lap times, zero is kept, so a zero gap renders as "+0.000".
			if (gapTime < 0m)
				return string.Empty;

			System.TimeSpan ts = System.TimeSpan.FromSeconds((double)gapTime);
			string prefix = gapTime < 0m ? "-" : "+";

			if ((int)ts.TotalHours > 0)
				return prefix + ts.ToString(@"h\:mm\:ss\.fff");
			else if ((int)ts.TotalMinutes > 0)
				return prefix + ts.ToString(@"m\:ss\.fff");
			return prefix + ts.ToString(@"s\.fff");
		}
	}
}
