/*
 * Wraps the Configuration Manager WMI provider calls the monitor needs: finding the site database,
 * finding a device's resource ID, deleting status messages and managing three run-script entries
 * that act on clients. CreateAllScripts must run before the scripts are used. It sets the shared
 * IsCM1810 flag, then creates and approves any of the three scripts that are missing, each built
 * from a PowerShell file embedded in the assembly. RunScriptOnClient later looks a script up by
 * its fixed name and sends it to one device as a client operation carrying a Base64 XML
 * descriptor. Most methods catch every exception and return a neutral value (false, null, empty or
 * 0) instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System.Globalization;

namespace UpgradeMonitor
{
    internal static class CMUtils
    {
        /// <summary>
        /// Shared by all callers and false until CreateAllScripts sets it. When it is true, scripts
        /// are created without Author and approved without Approver, and RunScriptOnClient treats
        /// an unapproved script as needing a second approval.
        /// </summary>
        private static bool IsCM1810 = false;

        /// <summary>
        /// Prepares a value for a single-quoted WQL string literal. Backslashes are doubled first,
        /// then each quote gets a backslash, so O'Neil becomes O\'Neil; doubling first keeps the
        /// added escape backslashes from being doubled again. Null passes through as null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Returns true as soon as any site row reports a Version at or above Ver1810, compared
        /// part by part as a System.Version. No rows, an unparsable version or a failed query all
        /// give false.
        /// </summary>
        private static bool Is1810(ConnectionManagerBase wql)
        {
            Version Ver1810 = new Version("5.00.8740.1000");
            try
            {
                 var query = "SELECT * FROM SMS_Site";
                foreach (IResultObject site in wql.QueryProcessor.ExecuteQuery(query))
                {
                    Version curSiteVersion = new Version(site["Version"].StringValue);
                    if (curSiteVersion.CompareTo(Ver1810) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Runs the same test as Is1810 against the Ver2010 threshold; IsScriptsAvailable uses it
        /// to skip the feature lookup.
        /// </summary>
        private static bool Is2010(ConnectionManagerBase wql)
        {
            Version Ver2010 = new Version("5.00.9040.1000");
            try
            {
                var query = "SELECT * FROM SMS_Site";
                foreach (IResultObject site in wql.QueryProcessor.ExecuteQuery(query))
                {
                    Version curSiteVersion = new Version(site["Version"].StringValue);
                    if (curSiteVersion.CompareTo(Ver2010) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the SQL server, database and port for the given site from its site definition and
        /// returns the first row found; the port comes from the embedded SQLServicePort property.
        /// Returns null when no row matches or when any query or property read throws.
        /// </summary>
        public static DBConnection GetSqlConnection(ConnectionManagerBase wql, string sitecode)
        {
            try
            {
                var query = "SELECT * FROM SMS_SCI_SiteDefinition Where SiteCode = '" + EscapeWql(sitecode) + "'";
                foreach (IResultObject site in wql.QueryProcessor.ExecuteQuery(query))
                {
                    if(site != null)
                    {
                        return new DBConnection { ServerName = site["SQLServerName"].StringValue, DatabaseName = site["SQLDatabaseName"].StringValue, Port = site.EmbeddedProperties["SQLServicePort"]["Value"].StringValue };
                    }
                }
            }
            catch
            {
            }
            return null;

        }

        /// <summary>
        /// Returns the ResourceID of the first device whose Name matches, as text, or an empty
        /// string when none matches or the query fails.
        /// </summary>
        private static string GetResourceIdByName(ConnectionManagerBase wql, string ComputerName)
        {
            string ResourceId = string.Empty;
            try
            {
                var query = "SELECT ResourceID FROM SMS_R_System Where Name = '" + EscapeWql(ComputerName) + "'";
                foreach (IResultObject resource in wql.QueryProcessor.ExecuteQuery(query))
                {
                    ResourceId = resource["ResourceID"].StringValue;
                    break;
                }
            }
            catch
            {
            }
            return ResourceId;
        }

        /// <summary>
        /// Deletes, in one server-side call, every status message from the named machine whose
        /// component is the generic source and whose first insertion string starts with TSLaunch,
        /// so status, assessment and log messages all go. Returns the method's ReturnValue, which
        /// callers treat as the count of deleted records, or 0 on failure.
        /// </summary>
        public static int DeleteStatusHistory(ConnectionManagerBase wql, string CmpName)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                
                parameters.Add("WQLSelect", "SELECT * FROM SMS_StatMsgWithInsStrings WHERE Component = 'Generic Component Source' AND InsString1 LIKE 'TSLaunch%' AND MachineName = '" + EscapeWql(CmpName) + "'");
                return wql.ExecuteMethod("SMS_StatusMessage","DeleteByQuery", parameters)["ReturnValue"].IntegerValue;
            }
            catch
            {

            }
            return 0;
        }

        /// <summary>
        /// Deletes one status message by record ID, passing it as a one-element RecordIDs array.
        /// Returns ReturnValue, or 0 after appending the exception message to a log file.
        /// </summary>
        public static int DeleteSingleStatus(ConnectionManagerBase wql, long id)
        {
            try
            {
                var ids = new List<long>();
                ids.Add(id);

                var parameters = new Dictionary<string, object>();                
                parameters.Add("RecordIDs", ids.ToArray());
                return wql.ExecuteMethod("SMS_StatusMessage", "DeleteByID", parameters)["ReturnValue"].IntegerValue;
            }
            catch(Exception ex)
            {
                File.AppendAllText(@"c:\temp\DeleteSingleStatus.log", ex.Message + Environment.NewLine);
            }
            return 0;
        }

        /// <summary>
        /// Scripts count as available when a site is at or above the Ver2010 threshold. Otherwise
        /// the update feature with scriptGUID must exist with Status "1". Only the first matching
        /// feature row is read, and a failed query gives false.
        /// </summary>
        public static bool IsScriptsAvailable(ConnectionManagerBase wql)
        {
            if (Is2010(wql))
                return true;

            const string scriptGUID = "566F8720-F415-4E10-9A51-CDE682BA2B2E";
            bool enabled = false;
            try
            {
                var query = "SELECT * FROM SMS_CM_UpdateFeatures WHERE FeatureGuid = '" + scriptGUID + "'";
                foreach (IResultObject feature in wql.QueryProcessor.ExecuteQuery(query))
                {
                    enabled = "1".Equals(feature["Status"].StringValue);
                    break;
                }
            }
            catch
            {
            }
            return enabled;
        }

        /// <summary>
        /// Returns the first script whose ScriptName matches exactly, or null when none exists or
        /// the query fails. The three fixed names are the only keys used to find the scripts later.
        /// </summary>
        private static IResultObject GetScriptFromWmi(ConnectionManagerBase wql,string Name)
        {
            try
            {
                var query = "SELECT * FROM SMS_Scripts Where ScriptName = '" + EscapeWql(Name) + "'";
                foreach (IResultObject script in wql.QueryProcessor.ExecuteQuery(query))
                {
                    return script;
                }
            }
            catch 
            {
            }
            return null;
        }

        /// <summary>
        /// Registers the Reset script with the embedded file as Base64, a fresh upper-case GUID,
        /// version 1 and no parameters. Returns false if reading the resource or the CreateScripts
        /// call throws. The Remove and Kill UPGB variants below differ only in name and embedded
        /// file.
        /// </summary>
        private static bool CreateScriptResetTSLaunch(ConnectionManagerBase wql)
        {
            try
            {
                Dictionary<string, object> wmiParameters = new Dictionary<string, object>();
                wmiParameters.Add("ScriptName", "TSLaunch - Reset");
                wmiParameters.Add("Script", GetEncodedScript(ScriptType.Reset));
                wmiParameters.Add("ScriptGuid", System.Guid.NewGuid().ToString().ToUpper());
                wmiParameters.Add("ScriptType", 0);
                wmiParameters.Add("ScriptVersion", "1");
                wmiParameters.Add("ParamsDefinition", string.Empty);
                wmiParameters.Add("ParameterlistXML", string.Empty);

                if (!IsCM1810)
                {
                    var domain = Environment.UserDomainName;
                    var user = Environment.UserName;
                    wmiParameters.Add("Author", domain + "\\" + user);
                }
                wql.ExecuteMethod("SMS_Scripts", "CreateScripts", wmiParameters);
                return true;
            }
            catch
            {
            }
            return false;
        }

        private static bool CreateScriptRemoveTSLaunch(ConnectionManagerBase wql)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                parameters.Add("ScriptName", "TSLaunch - Remove");
                parameters.Add("Script", GetEncodedScript(ScriptType.Remove));
                parameters.Add("ScriptGuid", System.Guid.NewGuid().ToString().ToUpper());
                parameters.Add("ScriptType", 0);
                parameters.Add("ScriptVersion", "1");
                parameters.Add("ParamsDefinition", string.Empty);
                parameters.Add("ParameterlistXML", string.Empty);
                if (!IsCM1810)
                {
                    var domain = Environment.UserDomainName;
                    var user = Environment.UserName;
                    parameters.Add("Author", domain + "\\" + user);
                }
                wql.ExecuteMethod("SMS_Scripts", "CreateScripts", parameters);
                return true;
            }
            catch
            {
            }
            return false;
        }

        private static bool CreateScriptUninstallUPGBackground(ConnectionManagerBase wql)
        {
            try
            {
                Dictionary<string, object> wmiParameters = new Dictionary<string, object>();
                wmiParameters.Add("ScriptName", "TSLaunch - Kill UPGB");
                wmiParameters.Add("Script", GetEncodedScript(ScriptType.KillUPG));
                wmiParameters.Add("ScriptGuid", System.Guid.NewGuid().ToString().ToUpper());
                wmiParameters.Add("ScriptType", 0);
                wmiParameters.Add("ScriptVersion", "1");
                wmiParameters.Add("ParamsDefinition", string.Empty);
                wmiParameters.Add("ParameterlistXML", string.Empty);
                if (!IsCM1810)
                {
                    var domain = Environment.UserDomainName;
                    var user = Environment.UserName;
                    wmiParameters.Add("Author", domain + "\\" + user);
                }
                wql.ExecuteMethod("SMS_Scripts", "CreateScripts", wmiParameters);
                return true;
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Creates and approves each script only if no script with that name exists yet, so
        /// repeated calls do not duplicate them. IsCM1810 is set first because the create and
        /// approve calls read it. A failed create leaves the name absent, so ApproveScript finds
        /// nothing and the next call tries again.
        /// </summary>
        public static void CreateAllScripts(ConnectionManagerBase wql)
        {
            IsCM1810 = Is1810(wql);
            if (GetScriptFromWmi(wql, "TSLaunch - Reset") == null)
            {
                CreateScriptResetTSLaunch(wql);
                ApproveScript(wql, "TSLaunch - Reset");
            }

            if (GetScriptFromWmi(wql, "TSLaunch - Remove") == null)
            {
                CreateScriptRemoveTSLaunch(wql);
                ApproveScript(wql, "TSLaunch - Remove");
            }
            if (GetScriptFromWmi(wql, "TSLaunch - Kill UPGB") == null)
            {
                CreateScriptUninstallUPGBackground(wql);
                ApproveScript(wql, "TSLaunch - Kill UPGB");
            }
        }

        /// <summary>
        /// Moves the named script to ApprovalState 3 unless it is already there, ignoring a missing
        /// script or any failure. The call runs on the script object fetched by name, so it must
        /// follow a completed create.
        /// </summary>
        private static void ApproveScript(ConnectionManagerBase wql,string ScriptName)
        {
            try
            {
                IResultObject script = GetScriptFromWmi(wql, ScriptName);
                if (script == null)
                    return;

                if (script["ApprovalState"].IntegerValue != 3)
                {
                    var parameters = new Dictionary<string, object>();
                    parameters.Add("ApprovalState", 3); //approved
                    parameters.Add("Comment", "Used by TSLaunch status extension.");

                    if (!IsCM1810)
                    {
                        var domain = Environment.UserDomainName;
                        var user = Environment.UserName;

                        parameters.Add("Approver", domain + "\\" + user);
                    }
                    
                    script.ExecuteMethod("UpdateApprovalState", parameters);
                }
            }
            catch
            {
            
            }
        }

        /// <summary>
        /// Starts the chosen script on one device found by ComputerName. Returns true only when the
        /// script exists but is unapproved and IsCM1810 is set, which the buttons answer with a
        /// second-approval notice. Every other path returns false, including a sent client
        /// operation. A missing script, an unknown device or an empty descriptor stop before
        /// anything is sent.
        /// </summary>
        public static bool RunScriptOnClient(ConnectionManagerBase wql,string ComputerName, ScriptType type)
        {
            IResultObject script = null;
            if (ScriptType.Reset == type)
                script = GetScriptFromWmi(wql, "TSLaunch - Reset");
            else if (ScriptType.Remove == type)
                script = GetScriptFromWmi(wql, "TSLaunch - Remove");
            else if (ScriptType.KillUPG == type)
                script = GetScriptFromWmi(wql, "TSLaunch - Kill UPGB");
            
            if (script == null)
                return false;

            if (script["ApprovalState"].IntegerValue != 3 && IsCM1810)
                return true;

            var targetResourceIds = new List<uint>();
            try
            {
                var ResourceId = GetResourceIdByName(wql, ComputerName);
                if(string.IsNullOrEmpty(ResourceId) )
                    return false;

                // The descriptor names the script by GUID, version and hash rather than carrying
                // its body.
                var param = GetEncodedCommand(script);
                if (string.IsNullOrEmpty(param))
                    return false;

                // The ResourceID text must parse as an unsigned 32-bit number; a failed conversion
                // or a failed client-operation call is swallowed by the catch below.
                targetResourceIds.Add(System.Convert.ToUInt32(ResourceId));
                var parameters = new Dictionary<string, object>();
                parameters.Add("Type", Microsoft.ConfigurationManagement.ManagementProvider.ClientActionType.RunScript);
                parameters.Add("Param", param);
                parameters.Add("TargetCollectionID", "SMS00001");
                parameters.Add("TargetResourceIDs", targetResourceIds.Distinct().ToArray());
                wql.ExecuteMethod("SMS_ClientOperation", "InitiateClientOperationEx", parameters);               
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Builds the ScriptContent XML from the script's GUID, version, type and hash, with an
        /// empty parameter list and an empty parameter-group hash. Returns it as Base64 of its
        /// UTF-8 bytes. Invariant culture keeps the formatting independent of the console's locale.
        /// </summary>
        private static string GetEncodedCommand(IResultObject Script)
        {
            string scriptGuid = Script["ScriptGuid"].StringValue;
            string scriptVersion = Script["ScriptVersion"].StringValue;
            string scriptType = Script["ScriptType"].StringValue;
            string scriptHash = Script["ScriptHash"].StringValue;
            string executeCommand = String.Format(
                CultureInfo.InvariantCulture,
           "<ScriptContent ScriptGuid='{0}'><ScriptVersion>{1}</ScriptVersion><ScriptType>{2}</ScriptType><ScriptHash ScriptHashAlg='SHA256'>{3}</ScriptHash>{4}<ParameterGroupHash ParameterHashAlg='SHA256'>{5}</ParameterGroupHash></ScriptContent>",
            scriptGuid,
            scriptVersion,
            scriptType,
            scriptHash,
            "<ScriptParameters></ScriptParameters>",
            string.Empty);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(executeCommand));
        }

        /// <summary>
        /// Selects one of the three scripts; each value maps to a fixed script name and an embedded
        /// .ps1 file.
        /// </summary>
        public enum ScriptType
        {
            Reset,
            Remove,
            KillUPG
        }

        /// <summary>
        /// Finds the one manifest resource whose name ends with the chosen file name and returns
        /// its text, passed through Helper.ToByteArray, as Base64. Single throws when zero or
        /// several resources match, which the Create methods catch and report as false.
        /// </summary>
        private static string GetEncodedScript(ScriptType type)
        {
            string ScriptName = string.Empty;
            string scriptData = string.Empty;
            switch(type)
            {
                case ScriptType.KillUPG:
                    ScriptName = "UninstallUPGBackground.ps1";
                    break;
                case ScriptType.Remove:
                    ScriptName = "RemoveTSLaunch.ps1";
                    break;
                case ScriptType.Reset:
                    ScriptName = "ResetTSLaunch.ps1";
                    break;
            }

            var resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(str => str.EndsWith(ScriptName));
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                scriptData = reader.ReadToEnd();
            }

            return Convert.ToBase64String(Helper.ToByteArray(scriptData));
        }
    }
}
