// Stand-in for WinSparkle.NET's WinSparkleDotNet.WinSparkle, with only the members the WPF client
// uses. It needs no native WinSparkle.dll: it keeps the appcast URL and check settings it is given
// and records when a check was asked for, but it fetches no appcast and installs nothing.
using System;

namespace WinSparkleDotNet
{
    public class WinSparkle
    {
        public static WinSparkle Current { get; } = new WinSparkle();

        private string AppcastUrl;

        public bool AutomaticCheckForUpdates { get; set; }

        public TimeSpan UpdateCheckInterval { get; set; }

        public DateTime LastCheckTime { get; private set; }

        public void Init()
        {
            if (AppcastUrl == null)
            {
                throw new InvalidOperationException("The appcast URL must be set before Init");
            }
        }

        public void Cleanup()
        {
        }

        public void SetAppcastUrl(string url)
        {
            AppcastUrl = url;
        }

        public void CheckUpdateWithUI()
        {
            LastCheckTime = DateTime.Now;
        }

        public void CheckUpdateWithoutUI()
        {
            LastCheckTime = DateTime.Now;
        }
    }
}
