namespace TelemetryEngine.Tuning
{
	/// <summary>
	/// This enum and the ones after it rely on their explicit numbering, so changing a value
	/// changes what stored or compared numbers mean.
	/// </summary>
	public enum TractionDirection
	{
		None = 0,
		StraightLine_Acceleration = 1,
		StraightLine_Braking = 2,
		LeftTurn = 3,
		RightTurn = 4
	}

	public enum TractionZone
	{
		DeadZone = 0,
		Accelerating = 1,
		Braking = 2,
		CornerEntry = 3,
		MidCorner = 4,
		CornerExit = 5
	}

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
