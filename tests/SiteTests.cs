/*
 * Builds in-memory sites for the other test classes and checks CMUtils lookups and deletes against
 * them. Site seeds one SMS_Site with code XYZ and the given version. Query runs WQL through the
 * connection's query processor and collects the rows into a list. The tests cover building the
 * site database connection string, deciding whether scripts are available, and deleting status
 * messages by computer or by record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using UpgradeMonitor;
using Xunit;

// CMUtils and SQLUtils keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpgradeMonitor.Tests
{
    public class SiteTests
    {
        internal static WqlConnectionManager Site(string version)
        {
            var wql = new WqlConnectionManager();
            wql.AddInstance("SMS_Site", new Dictionary<string, object> { ["SiteCode"] = "XYZ", ["Version"] = version });
            return wql;
        }

        internal static List<IResultObject> Query(ConnectionManagerBase wql, string query)
        {
            // Cast is needed because IResultObject is a non-generic IEnumerable; ToList lets
            // callers count, index and enumerate the rows more than once.
            return wql.QueryProcessor.ExecuteQuery(query).Cast<IResultObject>().ToList();
        }

        [Theory]
        [InlineData(@"INST\CM_XYZ", @"Server='tcp:sql.site.test\INST,1450';Database='CM_XYZ';Trusted_Connection=True;MultipleActiveResultSets=True")]
        [InlineData("CM_XYZ", "Server='tcp:sql.site.test,1450';Database='CM_XYZ';Trusted_Connection=True;MultipleActiveResultSets=True")]
        public void SiteDatabaseIsFoundFromTheSiteDefinition(string database, string connectionString)
        {
            var wql = Site("5.00.9040.1000");
            // Site ABC, with another server and port, is added first, so a lookup that ignored the
            // site code would pick the wrong row.
            wql.AddInstance("SMS_SCI_SiteDefinition", new Dictionary<string, object> { ["SiteCode"] = "ABC", ["SQLServerName"] = "other.site.test", ["SQLDatabaseName"] = "CM_ABC" },
                new Dictionary<string, Dictionary<string, object>> { ["SQLServicePort"] = new Dictionary<string, object> { ["Value"] = 1433 } });
            wql.AddInstance("SMS_SCI_SiteDefinition", new Dictionary<string, object> { ["SiteCode"] = "XYZ", ["SQLServerName"] = "sql.site.test", ["SQLDatabaseName"] = database },
                new Dictionary<string, Dictionary<string, object>> { ["SQLServicePort"] = new Dictionary<string, object> { ["Value"] = 1450 } });

            // An unknown site code gives null rather than throwing.
            Assert.Null(CMUtils.GetSqlConnection(wql, "QQQ"));
            // The expected strings show how the value is built: tcp: plus the server, then any
            // instance part of the database name, then a comma and the SQLServicePort value;
            // INST\CM_XYZ gives Server tcp:sql.site.test\INST,1450 and Database CM_XYZ.
            SQLUtils.SetSqlConnectionString(CMUtils.GetSqlConnection(wql, "XYZ"));

            // The result sits in a private static field read by reflection, so renaming
            // sSqlConnectionString breaks this test; that static state is also why parallel test
            // runs are disabled.
            var field = typeof(SQLUtils).GetField("sSqlConnectionString", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(connectionString, field.GetValue(null));
        }

        [Theory]
        [InlineData("5.00.9040.1000", null, true)]
        [InlineData("5.00.8790.1000", "1", true)]
        [InlineData("5.00.8790.1000", "0", false)]
        public void ScriptsAreAvailableFrom2010OrWhenTheFeatureIsOn(string version, string featureStatus, bool available)
        {
            var wql = Site(version);
            // A row with another guid and Status "1" is always present, so only the row matching
            // the named FeatureGuid may decide.
            wql.AddInstance("SMS_CM_UpdateFeatures", new Dictionary<string, object> { ["FeatureGuid"] = "00000000-0000-0000-0000-000000000000", ["Status"] = "1" });
            if (featureStatus != null)
                wql.AddInstance("SMS_CM_UpdateFeatures", new Dictionary<string, object> { ["FeatureGuid"] = "566F8720-F415-4E10-9A51-CDE682BA2B2E", ["Status"] = featureStatus });

            // At 5.00.9040 scripts are available with no feature row; at 5.00.8790 the named
            // feature's Status decides, "1" giving true and "0" false.
            Assert.Equal(available, CMUtils.IsScriptsAvailable(wql));
        }

        [Fact]
        public void StatusHistoryIsDeletedForOneComputerOrOneRecord()
        {
            var wql = Site("5.00.9040.1000");
            void Message(long id, string machine, string component, string insString1) =>
                wql.AddInstance("SMS_StatMsgWithInsStrings", new Dictionary<string, object> { ["RecordID"] = id, ["MachineName"] = machine, ["Component"] = component, ["InsString1"] = insString1 });
            Message(1, "PC1", "Generic Component Source", "TSLaunchStatus");
            Message(2, "PC1", "Generic Component Source", "TSLaunchLog");
            Message(3, "PC1", "SMS_Executive", "TSLaunchStatus");
            Message(4, "PC1", "Generic Component Source", "Other");
            Message(5, "PC2", "Generic Component Source", "TSLaunchStatus");
            // A machine name with a quote and a backslash checks that such names still select
            // exactly their own record.
            Message(6, @"O'Brien\PC", "Generic Component Source", "TSLaunchStatus");
            Message(7, "PC2", "Generic Component Source", "TSLaunchLog");

            // PC1 loses only records 1 and 2: record 3 has another Component and record 4 another
            // InsString1, so machine, component and insertion string must all match.
            Assert.Equal(2, CMUtils.DeleteStatusHistory(wql, "PC1"));
            Assert.Equal(1, CMUtils.DeleteStatusHistory(wql, @"O'Brien\PC"));
            // Deleting by RecordID removes just record 5 and leaves PC2's record 7, which shares
            // its machine and component.
            Assert.Equal(1, CMUtils.DeleteSingleStatus(wql, 5));

            var left = Query(wql, "SELECT * FROM SMS_StatMsgWithInsStrings").Select(m => m["RecordID"].IntegerValue);
            Assert.Equal(new[] { 3, 4, 7 }, left);
        }
    }
}
