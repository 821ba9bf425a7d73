// Stand-in for the ConfigMgr console, the host program that loads this extension and can't be had here:
// the types UpgradeMonitor uses, with only the members that it calls.
using System;
using System.Windows.Controls;
using System.Xml;
using Microsoft.ConfigurationManagement.ManagementProvider;

namespace Microsoft.ConfigurationManagement.AdminConsole
{
    public interface IConsoleView2
    {
        Type TypeOfViewController { get; }
        Type TypeOfView { get; }
        bool TryConfigure(ref XmlElement persistedConfigurationData);
        bool TryInitialize(ScopeNode scopeNode, Schema.AssemblyDescription resourceAssembly, Schema.ViewAssemblyDescription viewAssemblyDescription);
    }

    public class ScopeNode
    {
    }
}

namespace Microsoft.ConfigurationManagement.AdminConsole.Schema
{
    public class AssemblyDescription
    {
    }

    public class ViewAssemblyDescription
    {
    }
}

namespace Microsoft.ConfigurationManagement.AdminConsole.Views.Common
{
    // The console hands the controller its connection to the site's SMS Provider.
    public class OverviewControllerBase : UserControl
    {
        public ConnectionManagerBase ConnectionManager { get; set; }
    }
}

namespace Microsoft.EnterpriseManagement.UI.WpfViews
{
    public class Overview : UserControl
    {
    }
}
