/*
 * Registers the view with the console. TSLaunchViewControl is the controller, and its EndInit
 * places an UpgradeWindow inside the standard WPF Overview view. TryConfigure always returns
 * false, and TryInitialize returns true for any scope node.
 */
using System;
using System.Reflection;
using Microsoft.ConfigurationManagement.AdminConsole;
using UpgradeMonitor;

namespace UpgradeMonitor
{
    public class ViewDescription : IConsoleView2
    {
        public Type TypeOfViewController
        {
            get
            {
                return typeof(TSLaunchViewControl);
            }
        }

        public Type TypeOfView
        {
            get
            {
                return typeof(Microsoft.EnterpriseManagement.UI.WpfViews.Overview);
            }
        }

        public bool TryConfigure(ref System.Xml.XmlElement persistedConfigurationData)
        {
            return false;
        }


        public bool TryInitialize(ScopeNode scopeNode, Microsoft.ConfigurationManagement.AdminConsole.Schema.AssemblyDescription resourceAssembly, Microsoft.ConfigurationManagement.AdminConsole.Schema.ViewAssemblyDescription viewAssemblyDescription)
        {
            return true;
        }
    }
}
