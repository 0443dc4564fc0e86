using System;
using System.IO;
using TuneItYourself.Droid;
using TuneItYourself.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(BaseUrl_Android))]
namespace TuneItYourself.Droid
{
    /// <summary>
    /// The app's asset folder (file:///android_asset/ on a phone; on the stand-in device, Assets beside the program).
    /// </summary>
    public class BaseUrl_Android : IBaseUrl
    {
        public string Get() => new Uri(Path.Combine(AppContext.BaseDirectory, "Assets") + "/").AbsoluteUri;
    }
}
