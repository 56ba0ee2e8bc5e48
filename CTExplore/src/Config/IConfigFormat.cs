namespace CTExplore.Config
{
    /// <summary>
    /// A config whose public properties ConfigFile reads and writes
    /// </summary>
    interface IConfigFormat
    {
    }
}
