// Stand-in for the Android API (Mono.Android) on the stand-in device: only the members the app's Android head calls.
// The installed package is the app's head: its name is the head's assembly name, its version name and code are the
// head's ApplicationDisplayVersion and ApplicationVersion (as in an Android project file).
using System;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		/// <summary>
		/// On a phone this fixes up the resource ids of libraries; the stand-in has no resources to fix.
		/// </summary>
		public static void UpdateIdValues()
		{
		}
	}
}

namespace Android.OS
{
	public class Bundle
	{
	}
}

namespace Android.Content
{
	public abstract class Context
	{
		public virtual string PackageName => StandIn.AndroidDevice.Head.GetName().Name;
		public virtual PackageManager PackageManager { get; } = new PackageManager();
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum PackageInfoFlags
	{
	}

	public class PackageInfo
	{
		public string PackageName { get; internal set; }
		public string VersionName { get; internal set; }
		public int VersionCode { get; internal set; }
	}

	public class PackageManager
	{
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			var metadata = StandIn.AndroidDevice.Head.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value);
			metadata.TryGetValue("ApplicationDisplayVersion", out var name);
			metadata.TryGetValue("ApplicationVersion", out var code);
			return new PackageInfo { PackageName = packageName, VersionName = name ?? "1.0", VersionCode = int.TryParse(code, out var c) ? c : 1 };
		}
	}
}

namespace Android.App
{
	public class Application : Context
	{
		public static Context Context { get; internal set; }
	}

	/// <summary>
	/// The device drives the lifecycle: create, start, resume; pause, stop (sleep); restart, start, resume (back from sleep).
	/// </summary>
	public class Activity : Context
	{
		protected internal virtual void OnCreate(Bundle savedInstanceState) { }
		protected internal virtual void OnStart() { }
		protected internal virtual void OnRestart() { }
		protected internal virtual void OnResume() { }
		protected internal virtual void OnPause() { }
		protected internal virtual void OnStop() { }
		protected internal virtual void OnDestroy() { }

		/// <summary>
		/// Nothing in the app handled the back key: the activity finishes and the app leaves the screen.
		/// </summary>
		public virtual void OnBackPressed() => StandIn.AndroidDevice.Close();
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
	}
}
