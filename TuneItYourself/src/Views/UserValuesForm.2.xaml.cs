/*
 * Runs a page where the user enters vehicle values for a tune. On construction it fills the labels
 * from UI text and the entries from the shared TuningConstants values, and on a small screen it
 * adds bottom padding and shrinks the header. Changing the units converts the weight, ride height
 * and roll centre entries in place. Continue copies the entries back into TuningConstants, first
 * saving the tune to the cloud when its name was changed. The aero switch adds or removes two grid
 * rows and ten aero views; SetValues and the switch's off branch leave the same grid state, which
 * the on branch detects through the aero picker's Parent.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TelemetryEngine.Services;
using TuneItYourself.Services;
using TuningEngine.Common;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserValuesForm : ContentPage
    {
        public UserValuesForm()
        {
            // Dividing the pixel height by the density gives device-independent units, the scale
            // the 568 test below uses; for example, 1136 pixels at density 2 gives 568, which
            // takes the compact layout.
            double screenHeight = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;

            // InitializeComponent must run before SetValues, because SetValues reads and changes
            // the named controls that the XAML creates.
            InitializeComponent();
            SetValues();
            // Keeps the page content inside the iOS safe area; this iOS-specific setting has no
            // effect on other platforms.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            // Only screens 568 units tall or less get the 80-unit bottom padding and the smaller
            // header font; taller screens keep the sizes set in the XAML.
            if (screenHeight <= 568)
            {
                contentView.Padding = new Thickness(0, 0, 0, 80);

                lblHeader.FontSize = 18;
            }
        }

        /// <summary>
        /// Bind UI with view model
        /// </summary>
        private void SetValues()
        {
            lblHeader.Text = CALRITROConstants.UserValuesHeader;

            labelName.Text = UIText.TXT_TUNE_NAME;
            // The name entry starts with the stored tune name, which Continue_Clicked later
            // compares against to decide whether to save.
            Bind(valueName, TuningConstants.UITuneName);

            labelUOM.Text = UIText.TXT_UOM;
            // If this assignment raises ValueUOM_SelectedIndexChanged, the stored units already
            // equal the new selection, so no field is converted.
            valueUOM.SelectedItem = TuningConstants.UIUnits;

            labelWeight.Text = UIText.TXT_WEIGHT;
            Bind(valueWeight, TuningConstants.UIWeight);

            labelPctFront.Text = UIText.TXT_BALANCE;
            Bind(valuePctFront, TuningConstants.UIPercentFront);

            labelRideHeightFrontMin.Text = UIText.TXT_MINRIDE_FRONT;
            Bind(valueRideHeightFrontMin, TuningConstants.UIMinRideHeightFront);

            labelRideHeightRearMin.Text = UIText.TXT_MINRIDE_REAR;
            Bind(valueRideHeightRearMin, TuningConstants.UIMinRideHeightRear);

            labelRideHeightFrontMax.Text = UIText.TXT_MAXRIDE_FRONT;
            Bind(valueRideHeightFrontMax, TuningConstants.UIMaxRideHeightFront);

            labelRideHeightRearMax.Text = UIText.TXT_MAXRIDE_REAR;
            Bind(valueRideHeightRearMax, TuningConstants.UIMaxRideHeightRear);

            labelRollCenterFront.Text = UIText.TXT_ROLLCENTER_FRONT;
            Bind(valueRollCenterFront, TuningConstants.UIRollCenterFront);

            labelRollCenterRear.Text = UIText.TXT_ROLLCENTER_REAR;
            Bind(valueRollCenterRear, TuningConstants.UIRollCenterRear);

            labelAntiDiveFront.Text = UIText.TXT_ANTIDIVE_FRONT;
            Bind(valueAntiDiveFront, TuningConstants.UIAntiDiveFront);

            labelAntiSquatRear.Text = UIText.TXT_ANTISQUAT_REAR;
            Bind(valueAntiSquatRear, TuningConstants.UIAntiSquatRear);

            labelOffroadOptimisation.Text = UIText.TXT_OFFROAD_OPTIMISATION;
            Bind(chkOffroadOptimisation, TuningConstants.UIOffroadOptimisation);

            labelFrontAeroInstalled.Text = UIText.TXT_AERO_INSTALLED;
            Bind(chkFrontAeroInstalled, TuningConstants.UIAdjustableAeroInstalled);

            btnContinue.Text = UIText.TXT_CONTINUE;

            // Continue_Clicked stores this flag from the switch's IsToggled; when it is false, the
            // aero rows and views are taken out of the grid instead of being filled.
            if (Convert.ToBoolean(TuningConstants.UIAdjustableAeroInstalled) == false)
            {
                // Remove row 13 before row 12: removing 12 first would shift the old row 13 down
                // to index 12, so the second call would delete a different row. Only two of the 18
                // row definitions go; the aero controls leave the grid with them, as when the
                // switch is turned off, so turning it on adds them back.
                gridUserValues.RowDefinitions.Remove(gridUserValues.RowDefinitions[13]);
                gridUserValues.RowDefinitions.Remove(gridUserValues.RowDefinitions[12]);
                // These are the same ten views that the toggle handler's off branch removes, so
                // either path leaves valueAeroOptimisation without a Grid parent, which the on
                // branch checks.
                foreach (View v in new View[] { labelMinFrontAero, valueMinFrontAero, labelMinRearAero, valueMinRearAero, labelMaxFrontAero, valueMaxFrontAero, labelMaxRearAero, valueMaxRearAero, labelAeroOptimisation, valueAeroOptimisation })
                    gridUserValues.Children.Remove(v);
            }
            else
            {
                labelMinFrontAero.Text = UIText.TXT_AERO_MIN_FRONT;
                Bind(valueMinFrontAero, TuningConstants.UIMinFrontAero);

                labelMinRearAero.Text = UIText.TXT_AERO_MIN_REAR;
                Bind(valueMinRearAero, TuningConstants.UIMinRearAero);

                labelMaxFrontAero.Text = UIText.TXT_AERO_MAX_FRONT;
                Bind(valueMaxFrontAero, TuningConstants.UIMaxFrontAero);

                labelMaxRearAero.Text = UIText.TXT_AERO_MAX_REAR;
                Bind(valueMaxRearAero, TuningConstants.UIMaxRearAero);

                labelAeroOptimisation.Text = UIText.TXT_AERO_OPTIMISATION;
                // The list is set before SelectedItem because a picker can only select an item
                // already in its items; the stored choice must equal one of these three texts to
                // be shown.
                valueAeroOptimisation.ItemsSource = new List<string>
                {
                    UIText.TXT_AERO_OPTIMISATION_FRONT,
                    UIText.TXT_AERO_OPTIMISATION_REAR,
                    UIText.TXT_AERO_OPTIMISATION_BALANCE
                };
                valueAeroOptimisation.SelectedItem = TuningConstants.UIAeroOptimisation;
            }
        }

        /// <summary>
        /// Handle Back button click event
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        protected void Back_Clicked(object sender, EventArgs e)
        {
            // Looks up one stored component by two constants; its InputValue decides the flag
            // passed below.
            RSData componentBy = CALRITRO.RepositoryFacade.getComponentByIDand(CALRITROConstants.comp_Value_Type_Table, CALRITROConstants.comp_View_Integrety_Result_Front_ShockRating);

            // The flag is true when no component is found or when InputValue is even: 4 gives
            // true, 3 gives false.
            ViewHelper.DisplayMenu(CALRITROConstants.RU_Tunejs, componentBy == null || componentBy.InputValue % 2 == 0);
        }

        /// <summary>
        /// Handle units of measure change
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        protected void ValueUOM_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The old units are kept before the stored value is overwritten, because the
            // comparison below needs both.
            string OriginalUOMValue = TuningConstants.UIUnits;

            // A null selection leaves the stored units unchanged, so the comparison finds no
            // change and nothing is converted.
            if ((sender as Picker).SelectedItem != null)
                TuningConstants.UIUnits = (sender as Picker).SelectedItem.ToString();

            // Converting only on a real change keeps a reselection of the same units from scaling
            // the values again.
            if (OriginalUOMValue != TuningConstants.UIUnits)
            {
                // One helper serves every field in this change; ConvertField captures it.
                ValueChangedHelper vc = new ValueChangedHelper();
                // A field that is empty or not a number is left as typed and is not converted.
                void ConvertField(Entry field, double factor, int decimals)
                {
                    if (double.TryParse(field.Text, out double value))
                        vc.OnValueChanged(field, value * factor, decimals);
                }

                // Any old value other than the imperial text counts as metric and takes the else
                // branch.
                if (OriginalUOMValue == UIText.TXT_UOM_IMPERIAL) // UOM was Imperial, now Metric
                {
                    // weights
                    ConvertField(valueWeight, UserValues.UserValueChanged_lbToKg, 1);
                    // The aero fields are converted even when aero is off and their rows are
                    // hidden.
                    ConvertField(valueMinFrontAero, UserValues.UserValueChanged_lbToKg, 1);
                    ConvertField(valueMaxFrontAero, UserValues.UserValueChanged_lbToKg, 1);
                    ConvertField(valueMinRearAero, UserValues.UserValueChanged_lbToKg, 1);
                    ConvertField(valueMaxRearAero, UserValues.UserValueChanged_lbToKg, 1);

                    // ride heights
                    ConvertField(valueRideHeightFrontMin, UserValues.UserValueChanged_inTomm, 0);
                    ConvertField(valueRideHeightFrontMax, UserValues.UserValueChanged_inTomm, 0);
                    ConvertField(valueRideHeightRearMin, UserValues.UserValueChanged_inTomm, 0);
                    ConvertField(valueRideHeightRearMax, UserValues.UserValueChanged_inTomm, 0);

                    // roll centres
                    ConvertField(valueRollCenterFront, UserValues.UserValueChanged_inTomm, 0);
                    ConvertField(valueRollCenterRear, UserValues.UserValueChanged_inTomm, 0);
                }
                else // UOM was Metric, now Imperial
                {
                    // weights
                    ConvertField(valueWeight, UserValues.UserValueChanged_kgTolb, 1);
                    ConvertField(valueMinFrontAero, UserValues.UserValueChanged_kgTolb, 1);
                    ConvertField(valueMaxFrontAero, UserValues.UserValueChanged_kgTolb, 1);
                    ConvertField(valueMinRearAero, UserValues.UserValueChanged_kgTolb, 1);
                    ConvertField(valueMaxRearAero, UserValues.UserValueChanged_kgTolb, 1);

                    // ride heights
                    ConvertField(valueRideHeightFrontMin, UserValues.UserValueChanged_mmToin, 1);
                    ConvertField(valueRideHeightFrontMax, UserValues.UserValueChanged_mmToin, 1);
                    ConvertField(valueRideHeightRearMin, UserValues.UserValueChanged_mmToin, 1);
                    ConvertField(valueRideHeightRearMax, UserValues.UserValueChanged_mmToin, 1);

                    // roll centres
                    ConvertField(valueRollCenterFront, UserValues.UserValueChanged_mmToin, 1);
                    ConvertField(valueRollCenterRear, UserValues.UserValueChanged_mmToin, 1);
                }
            }
        }

        /// <summary>
        /// Handle continue button click event
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        protected void Continue_Clicked(object sender, EventArgs e)
        {
            PopupHelper.PopupMessage popupMessage = new PopupHelper.PopupMessage();

            // The popup check runs on every Continue, before the save and copy steps, whether or
            // not the name changed.
            if (popupMessage.PopupMessageRequired() == true)
                popupMessage.ShowPopupMessage();

            // The cloud save runs only when the entered name differs from the stored name; an
            // unchanged name goes straight to copying the values.
            if (!(valueName.Text == TuningConstants.UITuneName))
            {
                // A blank name skips only the message; the save and the name update below still
                // run with it.
                if (!string.IsNullOrWhiteSpace(valueName.Text))
                    (new MyMessageService()).Show(CALRITRO.RepositoryFacade, UIText.TXT_SAVING_TUNE_INTO_CLOUD);

                IProgressService progressService = DependencyService.Get<IProgressService>();
                progressService.ShowProgress(true);

                // The finally hides the progress indicator even if the save throws; the exception
                // then leaves this method, so UITuneName and the values below are not updated.
                try
                {
                    CALRITROHelper.SaveNamedTuneIntoCloud(valueName.Text);

                    // The stored name changes only after the save returns, so the next comparison
                    // uses the last name that was saved.
                    TuningConstants.UITuneName = valueName.Text;
                }
                finally
                {
                    progressService.ShowProgress(false);
                }
            }

            // From here every entry is copied back as the text in its field, and the two switches
            // as booleans.
            TuningConstants.UIUnits = valueUOM.SelectedItem.ToString();
            TuningConstants.UIWeight = valueWeight.Text;
            TuningConstants.UIPercentFront = valuePctFront.Text;
            TuningConstants.UIMinRideHeightFront = valueRideHeightFrontMin.Text;
            TuningConstants.UIMinRideHeightRear = valueRideHeightRearMin.Text;
            TuningConstants.UIMaxRideHeightFront = valueRideHeightFrontMax.Text;
            TuningConstants.UIMaxRideHeightRear = valueRideHeightRearMax.Text;
            TuningConstants.UIRollCenterFront = valueRollCenterFront.Text;
            TuningConstants.UIRollCenterRear = valueRollCenterRear.Text;
            TuningConstants.UIAntiDiveFront = valueAntiDiveFront.Text;
            TuningConstants.UIAntiSquatRear = valueAntiSquatRear.Text;
            TuningConstants.UIOffroadOptimisation = chkOffroadOptimisation.IsToggled;
            TuningConstants.UIAdjustableAeroInstalled = chkFrontAeroInstalled.IsToggled;

            // Aero values are copied only while the switch is on; when it is off, the stored aero
            // values keep their previous contents.
            if (chkFrontAeroInstalled.IsToggled == true)
            {
                TuningConstants.UIMinFrontAero = valueMinFrontAero.Text;
                TuningConstants.UIMinRearAero = valueMinRearAero.Text;
                TuningConstants.UIMaxFrontAero = valueMaxFrontAero.Text;
                TuningConstants.UIMaxRearAero = valueMaxRearAero.Text;
                TuningConstants.UIAeroOptimisation = valueAeroOptimisation.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// Handle adjustable aero installed value changed event
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        void ChkFrontAeroInstalled_Toggled(object sender, ToggledEventArgs e)
        {
            // The array has eighteen slots and each branch fills ten of them; the loops skip the
            // empty slots.
            View[] erase_list = new View[18];

            if ((sender as Switch).IsToggled == false)
            {
                erase_list[1] = labelMinFrontAero;
                erase_list[2] = valueMinFrontAero;
                erase_list[3] = labelMinRearAero;
                erase_list[4] = valueMinRearAero;
                erase_list[5] = labelMaxFrontAero;
                erase_list[6] = valueMaxFrontAero;
                erase_list[7] = labelMaxRearAero;
                erase_list[8] = valueMaxRearAero;
                erase_list[9] = labelAeroOptimisation;
                erase_list[10] = valueAeroOptimisation;

                foreach (View v in erase_list)
                {
                    View me = v;
                    if (me != null)
                    {
                        this.gridUserValues.Children.Remove(me);
                    }
                }

                // Same order as in SetValues, so the same two rows are removed.
                gridUserValues.RowDefinitions.Remove(gridUserValues.RowDefinitions[13]);
                gridUserValues.RowDefinitions.Remove(gridUserValues.RowDefinitions[12]);
            }
            else
            {
                // After the off branch or SetValues removes valueAeroOptimisation from the grid, its
                // Parent is no longer a Grid. That is how this branch tells that the aero rows were taken
                // out and must be rebuilt; if the picker is still in a grid, nothing happens.
                Grid parentGrid = valueAeroOptimisation.Parent as Grid;

                if (parentGrid == null)
                {
                    // This order differs from the off branch; each view's placement comes from its
                    // own row and column, not from the order in which it is added.
                    erase_list[0] = valueMinRearAero;
                    erase_list[1] = labelMaxFrontAero;
                    erase_list[2] = valueMaxFrontAero;
                    erase_list[3] = labelMaxRearAero;
                    erase_list[4] = valueMaxRearAero;
                    erase_list[5] = labelAeroOptimisation;
                    erase_list[6] = valueAeroOptimisation;
                    erase_list[7] = labelMinFrontAero;
                    erase_list[8] = valueMinFrontAero;
                    erase_list[9] = labelMinRearAero;

                    // These views are out of the grid and go back to the row and column they keep;
                    // null slots are skipped.
                    foreach (View v in erase_list)
                    {
                        View me = v;
                        if (me != null)
                        {
                            this.gridUserValues.Children.Add(me);
                        }
                    }

                    // Inserting at 12 and then at 13 puts the two new rows at 12 and 13 and moves
                    // the rows from the old index 12 onward down by two, undoing the removal.
                    gridUserValues.RowDefinitions.Insert(12, new RowDefinition());
                    gridUserValues.RowDefinitions.Insert(13, new RowDefinition());

                    // Labels, bindings and picker items are set again from the stored values,
                    // because SetValues skipped the aero fields when aero was off at load.
                    labelMinFrontAero.Text = UIText.TXT_AERO_MIN_FRONT;
                    Bind(valueMinFrontAero, TuningConstants.UIMinFrontAero);

                    labelMinRearAero.Text = UIText.TXT_AERO_MIN_REAR;
                    Bind(valueMinRearAero, TuningConstants.UIMinRearAero);

                    labelMaxFrontAero.Text = UIText.TXT_AERO_MAX_FRONT;
                    Bind(valueMaxFrontAero, TuningConstants.UIMaxFrontAero);

                    labelMaxRearAero.Text = UIText.TXT_AERO_MAX_REAR;
                    Bind(valueMaxRearAero, TuningConstants.UIMaxRearAero);

                    labelAeroOptimisation.Text = UIText.TXT_AERO_OPTIMISATION;
                    // As in SetValues, the items come before SelectedItem so that the stored
                    // choice can be selected.
                    valueAeroOptimisation.ItemsSource = new List<string>
                    {
                        UIText.TXT_AERO_OPTIMISATION_FRONT,
                        UIText.TXT_AERO_OPTIMISATION_REAR,
                        UIText.TXT_AERO_OPTIMISATION_BALANCE
                    };
                    valueAeroOptimisation.SelectedItem = TuningConstants.UIAeroOptimisation;
                }
            }
        }
    }
}
