namespace Elbevo.Services
{
    /// <summary>
    /// Ausruestungsteil; die Namen stehen in den PlayerPrefs-Schluesseln (loadout.Helmet).
    /// </summary>
    public enum LoadoutSlot
    {
        Helmet,
        Face,
        Body,
        Legs,
        Platform,
        House
    }
}
