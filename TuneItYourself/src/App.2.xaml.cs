/*
 * Starts the app and holds its user options. The constructor applies any pending database
 * migrations and probes the database. When CheckLicense returns false, it also builds the landing
 * page, loads options and resets the engine's meter. Each option property keeps a field, a
 * Xamarin.Essentials Preferences key and one column of the first SavedOptions row in step, so any
 * assignment, including those made by InitOptions, writes to all three. OnSleep stops a recording
 * in progress and resets the meter page's button and the engine's end position.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TuningEngine;
using Rg.Plugins.Popup.Extensions;
using Microsoft.EntityFrameworkCore;
using Plugin.InAppBilling;
using TuneItYourself.Data;
using System.Data.Common;
using Xamarin.Essentials;

namespace TuneItYourself
{
	public partial class App : Application
	{
		/// <summary>
		/// One engine instance for the whole app: the constructor passes it to M1Landing and sets
		/// its meter up, and OnSleep reads its state machine and stops its polling.
		/// </summary>
		public static EngineInterface myEngine = new EngineInterface();
		/// <summary>
		/// This class only reads it: the restart popup in the constructor and OnSleep both call
		/// through it.
		/// </summary>
		public static MeterPage myMeterPage;
		/// <summary>
		/// Must be set before the App constructor runs, because every step below opens a TIYContext
		/// with this path.
		/// </summary>
		public static string DBPath { get; set; }

		/// <summary>
		/// Runs its stages in a fixed order: migrate, probe, build the UI, load options, prime the
		/// meter. A failing stage sets MainPage to an error page but does not return, so later
		/// stages still run and a later stage can replace that error page.
		/// </summary>
		public App()
		{
			try
			{
				// Each step opens its own short-lived context, and the using block disposes it
				// before the next step opens another.
				using (TIYContext _context = new TIYContext(DBPath))
				{						
					// Migrate is called only when EF Core reports migrations that have not been
					// applied yet, so a database that is up to date is left alone.
					if (_context.Database.GetPendingMigrations().Any())
					{
						_context.Database.Migrate();
					}
				}
			}
			catch (Exception ex)
			{
				Data.AzureError.AzureLogError("NOAPPS29", ex);
				AppCenter.SaveToPersonalDB(Data.ErrorLogging.OSError("NOAPPS29", ex));
				MainPage = new BadDatabasePage();
			}

			try
			{
				using (TIYContext _context = new TIYContext(DBPath))
				{ 
					// Count forces a real query against the SavedCars table, so a schema that does
					// not match the model fails here rather than later in a page.
					int i = _context.SavedCars.Count(); //this is innocuous command to test database access.
				}
			}
			catch (DbException ex)
			{
				// Only a message containing "no such column" leads to the error page. Any other
				// DbException is caught here, is not logged, and startup goes on.
				if (ex.Message.Contains("no such column"))
				{
					Data.AzureError.AzureLogError("NOAPPS31", ex);
					AppCenter.SaveToPersonalDB(Data.ErrorLogging.OSError("NOAPPS31", ex));
					MainPage = new BadDatabasePage();
				}
			}
			catch (Exception ex)
			{
				Data.AzureError.AzureLogError("NOAPPS28", ex);
				AppCenter.SaveToPersonalDB(Data.ErrorLogging.OSError("NOAPPS28", ex));
				MainPage = new BadDatabasePage();
			}

			// Everything that builds the UI, loads options and primes the meter is inside this
			// block, which runs only when CheckLicense returns false.
			if (!SettingsPage.CheckLicense())
			{
				try
				{
					// If this first attempt fails, MainPage becomes BadStyleSheetPageI. The next
					// try then calls InitializeComponent again.
					InitializeComponent();
				}
				catch (Exception ex)
				{
					Data.AzureError.AzureLogError("NOAPPS26", ex);
					AppCenter.SaveToPersonalDB(Data.ErrorLogging.OSError("NOAPPS26", ex));
					MainPage = new BadStyleSheetPageI();
				}

				try
				{
					InitializeComponent();
					// The returned task is discarded. InitOptions has no await in its try body, so
					// its preference loading runs to the end before this call returns, and the
					// code after it sees the loaded values.
					_ = InitOptions();
					//MainPage is set in loading page so if you make changes here, change loading routine as well.

					MainPage = new NavigationPage(new M1Landing(myEngine));
					((NavigationPage)MainPage).BarBackgroundColor = Color.FromHex("#370978");
					((NavigationPage)MainPage).BarTextColor = Color.White;
				}
				catch (Exception ex)
				{
					// The text of the exception message picks the recovery: a license mismatch
					// opens the restore-license flow, and anything else shows a restart popup
					// through myMeterPage.
					if (ex.Message.Contains("no matches with license"))
					{
						Data.AzureError.AzureLogError("NOAPPSO", ex);
						AppCenter.SaveToPersonalDB(Data.ErrorLogging.OSError("NOAPPSO", ex));
						SettingsPage.RestoreLicensePage();
					}
					else
					{
						Data.AzureError.AzureLogError("NOAPPS23", ex);
						AppCenter.SaveToPersonalDB(Data.ErrorLogging.OSError("NOAPPS23", ex));
						myMeterPage.Navigation.PushPopupAsync(new PleaseWaitPopup2("Please restart your device"));
						Task.Delay(2000);
						myMeterPage.Navigation.PopPopupAsync();
					}
				}

				// CheckLicense is evaluated again here instead of reusing the earlier result.
				if (!SettingsPage.CheckLicense())
				{
					// Replaces the model that InitOptions read from Preferences with the one from
					// SettingsPage. Only when it equals the default "0P Calibration" is it saved
					// back through the engine.
					myEngine.currentCorrectionModel = SettingsPage.GetCorrectionCalibration();
					if (myEngine.currentCorrectionModel == "0P Calibration")
					{
						myEngine.saveCorrectionCalibration("0P Calibration");
					}

					// Both the beginning and the final position are set to the initial fix, so the
					// two points start out equal.
					myEngine.myMeter.BeginningLat = myEngine.myMeter.InitialLat;
					myEngine.myMeter.BeginningLong = myEngine.myMeter.InitialLong;
					myEngine.myMeter.BeginningAltFt = myEngine.myMeter.InitialAltFt;
					myEngine.myMeter.FinalLat = myEngine.myMeter.InitialLat;
					myEngine.myMeter.FinalLong = myEngine.myMeter.InitialLong;
					myEngine.myMeter.FinalAltFt = myEngine.myMeter.InitialAltFt;
					myEngine.myMeter.CorrectionFactor = 1.0;
					// GpsRateSetting never returns 0, so this division stays finite. With the
					// default of 1 the result is 1; a setting of 2 gives (int)0.5, which is 0.
					myEngine.myMeter.GpsUpdateRateHz = (int)(1.0 / GpsRateSetting);
					// The poll interval is divided by the accelerometer rate and the quotient is
					// truncated toward zero. With the default of 50 Hz the result is the interval
					// divided by 50.
					myEngine.myMeter.AccelerometerUpdateRateMs = (int)(myEngine.myMeter.AccelerometerPollIntervalMs / AccelRateSettingHz);
				}
			} // end if not license
		}

		/// <summary>
		/// Loads every option from Preferences, using the default_ constants as fallbacks. It then
		/// writes a SavedOptions row built from defaults if the table is empty. Any exception is
		/// logged and shown as a modal BadStyleSheetPageO on top of the current MainPage.
		/// </summary>
		public async Task InitOptions()
		{
			try
			{
				// On UWP, heading is forced on. Only Android reads UseHeading from Preferences
				// further down, so on UWP it stays true.
				if (Xamarin.Forms.Device.RuntimePlatform == "UWP")
				{
					HeadingWindows.IsEnabled = true;
					useHeading = true;
					DistanceReference = default_DistanceReference.TrimEnd(' ');
				}
				// Each assignment goes through a property setter, so it also writes back to
				// Preferences and opens a context to save the first SavedOptions row: one
				// SaveChanges per option.
				AccelRateSettingHz = Preferences.Get("AccelerometerRateSetting", default_AccelRateSettingHz);
				GpsRateSetting = Preferences.Get("GpsRateSetting", default_GpsRateSetting);
				GpsLimitSetting = Preferences.Get("gps_update_limit", default_GpsLimitSetting);
				GpsWaitMs = Preferences.Get("gps_wait", default_GpsWaitMs);
				// currentCorrectionModel is a plain engine member and not one of these setters, so
				// saveCorrectionCalibration is called to persist it.
				myEngine.currentCorrectionModel = Preferences.Get("currentCorrectionModel", default_correctionCalibration);
				myEngine.saveCorrectionCalibration(myEngine.currentCorrectionModel);
				MinSpeedSetting = Preferences.Get("MinSpeedSetting", default_MinSpeedSetting);
				DistanceReference = Preferences.Get("DistanceReference", default_DistanceReference);
				GpsTimeEstimationFix = Preferences.Get("GpsTimeEstimationFix", default_GpsTimeEstimationFix);
				UnitCode = Preferences.Get("UnitCode", default_UnitCode);
				PerformanceFactor = Preferences.Get("PerformanceFactor", default_PerformanceFactor);
				CrossDiffRadius = Preferences.Get("CrossDiffRadius", default_CrossDiffRadius);
				bCrossersExist = Preferences.Get("bCrossersExist", default_bCrossersExist);
				// Platforms other than Android and UWP keep whatever value useHeading already
				// held.
				if (Xamarin.Forms.Device.RuntimePlatform == "Android")
				{
					useHeading = Preferences.Get("UseHeading", default_UseHeading);
				}
				strTopSpeedMetric = Preferences.Get("strTopSpeedMetric", default_strTopSpeedMetric);
				strTopSpeedImperial = Preferences.Get("strTopSpeedImperial", default_strTopSpeedImperial);
				strDistancesMetric = Preferences.Get("strDistancesMetric", default_strDistancesMetric);
				strDistancesImperial = Preferences.Get("strDistancesImperial", default_strDistancesImperial);
				// Converts updates per second to a period in milliseconds. The default 12 gives
				// (int)(1000 / 12), which is 83.
				AperiodicDisplayRateMs = (int)((1.0 / Preferences.Get("DisplayRateSetting", default_DisplayRateSetting)) * 1000.0);//measured in milliseconds


				using (TIYContext _context = new TIYContext(DBPath))
				{
					// Seeds a row only when the table has no rows at all. The values come from the
					// defaults, except the correction model and the four label strings, which come
					// from the current values.
					if (_context.SavedOptions.Count() == 0)
					{
						SavedOption option = new SavedOption();
						option.CorrectionCalibration = myEngine.currentCorrectionModel;
						option.MinSpeedSetting = default_MinSpeedSetting;
						option.AccelerometerRateSetting = default_AccelRateSettingHz;
						option.GpsRateSetting = default_GpsRateSetting;
						option.GpsLimitSetting = default_GpsLimitSetting;
						// Stored multiplied by 1000, the same scaling the GpsWaitMs setter uses:
						// the default 200 is stored as 200000.
						option.GpsWait = default_GpsWaitMs * 1000;
						option.DistanceReference = default_DistanceReference;
						option.GpsTimeEstimationFix = default_GpsTimeEstimationFix;
						option.UnitCode = default_UnitCode;
						option.PerformanceFactor = default_PerformanceFactor;
						option.CrossDiffRadius = default_CrossDiffRadius;
						option.bCrosserOption = default_bCrossersExist;
						option.MeterDiffUseHeading = default_UseHeading;
						option.DisplayRate = default_DisplayRateSetting;
						option.strTopSpeedMetric = strTopSpeedMetric;
						option.strTopSpeedImperial = strTopSpeedImperial;
						option.strDistanceMetric = strDistancesMetric;
						option.strDistanceImperial = strDistancesImperial;
						_context.SavedOptions.Add(option);
						_context.SaveChanges();
					}
				}
			}
			catch (Exception ex)
			{
				Data.AzureError.AzureLogError("NOAPPS25", ex);
				AppCenter.SaveToPersonalDB(Data.ErrorLogging.OSError("NOAPPS25", ex));
				await MainPage.Navigation.PushModalAsync(new BadStyleSheetPageO());
			}
		}

		protected override void OnStart()
		{
			// Handle when your app starts
		}

		/// <summary>
		/// Only a sleep during Recording does anything. The meter page is stopped, its yellow
		/// button is reset to Tune, the final position is reset to Initial_coord, and accelerometer
		/// polling stops.
		/// </summary>
		protected override void OnSleep()
		{
			// Handle when your app sleeps
			if (myEngine.stateMachine.CurrentState == EngineStateMachine.State.Recording)
			{
				myMeterPage.Stop();
				myMeterPage.btnYellow.IsEnabled = true;
				myMeterPage.btnYellow.Text = "Tune";
				myMeterPage.btnYellow.CommandParameter = "Tune";
				myEngine.myMeter.FinalLat = Initial_coord.Lat;
				myEngine.myMeter.FinalLong = Initial_coord.Long;
				myEngine.myMeter.FinalAltFt = Initial_coord.AltFt;
				myEngine.myMeter.stopAccelerometerPolling();
				_isRunning = false;
			}
		}

		protected override void OnResume()
		{
			// Handle when your app resumes
			using (TIYContext _context = new TIYContext(DBPath))
			{
				// First throws InvalidOperationException when SavedOptions has no rows.
				SavedOption option = _context.SavedOptions.First();
			}
		}

		//************************
		//Options
		//****************
		public const double default_AccelRateSettingHz = 50.0; // measured in Hertz (not Milliseconds)
		/// <summary>
		/// A 1 Hz default makes the constructor's 1.0 / GpsRateSetting come out to exactly 1.
		/// </summary>
		public const double default_GpsRateSetting = 1; // measured in Hertz (not Milliseconds)
		public const double default_MinSpeedSetting = 3; // in meters per second
		public const int default_GpsWaitMs = 200; // measured in milliseconds
		/// <summary>
		/// Turned into a period by the field initializer below and by InitOptions: 12 per second
		/// gives 83 ms.
		/// </summary>
		public const int default_DisplayRateSetting = 12; //12 display updates per second 
		public const int default_FixMaxCount = 3; //maximum number of fixes to satisfy tune termination criteria

		public const double default_PerformanceFactor = 100.0;  //This is a per-cent Scaling Factor for accelerometer readings
		public const double default_CrossDiffRadius = 20.0; //meters for crossers
		public const bool default_MeterDiffUseHeading = false;
		public const bool default_bCrossersExist = true;

		public const int default_GpsLimitSetting = 4; //must have this many positioning updates before you allow tune to terminate.

		/// <summary>
		/// The leading spaces are part of the stored value, and this string is saved to Preferences
		/// and the database exactly as written.
		/// </summary>
		public const String default_DistanceReference = "   Start/Finish";

		public const String default_correctionCalibration = "0P Calibration";
		public const String default_savedAltitude = "Altitude";

		public const String default_UnitCode = "ft";

		public const bool default_GpsTimeEstimationFix = false;
		public const bool default_UseHeading = false;

		public const String default_strTopSpeedMetric = "Top Speed:   ";
		public const String default_strTopSpeedImperial = "Top Speed:   ";
		public const String default_strDistancesMetric = "meters";
		public const String default_strDistancesImperial = "feet";

		public const int default_altDisplayRate = 4;

		private double _AccelRateSettingHz = default_AccelRateSettingHz;
		private double _GpsRateSetting = default_GpsRateSetting;
		private int _GpsWaitMs = default_GpsWaitMs;
		private double _MinSpeedSetting = default_MinSpeedSetting;
		private String _DistanceReference = default_DistanceReference;
		/// <summary>
		/// (int)((1.0 / 12) * 1000.0) is 83, the same period InitOptions derives from the default.
		/// </summary>
		private int _AperiodicDisplayRateMs = (int)((1.0 / default_DisplayRateSetting) * 1000.0);
		private bool _GpsTimeEstimationFix = default_GpsTimeEstimationFix;
		private bool _useHeading = default_UseHeading;
		private String _UnitCode = default_UnitCode;
		private double _PerformanceFactor = default_PerformanceFactor;
		private double _CrossDiffRadius = default_CrossDiffRadius;
		private bool _bCrossersExist = default_bCrossersExist;
		private int _GpsLimitSetting = default_GpsLimitSetting;

		private String _strTopSpeedMetric = default_strTopSpeedMetric;
		private String _strTopSpeedImperial = default_strTopSpeedImperial;
		private String _strDistancesMetric = default_strDistancesMetric;
		private String _strDistancesImperial = default_strDistancesImperial;


		/// <summary>
		/// Every option property below uses the same setter pattern as this one. It updates the
		/// field, writes the Preferences key, and saves the value into the first SavedOptions row.
		/// When the table is empty it first adds a new row, so that row has only this one column
		/// set by the setter.
		/// </summary>
		public double AccelRateSettingHz
		{
			get
			{
				return _AccelRateSettingHz;
			}
			set
			{
				_AccelRateSettingHz = value;
				Preferences.Set("AccelerometerRateSetting", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						// When there are several rows, only the first one returned is read or
						// changed.
						option = _context.SavedOptions.First();
					}
					option.AccelerometerRateSetting = value;
					_context.SaveChanges();
				}
			}
		}
		/// <summary>
		/// The getter maps a stored 0 to 1, and the setter ignores 0 entirely, so the value is
		/// never 0 when it is used as a divisor.
		/// </summary>
		public double GpsRateSetting
		{
			get
			{
				if (_GpsRateSetting == 0)
				{
					return 1;
				}

				return _GpsRateSetting;
			}
			set
			{
				if (value == 0)
				{
					return;
				}
				_GpsRateSetting = value;
				Preferences.Set("GpsRateSetting", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.GpsRateSetting = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// Preferences receives the raw millisecond value, but the GpsWait column receives that
		/// value times 1000, matching the seed row in InitOptions.
		/// </summary>
		public int GpsWaitMs
		{
			get
			{
				return _GpsWaitMs;
			}
			set
			{
				_GpsWaitMs = value;
				Preferences.Set("gps_wait", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.GpsWait = value * 1000;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// After saving, this also sets the meter's MinSpeedFlag: false when the value is below
		/// MIN_ALLOWED_MIN_SPEED, true otherwise.
		/// </summary>
		public double MinSpeedSetting
		{
			get
			{
				return _MinSpeedSetting;
			}
			set
			{
				_MinSpeedSetting = value;
				Preferences.Set("MinSpeedSetting", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.MinSpeedSetting = value;
					_context.SaveChanges();
				}
				if (value < MIN_ALLOWED_MIN_SPEED)
				{
					myEngine.myMeter.MinSpeedFlag = false;
				}
				else
				{
					myEngine.myMeter.MinSpeedFlag = true;
				}
			}
		}

		public string DistanceReference
		{
			get
			{
				return _DistanceReference;
			}
			set
			{
				_DistanceReference = value;
				Preferences.Set("DistanceReference", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.DistanceReference = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// The setter saves the millisecond period under the AperiodicDisplayRateMs key and into
		/// DisplayRate. InitOptions instead derives this property from the DisplayRateSetting key,
		/// which holds updates per second.
		/// </summary>
		public int AperiodicDisplayRateMs
		{
			get
			{
				return _AperiodicDisplayRateMs;
			}
			set
			{
				_AperiodicDisplayRateMs = value;
				Preferences.Set("AperiodicDisplayRateMs", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.DisplayRate = value;
					_context.SaveChanges();
				}
			}
		}

		public bool GpsTimeEstimationFix
		{
			get
			{
				return _GpsTimeEstimationFix;
			}
			set
			{
				_GpsTimeEstimationFix = value;
				Preferences.Set("GpsTimeEstimationFix", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.GpsTimeEstimationFix = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// The Preferences key is UseHeading, but the database column that receives the value is
		/// MeterDiffUseHeading.
		/// </summary>
		public bool useHeading
		{
			get
			{
				return _useHeading;
			}
			set
			{
				_useHeading = value;
				Preferences.Set("UseHeading", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.MeterDiffUseHeading = value;
					_context.SaveChanges();
				}
			}
		}

		public String UnitCode
		{
			get
			{
				return _UnitCode;
			}
			set
			{
				_UnitCode = value;
				Preferences.Set("UnitCode", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.UnitCode = value;
					_context.SaveChanges();
				}
			}
		}

		public double PerformanceFactor
		{
			get
			{
				return _PerformanceFactor;
			}
			set
			{
				_PerformanceFactor = value;
				Preferences.Set("PerformanceFactor", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.PerformanceFactor = value;
					_context.SaveChanges();
				}
			}
		}

		public double CrossDiffRadius
		{
			get
			{
				return _CrossDiffRadius;
			}
			set
			{
				_CrossDiffRadius = value;
				Preferences.Set("CrossDiffRadius", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.CrossDiffRadius = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// Saved into the database column bCrosserOption, whose name differs from the property's.
		/// </summary>
		public bool bCrossersExist
		{
			get
			{
				return _bCrossersExist;
			}
			set
			{
				_bCrossersExist = value;
				Preferences.Set("bCrossersExist", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.bCrosserOption = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// The Preferences key is gps_update_limit, the same key InitOptions reads this option
		/// from.
		/// </summary>
		public int GpsLimitSetting
		{
			get
			{
				return _GpsLimitSetting;
			}
			set
			{
				_GpsLimitSetting = value;
				Preferences.Set("gps_update_limit", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.GpsLimitSetting = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// The four label-string properties are written into the seed row from their current values
		/// rather than from the defaults.
		/// </summary>
		public String strTopSpeedMetric
		{
			get
			{
				return _strTopSpeedMetric;
			}
			set
			{
				_strTopSpeedMetric = value;
				Preferences.Set("strTopSpeedMetric", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.strTopSpeedMetric = value;
					_context.SaveChanges();
				}
			}
		}

		public String strTopSpeedImperial
		{
			get
			{
				return _strTopSpeedImperial;
			}
			set
			{
				_strTopSpeedImperial = value;
				Preferences.Set("strTopSpeedImperial", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.strTopSpeedImperial = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// The plural property name maps to the singular column strDistanceMetric.
		/// </summary>
		public String strDistancesMetric
		{
			get
			{
				return _strDistancesMetric;
			}
			set
			{
				_strDistancesMetric = value;
				Preferences.Set("strDistancesMetric", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.strDistanceMetric = value;
					_context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// The Preferences key is strDistancesImperial, but the column that receives the value is
		/// strDistanceImperial.
		/// </summary>
		public String strDistancesImperial
		{
			get
			{
				return _strDistancesImperial;
			}
			set
			{
				_strDistancesImperial = value;
				Preferences.Set("strDistancesImperial", value);
				using (TIYContext _context = new TIYContext(DBPath))
				{
					SavedOption option;
					if (_context.SavedOptions.Count() == 0)
					{
						option = new SavedOption();
						_context.SavedOptions.Add(option);
					}
					else
					{
						option = _context.SavedOptions.First();
					}
					option.strDistanceImperial = value;
					_context.SaveChanges();
				}
			}
		}
	}
}
