/*
 * Shows the saved tunes for the current game and lets the user search them, sort them by recency
 * or name, open one, duplicate one or delete one. When the page appears it subscribes to the cloud
 * sync event and calls PopulateItems, which loads the tunes through TuneStorageService into Items.
 * ApplyListOptions then builds a filtered and sorted copy of Items and hands it to the list view
 * on the main thread. UpdateControls shows or hides the buttons depending on duplicate mode. Items
 * is shared under _lock between the UI handlers and the sync callback, and the storage service is
 * created in PopulateItems and disposed in OnDisappearing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TuneItYourself.Enums;
using TuneItYourself.Models;
using TuneItYourself.Services;
using TuningEngine.Enums;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectTuneForm : ContentPage
	{
        /// <summary>
        /// Row item for the saved-tune list. Every property still returns a value when Model is
        /// null.
        /// </summary>
        public class SelectableTune
            {
                public SelectSavedTuneModel Model { get; set; }

                public Guid TuneID
                {
                    // A row with no model reports Guid.Empty, so the sync handler's lookup by ID
                    // only matches it if the event itself carries an empty ID.
                    get { return Model?.TuneID ?? Guid.Empty; }
                }

                public string Name
                {
                    // Going through ToString means the search filter and the displayed text both
                    // use the same string, including the "Unknown Tune" fallback.
                    get { return ToString(); }
                }

                /// <summary>
                /// True only when a model exists, cloud sync is enabled and the model is not yet
                /// marked synced. The class raises no change notifications, so the icon only
                /// changes when ApplyListOptions assigns a new ItemsSource, which the sync handler
                /// does after setting IsSynced.
                /// </summary>
                public bool ShowUploadIcon
                {
                    get
                    {
                        if (Model != null)
                        {
                            // see if we are enabled
                            if (RSCloudSyncService.RSCloudSyncEnabled)
                            {
                                // Check the model first
                                if (!Model.IsSynced)
                                    return true;                                
                            }

                            return false;
                        }

                        return false;
                    }                    
                }

                public override string ToString()
                {
                    return Model?.TuneName ?? "Unknown Tune";
                }
            }

        /// <summary>
        /// One sort choice in the picker. It displays Name, or the enum name when Name is null.
        /// </summary>
        public class SelectableSort
            {
                public SavedTuneSortMethods SortMethod { get; set; }
                public string Name { get; set; }

                public override string ToString()
                {
                    return Name ?? SortMethod.ToString();
                }
            }

        public string PageTitle { get; set; } = "Select a saved tune";
        /// <summary>
        /// The current sort choice. The constructor falls back to the first entry and the picker
        /// handler only replaces it with another SelectableSort, so ApplyListOptions can read
        /// Sort.SortMethod without a null check.
        /// </summary>
        public SelectableSort Sort { get; set; }
        /// <summary>
        /// Order matters here: the first entry (Recent) is the fallback when the saved setting
        /// matches no entry.
        /// </summary>
        public List<SelectableSort> SortMethods { get; set; } = new List<SelectableSort>()
            {
                new SelectableSort()
                {
                    SortMethod = SavedTuneSortMethods.Recent,
                    Name = "Recent",
                },
                new SelectableSort()
                {
                    SortMethod = SavedTuneSortMethods.Alphanumeric,
                    Name = "Name",
                }
            };

        /// <summary>
        /// The master list of every loaded tune, guarded by _lock. The list view is always given a
        /// filtered copy, never this list itself.
        /// </summary>
        public List<SelectableTune> Items { get; set; } = new List<SelectableTune>();

		public SelectTuneForm ()
		{
			InitializeComponent ();

            // Starts with the sort saved in settings. For example, a saved Alphanumeric selects
            // the "Name" entry, and a value with no matching entry falls through to Recent.
            Sort = SortMethods.Where(e => e.SortMethod == App.SettingsSvc.Settings.SavedTuneSortMethod).FirstOrDefault();
            if (Sort == null)
                Sort = SortMethods.First();

            // Shows "Loading..." until PopulateItems reaches ApplyListOptions, which swaps the
            // label for the list or for the empty-state text.
            listSavedTunes.IsVisible = false;
            lblNoSavedTunes.IsVisible = true;
            lblNoSavedTunes.Text = "Loading...";

            valueSort.ItemsSource = SortMethods;
            valueSort.SelectedItem = Sort;

            // The page is its own binding context, so the XAML can bind to PageTitle, SortMethods
            // and DeleteCommand.
            BindingContext = this;

            // Items is still empty at this point, so the duplicate button starts hidden.
            UpdateControls();
        }

        protected override void OnAppearing()
        {
            // The handler is removed again in OnDisappearing, so the sync event only drives this
            // page while it is on screen.
            RSCloudSyncService.OnSynced += RSCloudSyncService_OnSynced;

            base.OnAppearing();

            // Runs without being awaited, so the popup request below starts while the tunes are
            // still loading.
            PopulateItems();

            PopupManager.BeginShowPopup(this, PopupManager.CustomPopup.LoadTuneInfo);
        }

        protected override void OnDisappearing()
        {
            RSCloudSyncService.OnSynced -= RSCloudSyncService_OnSynced;

            // The storage service is released each time the page hides, and PopulateItems creates
            // a new one on the next appearance.
            _storageSvc?.Dispose();
            _storageSvc = null;

            base.OnDisappearing();
        }

        /// <summary>
        /// For a tune already in the list, this marks it synced and refreshes the view. An unknown
        /// ID triggers a full reload unless one is already running. Monitor locks are reentrant, so
        /// the nested locks taken by ApplyListOptions, UpdateControls and PopulateItems on this
        /// same thread do not block.
        /// </summary>
        private void RSCloudSyncService_OnSynced(object sender, Guid tuneID)
        {
            lock (_lock)
            {
                var item = Items.Where(e => e.TuneID == tuneID).FirstOrDefault();
                if (item != null)
                {
                    item.Model.IsSynced = true;

                    ApplyListOptions();
                    UpdateControls();
                }
                else
                {
                    // Refresh the entire list
                    if (!_bPopulating)
                        PopulateItems();
                }
            }
        }

        /// <summary>
        /// Hardware back goes to MainPage; returning true stops the default navigation.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Back_Clicked(this, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Reads the count under the lock and then updates the controls on the main thread.
        /// Duplicate needs at least one tune, and while duplicating, Back is hidden so the user
        /// either taps a tune or cancels.
        /// </summary>
        private void UpdateControls()
        {
            int count = 0;

            lock (_lock)
            {
                count = Items.Count;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                lblDuplicate.IsVisible = _bDuplicating;

                btnDuplicate.IsVisible = !_bDuplicating && count > 0;
                btnCancelDuplicate.IsVisible = _bDuplicating;

                btnBack.IsVisible = !_bDuplicating;
            });
        }


        private string _lastSearchTerm = string.Empty;

        private bool _bDuplicating = false;
        private bool _bPopulating = false;

        private TuneStorageService _storageSvc;
        private object _lock = new object();

        /// <summary>
        /// Returns true after a successful load and false after an error. Items is cleared before
        /// the await, so the view and the sync handler see an empty list in the meantime, and
        /// _bPopulating stops the sync handler from starting a second reload during that window.
        /// </summary>
        private async Task<bool> PopulateItems()
        {
            // Initial page load needs to populate the list of tunes. 
            // This should probably happen whenever we switch the game too ;)

            try
            {
                List<SelectSavedTuneModel> list;
                lock (_lock)
                {
                    _bPopulating = true;

                    Items.Clear();
                }

                if (_storageSvc == null)
                    _storageSvc = new TuneStorageService();

                list = await _storageSvc.EnumerateSavedTunes(App.GameInterface, false);

                lock (_lock)
                {
                    foreach (var item in list)
                    {
                        Items.Add(new SelectableTune()
                        {
                            Model = item
                        });
                    }
                }

                ApplyListOptions();
                UpdateControls();

                return true;
            }
            catch (Exception ex)
            {
                // After the alert, the page falls back to the empty-state text so it does not stay
                // on "Loading...".
                await PopupManager.ShowAlert(this, "Load Error", "An unexpected error occured loading the list of saved tunes! " + ex.Message, "Ok");

                Device.BeginInvokeOnMainThread(() =>
                {
                    lblNoSavedTunes.Text = "You do not have any saved tunes!";
                    lblNoSavedTunes.IsVisible = true;
                    listSavedTunes.IsVisible = false;
                });
            }
            finally
            {
                // The flag is cleared on success and on failure alike.
                _bPopulating = false;
            }

            return false;
        }

        private void OnListViewItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
        }

        /// <summary>
        /// In duplicate mode a tap duplicates the tapped tune, and the mode ends afterwards
        /// whatever the outcome. Otherwise the tap loads the tune and moves to the page that fits
        /// its state.
        /// </summary>
        private async void OnListViewItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                var model = ((SelectableTune)e.Item).Model;

                if (_bDuplicating)
                {
                    await DuplicateTune(model.TuneID);
                    _bDuplicating = false;

                    UpdateControls();
                }
                else
                {
                    // Load in the tune data
                    var tune = await _storageSvc.LoadTune(model.TuneID);
                    // A null tune means the load failed, and the storage service's
                    // LastErrorMessage supplies the detail for the alert.
                    if (tune == null)
                    {
                        await PopupManager.ShowAlert(this, "Load Tune", "An unexpected error occured when trying to load the selected tune.\r\n" + _storageSvc.LastErrorMessage, "OK");
                        return;
                    }
                

                    // Demo mode, only tunes for the demo car of the current game are allowed
                    if (App.DemoMode && !string.IsNullOrEmpty(tune.UserParams.CarID) && tune.UserParams.CarID != "0")
                    {
                        if (App.GameInterface == GameIDs.FH4)
                        {
                            if (tune.UserParams.CarID != App.DemoCarID_FH4)
                            {
                                await PopupManager.ShowAlert(this, "Demo Mode", "The selected FH4 tune cannot be used at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FH4 + " can be used", "Ok");
                                return;
                            }
                        }
                        else if (App.GameInterface == GameIDs.FH5)
                        {
                            if (tune.UserParams.CarID != App.DemoCarID_FH5)
                            {
                                await PopupManager.ShowAlert(this, "Demo Mode", "The selected FH5 tune cannot be used at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FH5 + " can be used", "Ok");
                                return;
                            }
                        }
                        else if (App.GameInterface == GameIDs.FM8)
                        {
                            if (tune.UserParams.CarID != App.DemoCarID_FM8)
                            {
                                await PopupManager.ShowAlert(this, "Demo Mode", "The selected FM8 tune cannot be used at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FM8 + " can be used", "Ok");
                                return;
                            }
                        }
                        else
                        {
                            if (tune.UserParams.CarID != App.DemoCarID_FM7)
                            {
                                await PopupManager.ShowAlert(this, "Demo Mode", "The selected FM7 tune cannot be used at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FM7 + " can be used", "Ok");
                                return;
                            }
                        }
                    }

                    // if this requires an initial run, we need to go to the telemetry page first and not the last screen
                    if (tune.UserParams.RequiresInitialRun)
                    {
                        // Forced into the initial run because the telemetry page is where the initial
                        // run is gathered.
                        tune.TuningMode = TuningEngine.Enums.TuningModes.Initial;
                        // The tune's mode is set to Initial before it is handed over, so the
                        // telemetry page starts the initial run.
                        Application.Current.MainPage = new GatherTelemetryForm(tune);
                    }
                    else
                    {
                        // take the user to the menu instead of the tune page
                        Application.Current.MainPage = new TuneMenuPage(tune);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a snapshot under the lock: a case-insensitive substring match on Name, then
        /// ordering by TuneName for Alphanumeric, while Recent keeps the order storage returned.
        /// For example, the search "TUNE" over "Drift Tune" and "Grip" keeps only "Drift Tune".
        /// </summary>
        private void ApplyListOptions()
        {
            List<SelectableTune> filteredItems = null;

            lock (_lock)
            {
                // An empty Items leaves filteredItems null, which shows the "no saved tunes"
                // label. A search that matches nothing gives an empty list instead, so the list
                // stays visible with no rows.
                if (Items.Count > 0)
                {
                    if (string.IsNullOrWhiteSpace(_lastSearchTerm))
                        filteredItems = Items.ToList();
                    else
                        filteredItems = Items.Where(i => i.Name.ToLower().Contains(_lastSearchTerm.ToLower())).ToList();

                    if (Sort.SortMethod == SavedTuneSortMethods.Alphanumeric)
                        filteredItems = filteredItems.OrderBy(e => e.Model.TuneName).ToList();

                    // anything else just get the dates the way they come (which for now is recent)
                }
            }

            // Callers include the sync event handler and code that runs after awaits, so the UI
            // changes are posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (filteredItems != null)
                {
                    listSavedTunes.ItemsSource = filteredItems;

                    lblNoSavedTunes.IsVisible = false;
                    listSavedTunes.IsVisible = true;
                }
                else
                {
                    lblNoSavedTunes.Text = "You do not have any saved tunes!";
                    lblNoSavedTunes.IsVisible = true;
                    listSavedTunes.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// Loads the original, applies the same demo-mode car check as opening a tune, asks for
        /// confirmation, then saves a copy under a new ID and opens it for editing. Any exception
        /// ends in a generic alert.
        /// </summary>
        private async Task DuplicateTune(Guid tuneID)
        {
            try
            {
                // load the original version of the tune first
                var tune = await _storageSvc.LoadTune(tuneID);
                if (tune == null)
                {
                    await PopupManager.ShowAlert(this, "Duplicate Tune", "An unexpected error occured when trying to load the original tune.\r\n" + _storageSvc.LastErrorMessage, "OK");
                    return;
                }

                // Demo mode, only tunes for the demo car of the current game are allowed
                if (App.DemoMode && !string.IsNullOrEmpty(tune.UserParams.CarID) && tune.UserParams.CarID != "0")
                {
                    if (App.GameInterface == GameIDs.FH4)
                    {
                        if (tune.UserParams.CarID != App.DemoCarID_FH4)
                        {
                            await PopupManager.ShowAlert(this, "Demo Mode", "The selected FH4 tune cannot be duplicated at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FH4 + " can be used", "Ok");
                            return;
                        }
                    }
                    else if (App.GameInterface == GameIDs.FH5)
                    {
                        if (tune.UserParams.CarID != App.DemoCarID_FH5)
                        {
                            await PopupManager.ShowAlert(this, "Demo Mode", "The selected FH5 tune cannot be duplicated at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FH5 + " can be used", "Ok");
                            return;
                        }
                    }
                    else if (App.GameInterface == GameIDs.FM8)
                    {
                        if (tune.UserParams.CarID != App.DemoCarID_FM8)
                        {
                            await PopupManager.ShowAlert(this, "Demo Mode", "The selected FM8 tune cannot be duplicated at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FM8 + " can be used", "Ok");
                            return;
                        }
                    }
                    else
                    {
                        if (tune.UserParams.CarID != App.DemoCarID_FM7)
                        {
                            await PopupManager.ShowAlert(this, "Demo Mode", "The selected FM7 tune cannot be duplicated at this time.\r\nIn demo mode, only tunes for the " + App.DemoCarName_FM7 + " can be used", "Ok");
                            return;
                        }
                    }
                }

                // If we made it this far - confirm with the user that we're good
                if (!await PopupManager.ShowAlert(this, "Duplicate Tune", "Create a duplicate of the tune " + tune.UserParams.TuneName + "?", "OK", "Cancel"))
                {
                    // Cancelling leaves duplicate mode to the caller and only reapplies the
                    // current filter and sort.
                    ApplyListOptions();
                    return;
                }

                // change the tune ID and name. make all of the telemetry data invalid since it's no longer valid for the new car, and
                // set the correct starting pages so the user can pick rebalancing over tune again.
                tune.TuneID = Guid.NewGuid();
                tune.UserParams.TuneName = tune.UserParams.TuneName + " - Copy";
                tune.ResetChassisAnalysis();
                tune.ResetGearingAnalysis();
                tune.TuningMode = TuningEngine.Enums.TuningModes.Initial;

                // save it for the new tune
                await _storageSvc.SaveTuneParams(tune, false);

                // Send the user to the main page since they are allowed to change the name and stuff now
                Application.Current.MainPage = new UserValuesForm(tune);
            }
            catch (Exception)
            {
                await PopupManager.ShowAlert(this, "Duplicate Tune", "An unexpected error occured when trying to duplicate this tune.", "OK");
                return;
            }
        }

        /// <summary>
        /// Stores the new text and re-filters. An empty or whitespace-only term shows every tune.
        /// </summary>
        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            _lastSearchTerm = e.NewTextValue;

            ApplyListOptions();
        }

        /// <summary>
        /// Sort is replaced only when the picker holds a SelectableSort. The setting is written
        /// only when it actually changes, so picking the same option again does not save the
        /// settings.
        /// </summary>
        private void ValueSort_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (valueSort.SelectedItem is SelectableSort)
            {
                Sort = valueSort.SelectedItem as SelectableSort;
            }

            SavedTuneSortMethods method = Sort?.SortMethod ?? SavedTuneSortMethods.Recent;

            // are we saving this change?
            if (App.SettingsSvc.Settings.SavedTuneSortMethod != method)
            {
                App.SettingsSvc.Settings.SavedTuneSortMethod = method;
                App.SettingsSvc.Save();
            }

            ApplyListOptions();
        }

        /// <summary>
        /// Enters duplicate mode; the next tapped tune is duplicated instead of opened.
        /// </summary>
        private void Duplicate_Clicked(object sender, EventArgs e)
        {
            _bDuplicating = true;

            UpdateControls();
        }

        private void CancelDuplicate_Clicked(object sender, EventArgs e)
        {
            _bDuplicating = false;

            UpdateControls();
        }

        private void Back_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new MainPage();
        }

        public ICommand DeleteCommand
        {
            get
            {
                return new Command(e => { return; });
            }
        }

        /// <summary>
        /// Context-menu delete. It needs a SelectableTune as the CommandParameter and a
        /// confirmation from the user. The tune is deleted from storage before it is removed from
        /// Items, and then the view is refreshed. Deleting the last tune empties Items, so
        /// ApplyListOptions shows the "no saved tunes" label.
        /// </summary>
        public async void OnDelete(object sender, EventArgs e)
        {
            MenuItem mi = (MenuItem)sender;

            if (mi == null || !(mi.CommandParameter is SelectableTune))
                return;

            if (!await PopupManager.ShowAlert(this, "Delete " + mi.CommandParameter?.ToString(), "Are you sure you want to delete this tune? This cannot be undone.", "OK", "Cancel"))
                return;

            SelectableTune tune = (SelectableTune)mi.CommandParameter;

            await _storageSvc.DeleteTune(tune.Model.TuneID);
            lock (_lock)
            {
                Items.Remove(tune);
            }

            ApplyListOptions();
        }
    }
}
