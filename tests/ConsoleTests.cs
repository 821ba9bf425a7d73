/*
 * Checks that the console node XML in src points at this test assembly for both its resource
 * strings and its view type. It also checks that the named view type can be created and
 * initialized with fresh console objects. SourcePath finds files in src, and the other test
 * classes reuse it.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Microsoft.ConfigurationManagement.AdminConsole;
using Microsoft.ConfigurationManagement.AdminConsole.Schema;
using Xunit;

namespace UpgradeMonitor.Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// CallerFilePath fills here with this source file's path at compile time, so src is found
        /// beside tests whatever the working directory is; callers pass only name.
        /// </summary>
        internal static string SourcePath(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "src", name);
        }

        [Fact]
        public void NodeXmlLeadsTheConsoleToTheViewAndItsStrings()
        {
            var node = XElement.Load(SourcePath("UpgradeMonitor.xml"));
            var ns = node.Name.Namespace;
            var assembly = typeof(ViewDescription).Assembly;

            var resources = node.Element(ns + "ResourceAssembly");
            Assert.Equal(Path.GetFileName(assembly.Location), resources.Element(ns + "Assembly").Value);
            Assert.Equal(Resource.ResourceManager.BaseName + ".resources", resources.Element(ns + "Type").Value);
            Assert.Contains(resources.Element(ns + "Type").Value, assembly.GetManifestResourceNames());
            Assert.Equal("Upgrade Monitor", Resource.ResourceManager.GetString(node.Attribute("DisplayName").Value));
            Assert.NotEmpty(Resource.ResourceManager.GetString(node.Attribute("Description").Value));

            var view = node.Element(ns + "ViewAssemblyDescriptions").Element(ns + "ViewAssemblyDescription");
            Assert.Equal(Path.GetFileName(assembly.Location), view.Element(ns + "Assembly").Value);
            // GetType with true throws when the Type element names no type in the assembly, so a
            // wrong name fails here instead of giving a null to CreateInstance.
            var description = (IConsoleView2)System.Activator.CreateInstance(assembly.GetType(view.Element(ns + "Type").Value, true));
            Assert.True(description.TryInitialize(new ScopeNode(), new AssemblyDescription(), new ViewAssemblyDescription()));
        }
    }
}
