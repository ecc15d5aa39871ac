// Stand-in for Topshelf and Topshelf.Serilog (the Windows service host). It runs the configured
// service in the console until Ctrl+C, SIGTERM or a typed "stop" line; typed "suspend"/"resume"
// lines become power events. Service-install settings are only recorded and printed.
using System;
using System.Collections.Generic;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Topshelf.Runtime.Windows;

namespace Topshelf.Runtime.Windows
{
    public class WindowsHostSettings
    {
        public bool CanHandlePowerEvent { get; set; }
    }
}

namespace Topshelf
{
    /// <summary>
    /// Declares no members, unlike Topshelf's HostControl, which also lets a service ask for more
    /// time or stop its host; a service handed this host can only pass it on.
    /// </summary>
    public interface HostControl
    {
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    /// <summary>
    /// Holds only three of the codes Topshelf's PowerEventCode defines, and this host only ever
    /// raises Suspend and ResumeSuspend, from typed lines.
    /// </summary>
    public enum PowerEventCode
    {
        Suspend,
        ResumeSuspend,
        ResumeAutomatic,
    }

    public class PowerEventArguments
    {
        internal PowerEventArguments(PowerEventCode eventCode)
        {
            EventCode = eventCode;
        }

        public PowerEventCode EventCode { get; }
    }

    public static class HostFactory
    {
        public static Host New(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            return new Host(configurator);
        }
    }

    public static class SerilogConfiguratorExtensions
    {
        public static void UseSerilog(this HostConfigurator configurator)
        {
            configurator.UsesSerilog = true;
        }
    }

    public class HostConfigurator
    {
        // ServiceHost.cs turns power events on through this field by reflection.
        private readonly WindowsHostSettings _settings = new WindowsHostSettings();

        internal readonly List<string> Recorded = new List<string>();
        internal bool UsesSerilog;
        internal Func<ServiceHandle> ServiceFactory;

        internal bool CanHandlePowerEvent => _settings.CanHandlePowerEvent;

        public void SetServiceName(string name) => Recorded.Add("ServiceName: " + name);
        public void SetDisplayName(string name) => Recorded.Add("DisplayName: " + name);
        public void SetDescription(string description) => Recorded.Add("Description: " + description);
        public void RunAsLocalSystem() => Recorded.Add("RunAs: LocalSystem");
        public void DependsOn(string serviceName) => Recorded.Add("DependsOn: " + serviceName);
        public void StartAutomatically() => Recorded.Add("StartMode: Automatic");
        public void StartAutomaticallyDelayed() => Recorded.Add("StartMode: AutomaticDelayed");

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            var recovery = new ServiceRecoveryConfigurator();
            configure(recovery);
            Recorded.Add("Recovery: " + string.Join(", ", recovery.Actions));
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var serviceConfigurator = new ServiceConfigurator<T>();
            configure(serviceConfigurator);
            ServiceFactory = serviceConfigurator.Build;
        }
    }

    public class ServiceRecoveryConfigurator
    {
        internal readonly List<string> Actions = new List<string>();

        public void RestartService(int delayInMinutes) => Actions.Add($"restart after {delayInMinutes} min");
        public void SetResetPeriod(int days) => Actions.Add($"reset failure count after {days} day(s)");
    }

    public class ServiceConfigurator<T> where T : class
    {
        Func<T> factory;
        Func<T, HostControl, bool> started, stopped;
        Func<T, HostControl, PowerEventArguments, bool> powerEvent;

        public void ConstructUsing(Func<T> factory) => this.factory = factory;
        public void WhenStarted(Func<T, HostControl, bool> start) => started = start;
        public void WhenStopped(Func<T, HostControl, bool> stop) => stopped = stop;
        public void WhenPowerEvent(Func<T, HostControl, PowerEventArguments, bool> onPowerEvent) => powerEvent = onPowerEvent;

        internal ServiceHandle Build()
        {
            T service = factory();
            return new ServiceHandle
            {
                Start = control => started(service, control),
                Stop = control => stopped(service, control),
                PowerEvent = powerEvent == null ? null : (control, args) => powerEvent(service, control, args),
            };
        }
    }

    internal class ServiceHandle
    {
        public Func<HostControl, bool> Start, Stop;
        public Func<HostControl, PowerEventArguments, bool> PowerEvent;
    }

    public class Host : HostControl
    {
        readonly HostConfigurator configurator;
        readonly ManualResetEvent stopRequested = new ManualResetEvent(false);

        internal Host(HostConfigurator configurator)
        {
            this.configurator = configurator;
        }

        /// <summary>
        /// Returns nothing, unlike Topshelf's Run, which returns a TopshelfExitCode; here a start
        /// or stop that returns false sets Environment.ExitCode to 1 instead.
        /// </summary>
        public void Run()
        {
            foreach (string line in configurator.Recorded)
                Write("Configuration " + line);

            if (configurator.ServiceFactory == null)
                throw new InvalidOperationException("No service was configured");
            ServiceHandle service = configurator.ServiceFactory();

            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; RequestStop("Ctrl+C"); };
            new Thread(WaitForSignal) { IsBackground = true }.Start();

            Write("Starting the service");
            if (!service.Start(this))
            {
                Write("The service did not start");
                Environment.ExitCode = 1;
                return;
            }
            Write("The service is running; type stop, suspend or resume, or press Ctrl+C or send SIGTERM");

            new Thread(() => ReadCommands(service)) { IsBackground = true }.Start();
            stopRequested.WaitOne();

            Write("Stopping the service");
            if (!service.Stop(this))
            {
                Write("The service did not stop cleanly");
                Environment.ExitCode = 1;
            }
            Write("The service has stopped");
        }

        void WaitForSignal()
        {
            var signals = new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
            int index = UnixSignal.WaitAny(signals);
            RequestStop(signals[index].Signum.ToString());
        }

        // The end of standard input ends this loop only, so the host can run with stdin closed.
        void ReadCommands(ServiceHandle service)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                switch (line.Trim().ToLowerInvariant())
                {
                    case "stop":
                        RequestStop("stop command");
                        return;
                    case "suspend":
                        DeliverPowerEvent(service, PowerEventCode.Suspend);
                        break;
                    case "resume":
                        DeliverPowerEvent(service, PowerEventCode.ResumeSuspend);
                        break;
                    case "":
                        break;
                    default:
                        Write("Unknown command: " + line.Trim());
                        break;
                }
            }
        }

        void DeliverPowerEvent(ServiceHandle service, PowerEventCode eventCode)
        {
            if (!configurator.CanHandlePowerEvent || service.PowerEvent == null)
            {
                Write("Power event " + eventCode + " ignored: the service does not handle power events");
                return;
            }
            Write("Power event " + eventCode);
            service.PowerEvent(this, new PowerEventArguments(eventCode));
        }

        void RequestStop(string reason)
        {
            if (!stopRequested.WaitOne(0))
                Write("Stop requested by " + reason);
            stopRequested.Set();
        }

        void Write(string message)
        {
            Console.WriteLine("[Topshelf] " + message);
            if (configurator.UsesSerilog)
                Serilog.Log.Information("[Topshelf] {Message}", message);
        }
    }
}
