using System;
using System.Linq;
using TuneItYourself.Models;
using TuningEngine.Enums;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views {
	/// <summary>
	/// View all user options info for the currently selected session, displays lists to view and create user options
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UserValuesForm : ContentPage {
		#region Class Variables
		private readonly CurrentTune _currentTune;
		/// <summary>
		/// The units the entry fields hold now; UpdateUOMLabels converts from them.
		/// </summary>
		private Units _curUnits;
		#endregion

		#region Properties
		public UserParams TuneParams => _currentTune.UserParams;

		public string UITuneName { get; set; }
		public Units UIUnits { get; set; }
		public string UIWeight { get; set; }
		public string UIPercentFront { get; set; }
		public string UIMinRideHeightFront { get; set; }
		public string UIMinRideHeightRear { get; set; }
		public string UIMaxRideHeightFront { get; set; }
		public string UIMaxRideHeightRear { get; set; }
		public string UIRollCenterFront { get; set; }
		public string UIRollCenterRear { get; set; }
		public string UIAntiDiveFront { get; set; }
		public string UIAntiSquatRear { get; set; }
		public bool UIOffroadOptimisation { get; set; }
		public bool UIAdjustableAeroInstalled { get; set; }
		public string UIMinFrontAero { get; set; }
		public string UIMinRearAero { get; set; }
		public string UIMaxFrontAero { get; set; }
		public string UIMaxRearAero { get; set; }
		public AeroOptimisations UIAeroOptimisation { get; set; }
		#endregion

		#region Constructors
		public UserValuesForm(CurrentTune currentTune) {
			_currentTune = currentTune;
			// A tune before its initial run belongs to the game now chosen, which the validation reads.
			if (TuneParams.RequiresInitialRun)
				TuneParams.GameID = App.GameInterface;

			// A value not entered yet (zero) shows an empty field.
			Func<decimal, string> show = value => value == 0 ? string.Empty : value.ToString();
			UITuneName = TuneParams.TuneName;
			UIUnits = _curUnits = TuneParams.Units;
			UIWeight = show(TuneParams.Weight);
			UIPercentFront = show(TuneParams.PercentFront);
			UIMinRideHeightFront = show(TuneParams.MinRideHeightFront);
			UIMinRideHeightRear = show(TuneParams.MinRideHeightRear);
			UIMaxRideHeightFront = show(TuneParams.MaxRideHeightFront);
			UIMaxRideHeightRear = show(TuneParams.MaxRideHeightRear);
			UIRollCenterFront = TuneParams.RollCenterFront.ToString();
			UIRollCenterRear = TuneParams.RollCenterRear.ToString();
			UIAntiDiveFront = TuneParams.AntiDiveFront.ToString();
			UIAntiSquatRear = TuneParams.AntiSquatRear.ToString();
			UIOffroadOptimisation = TuneParams.OptimiseForOffroad;
			UIAdjustableAeroInstalled = TuneParams.AdjustableAeroInstalled;
			UIMinFrontAero = show(TuneParams.MinFrontAero);
			UIMinRearAero = show(TuneParams.MinRearAero);
			UIMaxFrontAero = show(TuneParams.MaxFrontAero);
			UIMaxRearAero = show(TuneParams.MaxRearAero);
			UIAeroOptimisation = TuneParams.AeroOptimisation;

			InitializeComponent();

			valueUOM.ItemsSource = Enum.GetValues(typeof(Units)).Cast<Units>().ToList();
			valueAeroOptimisation.ItemsSource = Enum.GetValues(typeof(AeroOptimisations)).Cast<AeroOptimisations>().ToList();
			BindingContext = this;

			// Roll centres and anti-geometry are entered for FM8 only, the one game that has them.
			bool bGeometry = TuneParams.GameID == GameIDs.FM8;
			labelRollCenterFront.IsVisible = valueRollCenterFront.IsVisible = bGeometry;
			labelRollCenterRear.IsVisible = valueRollCenterRear.IsVisible = bGeometry;
			labelAntiDiveFront.IsVisible = valueAntiDiveFront.IsVisible = bGeometry;
			labelAntiSquatRear.IsVisible = valueAntiSquatRear.IsVisible = bGeometry;

			UpdateUOMLabels();
			UpdateAeroControls();
		}
		#endregion

		#region Methods
		/// <summary>
		/// The aero rows show only while adjustable aero is installed.
		/// </summary>
		private void UpdateAeroControls() {
			bool bAero = chkFrontAeroInstalled.IsToggled;
			labelMinFrontAero.IsVisible = valueMinFrontAero.IsVisible = bAero;
			labelMinRearAero.IsVisible = valueMinRearAero.IsVisible = bAero;
			labelMaxFrontAero.IsVisible = valueMaxFrontAero.IsVisible = bAero;
			labelMaxRearAero.IsVisible = valueMaxRearAero.IsVisible = bAero;
			labelAeroOptimisation.IsVisible = valueAeroOptimisation.IsVisible = bAero;
		}
		#endregion
	}
}
