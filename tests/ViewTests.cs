/*
 * Loads the window XAML from src and checks which properties two named elements bind, tying the
 * task sequence grid to TSExecStatus's public properties.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace UpgradeMonitor.Tests
{
    public class ViewTests
    {
        private static string[] Bindings(string elementName)
        {
            var element = XElement.Load(ConsoleTests.SourcePath("UpgradeWindow.xaml")).Descendants()
                .Single(e => e.Attributes().Any(a => a.Name.LocalName == "Name" && a.Value == elementName));
            // Captures the first word after each {Binding in document order, so the deployment
            // list's expected array is order-sensitive.
            return Regex.Matches(element.ToString(), @"\{Binding (\w+)").Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void DeploymentListAndTaskSequenceGridShowWhatTheyHold()
        {
            Assert.Equal(new[] { "PackageName", "CollectionName" }, Bindings("cmbAdvertisements"));

            // ActionOutput is appended because the grid binds no column to it, yet TSExecStatus
            // has it; sorting both sides ignores column order.
            var shown = Bindings("dgTSStatus").Append("ActionOutput").OrderBy(p => p);
            Assert.Equal(typeof(TSExecStatus).GetProperties().Select(p => p.Name).OrderBy(p => p), shown);
        }
    }
}
