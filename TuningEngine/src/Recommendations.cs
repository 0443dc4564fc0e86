/*
 * Collects the outcome of one tuning assessment as flags and adjustment amounts grouped by area
 * (ride height, suspension, braking, track smoothness), plus a text trace. Callers set the
 * properties directly. The only logic is in the assessment-string getters, which read the matching
 * IsOptimised flag, and in the trace, which gathers messages in call order until it is read as one
 * block.
 */
using System.Collections.Generic;
using System.Linq;

namespace TuningEngine
{
    public class Recommendations
    {
        public bool IsApplied { get; set; }


        public bool RideHeight { get; set; }
        public int RideHeight_Adjustment { get; set; }
        public bool RideHeight_IsOptimised { get; set; }
        public bool RideHeight_IsOptimisedFromLast { get; set; }
        public bool RideHeight_UseLastOnFailure { get; set; } 
        /// <summary>
        /// Returns "Optimised" only while RideHeight_IsOptimised is true; false, including the
        /// default, gives the further-assessment text.
        /// </summary>
        public string RideHeight_AssessmentString
        {
            get
            {
                if (!RideHeight_IsOptimised)
                    return "Further Assessment Required";

                return "Optimised";
            }
        }


        public bool Suspension { get; set; }
        public int SuspensionClass_Adjustment { get; set; }
        public int SuspensionRideHeight_Adjustment { get; set; }
        public bool Suspension_MustOptimiseNext { get; set; } = false;
        public float Suspension_MaxCompression { get; set; }
        public bool Suspension_IsOptimised { get; set; }
        public bool Suspension_IsOptimisedFromLast { get; set; }
        /// <summary>
        /// Follows the same rule as the ride-height string, driven by Suspension_IsOptimised.
        /// </summary>
        public string Suspension_AssessmentString
        {
            get
            {
                if (!Suspension_IsOptimised)
                    return "Further Assessment Required";

                return "Optimised";
            }
        }


        public bool Braking { get; set; }
        public int BrakingPressure_Adjustment { get; set; }
        public int BrakingBias_AdjustForward { get; set; }
        public bool Braking_IsOptimised { get; set; }
        public bool Braking_IsOptimisedFromLast { get; set; }
        /// <summary>
        /// Follows the same rule again, driven by Braking_IsOptimised.
        /// </summary>
        public string Braking_AssessmentString
        {
            get
            {
                if (!Braking_IsOptimised)
                    return "Further Assessment Required";

                return "Optimised";
            }
        }


        public bool TrackSmoothness { get; set; }
        public int TrackSmoothness_ClassAdjustment { get; set; }
        public decimal TrackSmoothness_Rating { get; set; }
        public bool TrackSmoothness_IsTrackAnalysisUpdate { get; set; }
        public bool TrackSmoothness_IsSuspensionAnalysisUpdate { get; set; }




        /// <summary>
        /// Messages are kept in insertion order and never removed, so the trace grows for the life
        /// of this object.
        /// </summary>
        private List<string> _debugTrace = new List<string>();
        public void AddDebugTrace(string message)
        {
            _debugTrace.Add($"● {message}");
        }
        /// <summary>
        /// Joins entries with CRLF and returns an empty string when no message was added; two calls
        /// with "a" then "b" give "● a", CRLF, "● b".
        /// </summary>
        public string DebugTrace
        {
            get
            {
                return string.Join("\r\n", _debugTrace);
            }
        }
    }
}
