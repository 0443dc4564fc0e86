/*
 * Drives the form where a tune's base vehicle values are entered, converted between unit systems
 * and committed. Changing the unit picker relabels the fields and, when the units actually change,
 * rewrites the typed values in the new units, with _curUnits remembering which units the text is
 * currently in. Continue runs ValidateParams, which parses and range-checks the text fields in a
 * fixed order, may warn that tuning progress will be reset, and only then copies the values into
 * TuneParams. The tune is then saved and the page replaced: a tune awaiting its initial run goes
 * to telemetry gathering, any other to its tune menu, while Back leaves without saving.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TuneItYourself.Helpers;
using TuneItYourself.Models;
using TuneItYourself.Services;
using TuningEngine.Enums;

namespace TuneItYourself.Views
{
    public partial class UserValuesForm : ContentPage
    {
        //==============================================================================================
        private void UpdateUOMLabels()
        {
            // Labels are rewritten on every call, before any conversion, so they match the
            // selected units even when no values need converting; any unit other than Imperial
            // gets the metric labels.
            if (UIUnits == Units.Imperial)
            {
                labelWeight.Text = "Weight (lb)";

                labelMinFrontAero.Text = "Min Front Aero (lb)";
                labelMinRearAero.Text = "Min Rear Aero (lb)";
                labelMaxFrontAero.Text = "Max Front Aero (lb)";
                labelMaxRearAero.Text = "Max Rear Aero (lb)";

                labelRideHeightFrontMin.Text = "Minimum Ride Height Front (in)";
                labelRideHeightRearMin.Text = "Minimum Ride Height Rear (in)";
                labelRideHeightFrontMax.Text = "Maximum Ride Height Front (in)";
                labelRideHeightRearMax.Text = "Maximum Ride Height Rear (in)";

                labelRollCenterFront.Text = "Roll Center Front (in)";
                labelRollCenterRear.Text = "Roll Center Rear (in)";
            }
            else
            {
                labelWeight.Text = "Weight (kg)";

                labelMinFrontAero.Text = "Min Front Aero (kg)";
                labelMinRearAero.Text = "Min Rear Aero (kg)";
                labelMaxFrontAero.Text = "Max Front Aero (kg)";
                labelMaxRearAero.Text = "Max Rear Aero (kg)";

                labelRideHeightFrontMin.Text = "Minimum Ride Height Front (cm)";
                labelRideHeightRearMin.Text = "Minimum Ride Height Rear (cm)";
                labelRideHeightFrontMax.Text = "Maximum Ride Height Front (cm)";
                labelRideHeightRearMax.Text = "Maximum Ride Height Rear (cm)";

                labelRollCenterFront.Text = "Roll Center Front (cm)";
                labelRollCenterRear.Text = "Roll Center Rear (cm)";
            }

            // _curUnits holds the units the typed values are expressed in; conversion runs only
            // when the selection differs from it, and the direction is chosen from the old units,
            // not the new ones. A field whose text does not parse is left exactly as typed.
            if (_curUnits != UIUnits)
            {
                decimal weight;
                // Weight and aero values convert by a factor and then truncate to a whole number
                // through the int cast, so a round trip can drift: 3000 lb becomes 1360.776 and
                // then 1360 kg, and switching back gives 1360 × 2.20462 = 2998.28, shown as 2998
                // lb.
                if (DecimalSafe.TryParse(UIWeight, out weight))
                {
                    // Old units Imperial means pounds to kilograms (× 0.453592); any other old
                    // unit is treated as kilograms and converted to pounds (× 2.20462).
                    UIWeight = (_curUnits == Units.Imperial ?
                        (int)(weight * 0.453592m) :
                        (int)(weight * 2.20462m))
                        .ToString();
                }


                decimal minFrontAero;
                // The four aero fields use the same mass conversion and truncation as weight, each
                // parsed on its own so one bad entry does not stop the others from converting.
                if (DecimalSafe.TryParse(UIMinFrontAero, out minFrontAero))
                {
                    UIMinFrontAero = (_curUnits == Units.Imperial ?
                            (int)(minFrontAero * 0.453592m) :
                            (int)(minFrontAero * 2.20462m)).ToString();
                }

                decimal minRearAero;
                if (DecimalSafe.TryParse(UIMinRearAero, out minRearAero))
                {
                    UIMinRearAero = (_curUnits == Units.Imperial ?
                            (int)(minRearAero * 0.453592m) :
                            (int)(minRearAero * 2.20462m)).ToString();
                }

                decimal maxFrontAero;
                if (DecimalSafe.TryParse(UIMaxFrontAero, out maxFrontAero))
                {
                    UIMaxFrontAero = (_curUnits == Units.Imperial ?
                            (int)(maxFrontAero * 0.453592m) :
                            (int)(maxFrontAero * 2.20462m)).ToString();
                }

                decimal maxRearAero;
                if (DecimalSafe.TryParse(UIMaxRearAero, out maxRearAero))
                {
                    UIMaxRearAero = (_curUnits == Units.Imperial ?
                            (int)(maxRearAero * 0.453592m) :
                            (int)(maxRearAero * 2.20462m)).ToString();
                }

                decimal minRideHeightFront;
                // Lengths convert between inches and centimetres by 2.54 and keep one decimal
                // through Math.Round, which for decimal rounds midpoints to the even digit: 4.5 in
                // × 2.54 = 11.43, shown as 11.4 cm; back again, 11.4 / 2.54 = 4.488..., shown as
                // 4.5 in.
                if (DecimalSafe.TryParse(UIMinRideHeightFront, out minRideHeightFront))
                {
                    UIMinRideHeightFront = Math.Round(_curUnits == Units.Imperial ?
                            (minRideHeightFront * 2.54m) :
                            (minRideHeightFront / 2.54m), 1)
                            .ToString();
                }


                decimal minRideHeightRear;
                if (DecimalSafe.TryParse(UIMinRideHeightRear, out minRideHeightRear))
                {
                    UIMinRideHeightRear = Math.Round(_curUnits == Units.Imperial ?
                            (minRideHeightRear * 2.54m) :
                            (minRideHeightRear / 2.54m), 1)
                            .ToString();
                }


                decimal maxRideHeightFront;
                if (DecimalSafe.TryParse(UIMaxRideHeightFront, out maxRideHeightFront))
                {
                    UIMaxRideHeightFront = Math.Round(_curUnits == Units.Imperial ?
                            (maxRideHeightFront * 2.54m) :
                            (maxRideHeightFront / 2.54m), 1)
                            .ToString();
                }


                decimal maxRideHeightRear;
                if (DecimalSafe.TryParse(UIMaxRideHeightRear, out maxRideHeightRear))
                {
                    UIMaxRideHeightRear = Math.Round(_curUnits == Units.Imperial ?
                            (maxRideHeightRear * 2.54m) :
                            (maxRideHeightRear / 2.54m), 1)
                            .ToString();
                }

                decimal rollCenterFront;
                // Roll center uses the same length conversion as ride height, and negative values
                // convert the same way: -2 in becomes -5.08, shown as -5.1 cm.
                if (DecimalSafe.TryParse(UIRollCenterFront, out rollCenterFront))
                {
                    UIRollCenterFront = Math.Round(_curUnits == Units.Imperial ?
                            (rollCenterFront * 2.54m) :
                            (rollCenterFront / 2.54m), 1)
                            .ToString();
                }


                decimal rollCenterRear;
                if (DecimalSafe.TryParse(UIRollCenterRear, out rollCenterRear))
                {
                    UIRollCenterRear = Math.Round(_curUnits == Units.Imperial ?
                            (rollCenterRear * 2.54m) :
                            (rollCenterRear / 2.54m), 1)
                            .ToString();
                }

                // Notifications are raised for all ten converted fields after the assignments, so
                // bound entries show the new text; a field that failed to parse is notified too
                // and simply keeps its text.
                OnPropertyChanged(nameof(UIWeight));

                OnPropertyChanged(nameof(UIMinFrontAero));
                OnPropertyChanged(nameof(UIMinRearAero));
                OnPropertyChanged(nameof(UIMaxFrontAero));
                OnPropertyChanged(nameof(UIMaxRearAero));

                OnPropertyChanged(nameof(UIMinRideHeightFront));
                OnPropertyChanged(nameof(UIMinRideHeightRear));
                OnPropertyChanged(nameof(UIMaxRideHeightFront));
                OnPropertyChanged(nameof(UIMaxRideHeightRear));

                OnPropertyChanged(nameof(UIRollCenterFront));
                OnPropertyChanged(nameof(UIRollCenterRear));

                // Recording the new units last means a later switch back converts the now-current
                // values, and picking the same units again skips conversion entirely.
                _curUnits = UIUnits;
            }
        }

        //==============================================================================================
        private async Task<bool> ValidateParams()
        {
            // The toggle is read once here; it gates every aero check below and is the value saved
            // as AdjustableAeroInstalled.
            bool bAdjustableAeroEnabled = chkFrontAeroInstalled.IsToggled;

            // Checks run in a fixed order and stop at the first failure: one alert is shown and
            // false is returned with TuneParams untouched, so the user fixes fields one at a time.
            if (string.IsNullOrEmpty(UITuneName))
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must select a valid name for this tune!",
                    "Close");

                return false;
            }

            // Only checks that the picker holds a Units value; the units saved later come from
            // UIUnits.
            if (valueUOM.SelectedItem is Units selectedUnits == false)
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must select a valid Unit of Mesaure!",
                    "Close");

                return false;
            }

            decimal weight;
            // Bounds are the same in either unit system: weight must be above 10 and at most
            // 50000, so 10 fails and 50000 passes. The null test comes first, so a missing value
            // fails before TryParse is reached.
            if (UIWeight == null ||
                !DecimalSafe.TryParse(UIWeight, out weight) ||
                weight <= 10 ||
                weight > 50000)
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must enter a valid vehicle weight!",
                    "Close");

                return false;
            }

            decimal percentFront;
            // The front percentage must be strictly between 10 and 100; it is later truncated to a
            // byte, so 52.7 is stored as 52.
            if (UIPercentFront == null ||
                !DecimalSafe.TryParse(UIPercentFront, out percentFront) ||
                percentFront <= 10 ||
                percentFront >= 100)
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must enter a valid vehicle distribution percent (front)!",
                    "Close");

                return false;
            }


            decimal minRideHeightFront;
            // Each ride height accepts 0 through 128 inclusive; min and max are checked separately
            // here, and a min larger than its max is not rejected but swapped when saved.
            if (UIMinRideHeightFront == null ||
                !DecimalSafe.TryParse(UIMinRideHeightFront, out minRideHeightFront) ||
                minRideHeightFront < 0m ||
                minRideHeightFront > 128)
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must enter a valid vehicle minimum front ride height value!",
                    "Close");

                return false;
            }


            decimal minRideHeightRear;
            if (UIMinRideHeightRear == null ||
                !DecimalSafe.TryParse(UIMinRideHeightRear, out minRideHeightRear) ||
                minRideHeightRear < 0 ||
                minRideHeightRear > 128)
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must enter a valid vehicle minimum rear ride height value!",
                    "Close");

                return false;
            }


            decimal maxRideHeightFront;
            if (UIMaxRideHeightFront == null ||
                !DecimalSafe.TryParse(UIMaxRideHeightFront, out maxRideHeightFront) ||
                maxRideHeightFront < 0 ||
                maxRideHeightFront > 128)
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must enter a valid vehicle minimum front ride height value!",
                    "Close");

                return false;
            }


            decimal maxRideHeightRear;
            if (UIMaxRideHeightRear == null ||
                !DecimalSafe.TryParse(UIMaxRideHeightRear, out maxRideHeightRear) ||
                maxRideHeightRear < 0 ||
                maxRideHeightRear > 128)
            {
                await PopupManager.ShowAlert(this,
                    "Incomplete",
                    "You must enter a valid vehicle minimum rear ride height value!",
                    "Close");

                return false;
            }


            decimal rollCenterFront = 0;
            decimal rollCenterRear = 0;
            decimal antiDivePercent = 0;
            decimal antiSquatPercent = 0;

            // This check reads the GameID already stored on TuneParams. That value is not
            // overwritten from App.GameInterface until the save step further down. Roll center and
            // anti-dive/anti-squat values are validated only for FM8; for any other game they
            // stay 0 and are saved as 0.
            if (TuneParams.GameID == GameIDs.FM8)
            {
                // Roll centers may be negative, from -25 to 25 inclusive; anti-dive and anti-squat
                // below accept -50 to 150 percent.
                if (UIRollCenterFront == null ||
                    !DecimalSafe.TryParse(UIRollCenterFront, out rollCenterFront) ||
                    rollCenterFront < -25 ||
                    rollCenterFront > 25)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid vehicle roll center front value!",
                        "Close");

                    return false;
                }

                if (UIRollCenterRear == null ||
                    !DecimalSafe.TryParse(UIRollCenterRear, out rollCenterRear) ||
                    rollCenterRear < -25 ||
                    rollCenterRear > 25)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid vehicle roll center rear value!",
                        "Close");

                    return false;
                }

                if (UIAntiDiveFront == null ||
                    !DecimalSafe.TryParse(UIAntiDiveFront, out antiDivePercent) ||
                    antiDivePercent < -50 ||
                    antiDivePercent > 150)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid vehicle anti dive percent!",
                        "Close");

                    return false;
                }

                if (UIAntiSquatRear == null ||
                    !DecimalSafe.TryParse(UIAntiSquatRear, out antiSquatPercent) ||
                    antiSquatPercent < -50 ||
                    antiSquatPercent > 150)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid vehicle anti squat percent!",
                        "Close");

                    return false;
                }
            }

            // Each aero value starts at 0 and is parsed only when aero is installed, so with aero
            // off both the change comparison and the save see 0. The bounds are above 1 and at
            // most 10000, so 1 fails and 1.5 passes.
            decimal minFrontAero = 0;
            if (bAdjustableAeroEnabled)
            {
                if (UIMinFrontAero == null ||
                    !DecimalSafe.TryParse(UIMinFrontAero, out minFrontAero) ||
                    minFrontAero <= 1 ||
                    minFrontAero > 10000)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid minimum front aero weight when aero is installed!",
                        "Close");

                    return false;
                }
            }

            decimal minRearAero = 0;
            if (bAdjustableAeroEnabled)
            {
                if (UIMinRearAero == null ||
                    !DecimalSafe.TryParse(UIMinRearAero, out minRearAero) ||
                    minRearAero <= 1 ||
                    minRearAero > 10000)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid minimum rear aero weight when aero is installed!",
                        "Close");

                    return false;
                }
            }

            decimal maxFrontAero = 0;
            if (bAdjustableAeroEnabled)
            {
                if (UIMaxFrontAero == null ||
                    !DecimalSafe.TryParse(UIMaxFrontAero, out maxFrontAero) ||
                    maxFrontAero <= 1 ||
                    maxFrontAero > 10000)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid maximum front aero weight when aero is installed!",
                        "Close");

                    return false;
                }
            }

            decimal maxRearAero = 0;
            if (bAdjustableAeroEnabled)
            {
                if (UIMaxRearAero == null ||
                    !DecimalSafe.TryParse(UIMaxRearAero, out maxRearAero) ||
                    maxRearAero <= 1 ||
                    maxRearAero > 10000)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must enter a valid maximum rear aero weight when aero is installed!",
                        "Close");

                    return false;
                }
            }

            if (bAdjustableAeroEnabled)
            {
                // The option is required only when aero is installed; the value saved comes from
                // UIAeroOptimisation.
                if (valueAeroOptimisation.SelectedItem is AeroOptimisations selectedAeroOptimisation == false)
                {
                    await PopupManager.ShowAlert(this,
                        "Incomplete",
                        "You must select a valid Aero Optimisation option!",
                        "Close");

                    return false;
                }
            }

            // If changes have been made that invalidate a tuning step, ask user if they wish to continue
            if (TuneParams.RequiresInitialRun == false &&
                (_currentTune.TuningStep_Chassis != TuningSteps_Chassis.DataEntry ||
                    _currentTune.TuningStep_Gearing != TuningSteps_Gearing.Step0_DataEntry))
            {
                // Only tunes past their initial run with chassis or gearing beyond data entry
                // reach this comparison; a fresh tune saves without asking. Weight and front
                // percentage are compared after the same truncation used when saving, so 1360.9
                // against a stored 1360 counts as unchanged.
                if (TuneParams.Units != UIUnits ||
                    TuneParams.Weight != (int)weight ||
                    TuneParams.PercentFront != (byte)percentFront ||
                    TuneParams.AdjustableAeroInstalled != UIAdjustableAeroInstalled ||
                    TuneParams.MinFrontAero != minFrontAero ||
                    TuneParams.MinRearAero != minRearAero ||
                    TuneParams.MaxFrontAero != maxFrontAero ||
                    TuneParams.MaxRearAero != maxRearAero ||
                    TuneParams.AeroOptimisation != UIAeroOptimisation ||
                    TuneParams.MinRideHeightFront != minRideHeightFront ||
                    TuneParams.MinRideHeightRear != minRideHeightRear ||
                    TuneParams.MaxRideHeightFront != maxRideHeightFront ||
                    TuneParams.MaxRideHeightRear != maxRideHeightRear ||
                    TuneParams.OptimiseForOffroad != UIOffroadOptimisation)
                {
                    // True means Continue; Cancel returns false with no reset and nothing saved.
                    bool bContinue = await PopupManager.ShowAlert(this,
                        "Warning",
                        "The base vehicle values have been changed. This will reset " +
                        "all tuning progress for this tune.",
                        "Continue",
                        "Cancel");

                    if (!bContinue)
                    {
                        return false;
                    }

                    // Reset chassis and gearing steps
                    _currentTune.ResetChassisAnalysis();
                    // Chassis, gearing and initial analyses are all cleared; like the new values
                    // below, these changes reach storage only through the save in
                    // Continue_Clicked.
                    _currentTune.ResetGearingAnalysis();
                    _currentTune.ResetInitialAnalysis();
                }
            }

            // If every check was okay, save the parameters
            TuneParams.TuneName = UITuneName;
            TuneParams.GameID = App.GameInterface;
            TuneParams.Units = UIUnits;
            TuneParams.Weight = (int)weight;
            TuneParams.PercentFront = (byte)percentFront;
            TuneParams.AdjustableAeroInstalled = bAdjustableAeroEnabled;
            // The deprecated single front-aero field is zeroed on every successful validation,
            // whatever it held before.
            TuneParams.Deprecated_FrontAeroWeight = 0;
            // With aero off, all four limits are stored as 0, while the aero optimisation choice
            // below keeps its previous value.
            TuneParams.MinFrontAero = bAdjustableAeroEnabled ? (int)minFrontAero : 0;
            TuneParams.MinRearAero = bAdjustableAeroEnabled ? (int)minRearAero : 0;
            TuneParams.MaxFrontAero = bAdjustableAeroEnabled ? (int)maxFrontAero : 0;
            TuneParams.MaxRearAero = bAdjustableAeroEnabled ? (int)maxRearAero : 0;
            TuneParams.AeroOptimisation = bAdjustableAeroEnabled ? UIAeroOptimisation : TuneParams.AeroOptimisation;
            // Min and max are normalised so the stored min never exceeds the stored max: entering
            // min 5 and max 3 stores min 3 and max 5, and equal entries store the same value in
            // both.
            TuneParams.MinRideHeightFront = (minRideHeightFront <= maxRideHeightFront) ? minRideHeightFront : maxRideHeightFront;
            TuneParams.MinRideHeightRear = (minRideHeightRear <= maxRideHeightRear) ? minRideHeightRear : maxRideHeightRear;
            TuneParams.MaxRideHeightFront = (maxRideHeightFront > minRideHeightFront) ? maxRideHeightFront : minRideHeightFront;
            TuneParams.MaxRideHeightRear = (maxRideHeightRear > minRideHeightRear) ? maxRideHeightRear : minRideHeightRear;
            TuneParams.OptimiseForOffroad = UIOffroadOptimisation;
            TuneParams.RollCenterFront = rollCenterFront;
            TuneParams.RollCenterRear = rollCenterRear;
            TuneParams.AntiDiveFront = antiDivePercent;
            TuneParams.AntiSquatRear = antiSquatPercent;

            // Reaching here means every check passed and TuneParams holds the new values; saving
            // is left to the caller.
            return true;
        }

        //==============================================================================================
        private void Back_Clicked(object sender, EventArgs e)
        {
            // Nothing is validated or saved here; the page is left by replacing MainPage. A tune
            // still awaiting its initial run returns to MainPage, any other to its tune menu.
            if (TuneParams.RequiresInitialRun)
            {
                App.Current.MainPage = new MainPage();
            }
            else
            {
                App.Current.MainPage = new TuneMenuPage(_currentTune);
            }
        }

        //==============================================================================================
        private async void Continue_Clicked(System.Object sender, System.EventArgs e)
        {
            // async void is the event-handler form; awaiting ValidateParams means a failed check
            // or a cancelled warning leaves the user on this form with nothing saved.
            if (await ValidateParams())
            {
                if (TuneParams.RequiresInitialRun)
                {
                    // For a tune awaiting its initial run, the mode is set to Initial before the
                    // save so it is persisted with the new values; navigation happens only after
                    // the info popup task completes.
                    _currentTune.TuningMode = TuningModes.Initial;

                    // Save stuff
                    await _currentTune.Save(false);

                    // Show user a pop up explaining what to do next
                    await PopupManager.ShowPopup(this, PopupManager.CustomPopup.NewTuneCreatedInfo);

                    App.Current.MainPage = new GatherTelemetryForm(_currentTune);
                }
                else
                {
                    // Save stuff
                    await _currentTune.Save(false);

                    // An existing tune is saved and returns to its menu; any analysis resets made
                    // in ValidateParams are saved with it.
                    App.Current.MainPage = new TuneMenuPage(_currentTune);
                }
            }
        }

        //==============================================================================================
        private void ChkFrontAeroInstalled_Toggled(System.Object sender, ToggledEventArgs e)
        {
            // ValidateParams reads chkFrontAeroInstalled.IsToggled itself, so this handler stores
            // nothing and only calls UpdateAeroControls.
            UpdateAeroControls();
        }

        //==============================================================================================
        private void ValueUOM_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each selection change relabels the fields and converts typed values when the units
            // actually differ from _curUnits; choosing the same units again only rewrites the
            // labels.
            UpdateUOMLabels();
        }
    }
}
