/*
 * Shows the app's modal dialogs through the Rg.Plugins.Popup navigation stack and turns each one
 * into an awaitable result. Alerts, action sheets and numbered info popups each build a popup
 * view, push it and then poll the view until it reports completion, then read its result. Info
 * popups check and update the stored per-popup settings through App.SettingsSvc, using the enum's
 * integer value as the key. A fire-and-forget entry point schedules an info popup on the UI
 * thread, and a chassis-step mapper picks which analysis popup to schedule.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TuneItYourself.Views;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace TuneItYourself.Services
{
    /// <summary>
    /// Stateless helper: every method takes the calling page only to size the popup from its width,
    /// and all persistent state lives in App.SettingsSvc.
    /// </summary>
    public static class PopupManager
    {
        // List of Application Popups
        public enum CustomPopup
        {
            /// <summary>
            /// These integer values are passed to CanDisplayPopup and DontShowPopupAgain as the
            /// popup's settings key. Renumbering an entry would make it match a different stored
            /// flag, so existing values should stay fixed and new entries need unused numbers.
            /// </summary>
            AppInfo = 1,
            MainPageInfo = 5,
            NewTuneInfo = 10, 
            NewTuneRequirementsFM8 = 11,
            NewTuneCreatedInfo = 15,
            LoadTuneInfo = 20,
            CoDriverInfo = 30,
            TuneMenuInfo = 70,
            BaseTuneInfo = 105,
            TrackAnalysisInfo = 110,
            TrackFocusedBaseTuneInfo = 111,
            TrackAnalysisCompleteInfo = 112,
            RideHeightAnalysisInfo = 120,
            RideHeightCompleteInfo = 121,
            RideHeightAutoRecommendationInfo = 122,
            SuspensionAnalysisInfo = 130,
            SuspensionAutoRecommendationInfo = 131,
            BrakingAnalysisInfo = 140,
            BrakingAutoRecommendationInfo = 141,
            RecommendationReverted = 180,
            ChassisTuneCompletedInfo = 190,            
            GearTuningInfo = 210,
            GearTuningProcessInfo = 220,
            GearTuningOptimisedInfo = 290
        }


        /// <summary>
        /// Single-button form: forwards with a null OK text, so only the close/cancel button is
        /// supplied and the result comes from the five-argument overload.
        /// </summary>
        public static async Task<bool> ShowAlert(ContentPage page, string alertTitle, string alertMessage, string closeButtonText)
        {
            return await ShowAlert(page, alertTitle, alertMessage, null, closeButtonText);
        }


        /// <summary>
        /// Returns false at once for a null or empty message without showing anything. Otherwise it
        /// returns the popup's own Result after the user closes it.
        /// </summary>
        public static async Task<bool> ShowAlert(ContentPage page, string alertTitle, string alertMessage, string okButtonText, string cancelButtonText)
        {
            // Null title or message becomes an empty string so the checks and the popup
            // constructor never receive null.
            var aTitle = alertTitle ?? "";
            var aMessage = alertMessage ?? "";

            // An empty cancel text falls back to the localized Close label. The message test here
            // only matters if the early return below is ever moved ahead of it.
            var cancelText = cancelButtonText;
            if (string.IsNullOrEmpty(cancelText) || string.IsNullOrEmpty(aMessage))
            { cancelText = Resources.Strings.Popup_Button_Close; }

            if (string.IsNullOrEmpty(aMessage))
            { return false; }

            // Width is 80% of the page but never below 320. For example, a 600-wide page gives
            // 480, and a 300-wide page gives 240, which is raised to 320. A page not yet laid out
            // (Xamarin reports width -1) also gets 320.
            var popup = new RGPopupPage(aTitle, aMessage, okButtonText, cancelText, false, Math.Max(320, (int)(page.Width * 0.8)), Xamarin.Forms.Color.SteelBlue);

            // Any exception from pushing or waiting is swallowed, so the method still returns
            // whatever Result the popup holds, possibly its initial value.
            try
            {
                await PopupNavigation.Instance.PushAsync(popup, false);
                // Push completes once the popup is shown, not when it is dismissed. The loop
                // re-checks Completed every 64 ms, yielding between checks, until the popup view
                // sets it.
                while (!popup.Completed) { await Task.Delay(64); }
            }
            catch { }

            // Read only after the wait loop, so in the normal path it reflects the button the user
            // pressed.
            return popup.Result;
        }


        /// <summary>
        /// Returns the popup's Result after it completes. Unlike ShowAlert, an empty message does
        /// not stop the popup from being shown, and buttonTexts is passed straight to the view.
        /// </summary>
        public static async Task<string> ShowActionSheet(ContentPage page, string actionTitle, string actionMessage, List<string> buttonTexts)
        {
            var aTitle = actionTitle ?? "";
            var aMessage = actionMessage ?? "";

            // Same 320-minimum, 80%-of-page width rule as the alert.
            var popup = new RGActionPage(aTitle, aMessage, buttonTexts, Math.Max(320, (int)(page.Width * 0.8)));

            try
            {
                await PopupNavigation.Instance.PushAsync(popup, false);
                while (!popup.Completed) { await Task.Delay(64); }
            }
            catch { }

            return popup.Result;
        }


        /// <summary>
        /// Returns false when the user has disabled this popup or the value is not a known case,
        /// such as an int cast to the enum with no matching member. Otherwise it shows the popup,
        /// waits for it to close, records it as not to be shown again and returns true. Persisted
        /// settings are read before display and written after it.
        /// </summary>
        public static async Task<bool> ShowPopup(ContentPage page, CustomPopup popupType)
        {
            // Check if popup disabled by user
            if (!App.SettingsSvc.CanDisplayPopup((int)popupType))
            { return false; }

            // Setup required content and sizing
            string popupHeader = null;
            string popupMessage = null;
            // Default button label; the AppInfo case overrides it, and MainPageInfo sets it to the
            // same value.
            string popupButton = Resources.Strings.Popup_Button_Continue;
            // Both flags start true and no case changes them. As a result, the step after the
            // switch always hides the "don't show again" option and always records the popup as
            // shown.
            bool bShowDontShowAgain = true;
            bool bOnceOnly = true;

            switch (popupType)
            {
                //---Main Popup ------------------------------------------------------------
                case CustomPopup.AppInfo:
                    {
                        // The header resource is a format string whose placeholder is filled with
                        // the app name.
                        popupHeader = string.Format(Resources.Strings.Popup_AppInfo_Header, "Tune It Yourself");
                        popupMessage = Resources.Strings.Popup_AppInfo_Description;
                        popupButton = Resources.Strings.Popup_Button_SetupAndTestConnection;

                        break;
                    }

                case CustomPopup.MainPageInfo:
                    {
                        popupHeader = Resources.Strings.Popup_MainPageInfo_Header;
                        popupMessage = Resources.Strings.Popup_MainPageInfo_Description;
                        popupButton = Resources.Strings.Popup_Button_Continue;

                        break;
                    }

                //---Load or Create Tune Popups -------------------------------------------
                case CustomPopup.NewTuneInfo:
                    {
                        popupHeader = Resources.Strings.Popup_NewTuneInfo_Header;
                        popupMessage = Resources.Strings.Popup_NewTuneInfo_Description;

                        break;
                    }

                case CustomPopup.NewTuneRequirementsFM8:
                    {
                        popupHeader = Resources.Strings.Popup_NewTuneRequirementsFM8_Header;
                        popupMessage = Resources.Strings.Popup_NewTuneRequirementsFM8_Description;

                        break;
                    }

                case CustomPopup.NewTuneCreatedInfo:
                    {
                        popupHeader = Resources.Strings.Popup_NewTuneCreatedInfo_Header;
                        popupMessage = Resources.Strings.Popup_NewTuneCreatedInfo_Description;

                        break;
                    }
                
                case CustomPopup.LoadTuneInfo:
                    {
                        popupHeader = Resources.Strings.Popup_LoadTune_Header;
                        // The description depends on the running platform: Android gets its own
                        // text and every other platform gets the iOS text.
                        popupMessage = (DeviceInfo.Platform == DevicePlatform.Android) ? Resources.Strings.Popup_LoadTune_Description_Android : Resources.Strings.Popup_LoadTune_Description_IOS;

                        break;
                    }

                case CustomPopup.CoDriverInfo:
                    {
                        popupHeader = Resources.Strings.Popup_CoDriver_Header;
                        popupMessage = Resources.Strings.Popup_CoDriver_Description;

                        break;
                    }

                //---Tuning Popups ---------------------------------------------------------
                case CustomPopup.TuneMenuInfo:
                    {
                        popupHeader = Resources.Strings.Popup_TuneMenuInfo_Header;
                        popupMessage = Resources.Strings.Popup_TuneMenuInfo_Description;

                        break;
                    }

                case CustomPopup.BaseTuneInfo:
                    {
                        popupHeader = Resources.Strings.Popup_BaseTuneInfo_Header;
                        popupMessage = Resources.Strings.Popup_BaseTuneInfo_Description;

                        break;
                    }

                case CustomPopup.TrackAnalysisInfo:
                    {
                        popupHeader = Resources.Strings.Popup_TrackAnalysis_Header;
                        // Game-specific text: FH4 and FH5 both use the FH4 description, and any
                        // other game interface gets the FM7 description. The other analysis and
                        // gear cases below follow the same pattern.
                        popupMessage = (App.GameInterface == TuningEngine.Enums.GameIDs.FH4) ? Resources.Strings.Popup_TrackAnalysis_Description_FH4 :
                                       (App.GameInterface == TuningEngine.Enums.GameIDs.FH5) ? Resources.Strings.Popup_TrackAnalysis_Description_FH4 : Resources.Strings.Popup_TrackAnalysis_Description_FM7;

                        break;
                    }
            
                case CustomPopup.TrackFocusedBaseTuneInfo:
                    {
                        popupHeader = Resources.Strings.Popup_TrackFocusedBaseTuneInfo_Header;
                        popupMessage = Resources.Strings.Popup_TrackFocusedBaseTuneInfo_Description;

                        break;
                    }

                case CustomPopup.TrackAnalysisCompleteInfo:
                    {
                        popupHeader = Resources.Strings.Popup_TrackAnalysisCompletedInfo_Header;
                        popupMessage = Resources.Strings.Popup_TrackAnalysisCompletedInfo_Description;

                        break;
                    }

                case CustomPopup.RideHeightAnalysisInfo:
                    {
                        popupHeader = Resources.Strings.Popup_RideHeightAnalysis_Header;
                        popupMessage = (App.GameInterface == TuningEngine.Enums.GameIDs.FH4) ? Resources.Strings.Popup_RideHeightAnalysis_Description_FH4 :
                                       (App.GameInterface == TuningEngine.Enums.GameIDs.FH5) ? Resources.Strings.Popup_RideHeightAnalysis_Description_FH4 : Resources.Strings.Popup_RideHeightAnalysis_Description_FM7;

                        break;
                    }

                case CustomPopup.RideHeightCompleteInfo:
                    {
                        popupHeader = Resources.Strings.Popup_RideHeightCompleteInfo_Header;
                        popupMessage = Resources.Strings.Popup_RideHeightCompleteInfo_Description;

                        break;
                    }

                case CustomPopup.RideHeightAutoRecommendationInfo:
                    {
                        popupHeader = Resources.Strings.Popup_RideHeightAutoRecomendationInfo_Header;
                        popupMessage = Resources.Strings.Popup_RideHeightAutoRecomendationInfo_Description;

                        break;
                    }

                case CustomPopup.SuspensionAnalysisInfo:
                    {
                        popupHeader = Resources.Strings.Popup_SuspensionAnalysis_Header;
                        popupMessage = (App.GameInterface == TuningEngine.Enums.GameIDs.FH4) ? Resources.Strings.Popup_SuspensionAnalysis_Description_FH4 :
                                       (App.GameInterface == TuningEngine.Enums.GameIDs.FH5) ? Resources.Strings.Popup_SuspensionAnalysis_Description_FH4 : Resources.Strings.Popup_SuspensionAnalysis_Description_FM7;

                        break;
                    }

                case CustomPopup.SuspensionAutoRecommendationInfo:
                    {
                        popupHeader = Resources.Strings.Popup_SuspensionAutoRecomendationInfo_Header;
                        popupMessage = Resources.Strings.Popup_SuspensionAutoRecommendationInfo_Description;

                        break;
                    }

                case CustomPopup.BrakingAnalysisInfo:
                    {
                        popupHeader = Resources.Strings.Popup_BrakingAnalysis_Header;
                        popupMessage = (App.GameInterface == TuningEngine.Enums.GameIDs.FH4) ? Resources.Strings.Popup_BrakingAnalysis_Description_FH4 :
                                       (App.GameInterface == TuningEngine.Enums.GameIDs.FH5) ? Resources.Strings.Popup_BrakingAnalysis_Description_FH4 : Resources.Strings.Popup_BrakingAnalysis_Description_FM7;
                        break;
                    }
                case CustomPopup.BrakingAutoRecommendationInfo:
                    {
                        popupHeader = Resources.Strings.Popup_BrakingAutoRecomendationInfo_Header;
                        popupMessage = Resources.Strings.Popup_BrakingAutoRecommendationInfo_Description;

                        break;
                    }

                case CustomPopup.ChassisTuneCompletedInfo:
                    {
                        popupHeader = Resources.Strings.Popup_ChassisTuneCompletedInfo_Header;
                        popupMessage = Resources.Strings.Popup_ChassisTuneCompletedInfo_Description;

                        break;
                    }

                case CustomPopup.RecommendationReverted:
                    {
                        popupHeader = Resources.Strings.Popup_TuneRevertedInfo_Header;
                        popupMessage = Resources.Strings.Popup_TuneRevertedInfo_Description;

                        break;
                    }

                case CustomPopup.GearTuningInfo:
                    {
                        popupHeader = Resources.Strings.Popup_GearTuning_Header;
                        popupMessage = (App.GameInterface == TuningEngine.Enums.GameIDs.FH4) ? Resources.Strings.Popup_GearTuning_Description_FH4 :
                                       (App.GameInterface == TuningEngine.Enums.GameIDs.FH5) ? Resources.Strings.Popup_GearTuning_Description_FH4 : Resources.Strings.Popup_GearTuning_Description_FM7;

                        break;
                    }

                case CustomPopup.GearTuningOptimisedInfo:
                    {
                        popupHeader = Resources.Strings.Popup_GearTuningOptimisedInfo_Header;
                        popupMessage = Resources.Strings.Popup_GearTuningOptimisedInfo_Description;

                        break;
                    }

                case CustomPopup.GearTuningProcessInfo:
                    {
                        popupHeader = Resources.Strings.Popup_GearTuningProcessInfo_Header;
                        popupMessage = Resources.Strings.Popup_GearTuningProcessInfo_Description;

                        break;
                    }

                // Reached only for values outside the named members. Nothing is shown or stored.
                default:
                    { return false; }
            }


            // When a popup is once-only it is recorded regardless of the user's choice, so
            // offering the checkbox would have no effect.
            if (bOnceOnly) { bShowDontShowAgain = false; }


            // Uses the overload without a cancel text, so only the single continue-style button is
            // offered. It also uses the page-based width rule and a fixed green colour, unlike the
            // steel-blue alerts.
            var popup = new RGPopupPage(popupHeader, popupMessage, popupButton, bShowDontShowAgain, Math.Max(320, (int)(page.Width * 0.8)), Xamarin.Forms.Color.FromHex("8BC34A"));

            try
            {
                await PopupNavigation.Instance.PushAsync(popup, false);
                while (!popup.Completed) { await Task.Delay(64); }
            }
            catch { }

            // don't show the popup again if it is once only or the user opted out
            if (bOnceOnly || (popup.bDontShowAgain && (int)popupType > 0))
            { App.SettingsSvc.DontShowPopupAgain((int)popupType); }

            // True means the popup was pushed and awaited, even if pushing threw and was swallowed
            // above.
            return true;
        }


        /// <summary>
        /// Show a popup in new thread
        /// </summary>
        public static void BeginShowPopup(ContentPage page, CustomPopup popupType)
        {
            // Returns immediately without awaiting, so callers cannot observe the result. The
            // short delay runs off the UI thread and lets the caller's current work finish before
            // the popup is queued on the main thread. ShowPopup must run there because it creates
            // and pushes views.
            Task.Run(
                async () =>
                {
                    // wait 16ms
                    await Task.Delay(16);

                    // Init popup on main thread
                    Device.BeginInvokeOnMainThread(
                        async () => 
                        { await ShowPopup(page, popupType); }
                        );
                });
        }


        /// <summary>
        /// Show a popup for the provided next chassis tuning step
        /// </summary>
        public static void BeginShowPopupForNextChassisStep(ContentPage page, TuningEngine.Enums.TuningSteps_Chassis step)
        {
            // Only the four listed steps map to a popup. Any other step value falls through the
            // switch and shows nothing.
            switch(step)
            {
                case TuningEngine.Enums.TuningSteps_Chassis.RideHeight:
                    { BeginShowPopup(page, CustomPopup.RideHeightAnalysisInfo); break; }

                case TuningEngine.Enums.TuningSteps_Chassis.Suspension:
                    { BeginShowPopup(page, CustomPopup.SuspensionAnalysisInfo); break; }

                case TuningEngine.Enums.TuningSteps_Chassis.Brakes:
                    { BeginShowPopup(page, CustomPopup.BrakingAnalysisInfo); break; }

                case TuningEngine.Enums.TuningSteps_Chassis.TrackAnalysis:
                    { BeginShowPopup(page, CustomPopup.TrackAnalysisInfo); break; }
            }
        }
    }
}
