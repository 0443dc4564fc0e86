// Stand-in for the device part of Xamarin.Essentials on the stand-in Android device: only the members the app calls.
// The device is Android; its network comes from this machine's interfaces; its preferences are kept in the device's
// storage folder (MyDocuments); an opened URI is printed on the terminal screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
	/// <summary>
	/// 127: Always Android in this stub, unlike Xamarin.Essentials, which reports the platform the
	/// app is running on.
	/// </summary>
	public readonly struct DevicePlatform : IEquatable<DevicePlatform>
	{
		private readonly string _name;
		private DevicePlatform(string name) { _name = name; }

		public static DevicePlatform Android { get; } = new DevicePlatform("Android");
		public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
		public static DevicePlatform tvOS { get; } = new DevicePlatform("tvOS");
		public static DevicePlatform watchOS { get; } = new DevicePlatform("watchOS");

		public bool Equals(DevicePlatform other) => _name == other._name;
		public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
		public override int GetHashCode() => _name?.GetHashCode() ?? 0;
		public override string ToString() => _name ?? string.Empty;
		public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
		public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
	}

	public static class DeviceInfo
	{
		public static DevicePlatform Platform => DevicePlatform.Android;
	}

	public static class DeviceDisplay
	{
		public static bool KeepScreenOn { get; set; }
	}

	public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

	public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

	public class ConnectivityChangedEventArgs : EventArgs
	{
		public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> profiles)
		{
			NetworkAccess = access;
			ConnectionProfiles = profiles;
		}

		public NetworkAccess NetworkAccess { get; }
		public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
	}

	public static class Connectivity
	{
		/// <summary>
		/// The machine's working interfaces: wireless ones are WiFi, every other non-loopback one Ethernet.
		/// </summary>
		public static IEnumerable<ConnectionProfile> ConnectionProfiles =>
			NetworkInterface.GetAllNetworkInterfaces()
				.Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.Select(i => i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionProfile.WiFi : ConnectionProfile.Ethernet)
				.Distinct().ToList();

		public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

		static Connectivity()
		{
			NetworkChange.NetworkAddressChanged += (s, e) =>
				ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(ConnectionProfiles.Any() ? NetworkAccess.Local : NetworkAccess.None, ConnectionProfiles));
		}
	}

	public static class Launcher
	{
		public static Task OpenAsync(Uri uri)
		{
			Console.WriteLine($"[launcher] opened {uri}");
			return Task.CompletedTask;
		}

		public static async Task<bool> TryOpenAsync(Uri uri)
		{
			await OpenAsync(uri);
			// Always true here, because the URI is only printed; Xamarin.Essentials gives false
			// when no app can open it.
			return true;
		}
	}

	/// <summary>
	/// Kept as JSON in the device's storage.
	/// </summary>
	public static class Preferences
	{
		private static readonly object _lock = new object();

		private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "preferences.json");

		private static Dictionary<string, string> Load() =>
			File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

		public static string Get(string key, string defaultValue)
		{
			lock (_lock)
				return Load().TryGetValue(key, out var value) ? value : defaultValue;
		}

		public static void Set(string key, string value)
		{
			lock (_lock)
			{
				var values = Load();
				values[key] = value;
				File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
			}
		}
	}
}
