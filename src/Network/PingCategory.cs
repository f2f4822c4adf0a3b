namespace PingMaker.Network
{
    /// <summary>Travels as an int in PingPackageData.PingType.</summary>
    public enum PingCategory
    {
        World = 0,
        Creature = 1
    }
}
