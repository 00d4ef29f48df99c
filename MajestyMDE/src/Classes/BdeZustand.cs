namespace MajestyMDE.Classes
{
    /// <summary>
    /// State numbers of an operation's BDE record; the same numbers as BETAPLA.zustand on the
    /// VFP path. States from 18 up belong to the ERP side.
    /// </summary>
    public enum BdeZustand
    {
        Ruesten = 3,
        Produktion = 13,
        ProduktionUnterbrochenUngeplant = 15,
        Storniert = 18,
        AbgelieferteMenge = 20
    }
}
