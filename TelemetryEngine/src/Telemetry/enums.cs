namespace TelemetryEngine.Telemetry
{
	/// <summary>
	/// The byte values set the exact numbering of each enum.
	/// </summary>
	public enum DriveTrainTypes : byte
	{
		Unknown = 0,
		FWD = 1,
		RWD = 2,
		AWD = 3,
	}

	public enum FlagReasons : byte
	{
		None = 0x00,
	}

	public enum Flags : byte
	{
		None = 0x00,
		Green = 0x01,
		Blue = 0x02,
		White = 0x03,
		Yellow = 0x04,
		DoubleYellow = 0x05,
		Black = 0x06, /*! Black flag */
		Checkered = 0x07, /*! Checkered */
		Red = 0x08,
	}

	public enum GameStates : byte
	{
		None = 0x00,
		Menu = 0x01,
		Playing = 0x02, /*! On track and able to control vehicles. */
		Paused = 0x03, /*! Game is paused. */
		Replay = 0x04,
	}

	public enum RaceStates : byte
	{
		None = 0x00,
		Starting = 0x01,    // Race has not started
		Racing = 0x02,    // Race is on
		Finished = 0x03,    // Race finished successfully
		Disqualified = 0x04,    // Race finished due to disqualification
		Retired = 0x05,    // Race finished due to retirement
		DNF = 0x06,    // Race finished due to non-finish
	}

	/// <summary>
	/// This is a bit set, so new members need powers of two.
	/// </summary>
	[System.Flags]
	public enum SessionInfoFlags
	{
		None = 0,
		SessionUsesRaceTimeGeneratedLaps = 1,
	}

	public enum SessionTypes : byte
	{
		None = 0x00,
		Practice = 0x01,
		TestSession = 0x02,
		Qualifying = 0x03,
		/// <summary>
		/// The value 0x04 is not used.
		/// </summary>
		Race = 0x05,
		TimeTrial = 0x06,
	}
}
