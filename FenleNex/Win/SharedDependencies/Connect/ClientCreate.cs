/*
 * Holds the five values that CreateClient posts to Connect's clients path. The getter-only
 * properties are set once by the constructor and go out as camel-cased JSON.
 */
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Registers this machine with Connect as a client.
    /// </summary>
    public class ClientCreate
    {
        public string Name { get; }

        public string AppName { get; }

        public string Platform { get; }

        public Guid Uuid { get; }

        public string ProductKey { get; }

        public ClientCreate(string name, string appName, string platform, Guid uuid, string productKey)
        {
            Name = name;
            AppName = appName;
            Platform = platform;
            Uuid = uuid;
            ProductKey = productKey;
        }
    }
}
