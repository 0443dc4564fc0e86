/*
 * Plays a splash video that starts by itself, then swaps the app's main page when the video pauses
 * after playing or when a 30-second one-shot timer fires. The timer is created on appearing and
 * removed on disappearing. Two flags let the status handler tell a natural end from the pause the
 * timer causes.
 */
namespace TuneItYourself
{
    using System;
    using System.Timers;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SplashScreenPage : ContentPage
    {
        private Timer _timer;
        /// <summary>
        /// Set before the timer pauses the player, so the Paused status that pause raises does not
        /// start the main page again.
        /// </summary>
        private bool _bIsTimerStop = false;
        /// <summary>
        /// Stops a Paused status reported before playback began from counting as the end of the
        /// video.
        /// </summary>
        private bool _bHasPlayed = false;

        public SplashScreenPage()
        {
            InitializeComponent();

            videoPlayer.AutoPlay = true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Wait 30 seconds max for video to play before loading main app
            _timer = new Timer(TimeSpan.FromSeconds(30).TotalMilliseconds);
            _timer.Elapsed += _timer_Elapsed;
            // One-shot, so the handler runs at most once for each appearance.
            _timer.AutoReset = false;
            _timer.Start();
        }

        protected override void OnDisappearing()
        {
            if (_timer != null)
            {
                _timer.Stop();

                _timer.Elapsed -= _timer_Elapsed;
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Player errors are swallowed so the page switch still happens.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stop video play
                _bIsTimerStop = true;

                videoPlayer.Pause();
                videoPlayer.Stop();
            }
            catch (Exception)
            {
            }

            // Set main app page
            StartMainPage();
        }

        private void StartMainPage()
        {
            _timer?.Stop();

            // Elapsed may arrive off the UI thread, so the page swap is sent to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (App.IsAppLicensed)
                {
                    Application.Current.MainPage = new MainPage();
                }
                else
                {
                    Application.Current.MainPage = new TryItOrBuyItPage();
                }
            });
        }

        private void VideoPlayer_UpdateStatus(object sender, EventArgs e)
        {
            if (((FormsVideoLibrary.VideoPlayer)sender).Status == FormsVideoLibrary.VideoStatus.Playing)
                _bHasPlayed = true;
            // Paused after Playing, and not caused by the timer, is treated as the video having
            // finished.
            if (((FormsVideoLibrary.VideoPlayer)sender).Status == FormsVideoLibrary.VideoStatus.Paused && !_bIsTimerStop && _bHasPlayed)
            {
                videoPlayer.Stop();
                StartMainPage();
            }
        }
    }
}
