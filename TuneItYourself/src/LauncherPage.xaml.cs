/*
 * Routes the app to its first real page once this launcher page appears. When the intro video is
 * skipped, it first polls for up to 30 seconds for the local subscription check to finish. It then
 * opens the main page if the app is licensed, or the trial-or-buy page if not. When the video is
 * not skipped, it opens the splash screen. On Android it also asks a platform service to apply a
 * custom display density before navigating.
 */
using TuneItYourself.Interfaces;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace TuneItYourself
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LauncherPage : ContentPage
    {
        private bool _bSkipIntroVideo = false;
        public LauncherPage(bool bSkipIntroVideo)
        {
            _bSkipIntroVideo = bSkipIntroVideo;
            InitializeComponent();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();


            if (_bSkipIntroVideo)
            {
                // wait for trial checking
                await WaitforLocalLicenseCheck();
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                try
                {
                    IDeviceDensity Density = DependencyService.Get<IDeviceDensity>();
                    if (Density != null)
                    {
                        Density.SetCustomDensity();
                    }
                }
                catch (System.Exception)
                {
                    // do nothing, default will be used
                }

            }

            if (!_bSkipIntroVideo)
            {
                Application.Current.MainPage = new SplashScreenPage();
            }
            else
            {
                if (App.IsAppLicensed)
                {
                    Application.Current.MainPage = new MainPage();
                }
                else
                {

                    Application.Current.MainPage = new TryItOrBuyItPage();
                }
            }
        }

        public async Task WaitforLocalLicenseCheck()
        {
            var StartTime = System.DateTime.Now;

            // Polls every 250 ms, so this is at most about 120 checks. On timeout it returns
            // without error, and the caller reads App.IsAppLicensed as it stands.
            while(System.DateTime.Now.Subtract(StartTime).TotalSeconds < 30)
            {
                if(App.LocalSubscriptionChecked)
                {
                    break;
                }

                await Task.Delay(250);
            }
        }
    }
}
