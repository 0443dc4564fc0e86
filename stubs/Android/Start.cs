// Stand-in for the Android device's launcher: the entry point of the app's head. It is compiled into the head (its
// project links this file), turns the stand-in device on with the head installed and hands it the terminal; the device
// starts the head's main activity.
internal static class AndroidLauncher
{
	private static int Main() => Android.StandIn.AndroidDevice.Run(typeof(AndroidLauncher).Assembly, System.Console.In);
}
