/*
 * Loads the app settings from a JSON file in the documents folder when constructed and writes them
 * back on Save. If the file is missing or cannot be read or parsed, it falls back to default
 * Settings. After each load or save, when App.EnableDebugTraceSetting is set, App's debug-trace
 * and detailed-exception flags both take the value of Settings.EnableDebugTrace. The popup methods
 * read and update a dictionary of notification IDs to hide and save it when it changes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TuneItYourself.Models;

namespace TuneItYourself.Services
{
    public class SettingsService
    {
        public Settings Settings { get; private set; } = new Settings();

        string _settingsFile;

        public SettingsService()
        {
            // The file name is fixed, and Load runs here, so Settings is filled by the time
            // construction finishes.
            _settingsFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "app.settings");
            Load();
        }

        public void Save()
        {
            try
            {
                // Deserialising a file that holds JSON null leaves Settings null; in that case
                // nothing is written.
                if (Settings == null)
                {
                    return;
                }

                string jsonSettings = JsonConvert.SerializeObject(Settings);
                // Overwrites the whole file; write errors are caught, and the in-memory settings
                // then stay unsaved.
                File.WriteAllText(_settingsFile, jsonSettings, Encoding.UTF8);

                if (App.EnableDebugTraceSetting)
                {
                    App.EnableDebugTrace = Settings?.EnableDebugTrace ?? false;
                    App.EnableDetailedExceptions = Settings?.EnableDebugTrace ?? false;
                }
            }
            catch (Exception)
            {
            }
        }

        public void Load()
        {
            try
            {
                if (!File.Exists(_settingsFile))
                {
                    Settings = new Settings();
                    return;
                }

                string jsonSettings = File.ReadAllText(_settingsFile, Encoding.UTF8);
                Settings = JsonConvert.DeserializeObject<Settings>(jsonSettings);

                if (App.EnableDebugTraceSetting)
                {
                    App.EnableDebugTrace = Settings?.EnableDebugTrace ?? false;
                    App.EnableDetailedExceptions = Settings?.EnableDebugTrace ?? false;
                }
            }
            catch (Exception)
            {
                Settings = new Settings();
            }

        }

        /// <summary>
        /// A missing ID or a stored false both allow the popup; only a stored true hides it.
        /// </summary>
        public bool CanDisplayPopup(int notificationID)
        {
            if (!Settings.Popup_DontShowNotifications.ContainsKey(notificationID))
            {
                return true;
            }
            else
            {
                if (Settings.Popup_DontShowNotifications[notificationID])
                {
                    // We shouldn't be showing popup it's disabled..
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Saves only when an ID is newly added or changed from false to true, so repeated calls do
        /// not rewrite the file.
        /// </summary>
        public void DontShowPopupAgain(int notificationID)
        {
            if (!Settings.Popup_DontShowNotifications.ContainsKey(notificationID))
            {
                Settings.Popup_DontShowNotifications.Add(notificationID, true);
                Save();
            }
            else if (!Settings.Popup_DontShowNotifications[notificationID])
            {
                Settings.Popup_DontShowNotifications[notificationID] = true;
                Save();
            }
        }

        public void ResetAllHiddenPopups()
        {
            // A new empty dictionary lets every popup show again, and the change is saved at once.
            Settings.Popup_DontShowNotifications = new Dictionary<int, bool>();
            Save();
        }
    }
}
