/*
 * Derives a final drive and up to ten gear ratios from a vehicle's weight, power, torque and tyre
 * size plus a target top speed, gear count and shift rpm, all read in the units named by Unit. The
 * constructor and UpdateTargets store the inputs and run InitialiseSpreadsheet. That method checks
 * them with ParamsValid, computes the ratios and publishes them through the Ratio properties,
 * Valid and LastException. Callers should check Valid before using the ratios. IsEquivilant
 * compares two calculators by these results, and ToDebugString dumps inputs, ratios and an
 * optional caller-supplied trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TuningEngine.Enums;

namespace TuningEngine.Tune.Gearing {
    public class GearCalculator {
		private Decimal _weight;
		private Decimal _power;
		private Decimal _torque;
		private Int32 _powerRPM;
		private Int32 _targetTopSpeedRPM;
		private Int32 _torqueRPM;
		private Byte _targetNumGears;
		private Decimal _tyreCircumferenceM;
		private Decimal _targetTopSpeed;

		#region private -> Trace
		/// <summary>
		/// Null until SetLogicTrace is called; only ToDebugString reads it.
		/// </summary>
		private List<string> _logicTrace = null;
		#endregion /private -> Trace

		#region Public properties
		
		public Units Unit { get; private set; }

		public decimal WeightLB
		{
			get
			{
				if(Unit == Units.Metric)
				{
					// Metric weight is treated as kilograms, so 1000 kg reports 2204.62 lb.
					return this._weight * 2.20462M;
				}
				else
				{
					return this._weight;
				}
			}
		}

        public int HorsePower
        {
			get
			{
				// Metric power is treated as kilowatts, and the cast truncates: 100 kW gives
				// 134.102 and reports 134.
				return (int)(Unit == Units.Metric ? _power * 1.34102M : _power);
			}
        }

        /// <summary>
        /// Cleared at the start of every recalculation, then set either by a failed parameter check
        /// or by an exception caught during calculation.
        /// </summary>
        public Exception LastException { get; private set; } = null;

        public decimal TargetTopSpeed
        {
            get
            {
                return this._targetTopSpeed;
            }
        }

        public int TargetTopSpeedRPM
        {
            get
            {
                return this._targetTopSpeedRPM;
            }
        }

        #region Ratios

        /// <summary>
        /// Each ratio is rounded to two places. Gears beyond the target count stay 0, and every
        /// ratio becomes 0 if calculation throws.
        /// </summary>
        public decimal Ratio_FinalDrive { get; private set; }

		public decimal Ratio_1st { get; private set; }

		public decimal Ratio_2nd { get; private set; }

		public decimal Ratio_3rd { get; private set; }

		public decimal Ratio_4th { get; private set; }

		public decimal Ratio_5th { get; private set; }

		public decimal Ratio_6th { get; private set; }

		public decimal Ratio_7th { get; private set; }

		public decimal Ratio_8th { get; private set; }

		public decimal Ratio_9th { get; private set; }

		public decimal Ratio_10th { get; private set; }

		#endregion /Ratios

		/// <summary>
		/// True only after a full calculation completes; false after invalid parameters or a caught
		/// exception.
		/// </summary>
		public Boolean Valid { get; private set; }

        #endregion /Public properties

        #region Constructors

        /// <summary>
        /// Calculation runs immediately, so a new instance's Valid and LastException already report
        /// the outcome.
        /// </summary>
        public GearCalculator(Units unit, decimal weight, decimal power, int powerRPM, decimal torque, int torqueRPM, decimal tyreCircumferenceM, byte targetNumGears, decimal targetTopSpeed, int targetTopSpeedRPM)
        {
			Unit = unit;
			_weight = weight;
			_power = power;
			_powerRPM = powerRPM;
			_torque = torque;
			_torqueRPM = torqueRPM;
			_tyreCircumferenceM = tyreCircumferenceM;
			_targetNumGears = targetNumGears;
			_targetTopSpeed = targetTopSpeed;
			_targetTopSpeedRPM = targetTopSpeedRPM;

            this.InitialiseSpreadsheet();
        }

        #endregion /Constructors

        #region Private methods

        /// <summary>
        /// Double checks parameters passed only contains positive values otherwise fails validation
        /// </summary>
        private Boolean ParamsValid()
        {
			Boolean valid = true;

			if (this._weight <= 0.0M) valid = false;
			if (this._power <= 0.0M) valid = false;
			if (this._powerRPM <= 0) valid = false;
			if (this._torque <= 0.0M) valid = false;
			if (this._torqueRPM <= 0) valid = false;
			if (this._tyreCircumferenceM <= 0.0M) valid = false;
			// The gear count must be 4 to 10 inclusive, matching the ten ratio properties.
			if (this._targetNumGears < 4 || this._targetNumGears > 10) valid = false;
			if (this._targetTopSpeed <= 0) valid = false;
			if (this._targetTopSpeedRPM <= 0) valid = false;

			// The error is stored rather than thrown, and the caller returns early without
			// touching the ratios, so they keep any earlier values.
			if (!valid) LastException = new Exception("One or more vehicle parameters are invalid in this tune. Please edit the tune settings to trigger a reset of the initial test drive requirement.");

			return valid;
		}

		/// <summary>
		/// Updates the target parameters and recalculates the gear ratios
		/// Useful to avoid having to recreate the entire gearing object
		/// </summary>
		public void UpdateTargets(Byte targetNumGears, decimal targetTopSpeed, int targetTopSpeedRPM)
		{
			this._targetNumGears = targetNumGears;
			this._targetTopSpeed = targetTopSpeed;
			this._targetTopSpeedRPM = targetTopSpeedRPM;

			// Weight, power, torque and tyre inputs are reused, while Valid, LastException and all
			// ratios are recomputed.
			this.InitialiseSpreadsheet();
		}

		/// <summary>
		/// Calculates the final drive and gear ratios from the vehicle parameters and targets
		/// </summary>
		private void InitialiseSpreadsheet()
        {
			int minRPM = 800;

			// Set first so that an early return or a thrown exception leaves the instance marked
			// invalid.
			this.Valid = false; // Assume the spreadsheet is dead
			this.LastException = null;

			if (!ParamsValid()) return;

			try
			{
				decimal weightToLb = (Unit == Units.Metric ? 2.20462262M : 1M);
				decimal mphToSpeedUnit = (Unit == Units.Metric ? 1.609344M : 1M);
				decimal powerTorqueConstant = (Unit == Units.Metric ? 9549.29M : 5252.1131220325514944334896412M);
				decimal lengthUnitPerInch = (Unit == Units.Metric ? 0.0254M : 1M);
				decimal inchesPerLengthUnit = (Unit == Units.Metric ? 39.3700787M : 1M);
				decimal torqueToNm = (Unit == Units.Metric ? 1M : 1.35581795M);
				decimal kW_TO_Horsepower = 1.341022M;

				decimal WeightInTons = (Unit == Units.Metric ? this._weight * 0.00110231M : this._weight * 0.000446429M);
				decimal VehicleRatioHPWeight = WeightInTons == 0.0M ? 0.0M : this._power / WeightInTons;
				decimal VehicleRatioPowerWeight = Unit == Units.Metric ? VehicleRatioHPWeight / 0.665803M : VehicleRatioHPWeight;
				// The stored value is metres in both unit systems; the imperial path converts it
				// to inches here, so a lengthUnitPerInch of 1 keeps later maths in inches.
				decimal TyreCircumference = (Unit == Units.Metric ? this._tyreCircumferenceM : this._tyreCircumferenceM / 0.0254M);
				decimal TyreDiameter = TyreCircumference / 3.14159265358979M;
				decimal TargetTopSpeed = this._targetTopSpeed;
				decimal NumGears = this._targetNumGears;

				// Estimated top speed from the power to weight ratio
				decimal EstimatedTopSpeed = 234M * (decimal)Math.Pow((double)(this._power * (Unit == Units.Metric ? kW_TO_Horsepower : 1.0M) / (this._weight * weightToLb)), 0.33333333333333337) * mphToSpeedUnit;

				#region Gearing Sheet

				#region Final drive
				// The overall ratio that puts the engine at the target rpm at the estimated top
				// speed: tyre inches per rev × 60 × rpm, divided by that speed in inches per hour.
				// It is capped at 6 and rounded to two places.
				decimal FinalDriveRaw = TyreCircumference / lengthUnitPerInch * 60M * this._targetTopSpeedRPM / (EstimatedTopSpeed / mphToSpeedUnit * 12M * 5280M);
				decimal FinalDrive = Math.Round(FinalDriveRaw > 6M ? 6M : FinalDriveRaw, 2);
				#endregion /Final drive

				decimal TyreCircumferenceIn = TyreCircumference * inchesPerLengthUnit;
				decimal TyreDiameterIn = TyreDiameter / lengthUnitPerInch;
				// Tyre inches travelled per hour at the target rpm. Dividing it by a speed in
				// inches per hour and by the final drive gives a gearbox ratio.
				decimal RatioNumerator = this._targetTopSpeedRPM * TyreCircumferenceIn * 60M;

				#region Top gear
				// The gearbox ratio that reaches the target top speed at the target rpm, using
				// 63360 inches per mile. It falls back to 0.8 when the target is zero and is
				// floored at 0.48 below.
				decimal TopGear = Math.Round(TargetTopSpeed == 0.0M ? 0.8M : RatioNumerator / (TargetTopSpeed / mphToSpeedUnit * FinalDrive * 63360M), 2);

				if (TopGear < 0.48M)
				{
					TopGear = 0.48M;
				}
				#endregion /Top gear

				#region First gear
				// The base first gear grows with power to weight and is used as it is unless the
				// raw ratio exceeds 6; then it is scaled by raw ÷ 6, so a raw 7.2 gives base ×
				// 1.2.
				decimal FirstGearBase = 2.8M + VehicleRatioPowerWeight / 32.174M / 100M;
				decimal FirstGearRaw = RatioNumerator / (EstimatedTopSpeed / mphToSpeedUnit * 12M * 5280M);
				decimal FirstGear = Math.Round(FirstGearRaw > 6M ? TyreCircumferenceIn * 60M * this._targetTopSpeedRPM / (EstimatedTopSpeed / mphToSpeedUnit * 12M * 5280M) * FirstGearBase / 6M : FirstGearBase, 2);
				#endregion /First gear

				#region Gear spread calculations
				// Indexed 1 to 10 by gear number; index 0 and any unassigned entries stay 0.
				decimal[] GearRatios = new decimal[11];
				GearRatios[1] = FirstGear;

				decimal SpeedStep = 0.0M;

				for (int gear = 1; gear <= this._targetNumGears; gear++)
				{
					// Later gears start the sweep at the rpm the engine drops to after shifting at
					// the target rpm: shifting at 7000 from 3.00 into 2.00 starts at about 4667.
					decimal StartRPM = gear == 1 ? minRPM : this._targetTopSpeedRPM * (GearRatios[gear] / GearRatios[gear - 1]);
					decimal OverallRatio = FinalDrive * GearRatios[gear];

					Decimal[] RPMSweep = new Decimal[32],
					          SpeedSweep = new Decimal[32];

					#region Calc pre-sweep values
					RPMSweep[4] = StartRPM;
					RPMSweep[28] = this._targetTopSpeedRPM;

					for (int x = 5; x < 28; x++)
					{
						// Fills 24 equal rpm steps between the fixed ends at indices 4 and 28.
						RPMSweep[x] = RPMSweep[x - 1] + (RPMSweep[28] - RPMSweep[4]) / 24M;
					}

					for (int x = 4; x <= 28; x++)
					{
						// Uses mph = rpm × tyre diameter in inches ÷ (overall ratio × 336), scaled
						// to km/h for metric.
						SpeedSweep[x] = RPMSweep[x] * TyreDiameterIn / (OverallRatio * 336M) * mphToSpeedUnit;
					}
					#endregion /Calc pre-sweep values

					// Each gear tops out an even speed step above the previous one, up to the top gear's speed
					if (gear == 1)
					{
						decimal TopGearSpeed = this._targetTopSpeedRPM * TyreDiameterIn / (FinalDrive * TopGear * 336M) * mphToSpeedUnit;
						// Example: if top gear tops out at 150, first gear at 50 and there are six
						// gears, the step is 20. Gears 2 to 5 then aim for 70, 90, 110 and 130,
						// and sixth takes TopGear itself.
						SpeedStep = (TopGearSpeed - SpeedSweep[28]) / (NumGears - 1M);
					}

					// Keeps nextGear within the array. Past the target count the ratio is 0, at it
					// the ratio is TopGear, and otherwise it is solved so the gear tops out one
					// SpeedStep above this gear's speed at the target rpm.
					if (gear < 10)
					{
						int nextGear = gear + 1;

						GearRatios[nextGear] = this._targetNumGears < nextGear ? 0.0M
							: this._targetNumGears == nextGear ? TopGear
							: Math.Round(RatioNumerator / ((SpeedSweep[28] + SpeedStep) / mphToSpeedUnit * FinalDrive * 63360M), 2);
					}
				}
				#endregion /Gear spread calculations

				#endregion /Gearing Sheet

				#region Torque Curve Sheet
				// Builds a torque and power curve over indices 4 to 28, anchored at minimum rpm
				// (4), peak-torque rpm (16) and peak-power rpm (28).
				Decimal[] D45 = new Decimal[32],
				            E45 = new Decimal[32],
				            F45 = new Decimal[32];

				D45[4] = minRPM;
				D45[16] = this._torqueRPM;
				D45[28] = this._powerRPM;
				E45[16] = this._torque;
				// Torque at the power peak is power × constant ÷ rpm: 5252 for hp and lb-ft, about
				// 9549 for kW and N·m.
				E45[28] = this._power * powerTorqueConstant / D45[28];
				F45[28] = this._power;

				// Two straight lines of torque against revs per second. C45/C46 runs from zero
				// through the torque peak, and C47/C48 runs from the torque peak to the power-peak
				// torque. C47 is 0 when the two rpms are equal, which avoids dividing by zero.
				Decimal C45 = E45[16] * torqueToNm / (D45[16] / 60M),
							C46 = E45[16] * torqueToNm + C45 * (-D45[16] / 60M),
				     		C47 = D45[28] - D45[16] == 0.0M ? 0.0M : 60M * (E45[28] * torqueToNm - E45[16] * torqueToNm) / (D45[28] - D45[16]),
						    C48 = E45[16] * torqueToNm + C47 * (-D45[16] / 60M);

				for (int x = 5; x < 16; x++)
				{
					// The step uses integer division, so 800 to 4000 rpm steps by 266 and index 15
					// lands at 3726, below the fixed 4000 at index 16.
					D45[x] = D45[x - 1] + (Decimal)((this._torqueRPM - minRPM) / 12);
				}

				for (int x = 17; x < 28; x++)
				{
					D45[x] = D45[x - 1] + (Decimal)((this._powerRPM - this._torqueRPM) / 12);
				}

				for (int x = 4; x < 16; x++)
				{
					E45[x] = (C45 * (D45[x] / 60M) + C46) / torqueToNm;
				}

				for (int x = 17; x < 28; x++)
				{
					E45[x] = (C47 * (D45[x] / 60M) + C48) / torqueToNm;
				}

				for (int x = 4; x < 28; x++)
				{
					// Derives power at each point as rpm × torque ÷ constant.
					F45[x] = D45[x] * E45[x] / powerTorqueConstant;
				}
				#endregion /Torque Curve Sheet

				// Ratios are published only after every step succeeds; a throw goes to the catch,
				// which zeros them instead.
				this.Ratio_FinalDrive = FinalDrive;
                this.Ratio_1st = GearRatios[1];
				this.Ratio_2nd = GearRatios[2];
				this.Ratio_3rd = GearRatios[3];
				this.Ratio_4th = GearRatios[4];
				this.Ratio_5th = GearRatios[5];
				this.Ratio_6th = GearRatios[6];
				this.Ratio_7th = GearRatios[7];
				this.Ratio_8th = GearRatios[8];
				this.Ratio_9th = GearRatios[9];
				this.Ratio_10th = GearRatios[10];

				this.Valid = true; // We've got this far without breaking it
			}
			catch(Exception ex)
			{
				// Any exception, such as decimal overflow or division by zero, is kept in
				// LastException and every ratio is reset to 0.
				this.LastException = ex;

				// Zero out all values
				this.Ratio_FinalDrive = 0.0M;
				this.Ratio_1st = 0.0M;
				this.Ratio_2nd = 0.0M;
				this.Ratio_3rd = 0.0M;
				this.Ratio_4th = 0.0M;
				this.Ratio_5th = 0.0M;
				this.Ratio_6th = 0.0M;
				this.Ratio_7th = 0.0M;
				this.Ratio_8th = 0.0M;
				this.Ratio_9th = 0.0M;
				this.Ratio_10th = 0.0M;

				this.Valid = false;
			}
		}
		#endregion /Private methods

		public void SetLogicTrace(List<String> trace)
        {
			// The list is kept by reference, so entries added to it later still appear in
			// ToDebugString.
			this._logicTrace = trace;
        }

		public String ToDebugString()
        {
			// Convert trace if we need to
			String trace = "";
			if(this._logicTrace != null && this._logicTrace.Count > 0)
            {
				// A non-empty trace is appended after the 10th-gear line, one entry per
				// CRLF-separated line.
				trace = String.Join("\r\n", this._logicTrace);
            }

			return "Valid: " + Valid.ToString() + "\r\n"
					+ "Unit: " + Unit.ToString() + "\r\n"
					+ "Weight: " + this._weight.ToString() + "\r\n"
					+ "Power: " + this._power.ToString() + "\r\n"
					+ "Power RPM: " + this._powerRPM.ToString() + "\r\n"
					+ "Torque: " + this._torque.ToString() + "\r\n"
					+ "Torque RPM: " + this._torqueRPM.ToString() + "\r\n"
					+ "Tyre Circumference: " + this._tyreCircumferenceM.ToString() + "\r\n"
					+ "Target Num Gears: " + this._targetNumGears.ToString() + "\r\n"
					+ "Target TopSpeed: " + this._targetTopSpeed.ToString() + "\r\n"
					+ "Target Topspeed RPM: " + this._targetTopSpeedRPM.ToString() + "\r\n"
					+ "Final Drive: " + this.Ratio_FinalDrive.ToString() + "\r\n"
					+ "1st: " + this.Ratio_1st.ToString() + "\r\n"
					+ "2nd: " + this.Ratio_2nd.ToString() + "\r\n"
					+ "3rd: " + this.Ratio_3rd.ToString() + "\r\n"
					+ "4th: " + this.Ratio_4th.ToString() + "\r\n"
					+ "5th: " + this.Ratio_5th.ToString() + "\r\n"
					+ "6th: " + this.Ratio_6th.ToString() + "\r\n"
					+ "7th: " + this.Ratio_7th.ToString() + "\r\n"
					+ "8th: " + this.Ratio_8th.ToString() + "\r\n"
					+ "9th: " + this.Ratio_9th.ToString() + "\r\n"
					+ "10th: " + this.Ratio_10th.ToString() + "\r\n"
					+ trace;
        }

        #region Public methods

        /// <summary>
        /// Returns false whenever this instance is invalid, even when both are. Inputs are compared
        /// only through the truncated HorsePower and WeightLB, so 100 kW metric and 134 hp imperial
        /// can match. Targets are compared only through the resulting ratios.
        /// </summary>
        public Boolean IsEquivilant(GearCalculator compare)
        {
			if (compare == null) return false;

			// Test object fundamentals
			if (!this.Valid ||  this.Valid != compare.Valid || this.HorsePower != compare.HorsePower || this.WeightLB != compare.WeightLB) return false;

			// Test ratios
			if (this.Ratio_FinalDrive != compare.Ratio_FinalDrive) return false;
			if (this.Ratio_1st != compare.Ratio_1st) return false;
			if (this.Ratio_2nd != compare.Ratio_2nd) return false;
			if (this.Ratio_3rd != compare.Ratio_3rd) return false;
			if (this.Ratio_4th != compare.Ratio_4th) return false;
			if (this.Ratio_5th != compare.Ratio_5th) return false;
			if (this.Ratio_6th != compare.Ratio_6th) return false;
			if (this.Ratio_7th != compare.Ratio_7th) return false;
			if (this.Ratio_8th != compare.Ratio_8th) return false;
			if (this.Ratio_9th != compare.Ratio_9th) return false;
			if (this.Ratio_10th != compare.Ratio_10th) return false;
			
			return true;
		}
		#endregion /Public methods
	}
}
