// Stand-in for the Windows service control manager, which Debian does not have. It is not part
// of the service. Start: mono ServiceHostStandIn.exe <path>/MajestyMDEService.exe
// It makes an AppDomain with the service's folder as its base and its .exe.config as its
// configuration, as the service's own process has; in it, it points DbProviderFactories'
// System.Data.OleDb row at the VFP OLE DB stand-in, hooks ServiceBase.Run the way mono-service
// does and runs the service's own Main, which starts the service (OnStart). On SIGINT or SIGTERM
// it stops the service (OnStop) and ends.
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Mono.Unix;
using Mono.Unix.Native;
using VfpOleDbStandIn;

namespace ServiceHostStandIn
{
    public class ServiceHost : MarshalByRefObject
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ServiceHostStandIn.exe <path>/MajestyMDEService.exe");
                return 2;
            }
            string service = Path.GetFullPath(args[0]);
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(service),
                ConfigurationFile = service + ".config"
            };
            AppDomain domain = AppDomain.CreateDomain(Path.GetFileName(service), null, setup);
            var host = (ServiceHost)domain.CreateInstanceFromAndUnwrap(typeof(ServiceHost).Assembly.Location, typeof(ServiceHost).FullName);
            return host.Run(service);
        }

        public int Run(string xService)
        {
            VfpOleDbFactory.Register();
            Type callback = typeof(ServiceBase).GetNestedType("RunServiceCallback", BindingFlags.NonPublic);
            typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Delegate.CreateDelegate(callback, this, "RunServices"));
            return AppDomain.CurrentDomain.ExecuteAssembly(xService, new string[0]);
        }

        private void RunServices(ServiceBase[] xServices)
        {
            ApplyUserSettings(xServices[0].GetType().Assembly);
            foreach (ServiceBase service in xServices)
            {
                Console.WriteLine("Starting {0}", service.ServiceName);
                typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            }
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            foreach (ServiceBase service in xServices)
            {
                Console.WriteLine("Stopping {0}", service.ServiceName);
                typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            }
        }

        /// <summary>
        /// Mono's settings provider gives user-scoped settings their default values and drops the
        /// values of the .exe.config's userSettings section, which .NET Framework reads. The host
        /// applies them, so that editing the .exe.config switches the service as it does there.
        /// </summary>
        private static void ApplyUserSettings(Assembly xService)
        {
            foreach (Type type in xService.GetTypes().Where(t => typeof(ApplicationSettingsBase).IsAssignableFrom(t)))
            {
                var section = ConfigurationManager.GetSection("userSettings/" + type.FullName) as ClientSettingsSection;
                if (section == null)
                    continue;
                var settings = (ApplicationSettingsBase)type.GetProperty("Default").GetValue(null, null);
                foreach (SettingElement element in section.Settings)
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(settings.Properties[element.Name].PropertyType);
                    settings[element.Name] = converter.ConvertFromInvariantString(element.Value.ValueXml.InnerText);
                }
            }
        }
    }
}
