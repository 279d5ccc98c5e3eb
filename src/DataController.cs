/*
 * Reads every connection string in the config file into a dictionary keyed by name, once, when
 * DataController is first used. DefaultConnection looks up the entry named Default.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace CTS.Data
{
    class Connection
    {
        public string Name { get; set; }
        public string ConnectString { get; set; }
    }

    //the connections of the config file's <connectionStrings>
    class ConnectionProfile
    {
        public Dictionary<string, Connection> Connections { get; } = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>()
            .ToDictionary( c => c.Name, c => new Connection { Name = c.Name, ConnectString = c.ConnectionString } );
    }

    static class DataController
    {
        public static ConnectionProfile ConnectionProfile { get; } = new ConnectionProfile();

        /// <summary>
        /// Throws KeyNotFoundException when no connection is named Default.
        /// </summary>
        public static Connection DefaultConnection => ConnectionProfile.Connections[ "Default" ];
    }
}
