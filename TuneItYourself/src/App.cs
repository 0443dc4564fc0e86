/*
 * Sets up the application shell. The constructor records the demo flag and version text, creates
 * the shared settings and saved-tune services, and then shows the main page. On start it loads two
 * stored tokens from secure storage on a background task.
 */
using System;
using Xamarin.Forms;

using TuneItYourself.Services;
using TuneItYourself.Models;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Microsoft.EntityFrameworkCore;

namespace TuneItYourself
{
	public partial class App : Application
	{
		/// <summary>
		/// Assigned once in the constructor, before MainPage is built, so pages can use them from
		/// their own constructors.
		/// </summary>
		public static SettingsService SettingsSvc { get; protected set; }
		public static TuneStorageService SavedTunesSvc { get; protected set; }

		public static double TuningOrientation { get; set; }
		public static int PlatformScreenWidth { get; set; }
		public static int PlatformScreenHeight { get; set; }
		/// <summary>
		/// Each read builds a new helper instance, so callers share no helper state.
		/// </summary>
		public static TuneItYourself.Helpers.Operations.PlatformAwareFileHelper FileIO => new Helpers.Operations.PlatformAwareFileHelper();

		public App(bool demoMode = false)
		{
			InitializeComponent();
			DemoMode = demoMode;
			BuildRelease = VersionTracking.CurrentBuild;
			BuildDebug = VersionTracking.CurrentBuild;
			// In demo builds " DEMO" is appended, so the version text shown to users tells the two
			// modes apart.
			if (DemoMode)
            {
				AppVersion = VersionTracking.CurrentVersion + " DEMO";
            }
			else
			{
				AppVersion = VersionTracking.CurrentVersion;
			}
			SettingsSvc = new SettingsService();
			SavedTunesSvc = new TuneStorageService();
			MainPage = new MainPage();
		}

        protected override void OnStart()
        {
			// Handle when your app starts
			Task.Run(async () =>
			{
				PurchaseSvc.C_Pro2000roToken = (await SecureStorage.GetAsync("pro_2000ro_token")) ?? "";
				PurchaseSvc.C_Pro2011samToken = (await SecureStorage.GetAsync("pro_2011sam_token")) ?? "";
			});
        }

        protected override void OnSleep()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume()
		{
			// Handle when your app resumes
		}
	}
}
