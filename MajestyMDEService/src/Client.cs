/*
 * Plain data holder for one client's configuration: connection strings, directory and server
 * names, tenant login values and boolean switches, all as auto-properties with no logic or
 * validation, so unset strings stay null and flags default to false.
 */
namespace MajestyMDEService
{
    /// <summary>
    /// Element type of Setting.Clients; its public constructor and public get/set properties are
    /// what XML serialization of that list relies on.
    /// </summary>
    public class Client
    {

        public string MDEConnection { get; set; }

        public string VFPConnection { get; set; }

        public bool ZustandRuestenUpdate { get; set; }

        public bool ZustandProduzierenUpdate { get; set; }

        public bool ZustandFertigenBeendetUpdate { get; set; }

        public bool ZustandProdUnterbrochenUngeplantUpdate { get; set; }

        public bool ZustandProdUnterbrochenGeplantUpdate { get; set; }

        public bool MJBDE { get; set; }

        public bool MDEStampGutmenge { get; set; }

        public bool Menge2Gutmenge { get; set; }

        public bool Menge2Mde_menge { get; set; }

        public bool MDEMaschineUpdate { get; set; }

        public string MDEMaschinenConnector { get; set; }

        public string MajestySerververzeichnis { get; set; }

        public bool AusschussUpdate { get; set; }

        public bool IstStueckzeitAusFertigungAuftrag { get; set; }

        // hinzugefügt wegen MAJESTY.net
        public string MajestyDotNetMandantenServer { get; set; }

        public string MajestyDotNetMandantenPasswort { get; set; }

        public string MajestyDotNetMandantenNummer { get; set; }

        public string MajestyDotNetMandantenDatenbank { get; set; }

        public string MajestyDotNetMandantenBenutzer { get; set; }

        public string MajestyDotNetBenutzer { get; set; }


    }
}
