/*
 * Loads an HTML document embedded in the assembly into the page's web view every time the page
 * appears, and leaves the page by swapping the application's root page for a fresh MainPage. Both
 * the hardware back button and Back_Clicked take that route, as does any exception while loading.
 */
using System;
using System.IO;
using System.Reflection;
using TuneItYourself.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace TuneItYourself.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TuningInANutshellForm : ContentPage
    {
        public string PageTitle { get; set; } = "Tuning In A Nutshell";

        /// <summary>
        /// Constructor
        /// </summary>
        public TuningInANutshellForm()
        {
            InitializeComponent();

            // Binding to itself lets the XAML read PageTitle.
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                var assembly = typeof(TuningInANutshellForm).GetTypeInfo().Assembly;

                // If this name matches no embedded resource the stream is null, StreamReader
                // throws, and the catch below runs.
                Stream stream = assembly.GetManifestResourceStream("TuneItYourself.Resources.TuningInANutshell.html");
                string text = "";
                using (var reader = new System.IO.StreamReader(stream))
                {
                    text = reader.ReadToEnd();
                }

                HtmlWebViewSource source = new HtmlWebViewSource();
                source.Html = text;
                // The platform's IBaseUrl supplies the base, so relative links in the HTML resolve
                // against that location.
                source.BaseUrl = DependencyService.Get<IBaseUrl>().Get();

                webView.Source = source;
            }
            catch (Exception)
            {
                Xamarin.Forms.Application.Current.MainPage = new MainPage();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Back_Clicked(this, EventArgs.Empty);
            // Returning true marks the press as handled, suppressing the default back navigation.
            return true;
        }

        /// <summary>
        /// Handles the back button.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        public void Back_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Application.Current.MainPage = new MainPage();
        }
    }
}
