/*
 * Holds show/hide flags for the sections of a tune results view, pairing settable flags for single
 * parts with computed flags that combine them. Grouping getters use OR, so a section shows if any
 * of its parts does. The _All and _Split getters use AND and are true only when both parts show.
 * Most flags start true, but the roll-centre and anti-geometry flags start false, so the geometry
 * section stays hidden until one of them is set.
 */
namespace TuneItYourself.Models
{
    public class TuneResultsVisibility
    {
        public bool Section_Alignment { get { return Section_Alignment_Camber || Section_Alignment_ToeAndCaster; } }
        public bool Section_Alignment_Camber { get; set; } = true;
        public bool Section_Alignment_ToeAndCaster { get; set; } = true;
        /// <summary>
        /// No tune value sits behind it (Tune.Alignment holds camber, toe and caster), so the results
        /// template has nothing to show for it.
        /// </summary>
        public bool Section_Alignment_SteeringFM8 { get; set; }
        public bool Section_TyrePressures { get; set; } = true;
        public bool Section_AntiRollBars { get; set; } = true;
        public bool Section_Springs { get => Section_Springs_Springs || Section_Springs_RideHeight; }
        public bool Section_Springs_Springs { get; set; } = true;
        public bool Section_Springs_RideHeight { get; set; } = true;
        public bool Section_Springs_All { get => Section_Springs_Springs && Section_Springs_RideHeight; }
        public bool Section_Springs_Springs_UnableToUseHint { get; set; }
        public bool Section_Damping { get; set; } = true;
        /// <summary>
        /// Both damping getters read the static App.GameInterface on every access, so switching
        /// game moves damping between the FM7 and FM8 forms without touching Section_Damping. Every
        /// game other than FM8 uses the FM7 form.
        /// </summary>
        public bool Section_DampingFM7 { get => App.GameInterface != TuningEngine.Enums.GameIDs.FM8 && Section_Damping; }
        public bool Section_DampingFM8 { get => App.GameInterface == TuningEngine.Enums.GameIDs.FM8 && Section_Damping; }
        public bool Section_Aero { get; set; } = true;
        public bool Section_Brakes { get; set; } = true;
        public bool Section_Differential { get => Section_Differential_Front || Section_Differential_Rear; }
        public bool Section_Differential_Front { get; set; } = true;
        public bool Section_Differential_Rear { get; set; } = true;
        public bool Section_Differential_Split { get => Section_Differential_Front && Section_Differential_Rear; }
        public bool Section_Geometry { get => Section_Geometry_RollCenter || Section_Geometry_AntiGeometry; }
        public bool Section_Geometry_All { get => Section_Geometry_RollCenter && Section_Geometry_AntiGeometry; }

        public bool Section_Geometry_RollCenter { get => Section_Geometry_RollCenterFront || Section_Geometry_RollCenterRear; }
        public bool Section_Geometry_RollCenterFront { get; set; }
        public bool Section_Geometry_RollCenterRear { get; set; }
        public bool Section_Geometry_AntiGeometry { get => Section_Geometry_AntiGeometryDive || Section_Geometry_AntiGeometrySquat; }
        public bool Section_Geometry_AntiGeometryDive { get; set; }
        public bool Section_Geometry_AntiGeometrySquat { get; set; }
        public string Section_Differential_Spacing
        {
            get
            {
                // Returns a comma-separated string of four numbers whose second number is 16 when
                // both front and rear differentials are shown and 0 otherwise.
                if (!Section_Differential_Split)
                    return "16,0,16,0";
                return "16,16,16,0";
            }
        }
    }
}
