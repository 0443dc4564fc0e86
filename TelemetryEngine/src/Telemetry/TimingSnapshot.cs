/*
 * A flat, per-driver timing row, filled by Telemetry.GetTimingSnapshot from a driver's current,
 * last and best lap. Its string fields are set to empty rather than null.
 */
namespace TelemetryEngine.Telemetry
{
	public class TimingSnapshot
	{
		public int Position { get; set; }
		public string DriverName { get; set; }
		public string CarName { get; set; }
		public string CarClassName { get; set; }
		public int Lap { get; set; }
		/// <summary>
		/// Lap is the lap in progress, so lap 5 means 4 completed. Lap 1 or below counts as 0.
		/// </summary>
		public int LapsCompleted { get => (this.Lap <= 1) ? 0 : this.Lap - 1; }
		public byte Sector { get; set; }
		public decimal LastLapTime { get; set; }
		public decimal LastSector1 { get; set; }
		public decimal LastSector2 { get; set; }
		public decimal LastSector3 { get; set; }
		public decimal FastestLapTime { get; set; }
		public int FastestLapNum { get; set; }
		public string TyreSymbol { get; set; } = string.Empty;
	}
}
