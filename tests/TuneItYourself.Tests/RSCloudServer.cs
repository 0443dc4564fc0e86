using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// Starts the cloud service replacement (stubs/RSCloud) in this process on a free loopback port.
    /// Args are its options, e.g. Start("--user", "alice:secret", "--data", path). Url ends with "/";
    /// give it to TokenHelper.ServiceAddress or the RSCLOUD_URL variable.
    /// </summary>
    public sealed class RSCloudServer : IDisposable
    {
        private readonly WebApplication _app;

        public string Url { get; }

        private RSCloudServer(string[] args)
        {
            _app = RSCloud.Server.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(args).ToArray());
            _app.Start();
            Url = _app.Urls.First() + "/";
        }

        public static RSCloudServer Start(params string[] args) => new RSCloudServer(args);

        public void Dispose()
        {
            _app.StopAsync().Wait();
            ((IDisposable)_app).Dispose();
        }
    }
}
