/*
 * Code-behind for the TSLaunch monitoring view in the Configuration Manager console. The
 * constructor reads the connected site code and defers CustomOnLoad to application idle, which
 * sets up the SQL connection and ensures the client scripts in the background. Closing the
 * advertisement drop-down is the central refresh: it clears the screen, builds or updates the
 * SQLUtils.TotalList cache of status messages, then fills three pie charts, the per-machine
 * summary grid, the computer list and the task sequence client list. Selections drill down from a
 * computer to its status rows, parsed from JSON in InsString3 and InsString4, and from a status
 * row to its log lines by SessionID. Action buttons run client scripts or delete status messages
 * and then replay the drop-down handler, and a one-shot timer re-arms itself to refresh task
 * sequence monitoring.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.ConfigurationManagement.AdminConsole;
using Microsoft.ConfigurationManagement.AdminConsole.Views.Common;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.Win32;


namespace UpgradeMonitor
{
	/// <summary>
	/// Interaction logic for UpgradeWindow.xaml
	/// </summary>
	public partial class UpgradeWindow : UserControl
	{
		public OverviewControllerBase AttachedController { get; private set; }
		/// <summary>
		/// Holds the WMI connection to the site, used for every CMUtils call.
		/// </summary>
		private readonly ConnectionManagerBase sccm;
		private string SiteCode = string.Empty;
		/// <summary>
		/// Holds the computer the action buttons apply to. It is empty whenever no computer is
		/// selected and is cleared by each advertisement reload.
		/// </summary>
		private string sSelectedComputer = string.Empty;
		private readonly string TooltipRemove = "Removes all previous schedules and ends all attempts to run TSLaunch on the selected computer ";
		private readonly string TooltipRun = "Removes all existing schedules and reruns TSLaunch on the selected computer ";
		private readonly string TooltipKillUPG = "Uninstalls UPGBackground from the selected computer ";
		private readonly string TooltipClearHist = "Deletes all status messages from the selected computer ";

		/// <summary>
		/// Set once in CustomOnLoad; while it is false, the script buttons show a notice and stop.
		/// </summary>
		private bool IsScriptsAvailable = false;
		/// <summary>
		/// True only while cmbAdvertisements_DropDownClosed runs. That handler refreshes TotalList
		/// itself, so the selection handlers and LoadStats skip their own UpdateTotalList call
		/// while it is set.
		/// </summary>
		private bool DropDownClosing = false;
		/// <summary>
		/// A one-shot System.Timers timer (AutoReset false) started by the auto refresh checkbox
		/// and stopped when it is cleared. Its Elapsed handler sets the next interval from
		/// tbMinutes and starts it again after each refresh.
		/// </summary>
		private Timer RefreshTimer = new Timer();
		/// <summary>
		/// Holds the slices of the three pie charts as label and count pairs; LoadStats clears and
		/// refills them, and CustomOnLoad binds them once.
		/// </summary>
		private readonly ObservableCollection<KeyValuePair<string, int>> LaunchStatusColl = new ObservableCollection<KeyValuePair<string, int>>();
		private readonly ObservableCollection<KeyValuePair<string, int>> AssesmentStatusColl = new ObservableCollection<KeyValuePair<string, int>>();
		private readonly ObservableCollection<KeyValuePair<string, int>> TSStatusColl = new ObservableCollection<KeyValuePair<string, int>>();
		/// <summary>
		/// Backs dgAllLog; each summary selection clears and reuses it instead of replacing it.
		/// </summary>
		private readonly ObservableCollection<Dictionary<string, object>> _stats = new ObservableCollection<Dictionary<string, object>>();

		public UpgradeWindow() : this(null)
		{
		}

		/// <summary>
		/// Requires a non-null controller, since its ConnectionManager is read at once. The site
		/// code comes from the connection's ConnectedSiteCode value.
		/// </summary>
		public UpgradeWindow(OverviewControllerBase overviewNodeViewController)
		{
			this.InitializeComponent();
			// NaN lets the control size to its host instead of to a fixed size.
			this.Height = double.NaN;
			this.Width = double.NaN;
			this.AttachedController = overviewNodeViewController;
			this.sccm = this.AttachedController.ConnectionManager;
			SmsNamedValuesDictionary NamedValueDictionary = sccm.NamedValueDictionary;
			this.SiteCode = NamedValueDictionary["ConnectedSiteCode"].ToString();

			// Set before CustomOnLoad subscribes to SelectedDateChanged, so this first value does
			// not trigger the cache rebuild.
			dtpSinceDate.SelectedDate = DateTime.Today.AddDays(-10);

			// Deferred to ApplicationIdle so the control appears before the queries run.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
				  new System.Action(() => { CustomOnLoad(); }));
		}

		/// <summary>
		/// Order matters. The SQL connection string is set before any SQLUtils call, and the first
		/// valid record is fixed from the since date before advertisements are listed. Script
		/// creation runs on a worker thread, and IsCM1810 in CMUtils stays false until it finishes.
		/// </summary>
		private void CustomOnLoad()
		{
			SQLUtils.SetSqlConnectionString(CMUtils.GetSqlConnection(sccm, SiteCode));
			IsScriptsAvailable = CMUtils.IsScriptsAvailable(sccm);

			_ = Task.Run(() => CMUtils.CreateAllScripts(sccm));

			dtpSinceDate.SelectedDateChanged += dtpSinceDate_SelectedDateChanged;

			SQLUtils.SetFirstValidRecordId(dtpSinceDate.SelectedDate);

			// Clearing first makes the combo box drop its old items before the new list is bound.
			cmbAdvertisements.ItemsSource = null;
			cmbAdvertisements.ItemsSource = SQLUtils.GetAdvertisements();

			//Timer to refresh TS Monitoring list
			RefreshTimer.Interval = 60000;
			RefreshTimer.AutoReset = false;
			RefreshTimer.Elapsed += RefreshTimer_Elapsed;

			//Bind statistics to the charts
			PieLaunch.ItemsSource = LaunchStatusColl;
			PieAssesment.ItemsSource = AssesmentStatusColl;
			PieTS.ItemsSource = TSStatusColl;
		}

		/// <summary>
		/// Rebuilds the three pie charts for the selected advertisement. All collections are
		/// emptied first, so with no advertisement the charts stay empty. The work is queued
		/// through Task.Factory.StartNew, but each block runs on the UI thread through
		/// Dispatcher.Invoke, in this order: hide the pies, fill Preflight, Assessment and Task
		/// sequence data, then ArrangeCharts shows them again.
		/// </summary>
		private void LoadStats()
		{
			string AdvertId = string.Empty;
			string CollId = string.Empty;

			if (LaunchStatusColl != null)
				LaunchStatusColl.Clear();
			if (AssesmentStatusColl != null)
				AssesmentStatusColl.Clear();
			if (TSStatusColl != null)
				TSStatusColl.Clear();

			if (cmbAdvertisements.SelectedItem is Advertisement adv)
			{
				AdvertId = adv.AdvertisementId;
				CollId = adv.CollectionId;
			}
			else
			{
				AdvertId = string.Empty;
				CollId = string.Empty;
				return;
			}

			// Skipped during the drop-down handler, which has just refreshed the cache.
			if (!DropDownClosing)
				SQLUtils.UpdateTotalList(dtpSinceDate.SelectedDate);

			_ = Task.Factory.StartNew(() =>
			{
				this.Dispatcher.Invoke(() =>
				  {
					  PieLaunch.Visibility = Visibility.Hidden;
					  PieAssesment.Visibility = Visibility.Hidden;
					  PieTS.Visibility = Visibility.Hidden;
				  });

				this.Dispatcher.Invoke(() =>
				{
					// Machines in the advertisement's collection with no TSLaunchStatus message
					// carrying a preflight result (InsString5) are counted as "No Status".
					var CollComputersName = SQLUtils.GetComputersInCollections(CollId);
					var StatusComputersName = SQLUtils.TotalList.Where(x => x.InsString1.Equals("TSLaunchStatus") && x.InsString10.Equals(AdvertId) && !string.IsNullOrEmpty(x.InsString5)).Select(x => x.MachineName).ToList();

					var DiffListCount = CollComputersName.Except(StatusComputersName).Count();

					// Keeps only each machine's newest preflight message, then counts machines per
					// result. Example: A has Succeeded; B has Error, then later Succeeded; C is in
					// the collection with no message. That gives Succeeded 2 and No Status 1, and
					// the title shows 3.
					var result = SQLUtils.TotalList
					 .Where(x => x.InsString1.Equals("TSLaunchStatus") && x.InsString10.Equals(AdvertId) && !string.IsNullOrEmpty(x.InsString5))
					 .GroupBy(m => m.MachineName)
					 .Select(f => f.OrderByDescending(g => g.dt).FirstOrDefault())
					 .GroupBy(g => g.InsString5)
					 .Select(s => new PreflightStatusCount { Message = s.Key, Count = s.Count() }).ToList();

					if (DiffListCount > 0)
						result.Add(new PreflightStatusCount { Message = "No Status", Count = DiffListCount });

					// The chart applies palette entries to slices by position, so the palette is
					// built from the same list, in the same order, as the slices added next.
					PreflightChart.Palette = MakePreflightChartPalette(result);
					int total = 0;
					result.ToList().ForEach(s =>
					{
						LaunchStatusColl.Add(new KeyValuePair<string, int>(s.Message, s.Count));
						total = total + s.Count;
					});

					PreflightChart.Title = $"Preflight result ({total})";
					PreflightChart.Visibility = LaunchStatusColl.HasItems() ? Visibility.Visible : Visibility.Hidden;
				});

				this.Dispatcher.Invoke(() =>
				{
					// Same newest-per-machine count for assessment messages, keyed on InsString4;
					// there is no No Status slice here.
					var result = SQLUtils.TotalList
					   .Where(x => x.InsString1.Equals("TSLaunchAssesment") && x.InsString10.Equals(AdvertId) && !string.IsNullOrEmpty(x.InsString4))
					   .GroupBy(m => m.MachineName)
					   .Select(f => f.OrderByDescending(g => g.dt).FirstOrDefault())
					   .GroupBy(g => g.InsString4)
					   .Select(s => new AssesmentStatus { StatusMsg = s.Key, Count = s.Count() }).ToList();

					AssChart.Palette = MakeAssementChartPalette(result);
					int total = 0;
					result.ToList().ForEach(s =>
					{
						AssesmentStatusColl.Add(new KeyValuePair<string, int>(s.StatusMsg, s.Count));
						total = total + s.Count;
					});

					AssChart.Title = $"Assesment result ({total})";
					AssChart.Visibility = AssesmentStatusColl.HasItems() ? Visibility.Visible : Visibility.Hidden;
				});

				this.Dispatcher.Invoke(() =>
				{
					// Task sequence counts come already grouped from SQL, for the advertisement
					// since the selected date.
					var result = SQLUtils.GetAdvertisementsStatus(AdvertId, dtpSinceDate.SelectedDate);

					TSChart.Palette = MakeTSChartPalette(result);
					int total = 0;
					result.ToList().ForEach(s =>
					{
						TSStatusColl.Add(new KeyValuePair<string, int>(s.Message, s.Count));
						total = total + s.Count;
					});

					TSChart.Title = $"Task sequence status ({total})";
					TSChart.Visibility = TSStatusColl.HasItems() ? Visibility.Visible : Visibility.Hidden;
					// The chart grid becomes visible only after the last chart is filled.
					ChartGrid.Visibility = Visibility.Visible;
				});

				this.Dispatcher.Invoke(() => { ArrangeCharts(); });
			});
		}

		/// <summary>
		/// Assigns grid columns so that charts with data sit leftmost, in the order Preflight,
		/// Assessment, Task sequence; empty charts shrink to zero width through
		/// Chart_IsVisibleChanged. Example: with only TS data, TS takes column 0 and the others
		/// take 1 and 2. The one combination not listed (only Assessment has data) keeps the
		/// previous columns. The pies are shown again at the end, after LoadStats hid them.
		/// </summary>
		private void ArrangeCharts()
		{
			if (LaunchStatusColl.HasItems() && AssesmentStatusColl.HasItems() && TSStatusColl.HasItems())
			{
				Grid.SetColumn(PreflightChart, 0);
				Grid.SetColumn(AssChart, 1);
				Grid.SetColumn(TSChart, 2);
			}
			else if (!LaunchStatusColl.HasItems() && AssesmentStatusColl.HasItems() && TSStatusColl.HasItems())
			{
				Grid.SetColumn(PreflightChart, 2);
				Grid.SetColumn(AssChart, 0);
				Grid.SetColumn(TSChart, 1);
			}
			else if (!LaunchStatusColl.HasItems() && !AssesmentStatusColl.HasItems() && TSStatusColl.HasItems())
			{
				Grid.SetColumn(PreflightChart, 1);
				Grid.SetColumn(AssChart, 2);
				Grid.SetColumn(TSChart, 0);
			}
			else if (!LaunchStatusColl.HasItems() && !AssesmentStatusColl.HasItems() && !TSStatusColl.HasItems())
			{
				Grid.SetColumn(PreflightChart, 0);
				Grid.SetColumn(AssChart, 1);
				Grid.SetColumn(TSChart, 2);
			}
			else if (LaunchStatusColl.HasItems() && !AssesmentStatusColl.HasItems() && !TSStatusColl.HasItems())
			{
				Grid.SetColumn(PreflightChart, 0);
				Grid.SetColumn(AssChart, 1);
				Grid.SetColumn(TSChart, 2);
			}
			else if (LaunchStatusColl.HasItems() && AssesmentStatusColl.HasItems() && !TSStatusColl.HasItems())
			{
				Grid.SetColumn(PreflightChart, 0);
				Grid.SetColumn(AssChart, 1);
				Grid.SetColumn(TSChart, 2);
			}
			else if (LaunchStatusColl.HasItems() && !AssesmentStatusColl.HasItems() && TSStatusColl.HasItems())
			{
				Grid.SetColumn(PreflightChart, 0);
				Grid.SetColumn(AssChart, 2);
				Grid.SetColumn(TSChart, 1);
			}

			PieLaunch.Visibility = Visibility.Visible;
			PieAssesment.Visibility = Visibility.Visible;
			PieTS.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Makes one style per item, in list order, because the chart takes palette entries by
		/// slice index. Any message outside the switch gets a null Background.
		/// </summary>
		private Collection<ResourceDictionary> MakeTSChartPalette(ObservableCollection<TSStatus> list)
		{
			var l = new Collection<ResourceDictionary>();
			foreach (var item in list)
			{
				var dictionary = new ResourceDictionary();
				var style = new Style(typeof(Control));
				LinearGradientBrush backgroundBrush = null;
				switch (item.Message)
				{
					case "Succeeded":
						backgroundBrush = GradientCol(Colors.Green.ToString(), true);
						break;
					case "Failed":
						backgroundBrush = GradientCol(Colors.Red.ToString(), true);
						break;
					case "Running":
						backgroundBrush = GradientCol(Colors.Yellow.ToString(), true);
						break;
					case "Accepted":
						backgroundBrush = GradientCol(Colors.Blue.ToString(), true);
						break;
					case "No Status":
						backgroundBrush = GradientCol(Colors.LightGray.ToString(), true);
						break;
				}
				style.Setters.Add(new Setter { Property = BackgroundProperty, Value = backgroundBrush });
				dictionary.Add("DataPointStyle", style);
				l.Add(dictionary);
			}
			return l;
		}

		/// <summary>
		/// Assessment results have only Succeeded and Failed colours; any other result gets a null
		/// brush.
		/// </summary>
		private Collection<ResourceDictionary> MakeAssementChartPalette(List<AssesmentStatus> list)
		{
			var l = new Collection<ResourceDictionary>();
			foreach (var item in list)
			{
				var dictionary = new ResourceDictionary();
				var style = new Style(typeof(Control));
				LinearGradientBrush backgroundBrush = null;
				switch (item.StatusMsg)
				{
					case "Succeeded":
						backgroundBrush = GradientCol(Colors.Green.ToString(), true);
						break;
					case "Failed":
						backgroundBrush = GradientCol(Colors.Red.ToString(), true);
						break;
				}
				style.Setters.Add(new Setter { Property = BackgroundProperty, Value = backgroundBrush });
				dictionary.Add("DataPointStyle", style);
				l.Add(dictionary);
			}
			return l;
		}

		/// <summary>
		/// Preflight results use Error rather than Failed for red, and plain grey for No Status.
		/// </summary>
		private Collection<ResourceDictionary> MakePreflightChartPalette(List<PreflightStatusCount> list)
		{
			var l = new Collection<ResourceDictionary>();
			foreach (var item in list)
			{
				var dictionary = new ResourceDictionary();
				var style = new Style(typeof(Control));
				LinearGradientBrush backgroundBrush = null;
				switch (item.Message)
				{
					case "Succeeded":
						backgroundBrush = GradientCol(Colors.Green.ToString(), true);
						break;
					case "Error":
						backgroundBrush = GradientCol(Colors.Red.ToString(), true);
						break;
					case "Retrying":
						backgroundBrush = GradientCol(Colors.Yellow.ToString(), true);
						break;
					case "No Status":
						backgroundBrush = GradientCol(Colors.Gray.ToString(), true);
						break;
				}
				style.Setters.Add(new Setter { Property = BackgroundProperty, Value = backgroundBrush });
				dictionary.Add("DataPointStyle", style);
				l.Add(dictionary);
			}
			return l;
		}

		/// <summary>
		/// Re-runs CustomFilterStatus on the computer list; the filter is attached when the list is
		/// bound.
		/// </summary>
		private void tbFilter_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (lbComputers.ItemsSource != null)
			{
				var view = CollectionViewSource.GetDefaultView(lbComputers.ItemsSource);
				view.Refresh();
			}
		}

		/// <summary>
		/// Disables the buttons and clears the selected computer before the early return, so with
		/// nothing selected no action can target a stale machine. For the chosen machine, each
		/// TSLaunchStatus message of the current advertisement becomes one row, newest first: Time,
		/// the JSON fields, SessionID and RecordID. Requires a selected advertisement.
		/// </summary>
		private void lbComputers_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			sSelectedComputer = string.Empty;
			btResetTSLaunch.IsEnabled = false;
			btRemoveTSLaunch.IsEnabled = false;
			btKillUpgbackground.IsEnabled = false;
			btClearHistory.IsEnabled = false;

			if (lbComputers.SelectedIndex == -1)
				return;

			var currentCursor = this.Cursor;
			this.Cursor = Cursors.Wait;

			if (!DropDownClosing)
				SQLUtils.UpdateTotalList(dtpSinceDate.SelectedDate);

			dgStatus.ItemsSource = null;
			var MachineName = lbComputers.SelectedItem as string;
			var AdvertId = (cmbAdvertisements.SelectedItem as Advertisement).AdvertisementId;

			var stats = new ObservableCollection<Dictionary<string, object>>();
			SQLUtils.TotalList.Where(x => x.MachineName.Equals(MachineName) && x.InsString1.Equals("TSLaunchStatus") && x.InsString10.Equals(AdvertId)).OrderByDescending(o => o.dt).ToList().ForEach(mess =>
			{
				// The JSON is split across InsString3 and InsString4 and rejoined before parsing.
				// Its keys must not be Time, SessionID or RecordID, since Dictionary.Add throws on
				// a repeated key.
				var temp = new Dictionary<string, object>();
				temp.Add("Time", mess.dt);

				//Take chunks from status message
				ConvertFromJsonString(mess.InsString3 + mess.InsString4).ToList().ForEach(x =>
				{
					temp.Add(x.Key, x.Value);
				});

				temp.Add("SessionID", mess.InsString2);
				// RecordID is the key cmDeleteRow_Click deletes by.
				temp.Add("RecordID", mess.RecordId);
				stats.Add(temp);
			}
			);

			dgStatus.ItemsSource = stats;

			sSelectedComputer = MachineName;
			btResetTSLaunch.ToolTip = TooltipRun + sSelectedComputer;
			btRemoveTSLaunch.ToolTip = TooltipRemove + sSelectedComputer;
			btKillUpgbackground.ToolTip = TooltipKillUPG + sSelectedComputer;
			btClearHistory.ToolTip = TooltipClearHist + sSelectedComputer;

			btResetTSLaunch.IsEnabled = true;
			btRemoveTSLaunch.IsEnabled = true;
			btKillUpgbackground.IsEnabled = true;
			btClearHistory.IsEnabled = true;

			this.Cursor = currentCursor;
		}

		/// <summary>
		/// Parses UTF-8 JSON text into a string dictionary with DataContractJsonSerializer;
		/// malformed text throws out of ReadObject to the caller.
		/// </summary>
		private Dictionary<string, string> ConvertFromJsonString(string json)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();

			var ser = new DataContractJsonSerializer(settings.GetType());

			var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));

			var ret = ser.ReadObject(ms) as Dictionary<string, string>;
			ms.Close();

			return ret;
		}

		/// <summary>
		/// Shows the log lines that share the selected row's SessionID, newest first, with trailing
		/// line breaks trimmed. Columns are made from the first row's keys and bound with indexer
		/// paths such as [Time], because the rows are dictionaries.
		/// </summary>
		private void dgStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			dgLog.ItemsSource = null;
			dgLog.Columns.Clear();

			if (dgStatus.SelectedIndex == -1)
				return;

			var currentCursor = this.Cursor;
			this.Cursor = Cursors.Wait;

			if (!DropDownClosing)
				SQLUtils.UpdateTotalList(dtpSinceDate.SelectedDate);

			var item = dgStatus.SelectedItem as Dictionary<string, object>;

			var stats = new ObservableCollection<Dictionary<string, object>>();

			var LogEntries = SQLUtils.TotalList.Where(x => x.InsString2.Equals(item["SessionID"]) && x.InsString1.Equals("TSLaunchLog"));
			if (LogEntries == null)
				return;

			LogEntries.OrderByDescending(o => o.dt).ToList().ForEach(mess =>
			{
				var temp = new Dictionary<string, object>();
				temp.Add("Time", mess.dt);
				temp.Add("Log text", mess.InsString3.TrimEnd('\n', '\r'));
				stats.Add(temp);
			}
			);

			if (stats.Count > 0)
				stats[0].Keys.ToList().ForEach(cn =>
				{
					dgLog.Columns.Add(new DataGridTextColumn() { Header = cn, Binding = new Binding("[" + cn + "]") });
				});

			dgLog.ItemsSource = stats;
			this.Cursor = currentCursor;
		}

		/// <summary>
		/// Fills the all-machines grid with each machine's newest TSLaunchStatus message for the
		/// advertisement, the most recent machine first. Index 0 of the advertisement list counts
		/// as no selection here, as in the other handlers. The body is queued to the UI thread, so
		/// it runs after the current handler returns.
		/// </summary>
		private void LoadSummaryData()
		{
			dgAllStatus.ItemsSource = null;

			if (cmbAdvertisements.SelectedIndex < 1)
				return;

			_ = Task.Factory.StartNew(() =>
			   {
				   this.Dispatcher.Invoke(
				   () =>
				   {
					   var AdvertId = (cmbAdvertisements.SelectedItem as Advertisement).AdvertisementId;

					   if (!DropDownClosing)
						   SQLUtils.UpdateTotalList(dtpSinceDate.SelectedDate);

					   var stats = new ObservableCollection<Dictionary<string, object>>();
					   SQLUtils.TotalList
							.Where(x => x.InsString1.Equals("TSLaunchStatus") && x.InsString10.Equals(AdvertId))
							.GroupBy(m => m.MachineName)
							.Select(y => y.OrderBy(z => z.dt).LastOrDefault())
							.ToList().OrderByDescending(o => o.dt).ToList()
							.ForEach(mess =>
						 {
							 var temp = new Dictionary<string, object>();
							 temp.Add("MachineName", mess.MachineName);
							 temp.Add("Time", mess.dt);
							 ConvertFromJsonString(mess.InsString3 + mess.InsString4).ToList().ForEach(x =>
							 {
								 temp.Add(x.Key, x.Value);
							 });
							 temp.Add("SessionID", mess.InsString2);
							 stats.Add(temp);

						 }
						 );

					   dgAllStatus.ItemsSource = stats;
				   });
			   });
		}

		/// <summary>
		/// Runs the same log lookup as dgStatus_SelectionChanged for the summary grid, writing into
		/// the shared _stats. Rows that fail to build are skipped rather than stopping the load.
		/// </summary>
		private void dgAllStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			dgAllLog.ItemsSource = null;
			dgAllLog.Columns.Clear();
			_stats.Clear();

			if (dgAllStatus.SelectedIndex == -1)
				return;

			var currentCursor = this.Cursor;
			this.Cursor = Cursors.Wait;

			var item = dgAllStatus.SelectedItem as Dictionary<string, object>;

			if (!DropDownClosing)
				SQLUtils.UpdateTotalList(dtpSinceDate.SelectedDate);

			try
			{

				var LogEntries = SQLUtils.TotalList.Where(x => x.InsString2.Equals(item["SessionID"]) && x.InsString1.Equals("TSLaunchLog"));
				if (LogEntries == null)
					return;

				LogEntries.OrderByDescending(o => o.dt).ToList().ForEach(mess =>
				{
					try
					{
						var temp = new Dictionary<string, object>();
						temp.Add("Time", mess?.dt);

						temp.Add("Log text", mess.InsString3?.TrimEnd('\n', '\r'));
						_stats.Add(temp);
					}
					catch
					{ }
				}
				);
			}
			catch
			{ }

			if (_stats.Count > 0)
				_stats[0].Keys.ToList().ForEach(cn =>
				{
					try
					{
						dgAllLog.Columns.Add(new DataGridTextColumn() { Header = cn, Binding = new Binding("[" + cn + "]") });
					}
					catch
					{ }
				});
			dgAllLog.ItemsSource = _stats;
			this.Cursor = currentCursor;
		}

		/// <summary>
		/// Needs the scripts feature. After a click the button stays disabled until another
		/// computer is selected. A true result from RunScriptOnClient means the script awaits a
		/// second approval.
		/// </summary>
		private void btResetTSLaunch_Click(object sender, RoutedEventArgs e)
		{
			if (!IsScriptsAvailable)
			{
				MessageBox.Show("To use this functionality update feature 'Create and run scripts' must be enabled.", "Script missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			btResetTSLaunch.IsEnabled = false;
			if (!string.IsNullOrEmpty(sSelectedComputer))
				if (MessageBox.Show("This will immediately rerun TSLaunch on the client, press OK to proceed.", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
					if (CMUtils.RunScriptOnClient(sccm, sSelectedComputer, CMUtils.ScriptType.Reset) == true)
						MessageBox.Show("This script has to be approved by a second administrator before it can be run. (New from CM 1810)", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		/// <summary>
		/// Same flow as the reset button, running the Remove script.
		/// </summary>
		private void btRemoveTSLaunch_Click(object sender, RoutedEventArgs e)
		{
			if (!IsScriptsAvailable)
			{
				MessageBox.Show("To use this functionality update feature 'Create and run scripts' must be enabled.", "Script missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			btRemoveTSLaunch.IsEnabled = false;
			if (!string.IsNullOrEmpty(sSelectedComputer))
				if (MessageBox.Show("This will end all attemps to schedule an Operating system upgrade, press OK to proceed.", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
					if (CMUtils.RunScriptOnClient(sccm, sSelectedComputer, CMUtils.ScriptType.Remove) == true)
						MessageBox.Show("This script has to be approved by a second administrator before it can be run. (New from CM 1810)", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		/// <summary>
		/// Deletes all TSLaunch messages of the selected computer on the server. It then drops that
		/// machine's rows from the cached TotalList with a case-insensitive name match, so the
		/// reload that follows does not show them. Nothing local changes when the server reports 0.
		/// </summary>
		private void btClearHistory_Click(object sender, RoutedEventArgs e)
		{
			btClearHistory.IsEnabled = false;
			int RecordsDeleted = 0;
			if (MessageBox.Show("This will delete all status messages recieved from computer " + sSelectedComputer + ", press OK to proceed.\n\nThis could take a while!", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
			{
				RecordsDeleted = CMUtils.DeleteStatusHistory(sccm, sSelectedComputer);

				if (RecordsDeleted > 0)
				{
					SQLUtils.TotalList.RemoveAll(x => x.MachineName.ToUpper().Equals(sSelectedComputer.ToUpper()));
					MessageBox.Show($"Found and deleted {RecordsDeleted} status messages, press OK to proceed ", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
					cmbAdvertisements_DropDownClosed(this, null);
				}
			}
		}

		/// <summary>
		/// Context-menu delete. With one status row left, the computer's whole history is deleted;
		/// otherwise only the selected record is deleted by RecordID. After a single-record reload,
		/// the computer list is reselected by its old index. Any failure is swallowed.
		/// </summary>
		private void cmDeleteRow_Click(object sender, RoutedEventArgs e)
		{
			if (dgStatus.SelectedIndex == -1)
				return;

			var CompSelectedIndex = lbComputers.SelectedIndex;

			try
			{
				if (dgStatus.Items.Count == 1)
				{
					if (CMUtils.DeleteStatusHistory(sccm, sSelectedComputer) > 0)
					{
						SQLUtils.TotalList.RemoveAll(x => x.MachineName.ToUpper().Equals(sSelectedComputer.ToUpper()));
						cmbAdvertisements_DropDownClosed(this, null);
					}
				}
				else
				{
					var item = dgStatus.SelectedItem as Dictionary<string, object>;
					var id = Convert.ToInt64(item["RecordID"]);
					if (CMUtils.DeleteSingleStatus(sccm, id) > 0)
					{
						SQLUtils.TotalList.RemoveAll(x => x.RecordId == id);

						cmbAdvertisements_DropDownClosed(this, null);
						lbComputers.SelectedIndex = CompSelectedIndex;
					}
				}
			}
			catch { };
		}

		/// <summary>
		/// Same flow as the reset button, running the Kill UPGB script.
		/// </summary>
		private void btKillUpgbackground_Click(object sender, RoutedEventArgs e)
		{
			if (!IsScriptsAvailable)
			{
				MessageBox.Show("To use this functionality update feature 'Create and run scripts' must be enabled.", "Script missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			btKillUpgbackground.IsEnabled = false;
			if (!string.IsNullOrEmpty(sSelectedComputer))
				if (MessageBox.Show("This will uninstall UPGBackground (if present) from the selected computer, press OK to proceed ", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
					if (CMUtils.RunScriptOnClient(sccm, sSelectedComputer, CMUtils.ScriptType.KillUPG) == true)
						MessageBox.Show("This script has to be approved by a second administrator before it can be run. (New from CM 1810)", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		/// <summary>
		/// Replays the selection handler with null arguments, which it does not read.
		/// </summary>
		private void btRefreshSingleLog_Click(object sender, RoutedEventArgs e)
		{
			if (dgStatus.SelectedIndex == -1)
				return;
			dgStatus_SelectionChanged(this, null);
		}

		/// <summary>
		/// Reloads the whole advertisement, then reselects the computer at the same list index and
		/// rebuilds its rows.
		/// </summary>
		private void btRefreshSingleStatus_Click(object sender, RoutedEventArgs e)
		{
			var Index = lbComputers.SelectedIndex;
			cmbAdvertisements_DropDownClosed(this, null);

			if (Index == -1)
				return;
			try
			{
				lbComputers.SelectedIndex = Index;
				lbComputers_SelectionChanged(this, null);
			}
			catch
			{
			}
		}

		private void btRefreshAllStatus_Click(object sender, RoutedEventArgs e)
		{
			LoadSummaryData();
		}

		private void btRefreshAllLog_Click(object sender, RoutedEventArgs e)
		{
			if (dgAllStatus.SelectedIndex == -1)
				return;
			dgAllStatus_SelectionChanged(this, null);
		}

		/// <summary>
		/// Matches any run of non-digits, so IsTextAllowed accepts only digit strings; the empty
		/// string also passes.
		/// </summary>
		private static readonly Regex _regex = new Regex("[^0-9]+");
		private bool IsTextAllowed(string text)
		{
			return !_regex.IsMatch(text);
		}

		/// <summary>
		/// Caps typed input at five digits (minutes at two, below). Pasted text is checked only for
		/// digits, so tbHours_LostFocus still clamps the value.
		/// </summary>
		private void tbHours_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = !IsTextAllowed(e.Text) || (tbHours.Text.Length >= 5);
		}

		private void tbMinutes_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = !IsTextAllowed(e.Text) || (tbMinutes.Text.Length >= 2);
		}

		private void tbHours_Pasting(object sender, DataObjectPastingEventArgs e)
		{
			if (e.DataObject.GetDataPresent(typeof(String)))
			{
				String text = (String)e.DataObject.GetData(typeof(String));
				if (!IsTextAllowed(text))
				{
					e.CancelCommand();
				}
			}
			else
			{
				e.CancelCommand();
			}
		}

		/// <summary>
		/// Blocks space, which the PreviewTextInput digit check does not see.
		/// </summary>
		private void tbHours_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Space)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Normalises the hours box: empty text or more than five characters becomes 24, and a
		/// value below 1 becomes 1. Example: 0 becomes 1, and 48 stays.
		/// </summary>
		private void tbHours_LostFocus(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(tbHours.Text))
				tbHours.Text = "24";
			else if (tbHours.Text.Length > 5)
				tbHours.Text = "24";
			else if (Convert.ToInt32(tbHours.Text) < 1)
				tbHours.Text = "1";
			else if (Convert.ToInt64(tbHours.Text) > 99999)
				tbHours.Text = "99999";
		}

		/// <summary>
		/// Normalises the minutes box to 1..99; empty text, too many characters or 0 all become 1.
		/// The timer code calls it before converting, so Convert.ToInt32 gets valid text: 5 gives 5
		/// * 60 * 1000 = 300000 ms.
		/// </summary>
		private void tbMinutes_LostFocus(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(tbMinutes.Text))
				tbMinutes.Text = "1";
			else if (tbMinutes.Text.Length > 2)
				tbMinutes.Text = "1";
			else if (Convert.ToInt32(tbMinutes.Text) < 1)
				tbMinutes.Text = "1";
			else if (Convert.ToInt64(tbMinutes.Text) > 99)
				tbMinutes.Text = "1";
		}

		/// <summary>
		/// Filters the computer list, whose items are machine-name strings, by case-insensitive
		/// substring; an empty box passes every item.
		/// </summary>
		private bool CustomFilterStatus(object obj)
		{
			if (string.IsNullOrEmpty(tbFilter.Text))
				return true;
			else
				return obj.ToString().IndexOf(tbFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Applies the same match to the client list, whose items are Computer objects, on Name.
		/// </summary>
		private bool CustomFilterMonitor(object obj)
		{
			if (string.IsNullOrEmpty(tbFilterClients.Text))
				return true;
			else
				return (obj as Computer).Name.IndexOf(tbFilterClients.Text, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Loads execution steps for the chosen advertisement and client within the last tbHours
		/// hours, or 24 if the text does not parse. It then applies the errors-only filter and
		/// selects the first visible row.
		/// </summary>
		private void cmbClients_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			dgTSStatus.ItemsSource = null;
			tbActionOutput.Text = string.Empty;
			double hours = 24;

			var advert = string.Empty;
			var device = string.Empty;

			if (cmbAdvertisements.SelectedIndex < 1)
				return;

			try
			{
				advert = (cmbAdvertisements.SelectedItem as Advertisement).AdvertisementId;

				if (cmbClients.SelectedIndex >= 0)
				{
					Computer comp = cmbClients.SelectedItem as Computer;
					if (!comp.ResourceId.Equals("00000000"))
						device = comp.ResourceId;
				}

				hours = Convert.ToDouble(tbHours.Text);
			}
			catch
			{ }

			if (string.IsNullOrEmpty(advert))
				return;

			// Example: with 48 in tbHours, the start time is now minus 48 hours.
			dgTSStatus.ItemsSource = SQLUtils.GetTSExecStatus(advert, device, DateTime.Now.AddHours(-hours));

			var view = CollectionViewSource.GetDefaultView(dgTSStatus.ItemsSource) as CollectionView;
			view.Filter = StatusViewFilter;

			this.Dispatcher.Invoke(() =>
			  {
				  if (dgTSStatus.Items.Count > 0)
				  {
					  dgTSStatus.SelectedIndex = 0;
					  dgTSStatus.UpdateLayout();
					  dgTSStatus.ScrollIntoView(dgTSStatus.SelectedItem);
				  }
			  });
		}

		/// <summary>
		/// With only errors shown, rows whose ExitCode text is "0" or "3010" are hidden.
		/// </summary>
		private bool StatusViewFilter(object obj)
		{
			if (cbShowOnlyErrors.IsChecked == false)
				return true;
			else
				return !(obj as TSExecStatus).ExitCode.Equals("0") && !(obj as TSExecStatus).ExitCode.Equals("3010");
		}

		private void dgTSStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (dgTSStatus.SelectedIndex == -1)
				return;
			tbActionOutput.Text = (dgTSStatus.SelectedItem as TSExecStatus).ActionOutput;
		}

		/// <summary>
		/// Reloads the advertisement list and selects index 0, which the drop-down handler treats
		/// as no selection, so the screen ends up cleared.
		/// </summary>
		private void btRefreshTaskSequences_Click(object sender, RoutedEventArgs e)
		{
			var currentCursor = this.Cursor;
			this.Cursor = Cursors.Wait;

			ResetTSMonitoring();

			cmbAdvertisements.ItemsSource = null;
			cmbAdvertisements.ItemsSource = SQLUtils.GetAdvertisements();

			cmbAdvertisements.SelectedIndex = 0;

			cmbAdvertisements_DropDownClosed(this, null);
			this.Cursor = currentCursor;
		}

		private void ResetTSMonitoring()
		{
			cmbClients.ItemsSource = null;
			dgTSStatus.ItemsSource = null;
			tbActionOutput.Text = string.Empty;
		}

		/// <summary>
		/// Runs on a thread-pool thread, so all UI work goes through Dispatcher.Invoke. The timer
		/// is stopped first and restarted only after the refresh, so refreshes never overlap, and
		/// the new interval picks up any change to tbMinutes.
		/// </summary>
		private void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			RefreshTimer.Stop();

			Dispatcher.Invoke(new Action(() =>
			  {
				  btRefreshClients_Click(this, null);

				  tbMinutes_LostFocus(this, null);
				  RefreshTimer.Interval = Convert.ToInt32(tbMinutes.Text) * 60 * 1000;
				  RefreshTimer.Start();
			  }));
		}

		/// <summary>
		/// Reloads the client list for the advertisement and the tbHours window, reselects the
		/// previously chosen client by name, then reloads its steps. Errors, such as having no
		/// advertisement selected, are swallowed, and the step grid still refreshes.
		/// </summary>
		private void btRefreshClients_Click(object sender, RoutedEventArgs e)
		{
			double hours = 24;

			var advertId = string.Empty;
			var ActiveClient = string.Empty;
			try
			{
				advertId = (cmbAdvertisements.SelectedItem as Advertisement).AdvertisementId;
				hours = Convert.ToDouble(tbHours.Text);
				ActiveClient = (cmbClients.SelectedItem as Computer)?.Name;

				if (!string.IsNullOrEmpty(advertId))
				{
					var Clients = SQLUtils.GetClientsForTaskSequence(advertId, DateTime.Now.AddHours(-hours));
					cmbClients.ItemsSource = Clients;

					var view = CollectionViewSource.GetDefaultView(cmbClients.ItemsSource) as CollectionView;
					view.Filter = CustomFilterMonitor;

					cmbClients.SelectedItem = Clients.Where(x => x.Name.Equals(ActiveClient)).FirstOrDefault();
				}
			}
			catch
			{ }
			cmbClients_SelectionChanged(this, null);
		}

		private void cbShowOnlyErrors_Toggled(object sender, RoutedEventArgs e)
		{
			if (dgTSStatus.ItemsSource != null)
			{
				var view = CollectionViewSource.GetDefaultView(dgTSStatus.ItemsSource);
				view.Refresh();
			}
		}

		/// <summary>
		/// Starts auto refresh after normalising the minutes box.
		/// </summary>
		private void cbAutoRefresh_Checked(object sender, RoutedEventArgs e)
		{
			tbMinutes_LostFocus(this, null);

			RefreshTimer.Interval = Convert.ToInt32(tbMinutes.Text) * 60 * 1000;
			RefreshTimer.Start();
		}

		private void cbAutoRefresh_Unchecked(object sender, RoutedEventArgs e)
		{
			RefreshTimer.Stop();
		}

		/// <summary>
		/// Clears all charts, grids, filters and lists and disables the action buttons. Clearing
		/// ItemsSource can raise the selection handlers, which then see DropDownClosing and skip
		/// their cache refresh.
		/// </summary>
		private void ResetAll()
		{
			LaunchStatusColl.Clear();
			AssesmentStatusColl.Clear();
			TSStatusColl.Clear();

			PreflightChart.Visibility = Visibility.Hidden;
			AssChart.Visibility = Visibility.Hidden;
			TSChart.Visibility = Visibility.Hidden;
			ChartGrid.Visibility = Visibility.Hidden;

			//Reset main screen controls
			btResetTSLaunch.IsEnabled = false;
			btRemoveTSLaunch.IsEnabled = false;
			btKillUpgbackground.IsEnabled = false;
			btClearHistory.IsEnabled = false;
			dgStatus.ItemsSource = null;
			dgLog.ItemsSource = null;
			dgLog.Columns.Clear();
			dgAllStatus.ItemsSource = null;
			lbComputers.ItemsSource = null;
			tbFilter.Text = string.Empty;
			tbFilterClients.Text = string.Empty;
			dgTSStatus.ItemsSource = null;
			cmbClients.ItemsSource = null;
		}

		/// <summary>
		/// True until the first advertisement load after start-up or after a since-date change.
		/// That load builds TotalList from scratch; later loads only update it.
		/// </summary>
		private bool FirstLoad = true;
		/// <summary>
		/// Central reload after an advertisement is chosen; most refresh and delete actions also
		/// call it with null arguments. With an index below 1 it only resets the screen. Cache
		/// errors are swallowed. Charts and the summary are queued first, then the computer list
		/// and the client list, each running on the UI thread after this method returns.
		/// </summary>
		private void cmbAdvertisements_DropDownClosed(object sender, EventArgs e)
		{
			DropDownClosing = true;

			var currentCursor = this.Cursor;
			this.Cursor = Cursors.Wait;

			sSelectedComputer = string.Empty;
			ResetAll();

			if (cmbAdvertisements.SelectedIndex < 1)
			{
				this.Cursor = currentCursor;
				DropDownClosing = false;
				return;
			}

			// Fallback window used when tbHours cannot be parsed; the parsed value replaces it.
			double hours = 72;

			//Get Json info from status messages in sql db
			//Fill listboxes and graphs etc
			var advertId = string.Empty;

			try
			{
				advertId = (cmbAdvertisements.SelectedItem as Advertisement).AdvertisementId;
				hours = Convert.ToDouble(tbHours.Text);

				if (FirstLoad)
				{
					FirstLoad = false;
					SQLUtils.CreateTotalList();
				}
				else
					SQLUtils.UpdateTotalList(dtpSinceDate.SelectedDate);
			}

			catch
			{ }

			if (string.IsNullOrEmpty(advertId))
			{
				this.Cursor = currentCursor;
				DropDownClosing = false;
				return;
			}

			//Update client status overview graphs
			LoadStats();
			LoadSummaryData();

			//Fill client listbox with status messages 
			_ = Task.Factory.StartNew(() =>
				//Client status listbox
				this.Dispatcher.Invoke(() =>
				{
					// Yields the distinct machine names with a status message for this
					// advertisement, sorted by name.
					lbComputers.ItemsSource = SQLUtils.TotalList
									.Where(x => x.InsString1.Equals("TSLaunchStatus") && x.InsString10.Equals(advertId))
									.OrderBy(x => x.MachineName)
									.GroupBy(m => m.MachineName)
									.Select(y => y.OrderBy(z => z.MachineName).LastOrDefault().MachineName)
									.ToList();

					var view = CollectionViewSource.GetDefaultView(lbComputers.ItemsSource) as CollectionView;
					view.Filter = CustomFilterStatus;
				}
				));

			//Fill Task sequence monitoring with client names and clear activeoutput
			_ = Task.Factory.StartNew(() =>
			{
				this.Dispatcher.Invoke(() =>
				  {
					  cmbClients.ItemsSource = null;
					  tbActionOutput.Text = string.Empty;

					  var Clients = SQLUtils.GetClientsForTaskSequence(advertId, DateTime.Now.AddHours(-hours));
					  cmbClients.ItemsSource = Clients;

					  var view = CollectionViewSource.GetDefaultView(cmbClients.ItemsSource) as CollectionView;
					  view.Filter = CustomFilterMonitor;

					  // Selecting the first client triggers cmbClients_SelectionChanged, which
					  // loads its steps.
					  if (Clients.Count > 0)
						  cmbClients.SelectedIndex = 0;
				  });
			});

			this.Cursor = currentCursor;

			DropDownClosing = false;
		}

		/// <summary>
		/// Makes the chart's ChartArea and Legend template parts transparent; parts that are not
		/// found are skipped.
		/// </summary>
		private void Chart_Loaded(object sender, RoutedEventArgs e)
		{
			var edgePanel = VisualHelper.FindChild<System.Windows.Controls.DataVisualization.Charting.Primitives.EdgePanel>(sender as Chart, "ChartArea");
			if (edgePanel != null)
			{
				edgePanel.Children.OfType<Grid>().FirstOrDefault()?.SetValue(Grid.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
				edgePanel.Children.OfType<Border>().FirstOrDefault()?.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Colors.Transparent));
			}
			var legend = VisualHelper.FindChild<System.Windows.Controls.DataVisualization.Legend>(sender as Chart, "Legend");
			if (legend != null)
			{
				legend.SetValue(BackgroundProperty, new SolidColorBrush(Colors.Transparent));
				legend.SetValue(BorderBrushProperty, new SolidColorBrush(Colors.Transparent));
			}
		}

		/// <summary>
		/// A hidden chart gets width 0 and no minimum, so it takes no space; a shown one auto-sizes
		/// from a minimum of 200.
		/// </summary>
		private void Chart_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (sender is Chart c)
			{
				c.MinWidth = c.Visibility == Visibility.Hidden ? 0 : 200;
				c.Width = c.MinWidth == 0 ? 0 : double.NaN;
			}
		}

		/// <summary>
		/// Builds a top-to-bottom gradient from the given colour to light grey, or a flat colour
		/// when useGradient is false. BrushConverter parses the colour string, such as the
		/// #AARRGGBB text of Colors.Green.
		/// </summary>
		private LinearGradientBrush GradientCol(string color, bool useGradient)
		{
			SolidColorBrush dark = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
			LinearGradientBrush gradient = new LinearGradientBrush();
			gradient.StartPoint = new Point(.5, 0);
			gradient.EndPoint = new Point(.5, 1);

			GradientStop gradientStop = new GradientStop(dark.Color, 0.0);
			gradient.GradientStops.Add(gradientStop);

			if (useGradient)
				gradient.GradientStops.Add(new GradientStop(Colors.LightGray, 1.0));
			else
				gradient.GradientStops.Add(new GradientStop(dark.Color, 1.0));

			return gradient;
		}

		private void btRefreshStatistics_Click(object sender, RoutedEventArgs e)
		{
			if (cmbAdvertisements.SelectedIndex > 0)
				LoadStats();
		}

		/// <summary>
		/// Clamps a new since date, moves the first valid record and rebuilds the cache at once. It
		/// also sets FirstLoad, so the next advertisement load builds the cache again from scratch.
		/// </summary>
		private void dtpSinceDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			SetMinDate(sender);

			SQLUtils.SetFirstValidRecordId(dtpSinceDate.SelectedDate);

			SQLUtils.CreateTotalList();
			FirstLoad = true;
		}

		/// <summary>
		/// Replaces dates on or before the fixed minimum, or after today, with ten days ago;
		/// setting SelectedDate raises the date handler again with the new value. Unparsable text
		/// is ignored.
		/// </summary>
		private void SetMinDate(object sender)
		{
			if (sender is DatePicker d)
			{
				string min = "09/04/2018";

				if (string.IsNullOrEmpty(d.Text))
					return;

				var today = DateTime.Today;
				try
				{
					if (Convert.ToDateTime(d.Text) <= Convert.ToDateTime(min))
						d.SelectedDate = DateTime.Today.AddDays(-10);

					if (Convert.ToDateTime(d.Text) > today)
						d.SelectedDate = today.AddDays(-10);
				}
				catch
				{ };
			}
		}

		/// <summary>
		/// Re-filters the client list and selects its first visible entry.
		/// </summary>
		private void tbFilterClients_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (cmbClients.ItemsSource != null)
			{
				var view = CollectionViewSource.GetDefaultView(cmbClients.ItemsSource);
				view.Refresh();
				cmbClients.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Exports through the clipboard: selects every cell, copies with headers, reads the CSV
		/// format back and writes it as UTF-8. This replaces the clipboard contents and leaves the
		/// grid in single selection mode.
		/// </summary>
		private void ExportToExcelAndCsv(DataGrid dg, String filename)
		{
			dg.SelectionMode = DataGridSelectionMode.Extended;
			dg.SelectAllCells();
			dg.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;

			ApplicationCommands.Copy.Execute(null, dg);

			var csvText = (string)Clipboard.GetData(DataFormats.CommaSeparatedValue);

			dg.UnselectAllCells();
			dg.SelectionMode = DataGridSelectionMode.Single;

			File.WriteAllText(filename, csvText, System.Text.Encoding.UTF8);

			MessageBox.Show("Export to '" + filename + "' completed.", "TSLaunch export", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		/// <summary>
		/// Exports only the summary grid, as CSV.
		/// </summary>
		private void btExportSummaryToXls_Click(object sender, RoutedEventArgs e)
		{
			var saveAs = new SaveFileDialog();
			saveAs.Filter = "Comma-separated values (.csv) | *.csv";

			saveAs.AddExtension = true;
			bool? result = saveAs.ShowDialog();
			if (result == true)
				ExportToExcelAndCsv(dgAllStatus, saveAs.FileName);
		}

		/// <summary>
		/// Pressing Enter in the hours box refreshes the client list.
		/// </summary>
		private void tbHours_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				btRefreshClients_Click(this, null);
		}
	}
}
