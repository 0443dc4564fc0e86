/*
 * Defines what a tuning calculator exposes: the unit system, current recommendations, current tune
 * and last tuning result as read-only properties. It also declares methods that take balance,
 * differential, weather and aero changes, and tune calculation with or without slider adjustments.
 * Recommendations are computed per chassis step and can be applied or undone, and a suspension
 * check returns a flag with three FM7 class bounds.
 */
using TelemetryEngine.Tuning;
using TuningEngine.Enums;

namespace TuningEngine.Tune
{
    public interface ICalculator
    {
        Units Unit { get; }

        Recommendations CurrentRecommendations { get; }
        Tune CurrentTune { get; }

        TuningResults LastTuningResult { get; }

        (bool UnableToTune,
         FM7_CarClasses LowerStockBoundaryCarClass,
         FM7_CarClasses UpperStockBoundaryCarClass,
         FM7_CarClasses AccessibleCarClass)
            UnableToUse_Suspension(int classOffset);

        void ApplyBalanceAdjustmentChange(int balanceAdjustment);
        void ApplyDifferentialAdjustmentChange(int differentialAdjustment);
        void ApplyWeatherAdjustmentChange(int weatherAdjustment);
        void ApplyAeroOptimisationChange(AeroOptimisations aeroOptimisation);

        Tune CalculateTune();
        Tune CalculateTune(TuneAdjustment sliders);
        Recommendations CalculateRecommendations(TuningSteps_Chassis step,
            TuningResults tuningResults, 
            bool bUpdateTrackSmoothnessRating = true);
        void ApplyRecommendations(Recommendations recommendations);
        void UndoRecommendations(Recommendations recommendations);
    }
}
