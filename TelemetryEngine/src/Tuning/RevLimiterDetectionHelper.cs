/*
 * Measures time spent on the rev limiter in each gear from successive telemetry samples. Update is
 * called once per sample. A gear change closes any running limiter period and pauses detection for
 * half a second of session time. In the same gear, with high throttle, speed and RPM, an RPM drop
 * of more than 64 from the previous sample starts a period; the period ends when those conditions
 * lapse. EndLimiter converts the period to milliseconds, discards it if it is under 150 ms or if
 * speed rose more than 3 kph, and keeps the longest period for each gear.
 */
using System;
using System.Diagnostics;

namespace TelemetryEngine.Tuning
{
    public class RevLimiterDetectionHelper
    {
        #region Construction

        public RevLimiterDetectionHelper()
        {
        }

        #endregion //Construction

        #region Core Logic

        private const int _minDurationMS_ = 150;

        /// <summary>
        /// Previous sample's gear and RPM, written at the end of Update; they are not updated while
        /// detection is paused.
        /// </summary>
        private int _lastGear = 0;
        private int _lastRPM = 0;
        /// <summary>
        /// Speed at the start of the period, compared against later samples to spot a speed rise.
        /// </summary>
        private decimal _onLimiterAtSpeedKPH = 0M;
        private bool _onLimiter = false;
        private bool _wasLimiterHit = false;
        private decimal _limiterStartedAtSessionDT = 0M;
        /// <summary>
        /// Session time before which Update ignores samples; 0 means no pause.
        /// </summary>
        private decimal _suspendUntilSessionDT = 0M;

        //Was limiter hit? Or manually tuned above configured minimum duration?
        public bool WasLimiterHit
        {
            get
            {
                // True once a kept period has set a new per-gear maximum, or when the last ended
                // period reached 150 ms.
                return _wasLimiterHit || _limiterElapsedMS >= _minDurationMS_;
            }
        }

        private decimal _limiterElapsedMS = 0M;
        /// <summary>
        /// Longest kept period per gear, indexed by gear number 0 to 15; other gears are not stored
        /// and read as 0.
        /// </summary>
        private int[] _timeOnLimiterInGearMS = new int[16];

        /// <summary>
        /// Returns the larger of the gear's stored longest period and, while on the limiter in that
        /// gear, _limiterElapsedMS; gears out of range give 0.
        /// </summary>
        public int GetTimeOnLimiter(int gear)
        {
            if (gear < 0 || gear >= _timeOnLimiterInGearMS.Length) return 0;

            int fromCurrent = 0;
            if (gear == _lastGear && _onLimiter)
                fromCurrent = (int)_limiterElapsedMS;

            if(_timeOnLimiterInGearMS[gear] > fromCurrent)
                return _timeOnLimiterInGearMS[gear];

            return fromCurrent;
        }

        private void StartLimiter(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            // Repeated starts during a period keep the original start time and speed.
            if (_onLimiter) return;

            _onLimiter = true;
            _onLimiterAtSpeedKPH = telemetry.Car.SpeedKPH;

            _limiterElapsedMS = 0M;
            _limiterStartedAtSessionDT = telemetry.SessionInfo.ElapsedSessionTime;

            System.Diagnostics.Debug.WriteLine(String.Format("-----------> StartLimiter {0} kph @ {1}, Gear: {2} (MAXRPM: {3}). SessionTime: {4}",
                telemetry.Car.SpeedKPH, telemetry.Car.RPM, telemetry.Car.Gear, telemetry.Car.MaxRPM, telemetry.SessionInfo.ElapsedSessionTime));
        }

        private void EndLimiter(TelemetryEngine.Telemetry.Telemetry telemetry, bool bDiscardLimiterValue)
        {
            if (!_onLimiter) return;

            // Example: a start at 12.300 s and an end at 12.520 s give 220 ms, which is kept; an
            // end at 12.400 s gives 100 ms, which is discarded. A negative difference is clamped
            // to 0.
            _limiterElapsedMS = _limiterStartedAtSessionDT <= 0 ? 0 : (int)((telemetry.SessionInfo.ElapsedSessionTime - _limiterStartedAtSessionDT) * 1000M);
            if (_limiterElapsedMS < 0M) _limiterElapsedMS = 0M;

            System.Diagnostics.Debug.WriteLine(String.Format("-----------> EndLimiter {0} kph @ {1}, Gear: {2}, Time: {3}ms (DISCARD = {4}). SessionTime: {5}",
                telemetry.Car.SpeedKPH, telemetry.Car.RPM, telemetry.Car.Gear, _limiterElapsedMS, bDiscardLimiterValue || _limiterElapsedMS < _minDurationMS_, telemetry.SessionInfo.ElapsedSessionTime));

            _onLimiter = false;
            _limiterStartedAtSessionDT = 0M;

            //Discard
            if (bDiscardLimiterValue || _limiterElapsedMS < _minDurationMS_)
                _limiterElapsedMS = 0M;

            // Credits the period to _lastGear, which still holds the period's gear because Update
            // writes the new gear only after this call.
            if (_limiterElapsedMS > 0M && _lastGear >= 0 && _lastGear < _timeOnLimiterInGearMS.Length && _limiterElapsedMS > _timeOnLimiterInGearMS[_lastGear])
            {
                System.Diagnostics.Debug.WriteLine("---------------> New max elapsed time on limiter in " + _lastGear.ToString() + " gear is " + ((int)_limiterElapsedMS).ToString());
                _timeOnLimiterInGearMS[_lastGear] = (int)_limiterElapsedMS;
                _wasLimiterHit = true;
            }
        }

        public void Update(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            //Discard
            if(_suspendUntilSessionDT > 0M && telemetry.SessionInfo.ElapsedSessionTime < _suspendUntilSessionDT)
            {
                //When the rpm 'jumps', e.g. you move off the limiter without shifting, and then you shift at a different rpm
                return;
            }
            _suspendUntilSessionDT = 0M;

            if (telemetry.Car.Gear != _lastGear)
            {
                EndLimiter(telemetry, false);
                // Pauses detection for 0.5 s of session time, so RPM jumps around the shift are
                // not read as limiter bounces.
                _suspendUntilSessionDT = telemetry.SessionInfo.ElapsedSessionTime + 0.5M;
            }
            else
            {
                //Merely 'on' the revLimiter - or, if a manual entry (e.g. no value in KS) this is the first 'guess' to start the timer
                int revLimit = (int)((decimal)telemetry.Car.MaxRPM * 0.75M);
                // Example: a MaxRPM of 8000 gives a threshold of 6000, while a MaxRPM of 5000
                // gives 3500.
                if (telemetry.Car.MaxRPM <= 5000) //Assume KS and shallower limits
                    revLimit = (int)((decimal)telemetry.Car.MaxRPM * 0.7M);

                // Within these conditions, an RPM fall of more than 64 below the previous sample
                // is read as the engine bouncing off the limiter. If speed has since risen more
                // than 3 kph over the start speed, the period is ended and discarded.
                if (telemetry.Car.ThrottlePct > 80 && telemetry.Car.Gear == _lastGear && _lastGear >= 1 && telemetry.Car.SpeedKPH > 30 && telemetry.Car.RPM >= revLimit)
                {
                    //First detection, or possible restart
                    if (telemetry.Car.RPM + 64 < _lastRPM)
                        StartLimiter(telemetry);

                    //Ended previously, but we're still on the limiter
                    //e.g. RPM has changed significantly (shift), but we're still on the limiter c= end the previous limiter and discard the result
                    if (_onLimiter && telemetry.Car.SpeedKPH - _onLimiterAtSpeedKPH > 3)
                        EndLimiter(telemetry, true);
                }
                else if (_onLimiter)
                {
                    // Any lapse in throttle, gear, speed or RPM ends the period normally, and the
                    // period is kept if it lasted at least 150 ms.
                    EndLimiter(telemetry, false);
                }
            }

            _lastGear = telemetry.Car.Gear;
            _lastRPM = telemetry.Car.RPM;
        }

        #endregion //Core Logic
    }
}
