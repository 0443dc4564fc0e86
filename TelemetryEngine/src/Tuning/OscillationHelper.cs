/*
 * Counts suspension oscillations, meaning direction reversals of spring travel on each of the four
 * wheels, over racing distance and time. Update is called once per telemetry sample. It runs
 * Update_Internal against the previous sample's stored values, then records the current spring
 * ratios, lap distance and lap number for the next call. It also adds forward distance to
 * distanceByLap. Update_Internal feeds each wheel's OscSpring and accumulates time and distance;
 * every 50 m it closes a segment, appending the highest per-wheel reversal count to
 * resultHistoryStore under the lap number and clearing the per-segment counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelemetryEngine.Telemetry;

namespace TelemetryEngine.Tuning
{
    public class OscillationHelper
    {
        #region Construction

        public OscillationHelper()
        {
        }

        #endregion //Construction

        #region Core Logic

        /// <summary>
        /// One reversal counter per wheel. Each is reset at every segment boundary, while its
        /// TotalCount keeps running.
        /// </summary>
        private OscSpring _fl = new OscSpring();
        private OscSpring _fr = new OscSpring();
        private OscSpring _rl = new OscSpring();
        private OscSpring _rr = new OscSpring();

        /// <summary>
        /// Segment size for the per-segment counts; distance travelled past it carries into the
        /// next segment.
        /// </summary>
        private int _segmentLengthMeters = 50;
        /// <summary>
        /// These grow only from processed samples, so non-racing, reset and lap-wrap samples add
        /// neither time nor distance.
        /// </summary>
        private decimal _totalElapsedSec = 0M;
        private decimal _totalLapDistance = 0M;
        /// <summary>
        /// Distance into the current segment; it is cleared when the lap number changes.
        /// </summary>
        private decimal _curLapDistance = 0M;

        //Metrics based on completed segment counts only (i.e. segments currently being lived in aren't counted in min, max, avg, etc)
        private int _peakMinCountPerXm = 0;
        private int _peakMaxCountPerXm = 0; //We report the 'max' of all sampled channels for this metric
        /// <summary>
        /// Becomes 1 once any segment on lap 1 or later is recorded, and serves as the divisor of
        /// the two averages below.
        /// </summary>
        private int _peakCountSamples = 0;
        /// <summary>
        /// Count from the most recently recorded segment.
        /// </summary>
        private int _lastCountPer100mPeak = 0;

        /// <summary>
        /// Previous sample's spring ratios, written by Update only after Update_Internal has used
        /// them.
        /// </summary>
        private float _lastFLSpringValue = 0f;
        private float _lastFRSpringValue = 0f;
        private float _lastRLSpringValue = 0f;
        private float _lastRRSpringValue = 0f;

        /// <summary>
        /// Stays 0 until the first Update, which is why Update_Internal is skipped on that first
        /// call.
        /// </summary>
        private decimal _lastElapsedTime = 0M;
        private decimal _lastLapDistance = 0M;
        private int _lastLapNumber = 0;

        /// <summary>
        /// Uses accumulated racing time from processed samples, not raw session time.
        /// </summary>
        public bool HasValidSample { get => _totalElapsedSec >= 15M; }  //Minimum required for a valid sample

        /// <summary>
        /// Takes the busiest wheel rather than the sum: wheel totals of 40, 55, 38 and 52 give 55.
        /// </summary>
        public int TotalCount { get => Math.Max(Math.Max(Math.Max(_fl.TotalCount, _fr.TotalCount), _rl.TotalCount), _rr.TotalCount); }
        public decimal TotalDistanceM { get => _totalLapDistance; }
        public decimal TotalElapsedSec { get => _totalElapsedSec; }
        /// <summary>
        /// Example: a TotalCount of 300 over 60 s gives 5 per second and 300 per minute. Zero
        /// elapsed time returns 0 instead of dividing by zero.
        /// </summary>
        public decimal AvgPerSec { get => _totalElapsedSec == 0M ? 0M : ((decimal)TotalCount / _totalElapsedSec); }
        public decimal AvgPerMin { get => AvgPerSec * 60M; }
        /// <summary>
        /// Example: 300 over 1500 m gives 0.2 per metre, or 200 per km.
        /// </summary>
        public decimal AvgPerMeter { get => _totalLapDistance == 0M ? 0M : ((decimal)TotalCount / _totalLapDistance); }
        public decimal AvgPerKM { get => AvgPerMeter * 1000M; }

        //Assumes segment length == 50m, all other metrics assume same
        public int Last100mSamplePeakCount { get => _lastCountPer100mPeak;  }
        public int AvgPeakSamples { get => _peakCountSamples; }
        /// <summary>
        /// Both read 0 until a segment on lap 1 or later has been recorded.
        /// </summary>
        public decimal AvgMaxPeakPer100m { get => _peakCountSamples == 0 ? 0M : (decimal)_peakMaxCountPerXm / (decimal)_peakCountSamples; }
        public decimal AvgMinPeakPer100m { get => _peakCountSamples == 0 ? 0M : (decimal)_peakMinCountPerXm / (decimal)_peakCountSamples; }

        /// <summary>
        /// Samples count only while the game is playing and the session is racing.
        /// </summary>
        private bool CanProcess(TelemetryEngine.Telemetry.Telemetry telemetry, TractionZone tractionZone, TractionDirection tractionDirection)
        {
            if (
                telemetry.SessionInfo.GameState != GameStates.Playing
                || telemetry.SessionInfo.SessionType == SessionTypes.None
                || telemetry.SessionInfo.RaceState != RaceStates.Racing

                )
                return false;

            return true;
        }

        /// <summary>
        /// Both dictionaries are keyed by lap number, and an entry is created on first use. Callers
        /// keep passing the same instances so that results accumulate.
        /// </summary>
        public void Update(TelemetryEngine.Telemetry.Telemetry telemetry, TractionZone tractionZone, TractionDirection tractionDirection,
            Dictionary<int, List<int>> resultHistoryStore, Dictionary<int, decimal> distanceByLap)
        {
            // The first call only primes the stored values, because there is no earlier sample to
            // take differences from.
            if(_lastElapsedTime > 0M)
                Update_Internal(telemetry, tractionZone, tractionDirection, resultHistoryStore);

            _lastElapsedTime = telemetry.SessionInfo.ElapsedSessionTime;
            _lastFLSpringValue = telemetry.Car.FrontLeft.FM7_SpringTravelRatio;
            _lastFRSpringValue = telemetry.Car.FrontRight.FM7_SpringTravelRatio;
            _lastRLSpringValue = telemetry.Car.RearLeft.FM7_SpringTravelRatio;
            _lastRRSpringValue = telemetry.Car.RearRight.FM7_SpringTravelRatio;

            // Forward movement is credited to the previous sample's lap number, including lap 0.
            // This happens even when Update_Internal ignored the sample for game or race state;
            // the drop in distance at a lap wrap adds nothing.
            if(telemetry.Player.LapDistance > _lastLapDistance)
            {
                if (!distanceByLap.ContainsKey(_lastLapNumber))
                    distanceByLap.Add(_lastLapNumber, 0M);

                distanceByLap[_lastLapNumber] += telemetry.Player.LapDistance - _lastLapDistance;
            }

            _lastLapDistance = telemetry.Player.LapDistance;
            _lastLapNumber = telemetry.Player.CurrentLapNum;
        }

        public void Update_Internal(TelemetryEngine.Telemetry.Telemetry telemetry, TractionZone tractionZone, TractionDirection tractionDirection, Dictionary<int, List<int>> resultHistoryStore)
        {
            if (!CanProcess(telemetry, tractionZone, tractionDirection)) return;

            //Lap Change or Reset?
            if (_lastElapsedTime > telemetry.SessionInfo.ElapsedSessionTime) //Game was reset
                return;

            //Lap Change or Reset?
            if (_lastLapDistance > telemetry.Player.LapDistance) //Lap just changed!
                return;

            // Each wheel receives both the current and the previous ratio, so it works only on the
            // change over one sample.
            _fl.Update(telemetry.Car.FrontLeft.FM7_SpringTravelRatio, _lastFLSpringValue);
            _fr.Update(telemetry.Car.FrontRight.FM7_SpringTravelRatio, _lastFRSpringValue);
            _rl.Update(telemetry.Car.RearLeft.FM7_SpringTravelRatio, _lastRLSpringValue);
            _rr.Update(telemetry.Car.RearRight.FM7_SpringTravelRatio, _lastRRSpringValue);

            _totalElapsedSec += telemetry.SessionInfo.ElapsedSessionTime - _lastElapsedTime;
            _totalLapDistance += telemetry.Player.LapDistance - _lastLapDistance;

            // Example: at 48 m, a 5 m step gives 53 m; this closes a segment and leaves 3 m
            // towards the next one.
            _curLapDistance += telemetry.Player.LapDistance - _lastLapDistance;
            if(_curLapDistance >= _segmentLengthMeters)
            {
                // Lap 0 segments are not recorded, but their distance and counts are cleared like
                // any other segment's.
                if(_lastLapNumber > 0)
                {
                    // The segment's figure is the highest count among the wheels: counts of 3, 5,
                    // 4 and 2 give 5.
                    int peaksThisSample = Math.Max(Math.Max(Math.Max(_fl.CurrentCount, _fr.CurrentCount), _rl.CurrentCount), _rr.CurrentCount);

                    if (!resultHistoryStore.ContainsKey(_lastLapNumber))
                        resultHistoryStore.Add(_lastLapNumber, new List<int>());

                    resultHistoryStore[_lastLapNumber].Add(peaksThisSample);
                    if (peaksThisSample > _peakMaxCountPerXm)
                        _peakMaxCountPerXm = peaksThisSample;

                    // The first recorded segment sets the minimum, so the starting value of 0 does
                    // not hold it down.
                    if (_peakCountSamples == 0 || peaksThisSample < _peakMinCountPerXm)
                        _peakMinCountPerXm = peaksThisSample;

                    _peakCountSamples = 1;

                    _lastCountPer100mPeak = peaksThisSample;
                }

                // Subtracting keeps the overshoot. A single step longer than 100 m leaves more
                // than a segment, which the next sample closes.
                _curLapDistance -= _segmentLengthMeters;
                // Resetting also clears each wheel's direction memory, so the first qualifying
                // move in a new segment counts as a reversal.
                _fl.Reset();
                _fr.Reset();
                _rl.Reset();
                _rr.Reset();
            }

            //Extra protection, initial 'cur lap distance' might get polluted on the first few samples of the lap
            // data isn't reset between races (only on app-restart), need sure its reset regardless
            if(_lastLapNumber != telemetry.Player.CurrentLapNum)
                _curLapDistance = 0M;
        }

        /// <summary>
        /// Counts direction changes in one spring's travel, ignoring movement whose net change
        /// stays within the threshold.
        /// </summary>
        private class OscSpring
        {
            private float _threshold = 0.01f;
            private float _offset = 0f;
            private bool? _lastWasUp = null;

            public int CurrentCount { get; private set; } = 0;
            public int TotalCount { get; private set; } = 0;

            public void Update(float springValue, float lastSpringValue)
            {
                // Small changes add up until their net exceeds 0.01 either way. Example:
                // 0.500→0.520 counts as the first move (up); 0.520→0.515 leaves −0.005 pending;
                // 0.515→0.505 reaches −0.015, a down move, and is counted.
                _offset += springValue - lastSpringValue;

                if (Math.Abs(_offset) > _threshold)
                {
                    bool isUp = _offset > 0;
                    // The first move after a reset counts, and so does each move opposite to the
                    // last; moves repeating the same direction do not count.
                    if (_lastWasUp == null || _lastWasUp != isUp)
                    {
                        CurrentCount++;
                        TotalCount++;
                    }

                    _lastWasUp = isUp;
                    _offset = 0f;
                }
            }

            public void Reset()
            {
                // TotalCount is left untouched so that totals span segments.
                _lastWasUp = null;
                CurrentCount = 0;
                _offset = 0f;
            }
        }

        #endregion //Core Logic
    }
}
