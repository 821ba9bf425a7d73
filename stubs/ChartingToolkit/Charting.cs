// Stand-in for the WPF Toolkit's charting assembly, a renderer that can't be had here:
// plain WPF controls with the members that UpgradeMonitor uses; it draws no chart.
using System.Collections;
using System.Collections.ObjectModel;

namespace System.Windows.Controls.DataVisualization.Charting
{
    // Holds its series as items.
    public class Chart : ItemsControl
    {
        public object Title { get; set; }
        public Collection<ResourceDictionary> Palette { get; set; }
    }

    public class PieSeries : Control
    {
        public IEnumerable ItemsSource { get; set; }
        public string DependentValuePath { get; set; }
        public string IndependentValuePath { get; set; }
    }
}

namespace System.Windows.Controls.DataVisualization.Charting.Primitives
{
    public class EdgePanel : Panel
    {
    }
}

namespace System.Windows.Controls.DataVisualization
{
    public class Legend : Control
    {
    }
}
