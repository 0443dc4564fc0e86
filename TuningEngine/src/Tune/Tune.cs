/*
 * Groups the full set of tuning property objects for one car setup and fixes its display unit at
 * construction. The constructor passes that unit to each unit-aware child it created, so their
 * Front, Rear and unit labels read in the same unit.
 */
using Newtonsoft.Json;
using TuningEngine.Enums;
using TuningEngine.Tune.Properties;

namespace TuningEngine.Tune
{
    public class Tune
    {
        public Units DisplayUOM { get; private set; } = Units.Metric;

        public Tyres Tyres { get; set; } = new Tyres();
        public Alignment Alignment { get; set; } = new Alignment();
        public ARB ARB { get; set; } = new ARB();
        public Springs Springs { get; set; } = new Springs();
        public RideHeight RideHeight { get; set; } = new RideHeight();
        public Damping Damping { get; set; } = new Damping();
        public Aero Aero { get; set; } = new Aero();
        public Brakes Brakes { get; set; } = new Brakes();
        public Differential Differential { get; set; } = new Differential();

        public RollCenter RollCenter { get; set; } = new RollCenter();
        public AntiGeometry AntiGeometry { get; set; } = new AntiGeometry();
        /// <summary>
        /// Only the instances present at construction receive the unit. Assigning a new Springs,
        /// Aero, RideHeight or RollCenter later keeps that object's own setting, which is Metric
        /// for a newly created one.
        /// </summary>
        public Tune(Units displayUOM)
        {
            DisplayUOM = displayUOM; // NOTE - PROP IS PRIVATE, SO CAN ONLY BE SET HERE

            this.Tyres.SetDisplayUOM(displayUOM);
            this.Springs.SetDisplayUOM(displayUOM);
            Aero.SetDisplayUOM(displayUOM);
            RideHeight.SetDisplayUOM(displayUOM);
            RollCenter.SetDisplayUOM(displayUOM);

        }
    }
}
