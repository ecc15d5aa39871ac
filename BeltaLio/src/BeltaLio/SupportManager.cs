using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Serilog;
using IPCServiceLibrary;
using Ralmevik.Shared;
using BeltaLio.Properties;
using ValriVia;

namespace BeltaLio
{
    /// <summary>
    /// Holds at most one support ticket (its key, the topics to choose from and a zip of the service's
    /// logs) until it is released, and sends problem reports for it.
    /// </summary>
    public sealed class SupportManager
    {
        /// <summary>
        /// Singleton logging instance.
        /// </summary>
        private static ILogger Log = Serilog.Log.ForContext<SupportManager>();

        /// <summary>
        /// Singleton support manager instance.
        /// </summary>
        public static SupportManager Instance { get; } = new SupportManager();

        /// <summary>
        /// The held ticket, or null.
        /// </summary>
        private SupportTicket Ticket;

        /// <summary>
        /// Private constructor to prevent additional instances.
        /// </summary>
        private SupportManager()
        {
        }

        /// <summary>
        /// Replaces any held ticket with a new one, with the topics from the API and a new log summary.
        /// </summary>
        public Either<ServiceResult, SupportTicket> GetNewSupportTicket()
        {
            var Device = SettingsManager.Instance.CloakDeviceProvider.Properties;
            return CloakAPIServiceClient.GetSupportTopics(Device.DeviceID, Device.AuthToken).Result.Match<Either<ServiceResult, SupportTicket>>(
                WebServiceError => MakeServiceResult(WebServiceError, "Getting support topics"),
                Result =>
                {
                    ReleaseTicket();
                    Guid Key = Guid.NewGuid();
                    Log.Information("Creating support ticket {Key}", Key);
                    Ticket = new SupportTicket
                    {
                        Key = Key,
                        // The API's topic has no property mappings, so it is copied field by field
                        Topics = Result.topics.Select(Topic => new SupportTopic { Code = Topic.code, Description = Topic.description }).ToList(),
                        LogSummaryPath = CreateLogSummary(Key)
                    };
                    return Ticket;
                });
        }

        /// <summary>
        /// Sends a problem report for the held ticket; the log summary goes with it, as base64 text,
        /// only when SubmitLogs is set.
        /// </summary>
        public ServiceResult SubmitSupportTicket(Guid Key, string Topic, string Notes, bool SubmitLogs)
        {
            if (Ticket == null || Ticket.Key != Key)
            {
                Log.Warning("Support ticket {Key} is not the held ticket", Key);
                return ServiceResult.InvalidSupportTicket;
            }

            var Report = new RalmevikAPIDataTypes.ProblemReport
            {
                topic = Topic,
                notes = Notes,
                diagnostics = SubmitLogs ? Convert.ToBase64String(File.ReadAllBytes(Ticket.LogSummaryPath)) : string.Empty
            };

            var Device = SettingsManager.Instance.CloakDeviceProvider.Properties;
            return CloakAPIServiceClient.SubmitProblemReport(Report, Device.DeviceID, Device.AuthToken).Result.Match<ServiceResult>(
                WebServiceError => MakeServiceResult(WebServiceError, "Submitting problem report"),
                Result =>
                {
                    Log.Information("Support ticket {Key} submitted", Key);
                    return ServiceResult.Success;
                });
        }

        /// <summary>
        /// Drops the held ticket and deletes its log summary.
        /// </summary>
        public void ReleaseTicket()
        {
            if (Ticket != null)
            {
                Log.Information("Releasing support ticket {Key}", Ticket.Key);
                File.Delete(Ticket.LogSummaryPath);
                Ticket = null;
            }
        }

        /// <summary>
        /// Maps a failed API call as the providers do: transient errors are Unavailable, an
        /// authorisation failure signs the device out, anything else is a Failure.
        /// </summary>
        private static ServiceResult MakeServiceResult(WebServiceError WebServiceError, string Action)
        {
            Log.Error("{Action} failed: {WebServiceError}", Action, WebServiceError);
            if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsTransient)
            {
                return ServiceResult.Unavailable;
            }
            else if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsAuthorizationFailure)
            {
                Log.Warning("Device detected as unauthorized");
                CloakDeviceProvider.UnregisterHelper(SettingsManager.Instance);
                return ServiceResult.Unregistered;
            }
            return ServiceResult.Failure;
        }

        /// <summary>
        /// Zips the service's log folder next to it and returns the zip's path.
        /// </summary>
        private static string CreateLogSummary(Guid Key)
        {
            string CommonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Listed before the zip is created, so the zip never holds itself
            string[] LogFiles = Directory.GetFiles(Path.Combine(CommonApplicationData, Resources.AppDataPath, Resources.LogPath));
            string LogSummaryPath = Path.Combine(CommonApplicationData, Resources.AppDataPath, $"LogSummary-{Key}.zip");
            using (var Archive = new ZipArchive(File.Create(LogSummaryPath), ZipArchiveMode.Create))
            {
                foreach (string LogFile in LogFiles)
                {
                    // The current log is still open for writing by the logger, so it is shared for writing
                    using (var Source = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var Entry = Archive.CreateEntry(Path.GetFileName(LogFile)).Open())
                    {
                        Source.CopyTo(Entry);
                    }
                }
            }
            return LogSummaryPath;
        }
    }
}
