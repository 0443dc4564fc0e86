/*
 * Builds the telemetry-gathering page in code and turns its two buttons into the end of a tuning
 * run. The constructor stores the tuning session, through which the handlers reach the telemetry,
 * the tuning method, the app's HTTP server and the page stack. Processing asks for confirmation,
 * stops telemetry, feeds the recording to the tuning method, saves a result file beside it and
 * pops the page. Cancelling only stops telemetry and pops the page. Each tuning step's checklist
 * is a separate grid, built hidden.
 */
using System;
using TuningEngine;
using TelemetryInterfaces;
using TelemetryEngine;
using Xamarin.Forms;

namespace TuneItYourself.Views
{
    public partial class GatherTelemetryForm : ContentPage
    {
        /// <summary>
        /// Assigned only in the constructor; the handlers reach every shared part of the run
        /// through it.
        /// </summary>
        TuningSession tuningSession;

        /// <summary>
        /// Controls that may change after the page is built are kept in fields. Fixed captions not
        /// returned by AddCaption stay as locals inside their grids.
        /// </summary>
        ContentView contentView;
        Label lblStep;
        Label lblStepDesc;
        Label lblSuspensionHint;
        ActivityIndicator activityIndicator;
        Label lblInterface;
        Label lblIPAddress;
        Label lblProcessing;
        Label lblWrongCar;
        Label lblWrongCarDemo;
        Grid gridInit;
        Label lblTestGears;
        Label lblTestRevLimit;
        Label lblTestRevLimitX;
        Label lblTestCoast;
        Label lblTestCoastX;
        Grid gridTrackAnalysis;
        Label lblTrackAnalysisCompleteOneLapText;
        Label lblTrackAnalysisCompleteOneLap;
        Label lblTrackAnalysisCompleteOneLapX;
        Grid gridRideHeight;
        Label lblRideHeightCompleteOneLapText;
        Label lblRideHeightCompleteOneLap;
        Label lblRideHeightCompleteOneLapX;
        Grid gridSuspension;
        Label lblSuspensionCompleteTwoPlusLapsText;
        Label lblSuspensionCompleteTwoPlusLaps;
        Label lblSuspensionCompleteTwoPlusLapsX;
        Grid gridBraking;
        Label lblHardBraking;
        Label lblHardBrakingX;
        Label lblBrakingCompleteHotLapText;
        Label lblBrakingCompleteHotLap;
        Label lblBrakingCompleteHotLapX;
        Grid gridGearing;
        Label lblGearingTopSpeedText;
        Label lblGearingTopSpeedValue;
        Button btnProcess;
        Button btnCancel;

        public GatherTelemetryForm(TuningSession tuningSession)
        {
            this.tuningSession = tuningSession;

            InitializeComponent();
        }

        /// <summary>
        /// Stacks its sections top to bottom. First comes a red warning banner whose negative
        /// margins (-16 above, -8 below) pull it into the page's 15-unit padding. Then come the
        /// step title and hint, and a connection grid where the spinner and the interface label
        /// share cell (0,0), so the label sits over the spinner. After those are the wrong-car
        /// labels, hidden at first, the six checklist grids and the two buttons. The safe-area
        /// setting takes effect only on iOS.
        /// </summary>
        private void InitializeComponent()
        {
            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);

            StackLayout rootLayout = new StackLayout
            {
                BackgroundColor = Color.FromRgb(250, 250, 250),
                Spacing = 5,
                Padding = new Thickness(15)
            };

            // Warning banner
            StackLayout warningLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, -16, 0, -8)
            };
            Label lblWarning = new Label
            {
                Text = "Do not pause or rewind the game during this test!",
                BackgroundColor = Color.DarkRed,
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                MinimumHeightRequest = 64,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                Margin = new Thickness(0, 0, 0, 16)
            };
            warningLayout.Children.Add(lblWarning);
            rootLayout.Children.Add(warningLayout);

            // Step title
            StackLayout stepLayout = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };
            lblStep = new Label
            {
                Text = "Tuning Step",
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            stepLayout.Children.Add(lblStep);
            lblStepDesc = new Label
            {
                Text = "",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            stepLayout.Children.Add(lblStepDesc);
            lblSuspensionHint = new Label
            {
                Text = "Hint: More time spent driving increases accuracy",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Italic
            };
            stepLayout.Children.Add(lblSuspensionHint);
            rootLayout.Children.Add(stepLayout);

            // Connection status
            StackLayout connectionLayout = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };
            Grid connectionGrid = new Grid
            {
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Color.FromRgb(250, 250, 250)
            };
            connectionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            connectionGrid.RowDefinitions.Add(new RowDefinition { Height = 32 });
            connectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            activityIndicator = new ActivityIndicator
            {
                Color = Color.Red,
                IsRunning = true,
                IsVisible = true
            };
            connectionGrid.Children.Add(activityIndicator, 0, 0);
            lblInterface = new Label
            {
                Text = "FM7",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.LightSlateGray,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.None
            };
            connectionGrid.Children.Add(lblInterface, 0, 0);
            lblIPAddress = new Label
            {
                Text = "",
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            connectionGrid.Children.Add(lblIPAddress, 0, 1);
            connectionLayout.Children.Add(connectionGrid);
            rootLayout.Children.Add(connectionLayout);

            // Processing state
            StackLayout processingLayout = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };
            lblProcessing = new Label
            {
                Text = "Waiting for session to start..",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            processingLayout.Children.Add(lblProcessing);
            lblWrongCar = new Label
            {
                Text = "** WRONG CAR FOR THIS TUNE **",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.Red,
                IsVisible = false
            };
            processingLayout.Children.Add(lblWrongCar);
            lblWrongCarDemo = new Label
            {
                Text = "** DEMO MODE SUPPORTS RADICAL SR8 ONLY **",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.Red,
                IsVisible = false
            };
            processingLayout.Children.Add(lblWrongCarDemo);
            rootLayout.Children.Add(processingLayout);

            // Checklists
            StackLayout checklistLayout = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };

            gridInit = CreateChecklistGrid(3, 32);
            AddCaption(gridInit, "Gears counted", 0, false);
            lblTestGears = new Label
            {
                Text = "0",
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Gray,
                FontAttributes = FontAttributes.Bold
            };
            gridInit.Children.Add(lblTestGears, 1, 0);
            AddCaption(gridInit, "Rev Limiter detected", 1, false);
            lblTestRevLimit = AddOpenBox(gridInit, 1);
            lblTestRevLimitX = AddCheckMark(gridInit, 1);
            AddCaption(gridInit, "Lift and coast", 2, false);
            lblTestCoast = AddOpenBox(gridInit, 2);
            lblTestCoastX = AddCheckMark(gridInit, 2);
            checklistLayout.Children.Add(gridInit);

            gridTrackAnalysis = CreateChecklistGrid(1, 32);
            lblTrackAnalysisCompleteOneLapText = AddCaption(gridTrackAnalysis, "Complete a single lap", 0, true);
            lblTrackAnalysisCompleteOneLap = AddOpenBox(gridTrackAnalysis, 0);
            lblTrackAnalysisCompleteOneLapX = AddCheckMark(gridTrackAnalysis, 0);
            checklistLayout.Children.Add(gridTrackAnalysis);

            gridRideHeight = CreateChecklistGrid(1, 32);
            lblRideHeightCompleteOneLapText = AddCaption(gridRideHeight, "Complete a single lap", 0, true);
            lblRideHeightCompleteOneLap = AddOpenBox(gridRideHeight, 0);
            lblRideHeightCompleteOneLapX = AddCheckMark(gridRideHeight, 0);
            checklistLayout.Children.Add(gridRideHeight);

            gridSuspension = CreateChecklistGrid(2, 32);
            lblSuspensionCompleteTwoPlusLapsText = AddCaption(gridSuspension, "Complete at least two laps", 0, true);
            lblSuspensionCompleteTwoPlusLaps = AddOpenBox(gridSuspension, 0);
            lblSuspensionCompleteTwoPlusLapsX = AddCheckMark(gridSuspension, 0);
            checklistLayout.Children.Add(gridSuspension);

            gridBraking = CreateChecklistGrid(2, 32);
            AddCaption(gridBraking, "Brake as hard as possible", 0, false);
            lblHardBraking = AddOpenBox(gridBraking, 0);
            lblHardBrakingX = AddCheckMark(gridBraking, 0);
            lblBrakingCompleteHotLapText = AddCaption(gridBraking, "Complete a single lap", 1, true);
            lblBrakingCompleteHotLap = AddOpenBox(gridBraking, 1);
            lblBrakingCompleteHotLapX = AddCheckMark(gridBraking, 1);
            checklistLayout.Children.Add(gridBraking);

            gridGearing = CreateChecklistGrid(1, 48);
            lblGearingTopSpeedText = AddCaption(gridGearing, "Top speed achieved", 0, false);
            lblGearingTopSpeedValue = new Label
            {
                Text = "0",
                HorizontalTextAlignment = TextAlignment.End,
                TextColor = Color.Gray
            };
            gridGearing.Children.Add(lblGearingTopSpeedValue, 1, 0);
            checklistLayout.Children.Add(gridGearing);

            rootLayout.Children.Add(checklistLayout);

            // Buttons
            StackLayout buttonLayout = new StackLayout { VerticalOptions = LayoutOptions.EndAndExpand };
            btnProcess = new Button { Text = "Process Telemetry" };
            btnProcess.Clicked += ProcessResult_Clicked;
            buttonLayout.Children.Add(btnProcess);
            btnCancel = new Button { Text = "Cancel" };
            btnCancel.Clicked += Cancel_Clicked;
            buttonLayout.Children.Add(btnCancel);
            rootLayout.Children.Add(buttonLayout);

            contentView = new ContentView
            {
                Padding = new Thickness(0, 0, 0, 0),
                Content = rootLayout
            };

            Content = contentView;
        }

        /// <summary>
        /// Grids start hidden, and each row is 20 units high. The second column holds the status
        /// glyphs or value, e.g. 48 wide for the top-speed value versus 32 for glyphs.
        /// </summary>
        static Grid CreateChecklistGrid(int rowCount, double valueColumnWidth)
        {
            Grid grid = new Grid
            {
                Margin = new Thickness(16, 0, 16, 16),
                IsVisible = false
            };
            for (int row = 0; row < rowCount; row++)
            {
                // Each row has a fixed height of 20 that content does not grow; a rowCount of zero
                // leaves the grid with no rows.
                grid.RowDefinitions.Add(new RowDefinition { Height = 20 });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = valueColumnWidth });
            return grid;
        }

        /// <summary>
        /// Truncation keeps long captions on one line within the fixed 20-unit row.
        /// </summary>
        static Label AddCaption(Grid grid, string text, int row, bool truncate)
        {
            Label label = new Label
            {
                Text = text,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Gray
            };
            if (truncate)
            {
                label.LineBreakMode = LineBreakMode.TailTruncation;
            }
            // Captions always go in column 0, to the left of the status column.
            grid.Children.Add(label, 0, row);
            return label;
        }

        /// <summary>
        /// The open box shares cell (1, row) with the check mark from AddCheckMark, so showing one
        /// and hiding the other switches the displayed state.
        /// </summary>
        static Label AddOpenBox(Grid grid, int row)
        {
            // The font family is read from the application's resources when the label is built, so
            // that resource key has to exist.
            Label label = new Label
            {
                Text = "\uF0C8",
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Gray,
                FontFamily = (string)Application.Current.Resources["FontAwesomeRegular"],
                FontAttributes = FontAttributes.None
            };
            grid.Children.Add(label, 1, row);
            return label;
        }

        /// <summary>
        /// Starts hidden, so each task first shows only the open box.
        /// </summary>
        static Label AddCheckMark(Grid grid, int row)
        {
            Label label = new Label
            {
                Text = "\uF14A",
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Green,
                FontFamily = (string)Application.Current.Resources["FontAwesomeSolid"],
                FontAttributes = FontAttributes.Bold,
                IsVisible = false
            };
            grid.Children.Add(label, 1, row);
            return label;
        }

        /// <summary>
        /// Only shows the confirmation dialog; nothing is stopped or processed until its OK handler
        /// runs.
        /// </summary>
        void ProcessResult_Clicked(object sender, EventArgs e)
        {
            // The two button flags are combined with a bitwise OR, so the dialog offers both.
            MessageForm mf = new MessageForm(MessageForm.OK | MessageForm.CANCEL);

            // Only OK is handled. Cancel just closes the dialog and the telemetry session keeps
            // running.
            mf.OKButtonClick += ProcessResultMessageForm_OKClick;

            tuningSession.TuneItYourself.ShowChildForm(mf, false);
        }

        private async void ProcessResultMessageForm_OKClick(object sender, bool e)
        {
            tuningSession.Telemetry.StopTelemetrySession();

            // Telemetry is stopped before the file is opened, so the tuning method reads a
            // recording that is no longer being written.
            System.IO.FileStream fs = new System.IO.FileStream(tuningSession.Telemetry.TelemetryFileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read);

            // Every ".txt" in the path is replaced, e.g. "run1.txt" becomes "run1-TT-Results.txt".
            // If the name has no ".txt", the result path equals the telemetry path.
            string filenameResults = tuningSession.Telemetry.TelemetryFileName.Replace(".txt", "-TT-Results.txt");

            // The data must be added before the plot point, and both before SaveResult, so the
            // saved result includes this recording.
            await tuningSession.TuningMethod.AddTelemetryData(fs);
            await tuningSession.TuningMethod.AddPlotPoint();

            // FileMode.Create overwrites an earlier results file of the same name, so processing
            // the same recording again replaces its results.
            System.IO.FileStream fsResults = new System.IO.FileStream(filenameResults, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            await tuningSession.TuningMethod.SaveResult(fsResults);

            // The HTTP server is optional. It is told about the new result only when one exists,
            // and only after the result file is written.
            if (tuningSession.TuneItYourself.HttpServer != null)
            {
                (tuningSession.TuneItYourself.HttpServer as IHttpServer).NewResult();
            }

            // The page is left only after processing has finished.
            tuningSession.PopPage();
        }

        /// <summary>
        /// No confirmation is asked here, and the tuning method receives nothing from this run.
        /// </summary>
        private void Cancel_Clicked(object sender, EventArgs e)
        {
            // Cancelling stops the session without processing or saving a result.
            tuningSession.Telemetry.StopTelemetrySession();
            tuningSession.PopPage();
        }
    }
}
