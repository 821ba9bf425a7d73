// Example host: does the ConfigMgr console's part for UpgradeMonitor, and no more, on the SMS Provider stand-in.
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.ConfigurationManagement.AdminConsole;
using Microsoft.ConfigurationManagement.AdminConsole.Schema;
using Microsoft.ConfigurationManagement.AdminConsole.Views.Common;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace UpgradeMonitor.Example
{
    public static class Program
    {
        /// <summary>
        /// WPF throws when its objects are created on a thread that is not single-threaded
        /// apartment, so Main needs this attribute.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The five arguments go by position, and any other count prints the usage line and
            // exits before anything is built.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Usage: UpgradeMonitor.Example <site code> <site version> <SQL server> <site database> <SQL port>");
                return;
            }

            var wql = new WqlConnectionManager();
            wql.AddInstance("SMS_Site", new Dictionary<string, object> { ["SiteCode"] = args[0], ["Version"] = args[1] });
            // The SQL port is stored as an embedded property named SQLServicePort, and its Value
            // is the fifth argument kept as a string, not as a number.
            wql.AddInstance("SMS_SCI_SiteDefinition", new Dictionary<string, object> { ["SiteCode"] = args[0], ["SQLServerName"] = args[2], ["SQLDatabaseName"] = args[3] },
                new Dictionary<string, Dictionary<string, object>> { ["SQLServicePort"] = new Dictionary<string, object> { ["Value"] = args[4] } });
            wql.NamedValueDictionary["ConnectedSiteCode"] = args[0];

            var view = new ViewDescription();
            // If the view fails to initialize, Main returns with no message and no window.
            if (!view.TryInitialize(new ScopeNode(), new AssemblyDescription(), new ViewAssemblyDescription()))
                return;
            // The cast throws InvalidCastException if the type the view reports does not derive
            // from OverviewControllerBase.
            var controller = (OverviewControllerBase)Activator.CreateInstance(view.TypeOfViewController);
            controller.ConnectionManager = wql;
            controller.BeginInit();
            controller.EndInit();
            // Run blocks until the window closes, and the controller fills the whole window.
            new Application().Run(new Window { Title = "Upgrade Monitor", Content = controller });
        }
    }
}
