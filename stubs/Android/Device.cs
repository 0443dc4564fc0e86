// Stand-in for the Android device itself: its storage (one folder), its main (UI) thread with a message queue, and its
// launcher, which starts the head's main activity ([Activity(MainLauncher = true)]) and drives the activity's lifecycle.
// The touch screen is the terminal: commands come from standard input, one a line (see Screen.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;

namespace Android.StandIn
{
	/// <summary>
	/// The main thread: one thread running a queue of work; it is the synchronisation context of the app's awaits.
	/// </summary>
	public sealed class Looper : SynchronizationContext
	{
		private readonly Queue<Action> _queue = new Queue<Action>();
		private readonly Thread _thread;
		private bool _running;
		private long _quietSince = DateTime.UtcNow.Ticks;

		public static Looper Main { get; } = new Looper();

		/// <summary>
		/// Raised on the main thread after each piece of work, and with true when the queue stays empty a moment.
		/// </summary>
		internal event Action<bool> AfterWork;

		private Looper()
		{
			_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			_thread.Start();
		}

		public bool IsMainThread => Thread.CurrentThread == _thread;

		public void Post(Action action)
		{
			lock (_queue)
			{
				_queue.Enqueue(action);
				Monitor.PulseAll(_queue);
			}
		}

		public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

		public override void Send(SendOrPostCallback d, object state)
		{
			if (IsMainThread)
				d(state);
			else
				Run(() => d(state));
		}

		public override SynchronizationContext CreateCopy() => this;

		/// <summary>
		/// Runs the action on the main thread and waits for it (an exception in it stops the app).
		/// </summary>
		public void Run(Action action)
		{
			using (var done = new ManualResetEventSlim())
			{
				Post(() => { try { action(); } finally { done.Set(); } });
				done.Wait();
			}
		}

		/// <summary>
		/// Waits until the main thread has had nothing to do for a moment (at most two seconds, as a stream of work, such as
		/// telemetry, never leaves it idle).
		/// </summary>
		public void WaitQuiet(int quietMs = 150, int maxMs = 2000)
		{
			var end = DateTime.UtcNow.AddMilliseconds(maxMs);
			while (DateTime.UtcNow < end)
			{
				lock (_queue)
					if (_queue.Count == 0 && !_running && DateTime.UtcNow.Ticks - _quietSince > quietMs * TimeSpan.TicksPerMillisecond)
						return;
				Thread.Sleep(20);
			}
		}

		private void Loop()
		{
			SetSynchronizationContext(this);
			while (true)
			{
				Action action = null;
				lock (_queue)
				{
					if (_queue.Count > 0 || Monitor.Wait(_queue, 150))
					{
						action = _queue.Dequeue();
						_running = true;
					}
				}
				if (action == null)
				{
					Invoke(() => AfterWork?.Invoke(true));
					continue;
				}
				Invoke(action);
				Invoke(() => AfterWork?.Invoke(false));
				lock (_queue)
				{
					_running = false;
					_quietSince = DateTime.UtcNow.Ticks;
				}
			}
		}

		/// <summary>
		/// An exception the app leaves unhandled on the main thread stops the app, as on a phone.
		/// </summary>
		private static void Invoke(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				Console.WriteLine($"[device] the app has stopped: {ex}");
				Console.Out.Flush();
				Environment.Exit(1);
			}
		}
	}

	public static class AndroidDevice
	{
		private static Activity _activity;

		/// <summary>
		/// The app's head: the assembly that holds the main activity.
		/// </summary>
		public static Assembly Head { get; private set; }

		/// <summary>
		/// Turns the device on with the app's head installed, starts its main activity and hands it the touch screen.
		/// </summary>
		public static int Run(Assembly head, TextReader input)
		{
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
			// The device's storage: HOME is its folder, so the app's MyDocuments is its Documents folder.
			var storage = Path.GetFullPath(Environment.GetEnvironmentVariable("TIY_DEVICE_DIR")
				?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tuneityourself-device"));
			Directory.CreateDirectory(Path.Combine(storage, "Documents"));
			Environment.SetEnvironmentVariable("HOME", storage);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(storage, ".config"));

			Head = head;
			Application.Context = new Application();
			var main = head.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			Console.WriteLine($"[device] storage {storage}; starting {main.Name}");
			Screen.Current.Act(() =>
			{
				_activity = (Activity)Activator.CreateInstance(main);
				_activity.OnCreate(null);
				_activity.OnStart();
				_activity.OnResume();
			});
			string line;
			while ((line = input.ReadLine()) != null && line.Trim() != "quit")
			{
				if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
					Screen.Current.Command(line.Trim());
			}
			Close();
			return 0;
		}

		private static bool _asleep;

		internal static void Sleep()
		{
			if (_asleep)
				return;
			_asleep = true;
			_activity.OnPause();
			_activity.OnStop();
		}

		internal static void Resume()
		{
			if (!_asleep)
				return;
			_asleep = false;
			_activity.OnRestart();
			_activity.OnStart();
			_activity.OnResume();
		}

		/// <summary>
		/// The app leaves the screen for good: the activity sleeps and is destroyed, and the app's process ends.
		/// </summary>
		public static void Close()
		{
			if (!Looper.Main.IsMainThread)
			{
				Looper.Main.Run(Close);
				return;
			}
			Sleep();
			_activity.OnDestroy();
			Console.WriteLine("[device] the app has closed");
			Console.Out.Flush();
			Environment.Exit(0);
		}
	}
}
