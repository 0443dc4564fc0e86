/*
 * Keeps one driver's live state and lap-by-lap timing history. It builds a LapInfo for a lap the
 * first time that lap is asked for, and from those laps it works out race time and the personal,
 * session and theoretical best laps. Callers move CurrentLapNum forward and push sector times
 * through UpdateCurrentLapSectorTime or UpdateCurrentLap. UpdatePreviousLap or
 * UpdateLapSector3Time_PC1 then close a finished lap through FinaliseLap, which works out sector 3
 * and checks the lap against the stored bests. Best sectors 1 and 2 are recorded when the
 * following sector is reported, and sector 3 when the lap is finalised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TelemetryEngine.Telemetry
{
    public class Driver : ICloneable
    {
        public string ID { get; private set; } = String.Empty;
        public bool IsPlayer { get; set; } = false;
        public string DriverName { get; private set; } = String.Empty;
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float OrientationRad { get; set; }
        public decimal LapDistance { get; set; }
        public RaceStates RaceState { get; set; } = RaceStates.None;
        public int PenaltySeconds { get; set; }
        public int StartingPosition { get; set; }
        public bool InPits { get; set; } = false;
        public bool IsFinished { get; set; } = false;
        public bool HasLeftSession { get; set; } = false;
        public DateTime HasLeftSessionDateTime { get; set; } = DateTime.MinValue;
        public int FinishesOnLap { get; set; } = 0;
        public decimal? FinishesOnLapLastLapDist { get; set; } = null;
        public int CurrentLapNum { get; set; } = 0;
        public byte CurrentSectorNum { get; set; } = 0;
        public int CurrentPosition { get; set; } = 0;
        public bool CurrentLapInvalid { get; set; } = false;
        public decimal CurrentLapTime { get; set; } = 0;
        public decimal CurrentSector1Time { get; set; } = 0;
        public decimal CurrentSector2Time { get; set; } = 0;
        public decimal CurrentSector3Time { get; set; } = 0;
        public Flags Flag { get; set; }
        public FlagReasons FlagReason { get; set; }
        /// <summary>
        /// Reading this creates the lap entry in _lapData if it is missing. When CurrentLapNum is 0
        /// or below, it returns a blank lap 0 that is not stored.
        /// </summary>
        public LapInfo CurrentLap => CurrentLapNum > 0 ? GetLapInfo(CurrentLapNum) : new LapInfo(0);
        /// <summary>
        /// Works like CurrentLap but for lap CurrentLapNum - 1. On lap 1 or earlier it returns a
        /// blank lap that is not stored.
        /// </summary>
        public LapInfo LastLap => CurrentLapNum > 1 ? GetLapInfo(CurrentLapNum - 1) : new LapInfo(0);
        /// <summary>
        /// Holds a clone of the fastest finalised lap, so later edits to the lap history don't
        /// change it. UpdateSessionBestLapFromLapTimeOnly_PC1 can also overwrite it or replace it.
        /// </summary>
        public LapInfo SessionBestLap { get; private set; } = new LapInfo(0);
        public LapInfo PersonalBestLap { get; private set; } = new LapInfo(0);
        /// <summary>
        /// Built from the best valid time of each sector, not from one real lap. Its LapTime stays
        /// 0 until all three sectors have a positive best.
        /// </summary>
        public LapInfo TheoreticalBestLap { get; private set; } = new LapInfo(0);
        /// <summary>
        /// Refreshed only by UpdateRaceTime; it does not follow lap updates by itself.
        /// </summary>
        public decimal RaceTime { get; private set; } = 0;
        public decimal DeltaRaceLeader { get; set; }
        public decimal DeltaDriverAhead { get; set; }
        public int DeltaRaceLeaderLaps { get; set; }
        public int DeltaDriverAheadLaps { get; set; }
        /// <summary>
        /// FinaliseLap sets this to true each time it closes a lap; no code in this class sets it
        /// back to false.
        /// </summary>
        public bool bUpdateGapToLeader { get; set; } = false;
        public int LastSplitIndex { get; set; } = -1;
        public DateTime LastSplitUpdateDateTime { get; set; } = DateTime.MinValue;
        public int LastSplitRacePosition { get; set; } = 0;
        public Dictionary<int, DateTime> Split { get; set; } = new Dictionary<int, DateTime>();
        public Car Car { get; set; } = new Car();

        /// <summary>
        /// Keyed by lap number. GetLapInfo adds entries, and nothing here removes them.
        /// </summary>
        private Dictionary<int, LapInfo> _lapData = new Dictionary<int, LapInfo>();

        /// <summary>
        /// Leaves ID and DriverName empty. Clone uses this constructor and then copies every field
        /// across.
        /// </summary>
        public Driver()
        {
        }

        public Driver(string driverID, string driverName, bool isPlayer)
        {
            ID = driverID;
            DriverName = driverName;
            IsPlayer = isPlayer;
        }

        public object Clone()
        {
            // Car and the three best laps go through their own Clone methods instead of sharing
            // references. Split is not copied, so the clone starts with an empty dictionary.
            Driver clone = new Driver()
            {
                bUpdateGapToLeader = this.bUpdateGapToLeader,
                Car = (Car)this.Car.Clone(),
                CurrentLapNum = this.CurrentLapNum,
                CurrentPosition = this.CurrentPosition,
                CurrentSectorNum = this.CurrentSectorNum,
                CurrentLapInvalid = this.CurrentLapInvalid,
                CurrentLapTime = this.CurrentLapTime,
                CurrentSector1Time = this.CurrentSector1Time,
                CurrentSector2Time = this.CurrentSector2Time,
                CurrentSector3Time = this.CurrentSector3Time,
                DriverName = this.DriverName,
                DeltaDriverAhead = this.DeltaDriverAhead,
                DeltaDriverAheadLaps = this.DeltaDriverAheadLaps,
                DeltaRaceLeaderLaps = this.DeltaRaceLeaderLaps,
                DeltaRaceLeader = this.DeltaRaceLeader,
                FinishesOnLapLastLapDist = this.FinishesOnLapLastLapDist,
                LastSplitIndex = this.LastSplitIndex,
                LastSplitRacePosition = this.LastSplitRacePosition,
                LastSplitUpdateDateTime = this.LastSplitUpdateDateTime,
                RaceTime = this.RaceTime,
                FinishesOnLap = this.FinishesOnLap,
                Flag = this.Flag,
                FlagReason = this.FlagReason,
                ID = this.ID,
                InPits = this.InPits,
                IsFinished = this.IsFinished,
                HasLeftSession = this.HasLeftSession,
                HasLeftSessionDateTime = this.HasLeftSessionDateTime,
                IsPlayer = this.IsPlayer,
                LapDistance = this.LapDistance,
                OrientationRad = this.OrientationRad,
                PenaltySeconds = this.PenaltySeconds,
                PersonalBestLap = (LapInfo)this.PersonalBestLap.Clone(),
                RaceState = this.RaceState,
                SessionBestLap = (LapInfo)this.SessionBestLap.Clone(),
                StartingPosition = this.StartingPosition,
                TheoreticalBestLap = (LapInfo)this.TheoreticalBestLap.Clone(),
                X = this.X,
                Y = this.Y,
                Z = this.Z,
            };

            // Each lap is cloned too, so a timing update on either driver leaves the other's lap
            // history as it was.
            clone._lapData = this._lapData.ToDictionary(lap => lap.Key, lap => (LapInfo)lap.Value.Clone());

            return clone;
        }

        /// <summary>
        /// Any lap number, including 0 or a negative one, gets an entry on first request. The
        /// public update methods check lapNum before calling this.
        /// </summary>
        public LapInfo GetLapInfo(int lapNum)
        {
            // Add LapInfo if it doesn't already exist
            if (!_lapData.ContainsKey(lapNum))
                _lapData.Add(lapNum, new LapInfo(lapNum));

            // Return the lapNum LapInfo object
            return _lapData[lapNum];
        }

        /// <summary>
        /// Adds up LapTime over every stored lap, including the current part-timed lap and laps
        /// created only by reading them. For example, laps of 90.5 and 91.2 plus an untimed lap
        /// give 181.7.
        /// </summary>
        public void UpdateRaceTime()
        {
            RaceTime = 0;
            foreach (LapInfo lapInfo in _lapData.Values)
                RaceTime += lapInfo.LapTime;
        }

        /// <summary>
        /// Adds the times of the stored laps numbered up to and including toEndOfLap. For example,
        /// laps 1 to 3 at 90, 91 and 92 with toEndOfLap 2 give 181.
        /// </summary>
        public decimal CalculatePartialRaceTime(int toEndOfLap)
        {
            // Arg check #1
            if (toEndOfLap <= 0)
                return 0;

            decimal partialRaceTime = new decimal();

            foreach (LapInfo lapInfo in _lapData.Values)
            {
                if (lapInfo.LapNumber > toEndOfLap)
                    continue;

                partialRaceTime += lapInfo.LapTime;
            }

            return partialRaceTime;
        }

        public void UpdateDriverID(string driverID, string driverName)
        {
            ID = driverID;
            DriverName = driverName;
        }

        public void UpdateDriverName(string driverName)
        {
            DriverName = driverName;
        }

        /// <summary>
        /// Replaces only the sector named by sectorNum. The lap's stored lap time, other sectors
        /// and tyres are passed through unchanged to UpdateCurrentLap. For example, sectorNum 2
        /// with 30.4 sets Sector2Time to 30.4 and resends the stored Sector1Time, which then
        /// becomes a candidate for theoretical best sector 1.
        /// </summary>
        public void UpdateCurrentLapSectorTime(int lapNum, byte sectorNum, byte position,
            decimal sectorTime, bool bInvalid, bool bInPits)
        {
            // Arg check #1
            if ((lapNum <= 0) || (sectorNum <= 0) || (position == 0))
                return;

            // Get LapInfo
            LapInfo lapInfo = GetLapInfo(lapNum);
            UpdateCurrentLap(lapNum, sectorNum, position,
                lapInfo.LapTime,
                (sectorNum == 1) ? sectorTime : lapInfo.Sector1Time,
                (sectorNum == 2) ? sectorTime : lapInfo.Sector2Time,
                (sectorNum == 3) ? sectorTime : lapInfo.Sector3Time,
                bInvalid, bInPits, lapInfo.TyreName, lapInfo.TyreSymbol, lapInfo.TyreSymbolColor);
        }

        /// <summary>
        /// Overwrites the whole timing of the lap; LapInfo.UpdateTiming turns negative values into
        /// 0. After that, it checks only sectors that have just ended for the theoretical best.
        /// </summary>
        public void UpdateCurrentLap(int lapNum, byte sectorNum, byte position,
            decimal lapTime, decimal s1Time, decimal s2Time, decimal s3Time,
            bool bInvalid, bool bInPits, string tyreName, string tyreSymbol, TyreSymbolColors tyreSymbolColor)
        {
            // Arg check #1
            if ((lapNum <= 0) || (sectorNum <= 0) || (position == 0))
                return;

            LapInfo lapInfo = GetLapInfo(lapNum);
            lapInfo.UpdateTiming(position, lapTime, s1Time, s2Time, s3Time, bInvalid);

            // While the car is in the pits, the lap keeps the tyre details it had before.
            if (!bInPits)
                lapInfo.UpdateTyres(tyreName, tyreSymbol, tyreSymbolColor);

            if (bInvalid == false)
            {
                // Record Theoretical Best Sector 1
                if ((sectorNum == 2) && (s1Time > 0) &&
                    ((TheoreticalBestLap.Sector1Time == 0) || (s1Time < TheoreticalBestLap.Sector1Time)))
                {
                    TheoreticalBestLap.Sector1Time = s1Time;
                    // The theoretical lap time is worked out again after each change. For example,
                    // bests of 30.1, 31.2 and 29.8 give 91.1; if any best is still 0, the result
                    // is 0.
                    TheoreticalBestLap.LapTime = TheoreticalBestLap.Sector1Time <= 0
                        || TheoreticalBestLap.Sector2Time <= 0
                        || TheoreticalBestLap.Sector3Time <= 0
                        ? 0 : TheoreticalBestLap.Sector1Time + TheoreticalBestLap.Sector2Time + TheoreticalBestLap.Sector3Time;
                }

                // Record Theoretical Best Sector 2
                if ((sectorNum == 3) && (s2Time > 0) &&
                    ((TheoreticalBestLap.Sector2Time == 0) || (s2Time < TheoreticalBestLap.Sector2Time)))
                {
                    TheoreticalBestLap.Sector2Time = s2Time;
                    TheoreticalBestLap.LapTime = TheoreticalBestLap.Sector1Time <= 0
                        || TheoreticalBestLap.Sector2Time <= 0
                        || TheoreticalBestLap.Sector3Time <= 0
                        ? 0 : TheoreticalBestLap.Sector1Time + TheoreticalBestLap.Sector2Time + TheoreticalBestLap.Sector3Time;
                }
            }
        }

        /// <summary>
        /// Stores the sector 3 time, then closes the lap with the sum of all three sectors, but
        /// only when sector 1 is known. For example, 30.0 + 31.0 + 29.5 closes the lap at 90.5, and
        /// FinaliseLap works sector 3 back out as 29.5. If Sector1Time is 0, only Sector3Time
        /// changes.
        /// </summary>
        public void UpdateLapSector3Time_PC1(int lapNum, decimal sector3Time)
        {
            // Arg check #1
            if (lapNum <= 0)
                return;

            LapInfo lapInfo = GetLapInfo(lapNum);
            lapInfo.Sector3Time = sector3Time;
            if (lapInfo.Sector1Time > 0)
                FinaliseLap(lapInfo, lapInfo.Sector1Time + lapInfo.Sector2Time + lapInfo.Sector3Time);
        }

        /// <summary>
        /// Credits the lap time to the previous lap, or to lap 1 when the driver is on lap 1 or
        /// earlier. If the stored best is for that lap, or within 0.001 of the new time, only its
        /// LapTime is overwritten. Otherwise it is replaced with no speed comparison. For example,
        /// on lap 5 with a best of 88.250 from lap 2, a time of 88.2505 differs by 0.0005 and keeps
        /// lap 2 as the lap number.
        /// </summary>
        public void UpdateSessionBestLapFromLapTimeOnly_PC1(decimal lapTime)
        {
            int lapNum = CurrentLapNum - 1;
            if (lapNum <= 0)
                lapNum = 1;

            // Check if Raw lap time or within 1msec of Raw lap time
            decimal deltaMsec = Math.Abs((SessionBestLap?.LapTime ?? 0) - lapTime);

            // Same lap or within 1msec
            if (((SessionBestLap?.LapNumber ?? 0) == lapNum) || (deltaMsec <= 0.001m))
            {
                DebugOutput(string.Format("Updating session best lap for {0} (Raw). " +
                    "Was {1} on lap {2}, Now {3} on lap {4}",
                    DriverName,
                    SessionBestLap?.LapTime ?? 0,
                    SessionBestLap?.LapNumber ?? 0,
                    lapTime,
                    lapNum));
                SessionBestLap.LapTime = lapTime;
            }

            // New improved session best lap time
            else
            {
                DebugOutput(string.Format("Replacing session best lap for {0} (Raw). " +
                    "Was {1} on lap {2}, Now {3} on lap {4}",
                    DriverName,
                    SessionBestLap?.LapTime ?? 0,
                    SessionBestLap?.LapNumber ?? 0,
                    lapTime,
                    lapNum));
                // The replacement holds only lap number, time and current position; its sector
                // times stay 0.
                SessionBestLap = new LapInfo(lapNum)
                {
                    LapTime = lapTime,
                    Position = CurrentPosition,
                };
            }
        }

        /// <summary>
        /// Needs CurrentLapNum to be moved on already, because it closes lap CurrentLapNum - 1. It
        /// does nothing while the driver is on lap 1 or earlier.
        /// </summary>
        public void UpdatePreviousLap(decimal lapTime)
        {
            // Arg check #1
            if (CurrentLapNum <= 1)
                return;

            LapInfo lapInfo = GetLapInfo(CurrentLapNum - 1);
            FinaliseLap(lapInfo, lapTime);
        }

        /// <summary>
        /// Sets the final time and raises the gap-update flag for every lap it closes. It checks
        /// bests only for a lap that is valid and has a positive time.
        /// </summary>
        private void FinaliseLap(LapInfo lap, decimal lapTime)
        {
            // Arg check #1
            if (lap == null)
                return;

            lap.LapTime = lapTime;
            // Sector 3 is what is left of the lap time, for example 90.5 - (30.0 + 31.0) = 29.5. A
            // sector that was never recorded counts as 0, so its time ends up in Sector3Time.
            lap.Sector3Time = lapTime - (lap.Sector1Time + lap.Sector2Time);
            bUpdateGapToLeader = true;

            if (lap.Invalid == false && lap.LapTime > 0)
            {
                // Record Theoretical Best Sector 3
                if ((lap.Sector3Time > 0) &&
                    ((TheoreticalBestLap.Sector3Time == 0) || (lap.Sector3Time < TheoreticalBestLap.Sector3Time)))
                {
                    TheoreticalBestLap.Sector3Time = lap.Sector3Time;
                    TheoreticalBestLap.LapTime = TheoreticalBestLap.Sector1Time <= 0
                    || TheoreticalBestLap.Sector2Time <= 0
                    || TheoreticalBestLap.Sector3Time <= 0
                    ? 0 : TheoreticalBestLap.Sector1Time + TheoreticalBestLap.Sector2Time + TheoreticalBestLap.Sector3Time;
                }

                // Check if this a Personal Best Lap
                if ((PersonalBestLap.LapTime == 0) || (lap.LapTime < PersonalBestLap.LapTime))
                    PersonalBestLap = (LapInfo)lap.Clone();

                // Check if this a Session Best Lap
                if ((SessionBestLap.LapTime == 0) || (lap.LapTime < SessionBestLap.LapTime))
                {
                    SessionBestLap = (LapInfo)lap.Clone();

                    DebugOutput(string.Format("Personal Fastest Lap for {0} - {1} on lap {2}",
                        DriverName,
                        lap.LapTime,
                        lap.LapNumber));
                }
            }
        }

        /// <summary>
        /// Writes the gap only into the previous lap's record; the driver's own DeltaRaceLeader is
        /// left as it was.
        /// </summary>
        public void UpdatePreviousLapGapToLeader(decimal gapToLeader)
        {
            // Arg check #1
            if (CurrentLapNum <= 1)
                return;

            LapInfo lapInfo = GetLapInfo(CurrentLapNum - 1);
            lapInfo.DeltaRaceLeader = gapToLeader;
        }

        private void DebugOutput(string message)
        {
            // Debug.WriteLine is marked Conditional("DEBUG"), so this prints nothing in builds
            // where DEBUG is not defined.
            Debug.WriteLine(message);
        }

        public override string ToString()
        {
            // Produces text such as "3: Name - Lap: 5, Sect: 2, ID: abc".
            return CurrentPosition.ToString() + ": " + DriverName + " - Lap: " + CurrentLapNum.ToString() + ", Sect: " + CurrentSectorNum.ToString() + ", ID: " + ID;
        }
    }
}
