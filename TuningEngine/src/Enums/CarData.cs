/*
 * Enumerations for game IDs, FM7 car classes, per-game weather, aero goal, drive type, units and
 * FM7 gear count; most values are implicit, so reordering members renumbers them, and FH4_Weather
 * and FH5_Weather give Winter and Spring swapped numbers.
 */
namespace TuningEngine.Enums
{
    public enum GameIDs
    {
        FM7,
        FH4,
        FH5,
        FM8
    }

    public enum FM7_CarClasses
    {
        /// <summary>
        /// Starting at -10 makes the 29 members run from -10 to 18, so E is 0 and X is 8.
        /// </summary>
        Eminus10 = -10,
        Eminus9,
        Eminus8,
        Eminus7,
        Eminus6,
        Eminus5,
        Eminus4,
        Eminus3,
        Eminus2,
        Eminus1,
        E,   //[0]
        D,   //[1]
        C,   //[2]
        B,   //[3]
        A,   //[4]
        S,   //[5]
        R,   //[6]
        P,   //[7]
        X,   //[8]
        Xplus1,
        Xplus2,
        Xplus3,
        Xplus4,
        Xplus5,
        Xplus6,
        Xplus7,
        Xplus8,
        Xplus9,
        Xplus10
    }

    public enum FH5_Weather
    {
        Summer,
        Autumn,
        Winter,
        Spring
    }

    public enum FH4_Weather
    {
        Summer,
        Autumn,
        Spring,
        Winter
    }

    public enum FM7_Weather
    {
        Dry,
        Wet = 2
    }

    public enum FM8_Weather
    {
        Dry,
        Wet = 2
    }

    public enum AeroOptimisations
    {
        Grip,
        Speed,
        Balance
    }

    public enum DriveTypes
    {
        RWD,
        FWD,
        AWD
    }

    public enum Units
    {
        Imperial,
        Metric
    }

    public enum FM7_Gears : byte
    {
        /// <summary>
        /// Starting at 2 makes each byte value equal its gear count, while Unknown takes 0.
        /// </summary>
        Two = 2,
        Three,
        Four,
        Five,
        Six,
        Seven,
        Eight,
        Nine,
        Ten,
        /// <summary>
        /// No gear count known yet.
        /// </summary>
        Unknown = 0
    }
}
