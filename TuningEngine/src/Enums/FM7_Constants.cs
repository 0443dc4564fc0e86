/*
 * Builds per-class FM7 tuning tables, one dictionary each for spring rate, damper, front camber,
 * rear camber, caster and anti-roll-bar offset, each keyed by every FM7_CarClasses member from
 * Eminus10 to Xplus10. The static constructor fills all six once, before the class is first used.
 * Five tables come from feeding a per-class integer index into small local formulas, and the ARB
 * table comes from literals. The fields are public and not readonly, so every caller reads, and
 * can replace, the same shared dictionaries, and looking up a class absent from a table throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

namespace TuningEngine.Enums
{
    public static class FM7_Constants
    {
        /// <summary>
        /// Spring rate per class, about 13.31 at Eminus10 rising to about 184.56 at Xplus10; see
        /// CalcSpringRate.
        /// </summary>
        public static Dictionary<FM7_CarClasses, decimal> SpringRates;
        public static Dictionary<FM7_CarClasses, decimal> Dampers;
        public static Dictionary<FM7_CarClasses, decimal> CamberFront;
        public static Dictionary<FM7_CarClasses, decimal> CamberRear;
        public static Dictionary<FM7_CarClasses, decimal> Caster;

        /// <summary>
        /// Percentage per class, set literally as 15 plus the class's enum value, so 5 at Eminus10,
        /// 15 at E, 23 at X and 33 at Xplus10.
        /// </summary>
        public static Dictionary<FM7_CarClasses, decimal> ARBOffsetPercent;

        /// <summary>
        /// Runs once, before the first access to any static member. Each table needs exactly one
        /// entry per class, since Dictionary.Add throws on a repeated key, and a new FM7_CarClasses
        /// member with no entry here leaves lookups for it throwing.
        /// </summary>
        static FM7_Constants()
        {
            // Treats the index as a step in natural frequency, 0.9125 plus 0.045 per step, and
            // returns (2π)² divided by that frequency squared, with 6.28318531 as 2π. Index 0 (X)
            // gives 39.478/0.8327 ≈ 47.41, and index 8 (E) gives frequency 1.2725 and ≈ 24.38.
            // Index 18 (Eminus10) gives ≈ 13.31, and index -10 (Xplus10) gives frequency 0.4625
            // and ≈ 184.56. Lower indexes mean a lower frequency and a larger result, and the
            // frequency stays positive only for indexes above about -20.3.
            decimal CalcSpringRate(int incrementIndex)
            {
                double naturalFrequency = 0.9125 + 0.045 * incrementIndex;
                return (decimal)(Math.Pow(6.28318531, 2.0) / Math.Pow(naturalFrequency, 2.0));
            }
            // Linear, falling 0.025 per step: index -10 gives 1.75, 0 gives 1.5 and 18 gives 1.05.
            decimal CalcDamperRate(int incrementIndex)
                => (decimal)(1.5 - 0.025 * incrementIndex);

            // Linear at 0.08 per step from -1.8 at index 0: index -10 gives -2.6 and -18 gives
            // -3.24.
            decimal CalcCamberFront(int incrementIndex)
                => (decimal)(-1.8 + 0.08 * incrementIndex);

            // Subtracts 0.0375 per step from -1.2, so positive indexes push it more negative: 10
            // gives -1.575, and -18 gives -0.525.
            decimal CalcCamberRear(int incrementIndex)
                => (decimal)(-1.2 - 0.0375 * incrementIndex);

            // Adds 0.07 per step to 5.7: index -10 gives 5.0, and 18 gives 6.96.
            decimal CalcCaster(int incrementIndex)
                => (decimal)(5.7 + 0.07 * incrementIndex);

            SpringRates = new Dictionary<FM7_CarClasses, decimal>();
            Dampers = new Dictionary<FM7_CarClasses, decimal>();
            CamberFront = new Dictionary<FM7_CarClasses, decimal>();
            CamberRear = new Dictionary<FM7_CarClasses, decimal>();
            Caster = new Dictionary<FM7_CarClasses, decimal>();

            // The spring index counts down as the class rises, equal to 8 minus the enum value: 18
            // at Eminus10, 8 at E, 0 at X and -10 at Xplus10. Each class further down the list
            // therefore gets a larger spring rate.
            SpringRates.Add(FM7_CarClasses.Eminus10, CalcSpringRate(18));
            SpringRates.Add(FM7_CarClasses.Eminus9, CalcSpringRate(17));
            SpringRates.Add(FM7_CarClasses.Eminus8, CalcSpringRate(16));
            SpringRates.Add(FM7_CarClasses.Eminus7, CalcSpringRate(15));
            SpringRates.Add(FM7_CarClasses.Eminus6, CalcSpringRate(14));
            SpringRates.Add(FM7_CarClasses.Eminus5, CalcSpringRate(13));
            SpringRates.Add(FM7_CarClasses.Eminus4, CalcSpringRate(12));
            SpringRates.Add(FM7_CarClasses.Eminus3, CalcSpringRate(11));
            SpringRates.Add(FM7_CarClasses.Eminus2, CalcSpringRate(10));
            SpringRates.Add(FM7_CarClasses.Eminus1, CalcSpringRate(9));
            SpringRates.Add(FM7_CarClasses.E, CalcSpringRate(8));
            SpringRates.Add(FM7_CarClasses.D, CalcSpringRate(7));
            SpringRates.Add(FM7_CarClasses.C, CalcSpringRate(6));
            SpringRates.Add(FM7_CarClasses.B, CalcSpringRate(5));
            SpringRates.Add(FM7_CarClasses.A, CalcSpringRate(4));
            SpringRates.Add(FM7_CarClasses.S, CalcSpringRate(3));
            SpringRates.Add(FM7_CarClasses.R, CalcSpringRate(2));
            SpringRates.Add(FM7_CarClasses.P, CalcSpringRate(1));
            SpringRates.Add(FM7_CarClasses.X, CalcSpringRate(0));
            SpringRates.Add(FM7_CarClasses.Xplus1, CalcSpringRate(-1));
            SpringRates.Add(FM7_CarClasses.Xplus2, CalcSpringRate(-2));
            SpringRates.Add(FM7_CarClasses.Xplus3, CalcSpringRate(-3));
            SpringRates.Add(FM7_CarClasses.Xplus4, CalcSpringRate(-4));
            SpringRates.Add(FM7_CarClasses.Xplus5, CalcSpringRate(-5));
            SpringRates.Add(FM7_CarClasses.Xplus6, CalcSpringRate(-6));
            SpringRates.Add(FM7_CarClasses.Xplus7, CalcSpringRate(-7));
            SpringRates.Add(FM7_CarClasses.Xplus8, CalcSpringRate(-8));
            SpringRates.Add(FM7_CarClasses.Xplus9, CalcSpringRate(-9));
            SpringRates.Add(FM7_CarClasses.Xplus10, CalcSpringRate(-10));

            // The damper index equals the enum value, -10 to 18, so values fall 0.025 per class
            // from 1.75 down to 1.05.
            Dampers.Add(FM7_CarClasses.Eminus10, CalcDamperRate(-10));
            Dampers.Add(FM7_CarClasses.Eminus9, CalcDamperRate(-9));
            Dampers.Add(FM7_CarClasses.Eminus8, CalcDamperRate(-8));
            Dampers.Add(FM7_CarClasses.Eminus7, CalcDamperRate(-7));
            Dampers.Add(FM7_CarClasses.Eminus6, CalcDamperRate(-6));
            Dampers.Add(FM7_CarClasses.Eminus5, CalcDamperRate(-5));
            Dampers.Add(FM7_CarClasses.Eminus4, CalcDamperRate(-4));
            Dampers.Add(FM7_CarClasses.Eminus3, CalcDamperRate(-3));
            Dampers.Add(FM7_CarClasses.Eminus2, CalcDamperRate(-2));
            Dampers.Add(FM7_CarClasses.Eminus1, CalcDamperRate(-1));
            Dampers.Add(FM7_CarClasses.E, CalcDamperRate(0));
            Dampers.Add(FM7_CarClasses.D, CalcDamperRate(1));
            Dampers.Add(FM7_CarClasses.C, CalcDamperRate(2));
            Dampers.Add(FM7_CarClasses.B, CalcDamperRate(3));
            Dampers.Add(FM7_CarClasses.A, CalcDamperRate(4));
            Dampers.Add(FM7_CarClasses.S, CalcDamperRate(5));
            Dampers.Add(FM7_CarClasses.R, CalcDamperRate(6));
            Dampers.Add(FM7_CarClasses.P, CalcDamperRate(7));
            Dampers.Add(FM7_CarClasses.X, CalcDamperRate(8));
            Dampers.Add(FM7_CarClasses.Xplus1, CalcDamperRate(9));
            Dampers.Add(FM7_CarClasses.Xplus2, CalcDamperRate(10));
            Dampers.Add(FM7_CarClasses.Xplus3, CalcDamperRate(11));
            Dampers.Add(FM7_CarClasses.Xplus4, CalcDamperRate(12));
            Dampers.Add(FM7_CarClasses.Xplus5, CalcDamperRate(13));
            Dampers.Add(FM7_CarClasses.Xplus6, CalcDamperRate(14));
            Dampers.Add(FM7_CarClasses.Xplus7, CalcDamperRate(15));
            Dampers.Add(FM7_CarClasses.Xplus8, CalcDamperRate(16));
            Dampers.Add(FM7_CarClasses.Xplus9, CalcDamperRate(17));
            Dampers.Add(FM7_CarClasses.Xplus10, CalcDamperRate(18));

            // The front camber index is minus the distance from E: -1 for both Eminus1 and D, -8
            // for both Eminus8 and X, and down to -18 at Xplus10. So E alone gets -1.8, and
            // classes equally far from E share a value (Eminus3 and B both get -2.04). The value
            // grows more negative in both directions away from E.
            CamberFront.Add(FM7_CarClasses.Eminus10, CalcCamberFront(-10));
            CamberFront.Add(FM7_CarClasses.Eminus9, CalcCamberFront(-9));
            CamberFront.Add(FM7_CarClasses.Eminus8, CalcCamberFront(-8));
            CamberFront.Add(FM7_CarClasses.Eminus7, CalcCamberFront(-7));
            CamberFront.Add(FM7_CarClasses.Eminus6, CalcCamberFront(-6));
            CamberFront.Add(FM7_CarClasses.Eminus5, CalcCamberFront(-5));
            CamberFront.Add(FM7_CarClasses.Eminus4, CalcCamberFront(-4));
            CamberFront.Add(FM7_CarClasses.Eminus3, CalcCamberFront(-3));
            CamberFront.Add(FM7_CarClasses.Eminus2, CalcCamberFront(-2));
            CamberFront.Add(FM7_CarClasses.Eminus1, CalcCamberFront(-1));
            CamberFront.Add(FM7_CarClasses.E, CalcCamberFront(0));
            CamberFront.Add(FM7_CarClasses.D, CalcCamberFront(-1));
            CamberFront.Add(FM7_CarClasses.C, CalcCamberFront(-2));
            CamberFront.Add(FM7_CarClasses.B, CalcCamberFront(-3));
            CamberFront.Add(FM7_CarClasses.A, CalcCamberFront(-4));
            CamberFront.Add(FM7_CarClasses.S, CalcCamberFront(-5));
            CamberFront.Add(FM7_CarClasses.R, CalcCamberFront(-6));
            CamberFront.Add(FM7_CarClasses.P, CalcCamberFront(-7));
            CamberFront.Add(FM7_CarClasses.X, CalcCamberFront(-8));
            CamberFront.Add(FM7_CarClasses.Xplus1, CalcCamberFront(-9));
            CamberFront.Add(FM7_CarClasses.Xplus2, CalcCamberFront(-10));
            CamberFront.Add(FM7_CarClasses.Xplus3, CalcCamberFront(-11));
            CamberFront.Add(FM7_CarClasses.Xplus4, CalcCamberFront(-12));
            CamberFront.Add(FM7_CarClasses.Xplus5, CalcCamberFront(-13));
            CamberFront.Add(FM7_CarClasses.Xplus6, CalcCamberFront(-14));
            CamberFront.Add(FM7_CarClasses.Xplus7, CalcCamberFront(-15));
            CamberFront.Add(FM7_CarClasses.Xplus8, CalcCamberFront(-16));
            CamberFront.Add(FM7_CarClasses.Xplus9, CalcCamberFront(-17));
            CamberFront.Add(FM7_CarClasses.Xplus10, CalcCamberFront(-18));

            // The rear camber index is minus the enum value, 10 at Eminus10 down to -18 at
            // Xplus10. The value therefore moves steadily toward zero as the class rises: -1.575,
            // then -1.2 at E, -0.9 at X and -0.525 at Xplus10.
            CamberRear.Add(FM7_CarClasses.Eminus10, CalcCamberRear(10));
            CamberRear.Add(FM7_CarClasses.Eminus9, CalcCamberRear(9));
            CamberRear.Add(FM7_CarClasses.Eminus8, CalcCamberRear(8));
            CamberRear.Add(FM7_CarClasses.Eminus7, CalcCamberRear(7));
            CamberRear.Add(FM7_CarClasses.Eminus6, CalcCamberRear(6));
            CamberRear.Add(FM7_CarClasses.Eminus5, CalcCamberRear(5));
            CamberRear.Add(FM7_CarClasses.Eminus4, CalcCamberRear(4));
            CamberRear.Add(FM7_CarClasses.Eminus3, CalcCamberRear(3));
            CamberRear.Add(FM7_CarClasses.Eminus2, CalcCamberRear(2));
            CamberRear.Add(FM7_CarClasses.Eminus1, CalcCamberRear(1));
            CamberRear.Add(FM7_CarClasses.E, CalcCamberRear(0));
            CamberRear.Add(FM7_CarClasses.D, CalcCamberRear(-1));
            CamberRear.Add(FM7_CarClasses.C, CalcCamberRear(-2));
            CamberRear.Add(FM7_CarClasses.B, CalcCamberRear(-3));
            CamberRear.Add(FM7_CarClasses.A, CalcCamberRear(-4));
            CamberRear.Add(FM7_CarClasses.S, CalcCamberRear(-5));
            CamberRear.Add(FM7_CarClasses.R, CalcCamberRear(-6));
            CamberRear.Add(FM7_CarClasses.P, CalcCamberRear(-7));
            CamberRear.Add(FM7_CarClasses.X, CalcCamberRear(-8));
            CamberRear.Add(FM7_CarClasses.Xplus1, CalcCamberRear(-9));
            CamberRear.Add(FM7_CarClasses.Xplus2, CalcCamberRear(-10));
            CamberRear.Add(FM7_CarClasses.Xplus3, CalcCamberRear(-11));
            CamberRear.Add(FM7_CarClasses.Xplus4, CalcCamberRear(-12));
            CamberRear.Add(FM7_CarClasses.Xplus5, CalcCamberRear(-13));
            CamberRear.Add(FM7_CarClasses.Xplus6, CalcCamberRear(-14));
            CamberRear.Add(FM7_CarClasses.Xplus7, CalcCamberRear(-15));
            CamberRear.Add(FM7_CarClasses.Xplus8, CalcCamberRear(-16));
            CamberRear.Add(FM7_CarClasses.Xplus9, CalcCamberRear(-17));
            CamberRear.Add(FM7_CarClasses.Xplus10, CalcCamberRear(-18));

            // The caster index equals the enum value, giving 5.0 at Eminus10, 5.7 at E, 6.26 at X
            // and 6.96 at Xplus10.
            Caster.Add(FM7_CarClasses.Eminus10, CalcCaster(-10));
            Caster.Add(FM7_CarClasses.Eminus9, CalcCaster(-9));
            Caster.Add(FM7_CarClasses.Eminus8, CalcCaster(-8));
            Caster.Add(FM7_CarClasses.Eminus7, CalcCaster(-7));
            Caster.Add(FM7_CarClasses.Eminus6, CalcCaster(-6));
            Caster.Add(FM7_CarClasses.Eminus5, CalcCaster(-5));
            Caster.Add(FM7_CarClasses.Eminus4, CalcCaster(-4));
            Caster.Add(FM7_CarClasses.Eminus3, CalcCaster(-3));
            Caster.Add(FM7_CarClasses.Eminus2, CalcCaster(-2));
            Caster.Add(FM7_CarClasses.Eminus1, CalcCaster(-1));
            Caster.Add(FM7_CarClasses.E, CalcCaster(0));
            Caster.Add(FM7_CarClasses.D, CalcCaster(1));
            Caster.Add(FM7_CarClasses.C, CalcCaster(2));
            Caster.Add(FM7_CarClasses.B, CalcCaster(3));
            Caster.Add(FM7_CarClasses.A, CalcCaster(4));
            Caster.Add(FM7_CarClasses.S, CalcCaster(5));
            Caster.Add(FM7_CarClasses.R, CalcCaster(6));
            Caster.Add(FM7_CarClasses.P, CalcCaster(7));
            Caster.Add(FM7_CarClasses.X, CalcCaster(8));
            Caster.Add(FM7_CarClasses.Xplus1, CalcCaster(9));
            Caster.Add(FM7_CarClasses.Xplus2, CalcCaster(10));
            Caster.Add(FM7_CarClasses.Xplus3, CalcCaster(11));
            Caster.Add(FM7_CarClasses.Xplus4, CalcCaster(12));
            Caster.Add(FM7_CarClasses.Xplus5, CalcCaster(13));
            Caster.Add(FM7_CarClasses.Xplus6, CalcCaster(14));
            Caster.Add(FM7_CarClasses.Xplus7, CalcCaster(15));
            Caster.Add(FM7_CarClasses.Xplus8, CalcCaster(16));
            Caster.Add(FM7_CarClasses.Xplus9, CalcCaster(17));
            Caster.Add(FM7_CarClasses.Xplus10, CalcCaster(18));

            ARBOffsetPercent = new Dictionary<FM7_CarClasses, decimal>();

            // These are literals rather than a formula, with each step up the class list adding
            // exactly 1.0, so a new class keeps that pattern only if it is entered by hand here.
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus10, 5.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus9, 6.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus8, 7.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus7, 8.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus6, 9.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus5, 10.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus4, 11.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus3, 12.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus2, 13.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Eminus1, 14.0m);

            ARBOffsetPercent.Add(FM7_CarClasses.E, 15.0m);

            ARBOffsetPercent.Add(FM7_CarClasses.D, 16.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.C, 17.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.B, 18.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.A, 19.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.S, 20.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.R, 21.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.P, 22.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.X, 23.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus1, 24.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus2, 25.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus3, 26.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus4, 27.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus5, 28.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus6, 29.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus7, 30.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus8, 31.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus9, 32.0m);
            ARBOffsetPercent.Add(FM7_CarClasses.Xplus10, 33.0m);
        }
    }
}
