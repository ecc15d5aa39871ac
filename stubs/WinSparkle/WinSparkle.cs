// Stand-in for WinSparkle.NET's WinSparkleDotNet.WinSparkle, with only the members the
// WPF client uses. It needs no native DLL and installs nothing: a check reads the appcast (RSS) at the
// URL it was given, compares the version of its newest item with the running client's and tells the
// user; with UI whether an update is available (with its link), without UI only when one is. A feed
// that cannot be read is shown with UI and logged without. The client runs its own check timer.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Serilog;

namespace WinSparkleDotNet
{
    public class WinSparkle
    {
        public static WinSparkle Current { get; } = new WinSparkle();

        private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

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

        public void SetAppcastUrl(string Url)
        {
            AppcastUrl = Url;
        }

        public void CheckUpdateWithUI()
        {
            CheckUpdate(true);
        }

        public void CheckUpdateWithoutUI()
        {
            CheckUpdate(false);
        }

        /// <summary>
        /// The feed is read without blocking the caller's thread; the result is shown on it.
        /// </summary>
        private async void CheckUpdate(bool WithUI)
        {
            LastCheckTime = DateTime.Now;
            Version Running = Assembly.GetEntryAssembly().GetName().Version;
            try
            {
                XElement Newest;
                using (WebClient Client = new WebClient())
                {
                    Newest = XDocument.Parse(await Client.DownloadStringTaskAsync(AppcastUrl)).Descendants("item").OrderByDescending(ItemVersion).First();
                }
                if (ItemVersion(Newest) > Running)
                {
                    string Link = (string)Newest.Element("link") ?? (string)Newest.Element("enclosure")?.Attribute("url");
                    if (MessageBox.Show($"Version {ItemVersion(Newest)} is available (this is {Running}). Open {Link}?", "Update available", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        Process.Start(Link);
                    }
                }
                else if (WithUI)
                {
                    MessageBox.Show($"Version {Running} is up to date.", "No update");
                }
            }
            catch (Exception Error) when (!WithUI)
            {
                Log.Warning(Error, "Cannot read the appcast {AppcastUrl}", AppcastUrl);
            }
            catch (Exception Error)
            {
                MessageBox.Show($"Cannot read the appcast {AppcastUrl}: {Error.Message}", "Update check failed");
            }
        }

        /// <summary>
        /// The item's sparkle:version element, else its enclosure's sparkle:version attribute.
        /// </summary>
        private static Version ItemVersion(XElement Item)
        {
            return new Version((string)Item.Element(Sparkle + "version") ?? (string)Item.Element("enclosure")?.Attribute(Sparkle + "version"));
        }
    }
}
