namespace TuningEngine.Enums
{
    /// <summary>
    /// None marks that no tuning mode is chosen yet.
    /// </summary>
    public enum TuningModes
    {
        None,
        Chassis,
        Gears,
        /// <summary>
        /// The initial run that records the car's data before any tuning.
        /// </summary>
        Initial
    }

    /// <summary>
    /// TrackAnalysis comes after TuneComplete, so declaration order is not the order steps are run
    /// in.
    /// </summary>
    public enum TuningSteps_Chassis
    {
        DataEntry,
        RideHeight,
        Suspension,
        Brakes,
        TuneComplete,
        TrackAnalysis
    }

    public enum TuningSteps_Gearing
    {
        Step0_DataEntry,
        Step1_GearRatios,
        TuneComplete
    }
}
