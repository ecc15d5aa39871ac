using BeltaLio.Properties;
using System.Linq;
using System.ServiceProcess;
using Topshelf;

namespace BeltaLio
{
    class ServiceHost
    {
        /// <summary>
        /// Builds and runs the Topshelf host. The same executable runs as a service or from a
        /// console.
        /// </summary>
        static void Main(string[] args)
        {
            Service.InitLogging();

            Topshelf.HostFactory.New(HostConfigurator =>
            {
                // Serilog.ILogger doesn't implement the interface that Topshelf requires. This resolves that
                HostConfigurator.UseSerilog();

                HostConfigurator.SetServiceName(Resources.ServiceShortName);
                HostConfigurator.SetDisplayName(Resources.ServiceDisplayName);
                HostConfigurator.SetDescription(Resources.ServiceDescription);

                HostConfigurator.RunAsLocalSystem();

                // Only depends on RasMan when that service is set to automatic and is running. A
                // dependency on a manual or stopped service could block this service from
                // starting.
                bool IsRasManAutomatic = false;
                try
                {
                    IsRasManAutomatic = ServiceController.GetServices().Where(x => x.ServiceName == "RasMan" && x.StartType == ServiceStartMode.Automatic && x.Status == ServiceControllerStatus.Running).Any();
                }
                catch (System.NotImplementedException)
                {
                    // The service list cannot be read (Mono): the delayed start below applies
                }
                if (IsRasManAutomatic)
                {
                    // RAS Connection Manager starts automatically and is running - depend on it
                    HostConfigurator.DependsOn("RasMan");
                    HostConfigurator.StartAutomatically();
                }
                else
                {
                    // Without RasMan starting automatically, a delayed automatic start gives it
                    // time to become available first.
                    HostConfigurator.StartAutomaticallyDelayed();
                }

                // If the service fails, attempt to restart it (3 times, one minute apart, with the failure count reset daily)
                HostConfigurator.EnableServiceRecovery(recovery =>
                {
                    // Each call adds one recovery action with a one-minute delay, so there are
                    // three restarts after the first three failures.
                    recovery.RestartService(1);
                    recovery.RestartService(1);
                    recovery.RestartService(1);

                    // The failure count goes back to zero after one day without failures.
                    recovery.SetResetPeriod(days: 1);
                });

                // Topshelf doesn't expose a way of turning on IRunWithPowerEvents - expose the field that it puts this into to set it :(
                var HostConfiguratorSettingsFieldInfo = HostConfigurator.GetType().GetField("_settings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (HostConfiguratorSettingsFieldInfo != null)
                {
                    if (HostConfiguratorSettingsFieldInfo.GetValue(HostConfigurator) is Topshelf.Runtime.Windows.WindowsHostSettings windowsHostSettings)
                    {
                        windowsHostSettings.CanHandlePowerEvent = true;
                    }
                }

                HostConfigurator.Service<Service>(Configurator =>
                {
                    Configurator.ConstructUsing(() => new Service());
                    Configurator.WhenStarted((Service, HostControl) => Service.Start(HostControl));
                    Configurator.WhenStopped((Service, HostControl) => Service.Stop(HostControl));
                    // OnPowerEvent is only called when CanHandlePowerEvent was set above.
                    Configurator.WhenPowerEvent((Service, HostControl, PowerEventArguments) => Service.OnPowerEvent(HostControl, PowerEventArguments));
                });
            }).Run();
        }
    }
}
