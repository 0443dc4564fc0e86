/*
 * Holds app-wide static state for debug tracing, settings, audio, licensing and subscription
 * checks, and builds the shared page frame. The control template lays out a branded header, the
 * page's own content and a footer in a three-row grid. The title label takes its text from the
 * templated page's binding context.
 */
using System;
using TuneItYourself.Models;
using TuneItYourself.Database;
using TelemetryInterfaces;
using Plugin.StoreReview;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;
using TuneItYourself.Services;
using TuneItYourself.Helpers;
using TuningEngine.Enums;
using Plugin.InAppBilling;
using Xamarin.Forms.Xaml;

namespace TuneItYourself
{
    public partial class App : Application
    {
        #region Properties

        // Debug, don't save in appprefs
        public static bool EnableDebugTrace { get; set; } = false;
        public static bool EnableDebugTraceSetting { get; set; } = false;

        public static bool EnableDetailedExceptions { get; set; } = false;

        /// <summary>
        /// Starts as the enum's zero value until something assigns it.
        /// </summary>
        public static GameIDs GameInterface { get; set; } = default(GameIDs);

        /// <summary>
        /// A public field rather than a property, so any code can replace it; it stays null until
        /// assigned.
        /// </summary>
        public static SettingsService SettingsSvc = null;
        public static AudioHelper Audio { get; private set; } = null;
        public static bool HasPromptedForReview { get; set; } = false;

        /// <summary>
        /// The private setters here mean only App's own code can change these flags; each starts
        /// false.
        /// </summary>
        public static bool IsAppLicensed { get; private set; } = false;

        public static bool LocalSubscriptionChecked { get; private set; } = false;
        public static bool RemoteSubscriptionChecked { get; private set; } = false;

        /// <summary>
        /// MinValue marks that no remote check time has been recorded yet.
        /// </summary>
        static DateTime _lastRemoteSubscriptionCheckUTC = DateTime.MinValue;
        static bool _bCheckingRemoteSubscription = false;

        #endregion

        #region Templates

        /// <summary>
        /// The factory lambda runs each time the template is applied, so every page gets its own
        /// fresh grid and controls.
        /// </summary>
        internal static ControlTemplate CreatePageControlTemplate()
        {
            return new ControlTemplate(() =>
            {
                // One accent colour is shared by the header and footer backgrounds.
                var accentColor = new Color(0.9686274528503418, 0.7333333492279053, 0.1764705926179886, 1d);

                var grid = new Grid();
                // A name scope on the grid lets "lblViewTitle" be looked up by name within each
                // template instance.
                var nameScope = new NameScope();
                NameScope.SetNameScope(grid, nameScope);

                // Rows: header sized to its contents, content taking all remaining space, and a
                // fixed 28-unit footer.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

                // The background is added before the header in the same row, so the header draws
                // on top of it.
                var headerBackground = new BoxView { Color = accentColor };
                Grid.SetRow(headerBackground, 0);
                grid.Children.Add(headerBackground);

                var header = new StackLayout { VerticalOptions = LayoutOptions.StartAndExpand };
                Grid.SetRow(header, 0);

                header.Children.Add(new Image
                {
                    Aspect = Aspect.AspectFit,
                    Source = "logo_white.png",
                    IsOpaque = false
                });

                var lblViewTitle = new Label
                {
                    StyleId = "lblViewTitle",
                    BackgroundColor = Color.Black,
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center,
                    MinimumHeightRequest = 64d,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    Padding = new Thickness(8d, 0d, 8d, 0d),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                // TemplateBinding resolves against the templated page, so the title reads
                // PageTitle from that page's BindingContext.
                lblViewTitle.SetBinding(Label.TextProperty, new TemplateBinding("BindingContext.PageTitle"));
                ((INameScope)nameScope).RegisterName("lblViewTitle", lblViewTitle);
                header.Children.Add(lblViewTitle);

                grid.Children.Add(header);

                // The ContentPresenter shows the page's own content in the middle row.
                var content = new ContentPresenter();
                Grid.SetRow(content, 1);
                grid.Children.Add(content);

                var footerBackground = new BoxView { Color = accentColor };
                Grid.SetRow(footerBackground, 2);
                grid.Children.Add(footerBackground);

                var footer = new Label
                {
                    Text = "(c) 2019 Example Studio / EXS ",
                    TextColor = Color.White,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                // The footer shares row 2 with footerBackground and is added after it, so its text
                // draws over the accent strip.
                Grid.SetRow(footer, 2);
                grid.Children.Add(footer);

                return grid;
            });
        }

        #endregion
    }
}
