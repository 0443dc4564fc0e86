/*
 * Carries session-wide state: timing, lap counts, duration, weather, game, session and race
 * states, flags, pause and spectator status, and the world and personal best laps. Rain and snow
 * density are held as percentages in backing fields, and their setters cap any input above 100.
 * Clone copies every value and clones both best laps, so changing the copy's laps leaves the
 * original as it was.
 */
using System;

namespace TelemetryEngine.Telemetry
{
    public class SessionInfo : ICloneable
    {
        public decimal ElapsedSessionTime { get; set; }
        public decimal SessionTimeRemaining { get; set; }
        public int SessionNumLaps { get; set; }
        public int SessionTimedNumLaps { get; set; }
        public int SessionDurationMins { get; set; }
        public int SessionNumPlayers { get; set; }
        public int EnforcedPitStopLap { get; set; }
        public decimal AmbientTempC { get; set; }
        public decimal TrackTempC { get; set; }
        public decimal WindSpeedKPH { get; set; }
        public decimal WindDirectionX { get; set; }
        public decimal WindDirectionY { get; set; }
        public byte RainDensityPct
        {
            get => _rainDensityPct;
            // Values above 100 are stored as 100; for example, 150 becomes 100, which keeps the
            // stored percentage between 0 and 100.
            set => _rainDensityPct = value < 0 ? (byte)0 : (value > 100 ? (byte)100 : value);
        }
        public byte SnowDensityPct
        {
            get => _snowDensityPct;
            // Uses the same cap as rain density, so a snow density of 120 is stored as 100.
            set => _snowDensityPct = value < 0 ? (byte)0 : (value > 100 ? (byte)100 : value);
        }
        public GameStates GameState { get; set; } = GameStates.None;
        public SessionTypes SessionType { get; set; } = SessionTypes.None;
        public RaceStates RaceState { get; set; } = RaceStates.None;
        public SessionInfoFlags SessionInfoFlags { get; set; } = SessionInfoFlags.None;
        public bool IsPaused { get; set; } = false;
        public bool IsSpectator { get; set; } = false;
        /// <summary>
        /// Both start as blank lap-0 records, so readers get zeros rather than null until a caller
        /// sets them.
        /// </summary>
        public LapInfo WorldBest { get; set; } = new LapInfo(0);
        public LapInfo PersonalBest { get; set; } = new LapInfo(0);

        /// <summary>
        /// Backing fields for the two capped percentage properties; they are written only through
        /// those setters.
        /// </summary>
        private byte _rainDensityPct = 0;
        private byte _snowDensityPct = 0;

        public SessionInfo()
        {
        }

        public object Clone()
        {
            // Rain and snow density go through their capping setters again. The values are already
            // in range, so they come across unchanged.
            return new SessionInfo()
            {
                AmbientTempC = this.AmbientTempC,
                ElapsedSessionTime = this.ElapsedSessionTime,
                EnforcedPitStopLap = this.EnforcedPitStopLap,
                GameState = this.GameState,
                IsPaused = this.IsPaused,
                IsSpectator = this.IsSpectator,
                PersonalBest = (LapInfo)this.PersonalBest.Clone(),
                RaceState = this.RaceState,
                RainDensityPct = this.RainDensityPct,
                SessionDurationMins = this.SessionDurationMins,
                SessionInfoFlags = this.SessionInfoFlags,
                SessionNumLaps = this.SessionNumLaps,
                SessionNumPlayers = this.SessionNumPlayers,
                SessionTimedNumLaps = this.SessionTimedNumLaps,
                SessionTimeRemaining = this.SessionTimeRemaining,
                SessionType = this.SessionType,
                SnowDensityPct = this.SnowDensityPct,
                TrackTempC = this.TrackTempC,
                WindDirectionX = this.WindDirectionX,
                WindDirectionY = this.WindDirectionY,
                WindSpeedKPH = this.WindSpeedKPH,
                WorldBest = (LapInfo)this.WorldBest.Clone(),
            };
        }
    }
}
