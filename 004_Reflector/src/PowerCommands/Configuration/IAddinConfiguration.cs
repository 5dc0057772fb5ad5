namespace Reflector.PowerCommands.Configuration
{
    /// <summary>
    /// Settings of an add-in: changed in memory by its option page, written back by Save.
    /// </summary>
    internal interface IAddinConfiguration
    {
        void Save();
    }
}
