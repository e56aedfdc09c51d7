namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Renames the client or switches it on or off.
    /// </summary>
    public class ClientUpdate
    {
        public string Name { get; }

        public bool Enabled { get; }

        public ClientUpdate(string name, bool enabled)
        {
            Name = name;
            Enabled = enabled;
        }
    }
}
