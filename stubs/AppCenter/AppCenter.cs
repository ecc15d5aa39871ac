// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes
// (telemetry). It runs the crash-report callbacks for an unhandled exception, but keeps and sends
// nothing.
using System;
using System.Linq;
using Microsoft.AppCenter.Crashes;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void SetCountryCode(string countryCode)
        {
        }

        public static void Start(string appSecret, params Type[] services)
        {
            if (services.Contains(typeof(Crashes.Crashes)))
                Crashes.Crashes.Enable();
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public enum UserConfirmation
    {
        AlwaysSend,
    }

    public class ErrorReport
    {
        internal ErrorReport()
        {
        }
    }

    public static class Crashes
    {
        static bool enabled;

        public static Func<bool> ShouldAwaitUserConfirmation { get; set; }
        public static Func<ErrorReport, bool> ShouldProcessErrorReport { get; set; }

        public static void NotifyUserConfirmation(UserConfirmation confirmation)
        {
        }

        internal static void Enable()
        {
            if (enabled)
                return;
            enabled = true;
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // A report is prepared and the callbacks are asked, as the real service would;
                // nothing is stored or sent.
                if (ShouldProcessErrorReport?.Invoke(new ErrorReport()) ?? true)
                    ShouldAwaitUserConfirmation?.Invoke();
            };
        }
    }
}
