/*
 * Turns fixed car inputs plus a mutable set of sliders into a tune, and turns telemetry results
 * into slider moves. CalculateTune rebuilds every tune from scratch. The constructor, each
 * user-change method, UnableToUse_Suspension and Apply/UndoRecommendations call it after changing
 * their own input. A tuning run calls CalculateRecommendations for a step, which compares against
 * the previous CurrentRecommendations, then ApplyRecommendations, which shifts the shared sliders.
 * UndoRecommendations reverses exactly that shift. The formulas work in imperial units, and the
 * tune gets both unit sets filled.
 */
using System;
using System.Linq;
using TelemetryEngine.Tuning;
using TuningEngine.Enums;
using TuningEngine.Tune;

namespace TuningEngine.FM7
{
    /// <summary>
    /// Chassis calculator: the base tune comes from the user's car values and the sliders through
    /// the FM7 class tables; telemetry recommendations move the sliders it was handed. The
    /// suspension class is the car class plus the spring and track smoothness class offsets, so a
    /// higher class gives stiffer springs, dampers and anti-roll bars.
    /// </summary>
    public class Calculator : ICalculator
    {
        /// <summary>
        /// Conversion factors: pounds per kilogram, kilograms per pound, centimetres per inch,
        /// kgf/mm per lb/in, bar per psi and horsepower per kilowatt.
        /// </summary>
        const decimal KG_TO_LB = 2.20462M;
        const decimal LB_TO_KG = 0.453592M;
        const decimal IN_TO_CM = 2.54M;
        const decimal LBIN_TO_KGMM = 0.0178580M;
        const decimal PSI_TO_BAR = 0.0689476M;
        const decimal KW_TO_HP = 1.34102M;

        // Spring travel ratios (0 = fully extended, 1 = fully compressed) and slip shares that
        // drive the recommendations.
        const float RIDEHEIGHT_BOTTOMING_COMPRESSION = 0.98f;
        /// <summary>
        /// In the ride height step, average peak compression between 0.85 and the 0.98 bottoming
        /// ratio reports optimised; below 0.85 the car is lowered.
        /// </summary>
        const float RIDEHEIGHT_SPARE_COMPRESSION = 0.85f;
        /// <summary>
        /// The suspension step uses its own lower bar: average peak compression under 0.75 counts
        /// as unused travel and asks for a softer class.
        /// </summary>
        const float SUSPENSION_UNUSED_COMPRESSION = 0.75f;
        /// <summary>
        /// Corner slip time above 0.15 of the lap time also asks for a softer class.
        /// </summary>
        const decimal SUSPENSION_CORNER_SLIP_SHARE = 0.15M;
        /// <summary>
        /// Front plus rear locking above 1.0 drops the brake pressure. Front locking has to exceed
        /// both 0.5 and three times the rear locking to move the bias rearwards.
        /// </summary>
        const decimal BRAKING_LOCK_LIMIT_SEC = 1.0M;
        const decimal BRAKING_FRONT_LOCK_SEC = 0.5M;

        /// <summary>
        /// Readonly inputs are fixed at construction. The non-readonly ones are changed by the
        /// user-change methods or UnableToUse_Suspension, and each change is followed by a
        /// recalculation.
        /// </summary>
        readonly GameIDs _gameID;
        readonly Units _units;
        /// <summary>
        /// Changes together with the min/max range: UnableToUse_Suspension narrows the range and
        /// moves the class inside it.
        /// </summary>
        FM7_CarClasses _carClass;
        readonly DriveTypes _driveType;
        readonly int _weight;
        /// <summary>
        /// Front weight as a whole percentage; e.g. 55 gives 0.55 front and 0.45 rear in the
        /// formulas.
        /// </summary>
        readonly byte _percentFront;
        readonly int _minFrontAero;
        readonly int _minRearAero;
        readonly int _maxFrontAero;
        readonly int _maxRearAero;
        AeroOptimisations _aeroOptimisation;
        readonly int _power;
        /// <summary>
        /// In the units passed in: inches for imperial, centimetres for metric. RideHeight works on
        /// these values unconverted.
        /// </summary>
        readonly decimal _minRideHeightFront;
        readonly decimal _minRideHeightRear;
        readonly decimal _maxRideHeightFront;
        readonly decimal _maxRideHeightRear;
        readonly decimal _rollCenterFront;
        readonly decimal _rollCenterRear;
        readonly decimal _antiDiveFront;
        readonly decimal _antiSquatRear;
        FM7_CarClasses _minCarClass;
        FM7_CarClasses _maxCarClass;
        /// <summary>
        /// Signed integer steps used as factors in CalculateTune; e.g. a balance of 2 scales the
        /// front springs by 1.02 and the rear springs by 0.98.
        /// </summary>
        int _balanceAdjustment;
        int _differentialAdjustment;
        int _weatherAdjustment;
        readonly bool _optimiseForOffroad;
        readonly TuneAdjustment _sliders;

        public Units Unit { get { return _units; } }

        /// <summary>
        /// Never null after construction. It is replaced on every CalculateRecommendations call,
        /// even when the step produced nothing.
        /// </summary>
        public Recommendations CurrentRecommendations { get; private set; }
        public Tune.Tune CurrentTune { get; private set; }
        /// <summary>
        /// Null until the first CalculateRecommendations call.
        /// </summary>
        public TuningResults LastTuningResult { get; private set; }

        /// <summary>
        /// Weight, ride heights, roll centres and aero are in the given units (lb/in or kg/cm),
        /// power in hp or kW. percentFront is used as the front weight percentage as handed in.
        /// The sliders object is kept, and changed by Apply/UndoRecommendations.
        /// </summary>
        public Calculator(GameIDs gameID, Units units, FM7_CarClasses carClass, DriveTypes driveType,
            int weight, byte percentFront,
            int minFrontAero, int minRearAero, int maxFrontAero, int maxRearAero, AeroOptimisations aeroOptimisation,
            int power,
            decimal minRideHeightFront, decimal minRideHeightRear, decimal maxRideHeightFront, decimal maxRideHeightRear,
            decimal rollCenterFront, decimal rollCenterRear, decimal antiDiveFront, decimal antiSquatRear,
            FM7_CarClasses minCarClass, FM7_CarClasses maxCarClass,
            int balanceAdjustment, int differentialAdjustment, int weatherAdjustment,
            bool optimiseForOffroad, TuneAdjustment sliders)
        {
            _gameID = gameID;
            _units = units;
            _carClass = carClass;
            _driveType = driveType;
            _weight = weight;
            _percentFront = percentFront;
            _minFrontAero = minFrontAero;
            _minRearAero = minRearAero;
            _maxFrontAero = maxFrontAero;
            _maxRearAero = maxRearAero;
            _aeroOptimisation = aeroOptimisation;
            _power = power;
            _minRideHeightFront = minRideHeightFront;
            _minRideHeightRear = minRideHeightRear;
            _maxRideHeightFront = maxRideHeightFront;
            _maxRideHeightRear = maxRideHeightRear;
            _rollCenterFront = rollCenterFront;
            _rollCenterRear = rollCenterRear;
            _antiDiveFront = antiDiveFront;
            _antiSquatRear = antiSquatRear;
            _minCarClass = minCarClass;
            _maxCarClass = maxCarClass;
            _balanceAdjustment = balanceAdjustment;
            _differentialAdjustment = differentialAdjustment;
            _weatherAdjustment = weatherAdjustment;
            _optimiseForOffroad = optimiseForOffroad;
            _sliders = sliders;

            // Set before any recommendation run, so CalculateRecommendations always has a non-null
            // previous to compare with.
            CurrentRecommendations = new Recommendations();
            // Runs last, after every field it reads has been assigned.
            CalculateTune();
        }

        #region Tune

        public Tune.Tune CalculateTune()
        {
            // Uses the stored sliders and caches the result as CurrentTune, which ToString reads.
            CurrentTune = CalculateTune(_sliders);
            return CurrentTune;
        }

        /// <summary>
        /// Builds a new Tune from the given sliders without changing CurrentTune.
        /// </summary>
        public Tune.Tune CalculateTune(TuneAdjustment sliders)
        {
            Tune.Tune tune = new Tune.Tune(_units);
            // Derived from the sliders passed in, so a preview with other sliders uses its own
            // class.
            FM7_CarClasses suspensionClass = SuspensionClass(sliders);
            bool metric = _units == Units.Metric;

            // All formulas work in pounds; e.g. a 1360 kg car becomes 1360 × 2.20462 ≈ 2998.3 lb.
            decimal weightLB = metric ? _weight * KG_TO_LB : _weight;
            decimal front = _percentFront / 100M;
            decimal rear = 1M - front;
            decimal balance = _balanceAdjustment;
            decimal weather = _weatherAdjustment;

            // TYRES: the heavier end runs a little more pressure; wet/cold weather and offroad run less
            decimal psiFront = (28.5M + (front - 0.5M) * 4M - 0.5M * weather - (_optimiseForOffroad ? 2M : 0M)) * (1M + sliders.TyrePressure.Percent_Front / 100M);
            // E.g. 55% front, dry, road, sliders 0: front is 28.5 + 0.05 × 4 = 28.7 psi and rear
            // is 28.3 psi. A weather value of 2 takes 1 psi off both, offroad takes another 2, and
            // the slider then scales the result by its percentage.
            decimal psiRear = (28.5M + (rear - 0.5M) * 4M - 0.5M * weather - (_optimiseForOffroad ? 2M : 0M)) * (1M + sliders.TyrePressure.Percent_Rear / 100M);
            tune.Tyres.Pressure_FrontPSI = Round(psiFront, 1);
            tune.Tyres.Pressure_RearPSI = Round(psiRear, 1);
            // Bar is converted from the unrounded psi: 28.7 × 0.0689476 ≈ 1.979, stored as 1.98.
            tune.Tyres.Pressure_FrontBAR = Round(psiFront * PSI_TO_BAR, 2);
            tune.Tyres.Pressure_RearBAR = Round(psiRear * PSI_TO_BAR, 2);

            // ALIGNMENT: camber and caster by suspension class, offroad halves the camber
            decimal camberFactor = _optimiseForOffroad ? 0.5M : 1M;
            // Camber and caster come from per-class tables indexed by the suspension class, not by
            // the car class.
            tune.Alignment.Camber_Front = Round(FM7_Constants.CamberFront[suspensionClass] * camberFactor, 1);
            tune.Alignment.Camber_Rear = Round(FM7_Constants.CamberRear[suspensionClass] * camberFactor, 1);
            tune.Alignment.Caster_Front = Round(FM7_Constants.Caster[suspensionClass], 1);
            // Toe is taken from the sliders in degrees and only rounded.
            tune.Alignment.Toe_Front = Round(sliders.ToeAlignment.Degrees_Front, 1);
            tune.Alignment.Toe_Rear = Round(sliders.ToeAlignment.Degrees_Rear, 1);

            // SPRINGS: class rate per 100 lb of corner weight; +balance (understeer) stiffens the front
            decimal softening = (1M - 0.03M * weather) * (_optimiseForOffroad ? 0.8M : 1M);
            // Springs soften by 3% per weather step and to 80% offroad; e.g. weather 1 offroad
            // gives a factor of 0.97 × 0.8 = 0.776.
            decimal springRate = FM7_Constants.SpringRates[suspensionClass];
            // The class rate applies per 100 lb of corner weight. 3000 lb at 55% front gives 825
            // lb per front corner, so the front rate is 8.25 × the class rate before the slider,
            // balance and softening factors. The rear uses 675 lb, and its balance factor is
            // reversed.
            decimal springFront = springRate * (weightLB * front / 2M) / 100M
                * (1M + sliders.SpringStiffness.Percent_Front / 100M) * (1M + 0.01M * balance) * softening;
            decimal springRear = springRate * (weightLB * rear / 2M) / 100M
                * (1M + sliders.SpringStiffness.Percent_Rear / 100M) * (1M - 0.01M * balance) * softening;
            tune.Springs.FrontLB_IN = Round(springFront, 1);
            tune.Springs.RearLB_IN = Round(springRear, 1);
            // kg/mm is converted from the unrounded lb/in; e.g. 500 × 0.017858 ≈ 8.93.
            tune.Springs.FrontKG_MM = Round(springFront * LBIN_TO_KGMM, 2);
            tune.Springs.RearKG_MM = Round(springRear * LBIN_TO_KGMM, 2);

            // ANTI-ROLL BARS (1..65): the axle's weight share of the range plus the class offset percent
            decimal arbOffset = FM7_Constants.ARBOffsetPercent[suspensionClass] / 100M;
            // Bars soften by 5% per weather step and to 75% offroad.
            decimal arbSoftening = (1M - 0.05M * weather) * (_optimiseForOffroad ? 0.75M : 1M);
            // E.g. 55% front, class offset 0, sliders 0, balance 2: front is 1 + 64 × 0.275 =
            // 18.6, and × 1.04 = 19.344 → 19.3. Rear is 1 + 64 × 0.225 = 15.4, and × 0.96 ≈ 14.8.
            decimal arbFront = (1M + 64M * (front * 0.5M + arbOffset)) * (1M + sliders.ARBStiffness.Percent_Front / 100M) * (1M + 0.02M * balance) * arbSoftening;
            decimal arbRear = (1M + 64M * (rear * 0.5M + arbOffset)) * (1M + sliders.ARBStiffness.Percent_Rear / 100M) * (1M - 0.02M * balance) * arbSoftening;
            // Clamped to 1..65 before rounding, so large offsets or sliders stop at the ends.
            tune.ARB.Front = Round(Clamp(arbFront, 1M, 65M), 1);
            tune.ARB.Rear = Round(Clamp(arbRear, 1M, 65M), 1);

            // RIDE HEIGHT: in the user's units, from the bottom of the range plus the slider steps
            decimal rideHeightFront = RideHeight(_minRideHeightFront, _maxRideHeightFront, sliders.RideHeight.Overall);
            // Both axles use the same Overall slider, so front and rear move by the same step.
            decimal rideHeightRear = RideHeight(_minRideHeightRear, _maxRideHeightRear, sliders.RideHeight.Overall);
            // rideHeight is in the user's units, so the other unit is derived with 2.54; e.g. 10
            // cm becomes 3.9 in.
            tune.RideHeight.FrontIN = Round(metric ? rideHeightFront / IN_TO_CM : rideHeightFront, 1);
            tune.RideHeight.RearIN = Round(metric ? rideHeightRear / IN_TO_CM : rideHeightRear, 1);
            tune.RideHeight.FrontCM = Round(metric ? rideHeightFront : rideHeightFront * IN_TO_CM, 1);
            tune.RideHeight.RearCM = Round(metric ? rideHeightRear : rideHeightRear * IN_TO_CM, 1);

            // DAMPING (1..20): rebound from the spring rate and the class damper divisor, bump as a ratio of rebound
            decimal damper = FM7_Constants.Dampers[suspensionClass];
            // Uses the unrounded lb/in spring rate in every unit system; e.g. 400 lb/in gives 0.7
            // × 20 = 14 before dividing by the class damper value.
            decimal reboundFront = 0.7M * Sqrt(springFront) / damper
                * (1M + sliders.DampingStiffness.Percent_Front / 100M);
            decimal reboundRear = 0.7M * Sqrt(springRear) / damper
                * (1M + sliders.DampingStiffness.Percent_Rear / 100M);
            // Bump is worked out from rebound before the rebound slider is applied, so
            // ReboundStiffness never changes bump; e.g. rebound 10 with a 60% ratio gives bump 6.
            decimal bumpFront = reboundFront * sliders.DampingRatio.Percent_Front / 100M * (1M + sliders.BumpStiffness.Percent_Front / 100M);
            decimal bumpRear = reboundRear * sliders.DampingRatio.Percent_Rear / 100M * (1M + sliders.BumpStiffness.Percent_Rear / 100M);
            reboundFront *= 1M + sliders.ReboundStiffness.Percent_Front / 100M;
            reboundRear *= 1M + sliders.ReboundStiffness.Percent_Rear / 100M;
            // All four damping values are clamped to 1..20 after every factor has been applied.
            tune.Damping.Rebound_Front = Round(Clamp(reboundFront, 1M, 20M), 1);
            tune.Damping.Rebound_Rear = Round(Clamp(reboundRear, 1M, 20M), 1);
            tune.Damping.Bump_Front = Round(Clamp(bumpFront, 1M, 20M), 1);
            tune.Damping.Bump_Rear = Round(Clamp(bumpRear, 1M, 20M), 1);

            // AERO: position in the user's min..max range by optimisation; +balance moves downforce rearwards
            decimal aeroPosition = _aeroOptimisation == AeroOptimisations.Grip ? 1M
                : _aeroOptimisation == AeroOptimisations.Speed ? 0M : 0.5M;
            // Grip sits at the top of the range, Speed at the bottom and any other choice in the
            // middle. E.g. with a range of 100..300 in the middle and balance 2, front gets 0.46 →
            // 192 and rear gets 0.54 → 208. Each weather step adds 5% of the range to both.
            decimal aeroFront = Aero(_minFrontAero, _maxFrontAero, aeroPosition + sliders.AeroStrength.Percent_Front / 100M - 0.02M * balance + 0.05M * weather);
            decimal aeroRear = Aero(_minRearAero, _maxRearAero, aeroPosition + sliders.AeroStrength.Percent_Rear / 100M + 0.02M * balance + 0.05M * weather);
            // Aero is rounded to whole units; the user's unit is kept and the other unit is
            // converted from it.
            tune.Aero.FrontLB = Round(metric ? aeroFront * KG_TO_LB : aeroFront, 0);
            tune.Aero.RearLB = Round(metric ? aeroRear * KG_TO_LB : aeroRear, 0);
            tune.Aero.FrontKG = Round(metric ? aeroFront : aeroFront * LB_TO_KG, 0);
            tune.Aero.RearKG = Round(metric ? aeroRear : aeroRear * LB_TO_KG, 0);

            // BRAKES: balance (% front) follows the weight split, pressure (%) drops in the wet
            tune.Brakes.Balance = (int)Round(Clamp(50M + (_percentFront - 50M) / 2M + sliders.Brake.Percent_BalanceFront, 0M, 100M), 0);
            // Balance example: 55% front gives 50 + 2.5 = 52.5, rounded to 53. Pressure example:
            // weather 2 gives 90, and the result stays within 50..200.
            tune.Brakes.Pressure = (int)Round(Clamp(100M + sliders.Brake.Percent_Pressure - 5M * weather, 50M, 200M), 0);

            // DIFFERENTIAL: +adjustment (understeer) unlocks the rear under power, locks it more off power,
            // locks the front more and moves the AWD split forwards
            decimal horsePower = metric ? _power * KW_TO_HP : _power;
            // Horsepower per 1000 lb; e.g. 500 hp at 3000 lb gives about 166.7. A zero weight
            // gives 0 instead of dividing by zero.
            decimal powerToWeight = weightLB > 0 ? horsePower / (weightLB / 1000M) : 0M;
            decimal diff = _differentialAdjustment;
            // Only driven axles get values here; the other axles keep what the new Tune holds.
            if (_driveType != DriveTypes.RWD)
            {
                // Front accel starts at 25, goes up 2 per differential step and down 5 per weather
                // step. Decel starts at 5 and moves 1 per differential step.
                tune.Differential.Accel_Front = Diff(25M + 2M * diff - 5M * weather + sliders.Differential.Accel_Front);
                tune.Differential.Decel_Front = Diff(5M + diff + sliders.Differential.Decel_Front);
            }
            if (_driveType != DriveTypes.FWD)
            {
                // Rear accel falls with power-to-weight: RWD gives 70 − 16.7 ≈ 53.3 → 53 and AWD
                // gives 60 − 16.7 → 43. Each differential step lowers it by 2.
                tune.Differential.Accel_Rear = Diff((_driveType == DriveTypes.AWD ? 60M : 70M) - powerToWeight / 10M - 2M * diff - 5M * weather + sliders.Differential.Accel_Rear);
                tune.Differential.Decel_Rear = Diff(20M + 2M * diff + sliders.Differential.Decel_Rear);
            }
            if (_driveType == DriveTypes.AWD)
            {
                // Split starts at 70 and drops 1 per differential step and 2 per weather step,
                // clamped to 0..100 like the other differential values.
                tune.Differential.Split = Diff(70M - diff - 2M * weather + sliders.Differential.Percent_Split);
            }

            // ROLL CENTRE / ANTI-GEOMETRY: only FM8 has them; the car's values are kept
            if (_gameID == GameIDs.FM8)
            {
                // Roll centres are converted the same way as ride height; anti-dive and anti-squat
                // pass through unchanged.
                tune.RollCenter.FrontIN = Round(metric ? _rollCenterFront / IN_TO_CM : _rollCenterFront, 1);
                tune.RollCenter.RearIN = Round(metric ? _rollCenterRear / IN_TO_CM : _rollCenterRear, 1);
                tune.RollCenter.FrontCM = Round(metric ? _rollCenterFront : _rollCenterFront * IN_TO_CM, 1);
                tune.RollCenter.RearCM = Round(metric ? _rollCenterRear : _rollCenterRear * IN_TO_CM, 1);
                tune.AntiGeometry.AntiDivePct = _antiDiveFront;
                tune.AntiGeometry.AntiSquatPct = _antiSquatRear;
            }

            return tune;
        }

        FM7_CarClasses SuspensionClass(TuneAdjustment sliders)
        {
            // E.g. a spring class offset of +1 and a track offset of -2 give one class below the
            // car class.
            int suspensionClass = (int)_carClass + sliders.SpringStiffness.Class_Offset + sliders.TrackSmoothness.Class_Offset;
            // Clamped between Eminus10 and Xplus10, so offsets cannot step beyond them.
            return (FM7_CarClasses)Math.Min(Math.Max(suspensionClass, (int)FM7_CarClasses.Eminus10), (int)FM7_CarClasses.Xplus10);
        }

        /// <summary>
        /// Ride height in the user's units: 20% up the range on road, 70% offroad, plus one step
        /// (0.2 in or 0.5 cm) per slider step, kept in the range.
        /// </summary>
        decimal RideHeight(decimal min, decimal max, int overall)
        {
            decimal step = _units == Units.Metric ? 0.5M : 0.2M;
            // E.g. imperial 4.0..6.0 on road gives 4.0 + 2.0 × 0.2 = 4.4; Overall -3 gives 4.4 −
            // 0.6 = 3.8, which is clamped back to 4.0.
            decimal rideHeight = min + (max - min) * (_optimiseForOffroad ? 0.7M : 0.2M) + overall * step;
            return Clamp(rideHeight, min, max);
        }

        decimal Aero(int min, int max, decimal position)
        {
            // The position is clamped to 0..1 first, so balance and slider shifts saturate at the
            // ends of the user's range.
            return min + (max - min) * Clamp(position, 0M, 1M);
        }

        int Diff(decimal value)
        {
            // Every differential value goes through here, so each one ends as a whole number in
            // 0..100.
            return (int)Round(Clamp(value, 0M, 100M), 0);
        }

        static decimal Round(decimal value, int decimals)
        {
            // Midpoints round away from zero, e.g. 52.5 → 53 and 2.45 → 2.5, instead of the
            // banker's rounding that Math.Round uses by default.
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        static decimal Clamp(decimal value, decimal min, decimal max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        static decimal Sqrt(decimal value)
        {
            // Zero or negative input returns 0, because the square root of a negative double is
            // NaN and casting NaN to decimal throws.
            return value > 0 ? (decimal)Math.Sqrt((double)value) : 0M;
        }

        #endregion

        #region User changes

        /// <summary>
        /// Each of these methods replaces one stored input and rebuilds CurrentTune; sliders and
        /// recommendations are left untouched.
        /// </summary>
        public void ApplyBalanceAdjustmentChange(int balanceAdjustment)
        {
            _balanceAdjustment = balanceAdjustment;
            CalculateTune();
        }

        public void ApplyDifferentialAdjustmentChange(int differentialAdjustment)
        {
            _differentialAdjustment = differentialAdjustment;
            CalculateTune();
        }

        public void ApplyWeatherAdjustmentChange(int weatherAdjustment)
        {
            _weatherAdjustment = weatherAdjustment;
            CalculateTune();
        }

        public void ApplyAeroOptimisationChange(AeroOptimisations aeroOptimisation)
        {
            _aeroOptimisation = aeroOptimisation;
            CalculateTune();
        }

        /// <summary>
        /// The user cannot set the suspension values: -1 asks for a softer car class, +1 for a
        /// stiffer one. Each answer narrows the range the car's class can lie in (too stiff at A
        /// means below A); when the range is empty nothing changes and the flag is false.
        /// Otherwise the car class and range change here and the tune is recalculated.
        /// </summary>
        public (bool UnableToTune,
                FM7_CarClasses LowerStockBoundaryCarClass,
                FM7_CarClasses UpperStockBoundaryCarClass,
                FM7_CarClasses AccessibleCarClass)
            UnableToUse_Suspension(int classOffset)
        {
            // Example with classes numbered 3..8 and the car at 5: -1 sets upper to 4 and moves
            // the car to 4. A later +1 sets lower to 5, which is above upper 4, so nothing changes
            // and the flag is false.
            int lower = (int)_minCarClass;
            int upper = (int)_maxCarClass;
            if (classOffset < 0)
                upper = Math.Min(upper, (int)_carClass - 1);
            else if (classOffset > 0)
                lower = Math.Max(lower, (int)_carClass + 1);

            if (classOffset == 0 || lower > upper)
                return (false, _minCarClass, _maxCarClass, _carClass);

            _minCarClass = (FM7_CarClasses)lower;
            _maxCarClass = (FM7_CarClasses)upper;
            // The moved class is clamped into the narrowed range, so a large offset stops at its
            // edge.
            _carClass = (FM7_CarClasses)Math.Min(Math.Max((int)_carClass + classOffset, lower), upper);
            CalculateTune();

            return (true, _minCarClass, _maxCarClass, _carClass);
        }

        #endregion

        #region Recommendations

        /// <summary>
        /// Works out the step's recommendations from the fastest laps (within 1.5%; all laps for
        /// time based laps). The slider changes are made by ApplyRecommendations; only the track
        /// smoothness rating is stored here, unless bUpdateTrackSmoothnessRating is false.
        /// </summary>
        public Recommendations CalculateRecommendations(TuningSteps_Chassis step,
            TuningResults tuningResults,
            bool bUpdateTrackSmoothnessRating = true)
        {
            // Kept before it is replaced, so the step methods can see whether the last
            // recommendation was applied and undo it.
            Recommendations previous = CurrentRecommendations;
            Recommendations recommendations = new Recommendations();
            LastTuningResult = tuningResults;

            OptimisedTuningResult optimised = tuningResults.GetOptimisedResult(1.5M, 0M, tuningResults.IsFromTimeBasedLaps);
            recommendations.AddDebugTrace(string.Format("{0}: {1} spring laps, {2} slip laps", step, optimised.LapSpringExtents.Count, optimised.LapSlipDurations.Count));

            // Steps not listed here leave the new recommendations empty, and these still replace
            // CurrentRecommendations.
            switch (step)
            {
                case TuningSteps_Chassis.TrackAnalysis:
                    RecommendTrackSmoothness(recommendations, optimised, bUpdateTrackSmoothnessRating, false);
                    break;
                case TuningSteps_Chassis.RideHeight:
                    RecommendRideHeight(recommendations, optimised, previous);
                    break;
                case TuningSteps_Chassis.Suspension:
                    // the first suspension run adds its rating to the track analysis ones
                    if (bUpdateTrackSmoothnessRating && !_sliders.TrackSmoothness.HasBeenAppliedForSuspension)
                        RecommendTrackSmoothness(recommendations, optimised, true, true);
                    RecommendSuspension(recommendations, optimised, previous);
                    break;
                case TuningSteps_Chassis.Brakes:
                    RecommendBraking(recommendations, optimised, previous);
                    break;
            }

            CurrentRecommendations = recommendations;
            return recommendations;
        }

        /// <summary>
        /// Rough tracks (rating above 2) get a softer suspension class, smooth ones a stiffer
        /// class, up to two classes, from the running average of the track ratings.
        /// </summary>
        void RecommendTrackSmoothness(Recommendations recommendations, OptimisedTuningResult optimised, bool bUpdateRating, bool bSuspensionUpdate)
        {
            var trackSmoothness = _sliders.TrackSmoothness;
            // Offroad tunes read the offroad-weighted average instead of the plain one.
            decimal rating = _optimiseForOffroad ? optimised.TrackSmoothnessRating_OffroadWeightedAvg : optimised.TrackSmoothnessRating_WeightedAvg;
            if (rating <= 0)
            {
                recommendations.AddDebugTrace("no track smoothness rating in the results");
                return;
            }

            // The running sum and count live on the shared slider object, so ratings accumulate
            // across runs and steps.
            if (bUpdateRating)
            {
                trackSmoothness.AvgRating_Sum += rating;
                trackSmoothness.AvgRating_Count++;
                trackSmoothness.Smoothness_Rating = trackSmoothness.GetAvgSmoothnessRating();
            }

            // The target is the negated track adjustment, and only its difference from the current
            // offset is recommended. E.g. a current offset of -1 and a target of -2 give -1, so
            // applying it lands on the target.
            int targetOffset = -(int)trackSmoothness.CalculateTrackAdjustment();
            recommendations.TrackSmoothness = true;
            // Falls back to this run's rating when no rating has been accumulated.
            recommendations.TrackSmoothness_Rating = trackSmoothness.AvgRating_Count > 0 ? trackSmoothness.Smoothness_Rating : rating;
            recommendations.TrackSmoothness_ClassAdjustment = targetOffset - trackSmoothness.Class_Offset;
            // Exactly one of the two flags is set; ApplyRecommendations uses them to decide
            // whether to mark the suspension rating as applied.
            recommendations.TrackSmoothness_IsTrackAnalysisUpdate = !bSuspensionUpdate;
            recommendations.TrackSmoothness_IsSuspensionAnalysisUpdate = bSuspensionUpdate;
            recommendations.AddDebugTrace(string.Format("track rating {0} (applied {1}), class offset {2} -> {3}", rating, trackSmoothness.Smoothness_Rating, trackSmoothness.Class_Offset, targetOffset));
        }

        /// <summary>
        /// Bottoming out raises the car a step, unused travel lowers it a step. Bottoming right
        /// after a lowering puts the last height back and counts as optimised.
        /// </summary>
        void RecommendRideHeight(Recommendations recommendations, OptimisedTuningResult optimised, Recommendations previous)
        {
            if (optimised.LapSpringExtents.Count == 0)
            {
                recommendations.AddDebugTrace("no valid laps for ride height");
                return;
            }

            // Averages the no-rumble spring data over the selected laps.
            float compression = optimised.LapSpringExtents.Average(e => e.NoRumble.Combined_SpringMax);
            double limitsHit = optimised.LapSpringExtents.Average(e => e.NoRumble.Combined_LimitsHit);
            // Either one travel-limit hit per lap on average or 0.98 average peak compression
            // counts as bottoming.
            bool bottoming = limitsHit >= 1 || compression >= RIDEHEIGHT_BOTTOMING_COMPRESSION;
            // The car counts as at an end only when both axles are clamped there, since RideHeight
            // clamps each axle to its own range.
            bool atMin = RideHeight(_minRideHeightFront, _maxRideHeightFront, _sliders.RideHeight.Overall) <= _minRideHeightFront
                && RideHeight(_minRideHeightRear, _maxRideHeightRear, _sliders.RideHeight.Overall) <= _minRideHeightRear;
            bool atMax = RideHeight(_minRideHeightFront, _maxRideHeightFront, _sliders.RideHeight.Overall) >= _maxRideHeightFront
                && RideHeight(_minRideHeightRear, _maxRideHeightRear, _sliders.RideHeight.Overall) >= _maxRideHeightRear;
            recommendations.RideHeight = true;
            recommendations.AddDebugTrace(string.Format("max compression {0:0.000}, travel limits hit per lap {1:0.0}", compression, limitsHit));

            // Checked before the atMax branch, so the undo happens even at the top of the range;
            // e.g. an applied previous -1 gives +1 now.
            if (bottoming && previous.RideHeight && previous.IsApplied && previous.RideHeight_Adjustment < 0)
            {
                recommendations.RideHeight_Adjustment = -previous.RideHeight_Adjustment;
                recommendations.RideHeight_IsOptimised = true;
                recommendations.RideHeight_IsOptimisedFromLast = true;
                recommendations.RideHeight_UseLastOnFailure = true;
                recommendations.AddDebugTrace("bottoming after lowering, back to the last ride height");
            }
            else if (bottoming && !atMax)
            {
                recommendations.RideHeight_Adjustment = 1;
                recommendations.AddDebugTrace("bottoming, raise");
            }
            else if (!bottoming && compression < RIDEHEIGHT_SPARE_COMPRESSION && !atMin)
            {
                // E.g. 0.80 average peak compression without bottoming lowers one step unless both
                // axles are already at minimum; 0.90 falls through to optimised.
                recommendations.RideHeight_Adjustment = -1;
                recommendations.AddDebugTrace("unused travel, lower");
            }
            else
            {
                recommendations.RideHeight_IsOptimised = true;
                recommendations.AddDebugTrace("ride height optimised");
            }
        }

        /// <summary>
        /// Bottoming out asks for a stiffer class; travel left unused or much corner slip asks for
        /// a softer one. A change that undoes the last change puts the last class back and counts
        /// as optimised. Offroad tunes (no ride height step) also move the ride height here.
        /// </summary>
        void RecommendSuspension(Recommendations recommendations, OptimisedTuningResult optimised, Recommendations previous)
        {
            if (optimised.LapSpringExtents.Count == 0)
            {
                recommendations.AddDebugTrace("no valid laps for suspension");
                return;
            }

            float compression = optimised.LapSpringExtents.Average(e => e.NoRumble.Combined_SpringMax);
            double limitsHit = optimised.LapSpringExtents.Average(e => e.NoRumble.Combined_LimitsHit);
            // Slip time at corner entry, mid-corner and exit is divided by the lap time and
            // averaged per lap. E.g. 9 against a lap time of 60 in the same unit gives 0.15, which
            // is not over the limit. Laps without a lap time count as 0.
            decimal cornerSlipShare = optimised.LapSlipDurations.Count == 0 ? 0M
                : optimised.LapSlipDurations.Average(e => e.Chassis.LapTime > 0 ? (SlipTotal(e.Chassis.CornerEntry) + SlipTotal(e.Chassis.MidCorner) + SlipTotal(e.Chassis.CornerExit)) / e.Chassis.LapTime : 0M);
            bool bottoming = limitsHit >= 1;
            bool underused = compression < SUSPENSION_UNUSED_COMPRESSION || cornerSlipShare > SUSPENSION_CORNER_SLIP_SHARE;
            // Bottoming takes precedence over underuse: +1 asks for a stiffer class, -1 for a
            // softer one and 0 for no change.
            int adjustment = bottoming ? 1 : underused ? -1 : 0;

            recommendations.Suspension = true;
            recommendations.Suspension_MaxCompression = compression;
            recommendations.AddDebugTrace(string.Format("max compression {0:0.000}, travel limits hit per lap {1:0.0}, corner slip share {2:0.000}", compression, limitsHit, cornerSlipShare));

            // Includes this run's pending track-smoothness change, which is not on the sliders
            // yet, so the range check sees the class the car would end at.
            int suspensionClass = (int)SuspensionClass(_sliders) + recommendations.TrackSmoothness_ClassAdjustment;
            // E.g. an applied previous -1 followed by bottoming now gives +1, which puts the last
            // class back.
            if (adjustment != 0 && previous.Suspension && previous.IsApplied && previous.SuspensionClass_Adjustment == -adjustment)
            {
                recommendations.SuspensionClass_Adjustment = adjustment;
                recommendations.Suspension_IsOptimised = true;
                recommendations.Suspension_IsOptimisedFromLast = true;
                recommendations.AddDebugTrace("change undoes the last change, back to the last class");
            }
            else if (adjustment != 0 && suspensionClass + adjustment >= (int)FM7_CarClasses.Eminus10 && suspensionClass + adjustment <= (int)FM7_CarClasses.Xplus10)
            {
                // Chosen only when the moved class stays within Eminus10..Xplus10; at the edge the
                // step reports optimised instead.
                recommendations.SuspensionClass_Adjustment = adjustment;
                recommendations.Suspension_MustOptimiseNext = true;
                recommendations.AddDebugTrace(adjustment > 0 ? "bottoming, stiffer class" : "unused travel or corner slip, softer class");
            }
            else
            {
                recommendations.Suspension_IsOptimised = true;
                recommendations.AddDebugTrace("suspension optimised");
            }

            if (_optimiseForOffroad)
            {
                // Only the front axle is checked against its range here.
                decimal rideHeightFront = RideHeight(_minRideHeightFront, _maxRideHeightFront, _sliders.RideHeight.Overall);
                // Offroad ride height goes up one step on bottoming. It goes down one step when
                // the average peak travel is above 0 and under 0.5. Each move happens only while
                // the front has room.
                if (bottoming && rideHeightFront < _maxRideHeightFront)
                    recommendations.SuspensionRideHeight_Adjustment = 1;
                else if (!bottoming && optimised.Offroad_PeakSpringTravelAvg > 0 && optimised.Offroad_PeakSpringTravelAvg < 0.5M && rideHeightFront > _minRideHeightFront)
                    recommendations.SuspensionRideHeight_Adjustment = -1;
                recommendations.AddDebugTrace(string.Format("offroad peak travel {0}, ride height step {1}", optimised.Offroad_PeakSpringTravelAvg, recommendations.SuspensionRideHeight_Adjustment));
            }
        }

        static decimal SlipTotal(TuningData_SlipDuration slip)
        {
            return slip.IF_SlipDurationMS + slip.OF_SlipDurationMS + slip.BF_SlipDurationMS
                + slip.IR_SlipDurationMS + slip.OR_SlipDurationMS + slip.BR_SlipDurationMS;
        }

        /// <summary>
        /// From the time both front or both rear tyres lock in straight line braking: no locking
        /// at all needs harder braking (no change); too much locking lowers the pressure; rear
        /// locking moves the bias forwards, heavy front-only locking rearwards.
        /// </summary>
        void RecommendBraking(Recommendations recommendations, OptimisedTuningResult optimised, Recommendations previous)
        {
            if (optimised.LapSlipDurations.Count == 0)
            {
                recommendations.AddDebugTrace("no valid laps for braking");
                return;
            }

            decimal frontLock = optimised.LapSlipDurations.Average(e => e.Chassis.Braking.BF_SlipDurationMS);
            decimal rearLock = optimised.LapSlipDurations.Average(e => e.Chassis.Braking.BR_SlipDurationMS);
            recommendations.Braking = true;
            recommendations.AddDebugTrace(string.Format("locking per lap front {0:0.00}s, rear {1:0.00}s", frontLock, rearLock));

            int pressure = 0;
            int bias = 0;
            // With no locking, an applied previous pressure drop is reversed; e.g. -5 gives +5.
            // Otherwise pressure and bias stay 0 and Braking_IsOptimised is false.
            if (frontLock + rearLock <= 0)
                pressure = previous.Braking && previous.IsApplied && previous.BrakingPressure_Adjustment < 0 ? -previous.BrakingPressure_Adjustment : 0;
            else
            {
                // E.g. front 0.3 and rear 0.8 sum to 1.1, so pressure drops 5, and since rear
                // exceeds front the bias moves 2 forwards. Front 1.2 and rear 0.2 also drop
                // pressure, and move the bias 2 back, because 1.2 is over 0.5 and over three times
                // 0.2.
                if (frontLock + rearLock > BRAKING_LOCK_LIMIT_SEC)
                    pressure = -5;
                if (rearLock > frontLock)
                    bias = 2;
                else if (frontLock > rearLock * 3M && frontLock > BRAKING_FRONT_LOCK_SEC)
                    bias = -2;
            }

            // A revert is a bias change opposite to the applied previous bias, or a pressure rise
            // that cancels an applied previous drop.
            bool revert = previous.Braking && previous.IsApplied
                && ((bias != 0 && previous.BrakingBias_AdjustForward == -bias)
                    || (pressure > 0 && previous.BrakingPressure_Adjustment == -pressure));
            recommendations.BrakingPressure_Adjustment = pressure;
            recommendations.BrakingBias_AdjustForward = bias;
            // Locking that needs no change counts as optimised; e.g. front 0.4 and rear 0.1.
            recommendations.Braking_IsOptimised = revert || (frontLock + rearLock > 0 && pressure == 0 && bias == 0);
            recommendations.Braking_IsOptimisedFromLast = revert;
            recommendations.AddDebugTrace(string.Format("pressure {0:+0;-0;0}, bias forward {1:+0;-0;0}{2}", pressure, bias, revert ? ", back to the last setting" : ""));
        }

        /// <summary>
        /// Moves the sliders by the recommendations once; a second call with the same object does
        /// nothing until it is undone.
        /// </summary>
        public void ApplyRecommendations(Recommendations recommendations)
        {
            // The IsApplied flag on the recommendations object pairs apply and undo one to one.
            if (recommendations.IsApplied)
                return;

            ChangeSliders(recommendations, 1);
            // Marks the shared track-smoothness slider so that CalculateRecommendations stops
            // adding suspension ratings; undo clears the mark again.
            if (recommendations.TrackSmoothness_IsSuspensionAnalysisUpdate)
                _sliders.TrackSmoothness.HasBeenAppliedForSuspension = true;
            recommendations.IsApplied = true;
            CalculateTune();
        }

        public void UndoRecommendations(Recommendations recommendations)
        {
            if (!recommendations.IsApplied)
                return;

            // Subtracts exactly what apply added, so an apply followed by an undo restores the
            // sliders.
            ChangeSliders(recommendations, -1);
            if (recommendations.TrackSmoothness_IsSuspensionAnalysisUpdate)
                _sliders.TrackSmoothness.HasBeenAppliedForSuspension = false;
            recommendations.IsApplied = false;
            CalculateTune();
        }

        void ChangeSliders(Recommendations recommendations, int sign)
        {
            _sliders.TrackSmoothness.Class_Offset += sign * recommendations.TrackSmoothness_ClassAdjustment;
            // Moves from both the ride height step and the offroad suspension step go to the same
            // Overall slider.
            _sliders.RideHeight.Overall += sign * (recommendations.RideHeight_Adjustment + recommendations.SuspensionRideHeight_Adjustment);
            // A suspension class change moves the spring class offset, which SuspensionClass adds
            // to the car class.
            _sliders.SpringStiffness.Class_Offset += sign * recommendations.SuspensionClass_Adjustment;
            _sliders.Brake.Percent_BalanceFront += sign * recommendations.BrakingBias_AdjustForward;
            _sliders.Brake.Percent_Pressure += sign * recommendations.BrakingPressure_Adjustment;
        }

        #endregion

        /// <summary>
        /// Debug text: the inputs, the suspension class, the sliders, the tune and the last
        /// recommendations' trace.
        /// </summary>
        public override string ToString()
        {
            // Reads CurrentTune and CurrentRecommendations, which the constructor sets, so it
            // works right after construction.
            Tune.Tune t = CurrentTune;
            string text = "FM7 CHASSIS CALCULATOR\r\n";
            text += string.Format("Game: {0}, Units: {1}, Drive: {2}, Offroad: {3}\r\n", _gameID, _units, _driveType, _optimiseForOffroad);
            text += string.Format("Weight: {0}, Front %: {1}, Power: {2}\r\n", _weight, _percentFront, _power);
            text += string.Format("Car Class: {0} ({1}..{2}), Suspension Class: {3}\r\n", _carClass, _minCarClass, _maxCarClass, SuspensionClass(_sliders));
            text += string.Format("Ride Height Front: {0}..{1}, Rear: {2}..{3}\r\n", _minRideHeightFront, _maxRideHeightFront, _minRideHeightRear, _maxRideHeightRear);
            text += string.Format("Aero Front: {0}..{1}, Rear: {2}..{3}, Optimisation: {4}\r\n", _minFrontAero, _maxFrontAero, _minRearAero, _maxRearAero, _aeroOptimisation);
            text += string.Format("Balance: {0}, Differential: {1}, Weather: {2}\r\n", _balanceAdjustment, _differentialAdjustment, _weatherAdjustment);
            text += "---------------------------------------------------\r\n";
            text += _sliders.ToDebugString() + "---------------------------------------------------\r\n";
            text += string.Format("Tyres {0}: {1} / {2}\r\n", t.Tyres.UnitLabel, t.Tyres.Pressure_Front, t.Tyres.Pressure_Rear);
            text += string.Format("Camber: {0} / {1}, Toe: {2} / {3}, Caster: {4}\r\n", t.Alignment.Camber_Front, t.Alignment.Camber_Rear, t.Alignment.Toe_Front, t.Alignment.Toe_Rear, t.Alignment.Caster_Front);
            text += string.Format("ARB: {0} / {1}\r\n", t.ARB.Front, t.ARB.Rear);
            text += string.Format("Springs {0}: {1} / {2}\r\n", t.Springs.UnitLabel, t.Springs.Front, t.Springs.Rear);
            text += string.Format("Ride Height {0}: {1} / {2}\r\n", t.RideHeight.UnitLabel, t.RideHeight.Front, t.RideHeight.Rear);
            text += string.Format("Rebound: {0} / {1}, Bump: {2} / {3}\r\n", t.Damping.Rebound_Front, t.Damping.Rebound_Rear, t.Damping.Bump_Front, t.Damping.Bump_Rear);
            text += string.Format("Aero {0}: {1} / {2}\r\n", t.Aero.UnitLabel, t.Aero.Front, t.Aero.Rear);
            text += string.Format("Brakes: Balance {0}%, Pressure {1}%\r\n", t.Brakes.Balance, t.Brakes.Pressure);
            text += string.Format("Differential: Front {0}/{1}, Rear {2}/{3}, Split {4}\r\n", t.Differential.Accel_Front, t.Differential.Decel_Front, t.Differential.Accel_Rear, t.Differential.Decel_Rear, t.Differential.Split);
            // Roll centre and anti-geometry values appear only for FM8, matching where
            // CalculateTune fills them.
            if (_gameID == GameIDs.FM8)
                text += string.Format("Roll Center {0}: {1} / {2}, Anti Dive: {3}%, Anti Squat: {4}%\r\n", t.RollCenter.UnitLabel, t.RollCenter.Front, t.RollCenter.Rear, t.AntiGeometry.AntiDivePct, t.AntiGeometry.AntiSquatPct);
            text += "---------------------------------------------------\r\n";
            text += CurrentRecommendations.DebugTrace;

            return text;
        }
    }
}
