/*
 * Holds the site database location from CMUtils.GetSqlConnection, with the port as text.
 */
namespace UpgradeMonitor
{
    public class DBConnection
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string Port { get; set; }
    }
}
