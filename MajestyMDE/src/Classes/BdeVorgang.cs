namespace MajestyMDE.Classes
{
    /// <summary>
    /// Kind of a BDE booking (tab_Betriebsdatenerfassung.VORGANG).
    /// </summary>
    public enum BdeVorgang
    {
        Stammdaten = 0
    }
}
