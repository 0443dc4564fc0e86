/*
 * Exposes playback settings as bindable properties and carries commands and state between shared
 * code and a platform renderer through events. Shared code sets Source, AutoPlay and transport
 * controls and calls Pause or Stop. The renderer listens for the request events and writes Status
 * and Duration back. ResourceVideoSource is the only concrete source, and it is identified by a
 * Path string.
 */
using System;
using Xamarin.Forms;

namespace FormsVideoLibrary
{
    /// <summary>
    /// A view that a platform renderer plays a video in. The renderer reports the playback state
    /// through Status, which raises UpdateStatus; Pause and Stop are requests to the renderer.
    /// </summary>
    public class VideoPlayer : View, IVideoPlayerController
    {
        public event EventHandler UpdateStatus;
        public event EventHandler PauseRequested;
        public event EventHandler StopRequested;

        /// <summary>
        /// This default and AutoPlay's are both true when never set.
        /// </summary>
        public static readonly BindableProperty AreTransportControlsEnabledProperty =
            BindableProperty.Create(nameof(AreTransportControlsEnabled), typeof(bool), typeof(VideoPlayer), true);

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(VideoSource), typeof(VideoPlayer), null);

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(VideoPlayer), true);

        /// <summary>
        /// The change callback runs only when the value actually differs, so setting the same
        /// status twice raises UpdateStatus once. The initial NotReady raises nothing.
        /// </summary>
        public static readonly BindableProperty StatusProperty =
            BindableProperty.Create(nameof(Status), typeof(VideoStatus), typeof(VideoPlayer), VideoStatus.NotReady,
                propertyChanged: (bindable, oldValue, newValue) => ((VideoPlayer)bindable).UpdateStatus?.Invoke(bindable, EventArgs.Empty));

        public bool AreTransportControlsEnabled
        {
            get { return (bool)GetValue(AreTransportControlsEnabledProperty); }
            set { SetValue(AreTransportControlsEnabledProperty, value); }
        }

        public VideoSource Source
        {
            get { return (VideoSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public bool AutoPlay
        {
            get { return (bool)GetValue(AutoPlayProperty); }
            set { SetValue(AutoPlayProperty, value); }
        }

        public VideoStatus Status
        {
            get { return (VideoStatus)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        /// <summary>
        /// A plain property, not bindable: setting it raises no event and no binding sees the
        /// change.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Only raises an event. With no subscriber nothing happens, and Status is not changed
        /// here.
        /// </summary>
        public void Pause()
        {
            PauseRequested?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            StopRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public abstract class VideoSource : Element
    {
    }

    /// <summary>
    /// A video file shipped with the app (the platform's resource or asset folder).
    /// </summary>
    public class ResourceVideoSource : VideoSource
    {
        /// <summary>
        /// Created without a default value, so Path is null until it is set.
        /// </summary>
        public static readonly BindableProperty PathProperty =
            BindableProperty.Create(nameof(Path), typeof(string), typeof(ResourceVideoSource));

        public string Path
        {
            get { return (string)GetValue(PathProperty); }
            set { SetValue(PathProperty, value); }
        }
    }
}
