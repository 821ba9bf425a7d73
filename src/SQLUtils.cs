/*
 * Reads task sequence deployment data and status messages from SQL Server views and hands them to
 * the UI as lists and observable collections. SetSqlConnectionString must run first, because every
 * query opens its own connection from the stored string. The status-message feed keeps state
 * between calls: SetFirstValidRecordId picks a starting RecordID from a date, CreateTotalList
 * reloads TotalList from that record, and UpdateTotalList then appends only rows with a RecordId
 * above LastRecId. The other methods are one-shot queries that build and return new collections.
 * On a query error they show the message in a message box and return whatever they collected
 * before it.
 */
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace UpgradeMonitor
{
  static class SQLUtils
  {
    /// <summary>
    /// Empty until SetSqlConnectionString runs, so any earlier query fails when the connection
    /// opens and only shows the error.
    /// </summary>
    private static string sSqlConnectionString = string.Empty;
    /// <summary>
    /// Lower bound for CreateTotalList; 0 when no date has been set, nothing matched or the lookup
    /// failed, so the load then starts from the lowest RecordID.
    /// </summary>
    private static long FirstValidRecordId = 0;
    /// <summary>
    /// Shared feed cleared by CreateTotalList and appended and pruned by UpdateTotalList; callers
    /// read it directly.
    /// </summary>
    public static List<StatMsgWithInsStrings> TotalList = new List<StatMsgWithInsStrings>();
    /// <summary>
    /// Highest RecordId added so far. Starting at long.MaxValue means UpdateTotalList finds no rows
    /// until CreateTotalList has reset it.
    /// </summary>
    private static long LastRecId = long.MaxValue;
    /// <summary>
    /// Throttle stamp for UpdateTotalList; it starts at type initialisation, so an update in the
    /// first two seconds after that does nothing.
    /// </summary>
    private static DateTime LastUpdateTime = DateTime.Now;

    /// <summary>
    /// A database name holding a backslash carries the instance: ServerName "sql01", DatabaseName
    /// "INST\CM_ABC", Port 1433 gives Server='tcp:sql01\INST,1433';Database='CM_ABC'. Without a
    /// backslash the name is used as is; segments after the second are dropped.
    /// </summary>
    public static void SetSqlConnectionString(DBConnection con)
    {
      string ServerName = con.ServerName;
      string DatabaseName = con.DatabaseName;
      string InstanceName = DatabaseName.Contains(@"\") ? DatabaseName.Split('\\')[0] : string.Empty;
      DatabaseName = DatabaseName.Contains(@"\") ? DatabaseName.Split('\\')[1] : DatabaseName;
      ServerName = string.IsNullOrEmpty(InstanceName) ? ServerName : ServerName + @"\" + InstanceName;

      // Uses Windows integrated authentication; the values are joined straight into the string.
      sSqlConnectionString = "Server='tcp:" + ServerName + "," + con.Port + "';Database='" + DatabaseName + "';Trusted_Connection=True;MultipleActiveResultSets=True";
    }

    public static void CreateTotalList()
    {
      // FirstValidRecordId is a long, so formatting it into the SQL text yields only digits.
      string WhereCondition = string.Format("(M.RecordID >= {0}) AND ", FirstValidRecordId);

      TotalList.Clear();
      // Reset to the start so that, if no row is read, the next UpdateTotalList asks for RecordId
      // greater than FirstValidRecordId.
      LastRecId = FirstValidRecordId;
      try
      {
        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          // Ordering by RecordId leaves LastRecId at the highest value once the reader has
          // finished.
          using (SqlCommand com = new SqlCommand("SELECT M.MachineName, M.InsString1, M.InsString2, M.InsString3, M.InsString4, M.InsString5, M.InsString10, M.Time, M.RecordId " + "FROM v_StatMsgWithInsStrings as M " + "WHERE " + WhereCondition + "(M.InsString1 LIKE 'TSLaunch%') ORDER BY M.RecordId", con))
          {
            using (SqlDataReader reader = com.ExecuteReader())
            {
              while (reader.Read())
              {
                // A row that throws, such as a null Time passed to GetDateTime, is skipped and
                // does not move LastRecId.
                try
                {
                  TotalList.Add(new StatMsgWithInsStrings
                  {
                    MachineName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    InsString1 = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    InsString2 = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    InsString3 = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    InsString4 = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    InsString5 = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    InsString10 = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    dt = reader.GetDateTime(7).ToLocalTime(),
                    RecordId = reader.GetInt64(8)
                  });
                  LastRecId = reader.GetInt64(8);
                }
                catch { }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // TotalList keeps the rows read before the failure, and LastRecId matches the last of
        // them.
        System.Windows.MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Calls within two seconds of the last accepted one return at once: accepted at 10:00:00, a
    /// call at 10:00:01.5 is ignored, one at 10:00:02.1 runs.
    /// </summary>
    public static void UpdateTotalList(DateTime? dt)
    {
      if (LastUpdateTime.AddSeconds(2) > DateTime.Now) return;
      LastUpdateTime = DateTime.Now;
      try
      {
        // Drops entries older than dt; with a null dt the lifted comparison is false for every
        // entry, so nothing is removed.
        TotalList.RemoveAll(x => x.dt < dt);

        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          // Only rows past LastRecId are fetched, so each record is added once as long as
          // LastRecId keeps rising.
          using (SqlCommand com = new SqlCommand("SELECT M.MachineName, M.InsString1, M.InsString2, M.InsString3, M.InsString4, M.InsString5, M.InsString10, M.Time, M.RecordId " + "FROM v_StatMsgWithInsStrings as M " + "WHERE (M.RecordId > @LastRecId) AND (M.InsString1 LIKE 'TSLaunch%') ORDER BY M.RecordId", con))
          {
            com.Parameters.AddWithValue("LastRecId", LastRecId);
            using (SqlDataReader reader = com.ExecuteReader())
            {
              while (reader.Read())
              {
                try
                {
                  TotalList.Add(new StatMsgWithInsStrings
                  {
                    MachineName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    InsString1 = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    InsString2 = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    InsString3 = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    InsString4 = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    InsString5 = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    InsString10 = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    dt = reader.GetDateTime(7).ToLocalTime(),
                    RecordId = reader.GetInt64(8)
                  });
                  // Advanced only after a successful Add, so the next poll resumes right after the
                  // last stored row.
                  LastRecId = reader.GetInt64(8);
                }
                catch { }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Returns names of members marked IsClient = '1' in the per-collection view named by CollId.
    /// </summary>
    public static List<string> GetComputersInCollections(string CollId)
    {
      List<string> s = new List<string>();
      // CollId becomes part of a view name, so it is accepted only when it is non-empty and made
      // of letters or digits; "SMS00001" reads v_CM_RES_COLL_SMS00001, anything else returns an
      // empty list.
      if (string.IsNullOrEmpty(CollId) || !CollId.All(char.IsLetterOrDigit)) return s;
      try
      {
        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          using (SqlCommand com = new SqlCommand(@"SELECT Name from v_CM_RES_COLL_" + CollId + @" WHERE (IsClient = '1')", con))
          {
            using (SqlDataReader reader = com.ExecuteReader())
            {
              while (reader.Read())
              {
                // A null name is added as an empty string, so the list can contain "".
                s.Add(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
      return s;
    }

    /// <summary>
    /// Stores the smallest RecordID whose Time is on or after midnight of dt's UTC date; a local
    /// time that converts to 2:30 UTC still starts the day at 00:00 UTC.
    /// </summary>
    public static void SetFirstValidRecordId(DateTime? dt)
    {
      // Cleared first so that no match, a null dt (dt.Value throws inside the try) or a query
      // error all leave 0.
      FirstValidRecordId = 0;
      try
      {
        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          using (SqlCommand com = new SqlCommand("SELECT TOP (1) RecordID FROM v_StatMsgWithInsStrings WHERE Time >= @Time ORDER BY RecordID", con))
          {
            com.Parameters.AddWithValue("Time", dt.Value.ToUniversalTime().Date); // converted to UTC
            using (SqlDataReader reader = com.ExecuteReader())
            {
              if (reader.Read())
                FirstValidRecordId = reader.GetInt64(0);
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
    }

    public static ObservableCollection<Advertisement> GetAdvertisements()
    {
      ObservableCollection<Advertisement> s = new ObservableCollection<Advertisement>();

      // Placeholder first entry for a selector; it is added even when the query fails, so the
      // collection is never empty.
      s.Add(new Advertisement { AdvertisementId = @"00000000", PackageName = " --- Select deployment ---" });
      try
      {
        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          // Lists deployments whose package is a task sequence with TS_Type '2', sorted by package
          // name.
          using (SqlCommand com = new SqlCommand("SELECT ai.AdvertisementID, ai.PackageName, ai.PackageID, ai.CollectionName, ai.CollectionID " +
                                                        "FROM dbo.v_AdvertisementInfo as ai INNER JOIN dbo.v_TaskSequencePackage ON ai.PackageID = dbo.v_TaskSequencePackage.PackageID " +
                                                        "WHERE (dbo.v_TaskSequencePackage.TS_Type = '2') " +
                                                        "ORDER BY ai.PackageName", con))
          {
            using (SqlDataReader reader = com.ExecuteReader())
            {
              while (reader.Read())
              {
                try
                {
                  s.Add(new Advertisement
                  {
                    AdvertisementId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    PackageName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    PackageId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    CollectionName = reader.IsDBNull(3) ? string.Empty : " >>> " + reader.GetString(3),
                    CollectionId = reader.IsDBNull(4) ? string.Empty : reader.GetString(4)
                  });
                }
                catch { }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
      return s;
    }

    /// <summary>
    /// Counts clients per StateName for one deployment since dt; a null dt throws on the cast
    /// inside the try, so the error is shown and an empty collection returned.
    /// </summary>
    public static ObservableCollection<TSStatus> GetAdvertisementsStatus(string AdvertId, DateTime? dt)
    {
      ObservableCollection<TSStatus> s = new ObservableCollection<TSStatus>();
      try
      {
        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          using (SqlCommand com = new SqlCommand(@"SELECT StateName, COUNT(StateName) FROM vClassicDeploymentClientStatus WHERE StatusTime >= @StatusTime AND DeploymentID = @AdvertId GROUP BY StateName", con))
          {
            // Status times are compared in UTC, so the local dt is converted before binding.
            com.Parameters.AddWithValue("StatusTime", ((DateTime)dt).ToUniversalTime()); // converted to UTC
            com.Parameters.AddWithValue("AdvertId", AdvertId);

            using (SqlDataReader reader = com.ExecuteReader())
            {
              while (reader.Read())
              {
                try
                {
                  s.Add(new TSStatus
                  {
                    Message = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    Count = reader.GetInt32(1)
                  });
                }
                catch { }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
      return s;
    }

    public static ObservableCollection<Computer> GetClientsForTaskSequence(string AdvertId, DateTime? dt)
    {
      ObservableCollection<Computer> s = new ObservableCollection<Computer>();

      // Placeholder "All" entry kept at index 0 ahead of the distinct machines from the query.
      s.Add(new Computer { ResourceId = @"00000000", Name = " --- All ---" });

      try
      {
        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          string sqlCmd = "SELECT DISTINCT sys.MachineID, sys.Name ";
          sqlCmd += "FROM dbo._RES_COLL_SMS00001 AS sys ";
          sqlCmd += "INNER JOIN dbo.vSMS_TaskSequenceExecutionStatus ON sys.MachineID = dbo.vSMS_TaskSequenceExecutionStatus.ResourceID ";

          // The time filter and its parameter are added together; with a null dt every execution
          // of the deployment counts, otherwise only those strictly after dt.
          if (dt != null)
            sqlCmd += "WHERE (dbo.vSMS_TaskSequenceExecutionStatus.AdvertisementID = @AdvertId) AND (dbo.vSMS_TaskSequenceExecutionStatus.ExecutionTime > @Time)";
          else
            sqlCmd += "WHERE (dbo.vSMS_TaskSequenceExecutionStatus.AdvertisementID = @AdvertId)";

          using (SqlCommand com = new SqlCommand(sqlCmd, con))
          {
            com.Parameters.AddWithValue("AdvertId", AdvertId);
            if (dt != null) com.Parameters.AddWithValue("Time", ((DateTime)dt).ToUniversalTime()); // converted to UTC

            using (SqlDataReader reader = com.ExecuteReader())
            {
              while (reader.Read())
              {
                try
                {
                  s.Add(new Computer
                  {
                    ResourceId = reader.GetInt32(0).ToString(),
                    Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1)
                  });
                }
                catch { }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
      return s;
    }

    /// <summary>
    /// Returns the step records of one deployment from ExecutionTime onward, newest first, for one
    /// machine when ResourceID is non-empty and for all machines otherwise.
    /// </summary>
    public static ObservableCollection<TSExecStatus> GetTSExecStatus(string AdvertId, string ResourceID, DateTime ExecutionTime)
    {
      ObservableCollection<TSExecStatus> s = new ObservableCollection<TSExecStatus>();

      try
      {
        using (SqlConnection con = new SqlConnection(sSqlConnectionString))
        {
          con.Open();
          string sqlCmd = "SELECT ts.ExecutionTime, ts.Step, ts.GroupName, ts.ActionName, ts.LastStatusMsgName, ts.LastStatusMsgID, ts.ExitCode, ts.ActionOutput, dbo.v_R_System.Name0 ";
          sqlCmd += "FROM dbo.vSMS_TaskSequenceExecutionStatus as ts INNER JOIN dbo.v_R_System ON ts.ResourceID = dbo.v_R_System.ResourceID ";
          sqlCmd += "WHERE (ts.AdvertisementID = @AdvertId) AND (ts.ExecutionTime >= @Time) ";

          if (!string.IsNullOrEmpty(ResourceID))
            sqlCmd += "AND (ts.ResourceID = @ResourceID) ";

          sqlCmd += "order by ExecutionTime desc";

          using (SqlCommand com = new SqlCommand(sqlCmd, con))
          {
            com.Parameters.AddWithValue("AdvertId", AdvertId);
            com.Parameters.AddWithValue("Time", ExecutionTime.ToUniversalTime()); // converted to UTC
            if (!string.IsNullOrEmpty(ResourceID)) com.Parameters.AddWithValue("ResourceID", ResourceID);

            using (SqlDataReader reader = com.ExecuteReader())
            {
              while (reader.Read())
              {
                try
                {
                  // Numeric columns are turned into strings; a null Step, MsgID or ExitCode throws
                  // in GetInt32 and that row is skipped.
                  s.Add(new TSExecStatus
                  {
                    ExecutionTime = reader.GetDateTime(0).ToLocalTime(),
                    Step = reader.GetInt32(1).ToString(),
                    GroupName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    ActionName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    LastStatusMsgName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    MsgID = reader.GetInt32(5).ToString(),
                    ExitCode = reader.GetInt32(6).ToString(),
                    ActionOutput = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                    ComputerName = reader.IsDBNull(8) ? string.Empty : reader.GetString(8)
                  });
                }
                catch { }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        System.Windows.MessageBox.Show(ex.Message);
      }
      return s;
    }
  }
}
