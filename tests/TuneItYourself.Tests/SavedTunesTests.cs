using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.StandIn;
using Microsoft.Extensions.Logging;
using Rg.Plugins.Popup.Services;
using TuneItYourself.Database;
using TuneItYourself.Enums;
using TuneItYourself.Models;
using TuneItYourself.Services;
using TuneItYourself.Views;
using TuningEngine.Enums;
using Xamarin.Forms;
using Xunit;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// Saved tunes on a new database in a temp device folder, with Xamarin.Forms on the Android stand-in.
    /// </summary>
    public class SavedTunesTests
    {
        static SavedTunesTests()
        {
            var storage = Path.Combine(Path.GetTempPath(), "tiy-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(storage, "Documents"));
            Environment.SetEnvironmentVariable("HOME", storage);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(storage, ".config"));
            if (!Forms.IsInitialized)
                Forms.Init(null, null);
            if (Application.Current == null)
                Looper.Main.Run(() => new App());
            App.SettingsSvc.DontShowPopupAgain((int)PopupManager.CustomPopup.LoadTuneInfo); // the page's help, seen once
        }

        static CurrentTune Tune(GameIDs game, string name, string carID)
        {
            App.GameInterface = game;
            var tune = new CurrentTune() { TuningStep_Chassis = TuningSteps_Chassis.Suspension, TuningStep_Gearing = TuningSteps_Gearing.TuneComplete };
            tune.UserParams.TuneName = name;
            tune.UserParams.CarID = carID;
            tune.UserParams.Power = 300;
            tune.UserParams.TyreCircumferenceM = 2M;
            return tune;
        }

        static T Ui<T>(Func<T> read) { T value = default(T); Looper.Main.Run(() => value = read()); return value; }

        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !Ui(done); i++)
                Thread.Sleep(25);
            Assert.True(Ui(done));
        }

        static string[] Rows(ListView list) => ((System.Collections.Generic.IEnumerable<SelectTuneForm.SelectableTune>)list.ItemsSource)?.Select(t => t.Name).ToArray();

        static SelectTuneForm ShowPage()
        {
            var page = Ui(() => new SelectTuneForm());
            Looper.Main.Run(() => { Application.Current.MainPage = page; page.SendAppearing(); });
            Until(() => page.FindByName<ListView>("listSavedTunes").IsVisible);
            return page;
        }

        static void TapRow(ListView list, string name) => Looper.Main.Run(() =>
            list.NotifyRowTapped(Rows(list).ToList().IndexOf(name), ((ITemplatedItemsView<Cell>)list).TemplatedItems[Rows(list).ToList().IndexOf(name)]));

        /// <summary>Answers the open popup alert with its button and returns its title and message.</summary>
        static string Answer(string button)
        {
            Until(() => PopupNavigation.Instance.PopupStack.Count > 0);
            var popup = Ui(() => PopupNavigation.Instance.PopupStack.Last());
            string text = Ui(() => popup.FindByName<Label>("lblHeader").Text + ": " + popup.FindByName<Label>("lblBody").Text);
            Looper.Main.Run(() => popup.FindByName<Button>(button).SendClicked());
            Until(() => PopupNavigation.Instance.PopupStack.Count == 0);
            return text;
        }

        [Fact]
        public async Task LoadTune_ListsSortsSearchesDuplicatesAndDeletes()
        {
            var svc = new TuneStorageService();
            var zulu = Tune(GameIDs.FH5, "Zulu track", "1272");
            await svc.SaveTuneParams(Tune(GameIDs.FH4, "Other game", "444"));
            await svc.SaveTuneParams(Tune(GameIDs.FH5, "alpha sprint", "1272"));
            await Task.Delay(1100); // last used is kept in whole seconds
            await svc.SaveTuneParams(zulu, true);
            await svc.SaveTuneParams(zulu, true); // unchanged: nothing to queue, no failure
            Assert.Equal("", svc.LastErrorMessage);

            var page = ShowPage();
            var list = page.FindByName<ListView>("listSavedTunes");
            Assert.Equal(new[] { "Zulu track", "alpha sprint" }, Ui(() => Rows(list)));
            Looper.Main.Run(() => page.FindByName<Picker>("valueSort").SelectedIndex = 1);
            Until(() => Rows(list).SequenceEqual(new[] { "alpha sprint", "Zulu track" }));
            Assert.Equal(SavedTuneSortMethods.Alphanumeric, App.SettingsSvc.Settings.SavedTuneSortMethod);
            Looper.Main.Run(() => page.FindByName<SearchBar>("searchBar").Text = "ZU");
            Until(() => Rows(list).SequenceEqual(new[] { "Zulu track" }));

            Looper.Main.Run(() => page.FindByName<Button>("btnDuplicate").SendClicked());
            TapRow(list, "Zulu track");
            Assert.Equal("Duplicate Tune: Create a duplicate of the tune Zulu track?", Answer("btnOk"));
            Until(() => Application.Current.MainPage is UserValuesForm);
            var copyID = (await svc.EnumerateSavedTunes(GameIDs.FH5)).Single(t => t.TuneName == "Zulu track - Copy").TuneID;
            var copy = await svc.LoadTune(copyID);
            Assert.NotEqual(zulu.TuneID, copyID);
            Assert.Equal((TuningModes.Initial, TuningSteps_Chassis.DataEntry, TuningSteps_Gearing.Step0_DataEntry),
                (copy.TuningMode, copy.TuningStep_Chassis, copy.TuningStep_Gearing));

            page = ShowPage();
            list = page.FindByName<ListView>("listSavedTunes");
            int row = Ui(() => Rows(list).ToList().IndexOf("Zulu track - Copy"));
            Looper.Main.Run(() => ((IMenuItemController)((ITemplatedItemsView<Cell>)list).TemplatedItems[row].ContextActions.Single(m => m.Text == "Delete")).Activate());
            Answer("btnOk");
            Until(() => !Rows(list).Contains("Zulu track - Copy"));
            Assert.Null(await svc.LoadTune(copyID));
            Assert.Equal(new[] { "Zulu track", "alpha sprint" }, (await svc.EnumerateSavedTunes(GameIDs.FH5)).Select(t => t.TuneName));
        }

        [Fact]
        public async Task LoadTune_InDemoATuneForAnotherCarIsRefused()
        {
            var other = Tune(GameIDs.FM7, "Other car", "999");
            await new TuneStorageService().SaveTuneParams(other);
            Assert.True(App.DemoMode);

            var page = ShowPage();
            TapRow(page.FindByName<ListView>("listSavedTunes"), "Other car");
            Assert.StartsWith("Demo Mode: The selected FM7 tune cannot be used at this time.", Answer("btnCancel"));
            Assert.Same(page, Application.Current.MainPage);
        }

        [Fact]
        public async Task Maintenance_ReportsChecksCompactionAndTheWarningsTexts()
        {
            await new TuneStorageService().CountSavedTunes();
            TIYEFCoreLoggerProvider.TIYEFCoreLoggerFactory.CreateLogger("test").LogWarning("disk nearly full");
            var report = await new TuneStorageService().RunMaintenance();
            Assert.Equal("[OK] - Database Compaction successful", report[1]);
            Assert.Contains(report, l => l.StartsWith("       - Warning: ") && l.EndsWith("disk nearly full"));
        }
    }
}
