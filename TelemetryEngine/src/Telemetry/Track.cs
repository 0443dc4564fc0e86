/*
 * Describes the track and its variation, plus its length. Clone returns a new instance with all
 * five properties copied.
 */
using TelemetryEngine.Tuning;

namespace TelemetryEngine.Telemetry
{
	public class Track : System.ICloneable
	{
		public string TrackID { get; set; } = string.Empty;
		public string VariationID { get; set; } = string.Empty;
		public string TrackName { get; set; } = string.Empty;
		public string VariationName { get; set; } = string.Empty;
		/// <summary>
		/// Telemetry.UpdateRaceSplits truncates this to int as the last split index to clear when a
		/// driver wraps onto a new lap.
		/// </summary>
		public decimal TrackLength { get; set; }

		public object Clone()
		{
			return new Track()
			{
				TrackID = this.TrackID,
				TrackLength = this.TrackLength,
				TrackName = this.TrackName,
				VariationID = this.VariationID,
				VariationName = this.VariationName
			};
		}
	}
}
