/*
 * Reads the installed package's version name and version code once, in the constructor, and
 * returns them singly or joined for display; the assembly attribute registers the class with
 * Xamarin.Forms DependencyService for shared code.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using TuneItYourself.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(TuneItYourself.Droid.VersionAndBuild))]

namespace TuneItYourself.Droid
{
    public class VersionAndBuild : IAppVersionAndBuild
    {
        PackageInfo _appInfo;

        public VersionAndBuild()
        {
            Context context = Application.Context;
            // Flags of 0 request no extra package details; only VersionName and VersionCode are
            // read later.
            _appInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
        }

        public string GetAppCode() => "TIY";
        public string GetVersionNumber() => _appInfo.VersionName;
        public string GetBuildNumber() => _appInfo.VersionCode.ToString();
        /// <summary>
        /// Joins name and code with a dot, so version name "1.2" and code 7 give "1.2.7".
        /// </summary>
        public string GetDisplayVersion() => $"{_appInfo.VersionName}.{_appInfo.VersionCode.ToString()}";
    }
}
