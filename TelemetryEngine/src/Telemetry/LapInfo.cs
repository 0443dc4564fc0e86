/*
 * Holds timing, position, validity, pit flags, tyre details and gaps for one lap. UpdateTiming
 * replaces all the timing and turns negatives into 0. UpdateTimingAsTheoreticalBest keeps the
 * smallest positive time for each sector. Clone gives an independent copy, which Driver uses for
 * its best laps and its cloned lap history.
 */
using System;

namespace TelemetryEngine.Telemetry
{
    public class LapInfo:ICloneable
    {
        /// <summary>
        /// Set only by the numbered constructor; the parameterless constructor leaves it 0.
        /// </summary>
        public int LapNumber { get; private set; }
        public int Position { get; set; }
        public decimal LapTime { get; set; }
        public decimal Sector1Time { get; set; }
        public decimal Sector2Time { get; set; }
        public decimal Sector3Time { get; set; }
        public bool Invalid { get; set; }
        public bool PitIn { get; set; }
        public bool PitOut { get; set; }
        public string TyreName { get; set; } = String.Empty;
        public string TyreSymbol { get; set; } = String.Empty;
        public TyreSymbolColors TyreSymbolColor { get; set; } = TyreSymbolColors.White;
        public decimal DeltaRaceLeader { get; set; }
        public decimal DeltaDriverAhead { get; set; }

        public LapInfo()
        {
        }

        public LapInfo(int lapNum)
        {
            LapNumber = lapNum;
        }

        public object Clone()
        {
            return new LapInfo(LapNumber)
            {
                DeltaDriverAhead = this.DeltaDriverAhead,
                DeltaRaceLeader = this.DeltaRaceLeader,
                Invalid = this.Invalid,
                LapNumber = this.LapNumber,
                LapTime = this.LapTime,
                PitIn = this.PitIn,
                PitOut = this.PitOut,
                Position = this.Position,
                Sector1Time = this.Sector1Time,
                Sector2Time = this.Sector2Time,
                Sector3Time = this.Sector3Time,
                TyreName = this.TyreName,
                TyreSymbol = this.TyreSymbol,
                TyreSymbolColor = this.TyreSymbolColor,
            };
        }

        public void UpdateTiming(byte position, decimal lapTime, decimal s1Time,
            decimal s2Time, decimal s3Time, bool bInvalid)
        {
            this.Invalid = bInvalid;
            this.LapTime = lapTime < 0 ? 0 : lapTime;
            this.Position = position < 0 ? 0 : position;
            this.Sector1Time = s1Time < 0 ? 0 : s1Time;
            this.Sector2Time = s2Time < 0 ? 0 : s2Time;
            this.Sector3Time = s3Time < 0 ? 0 : s3Time;
        }

        /// <summary>
        /// For each sector, keeps the smaller positive time, with 0 meaning no time yet. The lap
        /// time is the sum only when all three are positive. For example, stored 30.0, 0, 29.0 with
        /// input 30.5, 31.0, 0 gives 30.0, 31.0, 29.0 and a LapTime of 90.0.
        /// </summary>
        public void UpdateTimingAsTheoreticalBest(decimal s1Time, decimal s2Time, decimal s3Time)
        {
            if ((s1Time > 0) && ((Sector1Time == 0) || (s1Time < Sector1Time)))
                Sector1Time = s1Time;

            if ((s2Time > 0) && ((Sector2Time == 0) || (s2Time < Sector2Time)))
                Sector2Time = s2Time;

            if ((s3Time > 0) && ((Sector3Time == 0) || (s3Time < Sector3Time)))
                Sector3Time = s3Time;

            if (Sector1Time > 0 && Sector2Time > 0 && Sector3Time > 0)
                LapTime = Sector1Time + Sector2Time + Sector3Time;
            else
                LapTime = 0;
        }

        /// <summary>
        /// A null name or symbol is stored as an empty string, so these are not null after this
        /// call.
        /// </summary>
        public void UpdateTyres(string tyreName, string tyreSymbol, TyreSymbolColors tyreSymbolColor)
        {
            TyreName = tyreName ?? string.Empty;
            TyreSymbol = tyreSymbol ?? string.Empty;
            TyreSymbolColor = tyreSymbolColor;
        }
    }
}
