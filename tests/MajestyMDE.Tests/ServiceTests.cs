/*
 * Checks the shipped settings.xml and then the built service as a whole process. For each value of
 * its DotNet setting, the service runs under a host program in a copied folder, against a
 * DemoDatenbanken instance. The test waits until the access log reports a finished pass, stops the
 * host with SIGTERM, and checks that the process ends and that the pass reached the databases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using MajestyMDEService;
using Xunit;

namespace MajestyMDE.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ShippedSettingsXmlHoldsItsClient()
        {
            Setting setting;
            using (var reader = new StreamReader(Path.Combine(DemoDatenbanken.TestOrdner, "settings.xml")))
                setting = (Setting)new XmlSerializer(typeof(Setting)).Deserialize(reader);

            Client client = Assert.Single(setting.Clients);
            Assert.Contains("database=MDE", client.MDEConnection);
            Assert.Contains("Data Source=", client.VFPConnection);
            Assert.Equal("1", client.MajestyDotNetMandantenNummer);
            Assert.True(client.Menge2Gutmenge);
        }

        /// <summary>
        /// The built service under the service-host stand-in, on a copy of its folder whose
        /// settings.xml points at the test's databases: its first pass syncs the demo rows, and
        /// SIGTERM stops it and ends the process.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HostRunsTheServiceUntilSigterm(bool xDotNet)
        {
            using (var demo = new DemoDatenbanken())
            {
                // The copy sits inside the demo folder, so it is deleted together with it.
                string ordner = Path.Combine(demo.Ordner, "Dienst");
                Directory.CreateDirectory(ordner);
                foreach (string file in new[] { "MajestyMDEService.exe", "MajestyMDE.dll", "DotNetZip.dll" })
                    File.Copy(Path.Combine(DemoDatenbanken.TestOrdner, file), Path.Combine(ordner, file));
                string config = File.ReadAllText(Path.Combine(DemoDatenbanken.TestOrdner, "MajestyMDEService.exe.config"));
                // Replaces the word inside the <value> of the "DotNet" setting with
                // bool.ToString(), that is "True" or "False". ${1} keeps the captured text in
                // front of it.
                File.WriteAllText(Path.Combine(ordner, "MajestyMDEService.exe.config"), Regex.Replace(config, "(\"DotNet\"[^>]*>\\s*<value>)\\w+", "${1}" + xDotNet));
                var setting = new Setting();
                // The only client is the one from DemoDatenbanken, which points at this instance's
                // port and files.
                setting.Clients.Add(demo.Client());
                using (var writer = new StreamWriter(Path.Combine(ordner, "settings.xml")))
                    new XmlSerializer(typeof(Setting)).Serialize(writer, setting);

                // Runs the host program under mono and passes it the path of the copied service.
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(DemoDatenbanken.TestOrdner, "ServiceHostStandIn.exe") + "\" \"" + Path.Combine(ordner, "MajestyMDEService.exe") + "\"")
                {
                    UseShellExecute = false
                };
                using (Process host = Process.Start(start))
                {
                    // The log lies in the copied folder, next to the service's own entry assembly.
                    string log = Path.Combine(ordner, "MajestyMDEAccess.txt");
                    // Polls for up to 300 × 100 ms, or 30 seconds. If the pass does not finish in
                    // that time, the assertion after the kill fails.
                    for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("Ende MDEAbgleich")); i++)
                        Thread.Sleep(100);

                    // kill -TERM sends SIGTERM, and the host then has 20 seconds to exit.
                    Process.Start("kill", "-TERM " + host.Id).WaitForExit();
                    Assert.True(host.WaitForExit(20000));
                    Assert.Contains("Ende MDEAbgleich", File.ReadAllText(log));
                }
                // Each mode is checked in its own database: state 13 on the .NET side, or good
                // quantity 480 in BETAPLA.
                if (xDotNet)
                    Assert.Equal("D0000000-0000-0000-0000-000000000013", demo.Zeile("Mandant1", "SELECT IDBDEZUSTAND FROM tab_ArbeitsplanBA WHERE ID = @p0", "A0000000-0000-0000-0000-000000100120")[0]);
                else
                    Assert.Equal(480.0, demo.Zeile("VFP", "SELECT gutmenge FROM BETAPLA WHERE betaufnr = 1001 AND posnr = 20")[0]);
            }
        }
    }
}
