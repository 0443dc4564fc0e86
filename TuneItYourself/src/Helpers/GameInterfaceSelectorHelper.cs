/*
 * Keeps the ordered list of game interfaces behind a selector that steps forward and backward
 * through them, wrapping at either end. Each lookup takes the first entry with the given GameIDs
 * value. An unknown ID falls back to the first entry, or to an empty string for the indicator
 * text. The order set in the constructor is the cycle order and also decides the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TuningEngine.Enums;

namespace TuneItYourself.Helpers
{
    /// <summary>
    /// Helps with the game interface selector button
    /// </summary>
    public class GameInterfaceSelectorHelper
    {
        /// <summary>
        /// Default is whatever sits at index 0, which is GameIDs.FH4 as built; with an empty
        /// Interfaces list this would throw.
        /// </summary>
        public (GameIDs gameID, string gameName) Default => (Interfaces[0].GameID, Interfaces[0].GameName);
        public class InterfaceValue
        {
            public GameIDs GameID { get; set; }
            public string GameName { get; set; }
            public string ActivityIndicatorText { get; set; }
        }

        public List<InterfaceValue> Interfaces { get; } = new List<InterfaceValue>();
        public GameInterfaceSelectorHelper()
        {
            Interfaces.Add(new InterfaceValue() { GameID = GameIDs.FH4, ActivityIndicatorText = "FH4", GameName = "Forza Horizon 4" });
            Interfaces.Add(new InterfaceValue() { GameID = GameIDs.FH5, ActivityIndicatorText = "FH5", GameName = "Forza Horizon 5" });
            Interfaces.Add(new InterfaceValue() { GameID = GameIDs.FM7, ActivityIndicatorText = "FM7", GameName = "Forza Motorsport 7" });
            // These four entries give the cycle FH4, FH5, FM7, FM8; adding, removing or reordering
            // entries here changes Next, Previous and Default.
            Interfaces.Add(new InterfaceValue() { GameID = GameIDs.FM8, ActivityIndicatorText = "FM", GameName = "Forza Motorsport 2023" });
        }
        public string GetName(GameIDs gameID)
        {
            var interfaceValue = Interfaces.Where(e => e.GameID == gameID).FirstOrDefault();
            if (interfaceValue == null)
                return Default.gameName;
            var n = Interfaces.IndexOf(interfaceValue);
            return Interfaces[n].GameName;


        }
        public (GameIDs gameID, string gameName) Next(GameIDs currentGameID)
        {
            var interfaceValue = Interfaces.Where(e => e.GameID == currentGameID).FirstOrDefault();
            if (interfaceValue == null)
                return Default;
            var n = Interfaces.IndexOf(interfaceValue);
            // Worked example: Next(GameIDs.FM8) finds index 3 and steps to 4, which equals Count,
            // so it wraps to 0 and returns FH4.
            n++;
            if (n >= Interfaces.Count)
                n = 0;
            return (Interfaces[n].GameID, Interfaces[n].GameName);
        }
        public (GameIDs gameID, string gameName) Previous(GameIDs currentGameID)
        {
            var interfaceValue = Interfaces.Where(e => e.GameID == currentGameID).FirstOrDefault();
            if (interfaceValue == null)
                return Default;

            var n = Interfaces.IndexOf(interfaceValue);
            // Previous(GameIDs.FH4) steps from 0 to -1 and wraps to Count - 1, returning FM8.
            n--;
            if (n < 0)
                n = Interfaces.Count - 1;
            return (Interfaces[n].GameID, Interfaces[n].GameName);
        }

        public string GetActivityIndicatorText(GameIDs currentGameID)
        {
            var interfaceValue = Interfaces.Where(e => e.GameID == currentGameID).FirstOrDefault();
            if (interfaceValue == null)
                return string.Empty;
            return interfaceValue.ActivityIndicatorText;
        }
    }
}
