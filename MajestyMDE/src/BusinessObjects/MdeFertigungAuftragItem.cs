namespace MajestyMDE.BusinessObjects
{
    /// <summary>
    /// Machine totals for one order step. The key is Betaufnr + "-" + Arbposnr.
    /// </summary>
    public class MdeFertigungAuftragItem
    {
        public string Betaufnr { get; set; }

        public string Arbposnr { get; set; }

        public double Gutmenge { get; set; }

        public double Ruestzeit { get; set; }

        public double Stueckzeit { get; set; }

        public double Ausschuss { get; set; }

    }
}
