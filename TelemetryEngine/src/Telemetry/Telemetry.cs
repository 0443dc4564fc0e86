/*
 * Holds the live state of one session: drivers keyed by string, a 64-slot RaceOrder array, the
 * track, the car and session info. Race gaps are derived in two stages: UpdateRaceSplits stamps
 * the time each driver reaches each whole unit of lap distance, and UpdateRaceStatistics then
 * compares those stamps between neighbours in RaceOrder. Without splits, the time gaps stay zero.
 * Clone deep-copies the drivers and re-points RaceOrder at the copies. The player's dictionary key
 * is cached and checked again on each read.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TelemetryEngine.Tuning;

namespace TelemetryEngine.Telemetry
{
	public class Telemetry : System.ICloneable
	{
		public TuningResults TuningResults { get; private set; } = new TuningResults();
		public Dictionary<string, Driver> Drivers { get; set; } = new Dictionary<string, Driver>();
		public Driver[] RaceOrder { get; set; } = new Driver[64];
		public Track Track { get; set; } = new Track();
		public Car Car { get; set; } = new Car();
		public bool IsValidStateForTelemetry { get; set; } = false;
		public bool IsValidStateForRSCloud { get; set; } = false;
		public SessionInfo SessionInfo { get; set; } = new SessionInfo();
		public int DPad { get; set; }
		public int JoyPad { get; set; }
		public int JoyPad2 { get; set; }

		private string _playerDriverID = null;

		/// <summary>
		/// Re-scans Drivers for IsPlayer only when the cached key is null or no longer present. If
		/// no driver matches, FirstOrDefault yields a default pair whose Key is null, so null is
		/// returned.
		/// </summary>
		public Driver Player
		{
			get
			{
				if (_playerDriverID == null || !this.Drivers.ContainsKey(_playerDriverID))
				{
					var match = Drivers.Where(e => e.Value.IsPlayer).FirstOrDefault();
					_playerDriverID = match.Key;
				}

				return string.IsNullOrEmpty(_playerDriverID)
					? null
					: this.Drivers.ContainsKey(_playerDriverID)
					? Drivers[_playerDriverID]
					: null;
			}
		}

		public object Clone()
		{
			// RaceOrder starts as null here and is rebuilt after the drivers are cloned, so its
			// slots refer to the clone's drivers and not to this instance's.
			var clone = new Telemetry()
			{
				Car = (Car)this.Car.Clone(),
				DPad = this.DPad,
				Drivers = new Dictionary<string, Driver>(),
				IsValidStateForRSCloud = this.IsValidStateForRSCloud,
				IsValidStateForTelemetry = this.IsValidStateForTelemetry,
				JoyPad = this.JoyPad,
				JoyPad2 = this.JoyPad2,
				RaceOrder = null,
				SessionInfo = (SessionInfo)this.SessionInfo.Clone(),
				Track = (Track)this.Track.Clone(),
				TuningResults = (TuningResults)this.TuningResults.Clone(),
				_playerDriverID = this._playerDriverID
			};

			foreach (var kvp in this.Drivers)
			{
				clone.Drivers.Add(kvp.Key, (Driver)kvp.Value.Clone());
			}
			// Each non-null RaceOrder entry's ID must be a key of Drivers, or the indexer throws
			// KeyNotFoundException.
			clone.RaceOrder = this.RaceOrder.Select(e => (e == null) ? null : clone.Drivers[e.ID]).ToArray();

			return clone;
		}

		/// <summary>
		/// Builds one row per placed driver and returns them ordered by position, evaluated lazily
		/// by OrderBy. Drivers with position 0, or whose current lap position exceeds the session
		/// player count, are left out.
		/// </summary>
		public IEnumerable<TimingSnapshot> GetTimingSnapshot()
		{
			var listToSort = new List<TimingSnapshot>();

			foreach (Driver d in Drivers.Values)
			{
				// A position of 0 marks a driver without a placing.
				if (d.CurrentPosition == 0 || d.CurrentLap.Position > SessionInfo.SessionNumPlayers)
					continue;

				TimingSnapshot sd = new TimingSnapshot()
				{
					DriverName = d.DriverName ?? string.Empty,
					CarName = d.Car.CarName ?? string.Empty,
					CarClassName = d.Car.ClassName ?? string.Empty,
					FastestLapNum = d.SessionBestLap.LapNumber,
					FastestLapTime = d.SessionBestLap.LapTime,
					Lap = d.CurrentLapNum,
					LastLapTime = d.LastLap.LapTime,
					LastSector1 = d.CurrentSectorNum == 1 ? d.LastLap.Sector1Time : d.CurrentLap.Sector1Time,
					LastSector2 = d.CurrentSectorNum == 1 ? d.LastLap.Sector2Time : d.CurrentLap.Sector2Time,
					LastSector3 = d.CurrentSectorNum == 1 ? d.LastLap.Sector3Time : d.CurrentLap.Sector3Time,
					Position = d.CurrentPosition,
					Sector = d.CurrentSectorNum,
					TyreSymbol = d.CurrentLap.TyreSymbol ?? string.Empty
				};

				listToSort.Add(sd);
			}

			return listToSort.OrderBy(e => e.Position);
		}

		public void NotifyDriverHasLeftSession(string leavingDriverName)
		{
			if (!Drivers.ContainsKey(leavingDriverName))
				return;

			// Drivers is keyed here by the name passed in. In a race, or once the race has
			// finished, the driver is only flagged and has their gaps zeroed, which leaves both
			// Drivers and RaceOrder unchanged.
			if (SessionInfo.SessionType == SessionTypes.Race || SessionInfo.RaceState == RaceStates.Finished)
			{
				// We can't remove the driver from the list itself during a race session.
				// There are multiple interdependencies within this library that rely on the data
				// being in a stable state. A quick dirty way to hide this driver and remove them
				// from active duty without yanking them from Drivers dict is to reset these values
				// to something neutral.
				var leavingDriver = Drivers[leavingDriverName];
				leavingDriver.HasLeftSession = true;
				leavingDriver.HasLeftSessionDateTime = System.DateTime.Now;
				leavingDriver.DeltaDriverAhead = 0m;
				leavingDriver.DeltaDriverAheadLaps = 0;
				leavingDriver.DeltaRaceLeader = 0m;
				leavingDriver.DeltaRaceLeaderLaps = 0;

				DebugOutput($"{leavingDriverName} has been marked. HasLeftSession = true");
			}
			else
			{
				// Otherwise, it's safe to delete the driver from the drivers list.
				Drivers.Remove(leavingDriverName);
				DebugOutput($"{leavingDriverName} has been removed from the driver list entirely");

				// Compacts RaceOrder over the removed slot, matching by DriverName. For example,
				// [A, B, C, null] with B leaving becomes [A, C, null, null], and later entries
				// move up by the number of matches seen so far.
				if (RaceOrder != null)
				{
					int shift = 0;
					for (int x = 0; x < RaceOrder.Length; x++)
					{
						if (RaceOrder[x]?.DriverName == leavingDriverName)
						{
							RaceOrder[x] = null;
							shift++;
						}
						else if (shift > 0)
						{
							RaceOrder[x - shift] = RaceOrder[x];
							RaceOrder[x] = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// The split index is the whole part of LapDistance, and each index maps to the last time
		/// the driver reached it. Moving within the same index does nothing.
		/// </summary>
		public void UpdateRaceSplits(Driver driver, System.DateTime now)
		{
			var curIdx = (int)driver.LapDistance;
			if (curIdx == driver.LastSplitIndex)
				return;

			var diff = curIdx - driver.LastSplitIndex;
			// A forward jump of 2 to 99 indexes drops the skipped entries so they don't keep
			// stamps from an earlier lap. For example, going from 10 to 13 removes 11 and 12, then
			// stamps 13. Larger jumps leave the entries in between untouched.
			if (diff > 1 && diff < 100)
			{
				for (int x = driver.LastSplitIndex + 1; x < curIdx; x++)
				{
					driver.Split.Remove(x);
				}
			}
			else if (diff < 0)
			{
				var track_length = (int)Track.TrackLength;
				for (int x = driver.LastSplitIndex + 1; x < track_length + 1; x++)
				{
					driver.Split.Remove(x);
				}

				if (curIdx > 1 && curIdx <= 5)
				{
					for (int x = 0; x < curIdx; x++)
					{
						driver.Split.Remove(x);
					}
				}
			}

			if (!driver.Split.ContainsKey(curIdx))
				driver.Split.Add(curIdx, now);
			else
				driver.Split[curIdx] = now;

			driver.LastSplitIndex = curIdx;
		}

		/// <summary>
		/// Only runs in race sessions. It walks RaceOrder from the front, and the first non-null
		/// slot becomes the leader. prevDriver is carried over null slots, so it is always the
		/// nearest driver ahead. Each driver's leader gap adds its own gap to the one already set
		/// on the driver ahead, so this front-to-back order is required.
		/// </summary>
		public void UpdateRaceStatistics()
		{
			if (SessionInfo.SessionType != SessionTypes.Race)
				return;

			int maxLaps = SessionInfo.SessionNumLaps;

			Driver raceLeader = null, curDriver = null, prevDriver = null;
			for (int x = 0; x < RaceOrder.Length; x++)
			{
				if (curDriver != null)
					prevDriver = curDriver;
				curDriver = RaceOrder[x];

				if (curDriver == null)
					continue;

				if (raceLeader == null)
					raceLeader = curDriver;

				bool raceLeaderIsCurDriver = (curDriver == raceLeader);

				// This is an extra check if the host is running a Race.TimeBased.TimedLaps setting and has selected an invalid
				// number of laps. We can determine what the number of laps needs to be based on the current Race Leader's 
				// CurrentLapNum field when a race leader is set and they are on their final lap.
				if (raceLeaderIsCurDriver &&
					SessionInfo.SessionNumLaps <= 0 &&
					SessionInfo.SessionTimeRemaining <= 0m &&
					curDriver.CurrentLapNum > 0 &&
					SessionInfo.SessionTimedNumLaps <= 0)
				{
					DebugOutput("Timed race time has been exceeded, leader is on their last lap: " + curDriver.CurrentLapNum);
					SessionInfo.SessionTimedNumLaps = curDriver.CurrentLapNum;
				}

				// maxLaps falls back to the inferred timed-lap count when the session has no fixed
				// lap count.
				if (maxLaps <= 0 && SessionInfo.SessionTimedNumLaps > 0)
					maxLaps = SessionInfo.SessionTimedNumLaps;

				// If this driver is over the number of laps, mark them as finished.
				if (!curDriver.IsFinished && maxLaps > 0 &&
					(curDriver.CurrentLapNum > maxLaps ||
					curDriver.FinishesOnLap > 0 && curDriver.CurrentLapNum > curDriver.FinishesOnLap))
				{
					curDriver.IsFinished = true;
					if (curDriver.RaceTime == 0)
						curDriver.UpdateRaceTime();

					DebugOutput($"FINISH: {curDriver.DriverName}, pos: {curDriver.CurrentPosition}, racetime: {curDriver.RaceTime}");

					// Reset the delta values so UI will reflect the lack of gap times.
					curDriver.DeltaRaceLeader = 0m;
					curDriver.DeltaRaceLeaderLaps = 0;
					curDriver.DeltaDriverAhead = 0m;
					curDriver.DeltaDriverAheadLaps = 0;
				}

				// If the race is over and their lap count hasn't been reset yet, do so now.
				if (raceLeader.IsFinished &&
					!curDriver.IsFinished &&
					curDriver.FinishesOnLap == 0)
				{
					curDriver.FinishesOnLap = curDriver.CurrentLapNum;
					curDriver.FinishesOnLapLastLapDist = curDriver.LapDistance;
				}
				else if (curDriver.FinishesOnLapLastLapDist != null &&
						curDriver.FinishesOnLapLastLapDist != curDriver.LapDistance)
				{
					curDriver.FinishesOnLapLastLapDist = null;
				}

				if (curDriver.IsFinished && !raceLeaderIsCurDriver)
				{
					// Laps down at the flag come from the lap they finished on. For example,
					// maxLaps 10 and CurrentLapNum 10 gives (10 - 1) - 10 = -1 lap. Time gaps are
					// only set when there are no laps down.
					if (maxLaps > 0 && curDriver.CurrentLapNum <= maxLaps)
						curDriver.DeltaRaceLeaderLaps = (curDriver.CurrentLapNum - 1) - maxLaps;
					else
						curDriver.DeltaRaceLeaderLaps = 0;

					if (prevDriver != null
						&& prevDriver.CurrentLapNum > 0
						&& curDriver.CurrentLapNum <= prevDriver.CurrentLapNum)
						curDriver.DeltaDriverAheadLaps = (curDriver.CurrentLapNum - prevDriver.CurrentLapNum);
					else
						curDriver.DeltaDriverAheadLaps = 0;

					if (raceLeader.RaceTime > 0 && curDriver.RaceTime > raceLeader.RaceTime && curDriver.DeltaRaceLeaderLaps == 0)
						curDriver.DeltaRaceLeader = curDriver.RaceTime - raceLeader.RaceTime;
					else
						curDriver.DeltaRaceLeader = 0;

					if (prevDriver != null && prevDriver.RaceTime > 0 && curDriver.RaceTime > prevDriver.RaceTime && curDriver.DeltaDriverAheadLaps == 0)
						curDriver.DeltaDriverAhead = curDriver.RaceTime - prevDriver.RaceTime;
					else
						curDriver.DeltaDriverAhead = 0;
				}

				var now = System.DateTime.Now;

				// Live gaps are refreshed at most once a second, unless the position changes.
				// Between refreshes the previous values stand.
				if (!curDriver.IsFinished &&
					!curDriver.HasLeftSession &&
					(now.Subtract(curDriver.LastSplitUpdateDateTime).TotalMilliseconds >= 1000
					|| curDriver.LastSplitRacePosition != curDriver.CurrentPosition))
				{
					curDriver.DeltaDriverAhead = 0;
					curDriver.DeltaDriverAheadLaps = 0;
					curDriver.DeltaRaceLeader = 0;
					curDriver.DeltaRaceLeaderLaps = 0;

					if (raceLeaderIsCurDriver)
					{
						curDriver.LastSplitRacePosition = curDriver.CurrentPosition;
						curDriver.LastSplitUpdateDateTime = now;
					}
					else
					{
						if (prevDriver != null)
						{
							// The driver ahead counts as a lap up when more than one lap ahead, or
							// one lap ahead and further round. For example, ahead on lap 6 at 100
							// and this driver on lap 4 at 200 gives 4 - 6 + 1 = -1.
							if (prevDriver.CurrentLapNum > curDriver.CurrentLapNum + 1 ||
								(prevDriver.CurrentLapNum == curDriver.CurrentLapNum + 1 && prevDriver.LapDistance > curDriver.LapDistance))
							{
								curDriver.DeltaDriverAheadLaps = curDriver.CurrentLapNum - prevDriver.CurrentLapNum;
								if (prevDriver.LapDistance < curDriver.LapDistance)
									curDriver.DeltaDriverAheadLaps += 1;

								curDriver.LastSplitRacePosition = curDriver.CurrentPosition;
								curDriver.LastSplitUpdateDateTime = now;
							}

							// Not a lapped situation, use the split times.
							if (curDriver.DeltaDriverAheadLaps == 0)
							{
								if (curDriver.LapDistance > 0 &&
									(prevDriver.LapDistance > 0 ||
									(prevDriver.LapDistance == 0 && curDriver.CurrentLapNum < prevDriver.CurrentLapNum)))
								{
									int lapIdx = (int)curDriver.LapDistance;
									// The gap to the driver ahead is the difference between their
									// stamps at the same distance index. It is clamped to zero
									// when this driver's stamp is not later.
									if (curDriver.Split.ContainsKey(lapIdx) && prevDriver.Split.ContainsKey(lapIdx))
									{
										var myTime = curDriver.Split[lapIdx];
										var theirTime = prevDriver.Split[lapIdx];

										if (myTime > theirTime)
											curDriver.DeltaDriverAhead = (decimal)myTime.Subtract(theirTime).TotalSeconds;
										else
											curDriver.DeltaDriverAhead = 0;

										curDriver.LastSplitRacePosition = curDriver.CurrentPosition;
										curDriver.LastSplitUpdateDateTime = now;
									}
								}

								// Compute race leader delta.
								if (curDriver.DeltaDriverAheadLaps == 0 && prevDriver.DeltaRaceLeader >= 0m && curDriver.DeltaDriverAhead >= 0m)
									curDriver.DeltaRaceLeader = prevDriver.DeltaRaceLeader + curDriver.DeltaDriverAhead;
							}
						}

						if (raceLeader.CurrentLapNum > curDriver.CurrentLapNum + 1 ||
							(raceLeader.CurrentLapNum == curDriver.CurrentLapNum + 1 && raceLeader.LapDistance > curDriver.LapDistance))
						{
							curDriver.DeltaRaceLeaderLaps = curDriver.CurrentLapNum - raceLeader.CurrentLapNum;
							if (raceLeader.LapDistance < curDriver.LapDistance)
								curDriver.DeltaRaceLeaderLaps += 1;
						}
					}
				}

				// Runs once per flag set, and compares partial race times through the lap before
				// the current one. A negative difference is recorded as zero.
				if (curDriver.bUpdateGapToLeader && raceLeader != null)
				{
					curDriver.bUpdateGapToLeader = false;
					if (raceLeaderIsCurDriver)
						curDriver.UpdatePreviousLapGapToLeader(0);
					else
					{
						decimal raceLeaderRaceTime = raceLeader.CalculatePartialRaceTime(curDriver.CurrentLapNum - 1);
						decimal driverRaceTime = curDriver.CalculatePartialRaceTime(curDriver.CurrentLapNum - 1);

						if (driverRaceTime - raceLeaderRaceTime > 0)
							curDriver.UpdatePreviousLapGapToLeader(driverRaceTime - raceLeaderRaceTime);
						else
							curDriver.UpdatePreviousLapGapToLeader(0);
					}
				}
			}
		}

		/// <summary>
		/// Debug.WriteLine is only emitted in builds with DEBUG defined.
		/// </summary>
		private void DebugOutput(string message)
		{
			Debug.WriteLine(message);
		}
	}
}
