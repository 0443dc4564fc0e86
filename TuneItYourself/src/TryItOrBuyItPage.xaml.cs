/*
 * Lets the user choose between trying the app and buying a licence, replacing the application's
 * root page with the chosen destination instead of pushing onto a navigation stack.
 */
using TuneItYourself.Services;
using TuningEngine.Enums;

namespace TuneItYourself
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class TryItOrBuyItPage : Xamarin.Forms.ContentPage
    {
        public string PageTitle { get; set; } = "Getting Started";

        public TryItOrBuyItPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Returning false leaves the back press unhandled, so the platform's default back
        /// behaviour applies.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return false;
        }

        /// <summary>
        /// Awaits the app-info popup's boolean answer: true opens the connection test, and any
        /// other answer falls back to the main page.
        /// </summary>
        private async void BtnTryIt_Clicked(object sender, System.EventArgs e)
        {
            if (await PopupManager.ShowPopup(this, PopupManager.CustomPopup.AppInfo))
            {
                // default(GameIDs?) is null, so the connection test starts with no game
                // preselected.
                Xamarin.Forms.Application.Current.MainPage = new Views.ConnectionTestForm(default(GameIDs?));
            }
            else
            {
                Xamarin.Forms.Application.Current.MainPage = new MainPage();
            }
        }

        private void BtnBuyIt_Clicked(object sender, System.EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new LicensingPage();
        }
    }
}
