// Plain stand-in of the SelraNia server's settings and alert mail, which load this library there;
// it keeps them in memory, with only the members that the library calls.
using System.Collections.Generic;
using System.Diagnostics;
using SelraNia.Common.Entities;

namespace SelraNia.Common.Config
{
    public static class GlobalSettings
    {
        static GlobalSettings()
        {
            DBS = new DatabaseSettings();
            ServerSettings = new Dictionary<string, SettingsSection>();
            Logic = new BusinessLogic();
        }

        public static DatabaseSettings DBS { get; private set; }
        /// <summary>
        /// True where the library runs inside the server.
        /// </summary>
        public static bool IsServer { get; set; }
        /// <summary>
        /// The server's settings by section name.
        /// </summary>
        public static Dictionary<string, SettingsSection> ServerSettings { get; private set; }
        public static BusinessLogic Logic { get; private set; }
    }

    public class DatabaseSettings
    {
        public string SelraNia { get; private set; }

        public void ChangeSelraNiaConnectionString(string connectionString)
        {
            SelraNia = connectionString;
        }
    }

    public class SettingsSection : Dictionary<string, string>
    {
        public string AsString(string key)
        {
            return this[key];
        }
    }

    public class BusinessLogic
    {
        public BusinessLogic()
        {
            AdminLogic = new AdminLogic();
        }

        public AdminLogic AdminLogic { get; private set; }
    }

    /// <summary>
    /// Sends no mail: keeps each alert in SentAlerts and writes it to the trace.
    /// </summary>
    public class AdminLogic
    {
        public AdminLogic()
        {
            SentAlerts = new List<AlertDetails>();
        }

        public List<AlertDetails> SentAlerts { get; private set; }

        public void SendSystemAlert(AlertDetails details)
        {
            lock (SentAlerts) { SentAlerts.Add(details); }
            Trace.TraceInformation("System alert from '{0}' to '{1}': {2}", details.From, details.Recipients, details.Subject);
        }
    }
}
