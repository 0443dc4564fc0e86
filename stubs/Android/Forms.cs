// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init, the platform services
// Xamarin.Forms needs (main-thread dispatcher, timers, ticker, named font sizes, assemblies for DependencyService),
// the system resources, FormsAppCompatActivity with LoadApplication and the app lifecycle, and the platform navigation
// that holds the modal pages. The renderer is the terminal screen (Screen.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.StandIn;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static bool IsInitialized { get; private set; }

		public static void Init(Context activity, Bundle bundle)
		{
			Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
			Device.SetIdiom(TargetIdiom.Phone);
			Device.SetFlowDirection(FlowDirection.LeftToRight);
			Registrar.RegisterAll(Array.Empty<Type>());
			DependencyService.Register<ISystemResourcesProvider, Platform.Android.ResourcesProvider>();
			IsInitialized = true;
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		private Application _application;
		private string _previousState, _currentState;

		protected internal override void OnCreate(Bundle savedInstanceState) => SetState("create");
		protected internal override void OnStart() => SetState("start");
		protected internal override void OnRestart() => SetState("restart");
		protected internal override void OnResume() => SetState("resume");
		protected internal override void OnPause() => SetState("pause");
		protected internal override void OnStop() => SetState("stop");
		protected internal override void OnDestroy() => SetState("destroy");

		protected void LoadApplication(Application application)
		{
			_application = application ?? throw new ArgumentNullException(nameof(application));
			Application.SetCurrentApplication(application);
			Screen.Current.Show(application, this);
		}

		/// <summary>
		/// Hardware back: the top popup, else the top page (Xamarin.Forms pops modal and navigation pages itself);
		/// unhandled at the root, the activity finishes.
		/// </summary>
		public override void OnBackPressed()
		{
			var popups = Rg.Plugins.Popup.Services.PopupNavigation.Instance;
			if (popups.PopupStack.Count > 0)
			{
				if (!popups.PopupStack[popups.PopupStack.Count - 1].SendBackButtonPressedToPopup())
					popups.PopAsync();
				return;
			}
			if (!(Screen.Current.Navigation.ModalStack.LastOrDefault() ?? _application.MainPage).SendBackButtonPressed())
				base.OnBackPressed();
		}

		/// <summary>
		/// The application hears start after create/start, sleep after pause/stop and resume after restart/start.
		/// </summary>
		private void SetState(string state)
		{
			_previousState = _currentState;
			_currentState = state;
			if (_application == null)
				return;
			if (_previousState == "create" && state == "start")
				_application.SendStart();
			else if (_previousState == "restart" && state == "start")
				_application.SendResume();
			else if (_previousState == "pause" && state == "stop")
				_application.SendSleep();
		}
	}

	/// <summary>
	/// The platform's navigation, where the application's modal pages go; pushing a page needs a NavigationPage.
	/// </summary>
	internal class PlatformNavigation : INavigation
	{
		public readonly List<Page> Modals = new List<Page>();

		public IReadOnlyList<Page> ModalStack => Modals;
		public IReadOnlyList<Page> NavigationStack => new[] { Modals.LastOrDefault() ?? Application.Current.MainPage };

		private static Exception NotGlobal(string what) => new InvalidOperationException($"{what} is not supported globally on Android, please use a NavigationPage.");

		public void InsertPageBefore(Page page, Page before) => throw NotGlobal("InsertPageBefore");
		public void RemovePage(Page page) => throw NotGlobal("RemovePage");
		public Task<Page> PopAsync() => throw NotGlobal("PopAsync");
		public Task<Page> PopAsync(bool animated) => throw NotGlobal("PopAsync");
		public Task PopToRootAsync() => throw NotGlobal("PopToRootAsync");
		public Task PopToRootAsync(bool animated) => throw NotGlobal("PopToRootAsync");
		public Task PushAsync(Page page) => throw NotGlobal("PushAsync");
		public Task PushAsync(Page page, bool animated) => throw NotGlobal("PushAsync");
		public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);
		public Task<Page> PopModalAsync() => PopModalAsync(true);

		public Task PushModalAsync(Page modal, bool animated)
		{
			Modals.Add(modal);
			return Task.CompletedTask;
		}

		public Task<Page> PopModalAsync(bool animated)
		{
			var modal = Modals[Modals.Count - 1];
			Modals.RemoveAt(Modals.Count - 1);
			return Task.FromResult(modal);
		}
	}

	internal class AndroidPlatformServices : IPlatformServices
	{
		public bool IsInvokeRequired => !Looper.Main.IsMainThread;
		public OSAppTheme RequestedTheme => OSAppTheme.Light;
		public string RuntimePlatform => Device.Android;

		public void BeginInvokeOnMainThread(Action action) => Looper.Main.Post(action);
		public Ticker CreateTicker() => new AndroidTicker();
		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
		public string GetHash(string input) => GetMD5Hash(input);
		public string GetMD5Hash(string input) => string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
		public Color GetNamedColor(string name) => Color.Default;

		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
		{
			NamedSize.Micro => 10,
			NamedSize.Small => 14,
			NamedSize.Medium => 17,
			NamedSize.Large => 22,
			NamedSize.Body => 16,
			NamedSize.Caption => 12,
			NamedSize.Header => 96,
			NamedSize.Subtitle => 16,
			NamedSize.Title => 24,
			_ => typeof(InputView).IsAssignableFrom(targetElementType) || typeof(Picker).IsAssignableFrom(targetElementType) ? 18 : 14,
		};

		/// <summary>
		/// The terminal screen draws no images, so nothing is downloaded for them.
		/// </summary>
		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);
		public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
		public void OpenUriAction(Uri uri) => Xamarin.Essentials.Launcher.OpenAsync(uri);
		public void QuitApplication() => AndroidDevice.Close();

		/// <summary>
		/// Every control measures the same on the terminal.
		/// </summary>
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			Timer timer = null;
			timer = new Timer(_ => Looper.Main.Post(() =>
			{
				if (timer != null && !callback())
				{
					timer.Dispose();
					timer = null;
				}
			}), null, interval, interval);
		}
	}

	/// <summary>
	/// Drives Xamarin.Forms' animations at 60 frames a second on the main thread.
	/// </summary>
	internal class AndroidTicker : Ticker
	{
		private Timer _timer;

		protected override void EnableTimer() => _timer = new Timer(_ => Looper.Main.Post(() => SendSignals()), null, 0, 16);

		protected override void DisableTimer()
		{
			_timer?.Dispose();
			_timer = null;
		}
	}

	/// <summary>
	/// The device styles (Device.Styles) the app can use as dynamic resources.
	/// </summary>
	internal class ResourcesProvider : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources()
		{
			var dictionary = new ResourceDictionary();
			void Add(string key, double size) => dictionary[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
			Add(Device.Styles.TitleStyleKey, 22);
			Add(Device.Styles.SubtitleStyleKey, 18);
			Add(Device.Styles.BodyStyleKey, 14);
			Add(Device.Styles.CaptionStyleKey, 12);
			Add(Device.Styles.ListItemTextStyleKey, 16);
			Add(Device.Styles.ListItemDetailTextStyleKey, 14);
			return dictionary;
		}
	}
}
