using System;
using System.Collections.Generic;
using System.Linq;
using TelemetryEngine.Telemetry;

namespace TelemetryEngine.Tuning
{
    public class OffroadHelper
    {
        #region Construction

        public OffroadHelper()
        {
        }

        #endregion //Construction

        #region Core Logic

        private int _segmentLengthMeters = 50;
        private decimal _curLapDistance = 0M;

        private float _lastPeak = 0f;

        private decimal _lastElapsedTime = 0M;
        private decimal _lastLapDistance = 0M;
        private int _lastLapNumber = 0;

        private bool CanProcess(TelemetryEngine.Telemetry.Telemetry telemetry)
        {
            if (
                telemetry.SessionInfo.GameState != GameStates.Playing
                || telemetry.SessionInfo.SessionType == SessionTypes.None
                || telemetry.SessionInfo.RaceState != RaceStates.Racing

                )
                return false;

            return true;
        }

        public void Update(TelemetryEngine.Telemetry.Telemetry telemetry, Dictionary<int, List<float>> resultStore)
        {
            if (_lastElapsedTime > 0M)
                Update_Internal(telemetry, resultStore);

            _lastElapsedTime = telemetry.SessionInfo.ElapsedSessionTime;
            _lastLapDistance = telemetry.Player.LapDistance;
            _lastLapNumber = telemetry.Player.CurrentLapNum;
        }

        public void Update_Internal(TelemetryEngine.Telemetry.Telemetry telemetry, Dictionary<int, List<float>> resultStore)
        {
            if (!CanProcess(telemetry)) return;

            //Lap Change or Reset?
            if (_lastElapsedTime > telemetry.SessionInfo.ElapsedSessionTime) //Game was reset
                return;

            //Lap Change or Reset?
            if (_lastLapDistance > telemetry.Player.LapDistance) //Lap just changed!
                return;

            //Find peak for this "instant"
            float thisSpringPeak = Math.Max(
                Math.Max(Math.Max(telemetry.Car.FrontLeft.FM7_SpringTravelRatio, telemetry.Car.FrontRight.FM7_SpringTravelRatio),
                    telemetry.Car.RearLeft.FM7_SpringTravelRatio), telemetry.Car.RearRight.FM7_SpringTravelRatio);

            if (thisSpringPeak > _lastPeak)
                _lastPeak = thisSpringPeak;

            _curLapDistance += telemetry.Player.LapDistance - _lastLapDistance;

            if (_curLapDistance >= _segmentLengthMeters)
            {
                if (_lastLapNumber > 0)
                {
                    if (!resultStore.ContainsKey(_lastLapNumber))
                        resultStore.Add(_lastLapNumber, new List<float>());

                    resultStore[_lastLapNumber].Add(_lastPeak);

#if DEBUG
                    System.Diagnostics.Debug.WriteLine(string.Format("{0}m -> peak count was {1} @ {2}m", _segmentLengthMeters, _lastPeak, (int)telemetry.Player.LapDistance));
#endif //DEBUG
                }

                _curLapDistance -= _segmentLengthMeters;
                _lastPeak = 0f;
            }

            //Extra protection, initial 'cur lap distance' might get polluted on the first few samples of the lap
            // data isn't reset between races (only on app-restart), need sure its reset regardless
            if (_lastLapNumber != telemetry.Player.CurrentLapNum)
                _curLapDistance = 0M;
        }
        #endregion //Core Logic
    }
}
