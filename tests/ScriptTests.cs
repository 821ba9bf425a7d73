/*
 * Runs CMUtils script creation and remote running against an in-memory site from SiteTests.Site,
 * then reads the results back through WQL queries. The site version changes what is expected. On
 * the Before1810 site each script carries Author and Approver. On the later site those are absent,
 * and a script whose approval state was changed is not sent. Script fetches the single script with
 * a given name and fails the test on none or several.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Xunit;
using static UpgradeMonitor.Tests.SiteTests;

namespace UpgradeMonitor.Tests
{
    public class ScriptTests
    {
        private const string Before1810 = "5.00.8692.1000";

        private static IResultObject Script(ConnectionManagerBase wql, string name)
        {
            return Assert.Single(Query(wql, "SELECT * FROM SMS_Scripts WHERE ScriptName = '" + name + "'"));
        }

        [Theory]
        [InlineData(Before1810, true)]
        [InlineData("5.00.8740.1000", false)]
        public void AllScriptsAreCreatedOnceAndApproved(string version, bool namesAuthor)
        {
            var wql = Site(version);
            // Calling it twice tests that creation is idempotent: the count of three below would
            // be six if the second call added copies.
            CMUtils.CreateAllScripts(wql);
            CMUtils.CreateAllScripts(wql);

            Assert.Equal(3, Query(wql, "SELECT * FROM SMS_Scripts").Count);
            foreach (var (name, file) in new[] { ("TSLaunch - Reset", "ResetTSLaunch.ps1"), ("TSLaunch - Remove", "RemoveTSLaunch.ps1"), ("TSLaunch - Kill UPGB", "UninstallUPGBackground.ps1") })
            {
                var script = Script(wql, name);
                // Script holds base64 of UTF-16 LE text, as Helper.ToByteArray produces, so the
                // decoded text must equal the .ps1 file read from src.
                Assert.Equal(File.ReadAllText(ConsoleTests.SourcePath(file)), Encoding.Unicode.GetString(Convert.FromBase64String(script["Script"].StringValue)));
                Assert.Equal(3, script["ApprovalState"].IntegerValue);
                // A null from Record.Exception means reading the property threw nothing; the
                // Before1810 row expects both properties readable and the later version expects
                // both reads to throw.
                Assert.Equal(namesAuthor, Record.Exception(() => script["Author"]) == null);
                Assert.Equal(namesAuthor, Record.Exception(() => script["Approver"]) == null);
            }
        }

        [Fact]
        public void ScriptRunsOnAKnownComputerOnly()
        {
            var wql = Site(Before1810);
            wql.AddInstance("SMS_R_System", new Dictionary<string, object> { ["Name"] = "PC2", ["ResourceID"] = 16777221 });
            wql.AddInstance("SMS_R_System", new Dictionary<string, object> { ["Name"] = "PC1", ["ResourceID"] = 16777220 });
            CMUtils.CreateAllScripts(wql);

            Assert.False(CMUtils.RunScriptOnClient(wql, "PC9", CMUtils.ScriptType.Remove));
            Assert.Empty(Query(wql, "SELECT * FROM SMS_ClientOperation"));

            // On this version a known computer still returns false, yet one operation is created,
            // so the return value alone does not tell whether a script was sent.
            Assert.False(CMUtils.RunScriptOnClient(wql, "PC1", CMUtils.ScriptType.Remove));
            var operation = Assert.Single(Query(wql, "SELECT * FROM SMS_ClientOperation"));
            Assert.Equal((int)ClientActionType.RunScript, operation["Type"].IntegerValue);
            // The target is PC1's ResourceID as a string; PC2 was added first, so a lookup that
            // took the first system would fail here.
            Assert.Equal("16777220", operation["TargetResourceIDs"].StringValue);
            // Param is base64 of UTF-8 text that names the script's guid, version 1 and hash, each
            // compared with the stored script.
            var command = Encoding.UTF8.GetString(Convert.FromBase64String(operation["Param"].StringValue));
            var script = Script(wql, "TSLaunch - Remove");
            Assert.Contains("ScriptGuid='" + script["ScriptGuid"].StringValue + "'", command);
            Assert.Contains("<ScriptVersion>1</ScriptVersion>", command);
            Assert.Contains(">" + script["ScriptHash"].StringValue + "</ScriptHash>", command);
        }

        [Fact]
        public void UnapprovedScriptIsNotSentFrom1810()
        {
            var wql = Site("5.00.8740.1000");
            wql.AddInstance("SMS_R_System", new Dictionary<string, object> { ["Name"] = "PC1", ["ResourceID"] = 16777220 });
            CMUtils.CreateAllScripts(wql);
            Script(wql, "TSLaunch - Reset").ExecuteMethod("UpdateApprovalState", new Dictionary<string, object> { ["ApprovalState"] = 0 });

            // Here RunScriptOnClient returns true while creating no operation, the reverse of the
            // false-with-operation result seen on Before1810.
            Assert.True(CMUtils.RunScriptOnClient(wql, "PC1", CMUtils.ScriptType.Reset));
            Assert.Empty(Query(wql, "SELECT * FROM SMS_ClientOperation"));
        }
    }
}
