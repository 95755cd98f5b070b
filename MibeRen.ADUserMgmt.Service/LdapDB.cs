using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MibeRen.ADUserMgmt.Service
{
    /// <summary>
    /// The agent's local store: the portal settings that the settings window saves, and the sync
    /// state of the service (workstations and users already sent, USN marks, failed batches).
    /// </summary>
    public class LdapDB
    {
        private static readonly string[] SyncTables = { "WorkStation", "UserInfo", "MetaMaxUSN", "BatchProcessStatus", "BatchProcessUsersStatus" };

        /// <summary>
        /// One database file in %ALLUSERSPROFILE%\MibeRen, shared by the service and the settings window.
        /// </summary>
        private static SqliteConnection Open()
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE") ?? string.Empty, "MibeRen");
            Directory.CreateDirectory(folder);
            var connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "LdapDB.db"));
            connection.Open();
            return connection;
        }

        private static int Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using var connection = Open();
            using var command = Command(connection, sql, parameters);
            return command.ExecuteNonQuery();
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }
            return command;
        }

        private static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
        {
            var rows = new List<T>();
            using var connection = Open();
            using var command = Command(connection, sql, parameters);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(read(reader));
            }
            return rows;
        }

        public static void CreateConfigTable()
        {
            Execute("CREATE TABLE IF NOT EXISTS Config (Key TEXT PRIMARY KEY, Value TEXT)");
        }

        public static void CreateTable()
        {
            CreateConfigTable();
            Execute("CREATE TABLE IF NOT EXISTS WorkStation (GroupIdentifier TEXT NOT NULL, MachineName TEXT NOT NULL, ExternalId TEXT, MaxUsn INTEGER, IsDisabled INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (GroupIdentifier, MachineName))");
            Execute("CREATE TABLE IF NOT EXISTS UserInfo (GroupIdentifier TEXT NOT NULL, ExternalId TEXT NOT NULL, MaxUsn INTEGER, JsonValue TEXT, PRIMARY KEY (GroupIdentifier, ExternalId))");
            Execute("CREATE TABLE IF NOT EXISTS MetaMaxUSN (Flag TEXT PRIMARY KEY, Usn INTEGER)");
            Execute("CREATE TABLE IF NOT EXISTS BatchProcessStatus (BatchProcessStatusId INTEGER PRIMARY KEY AUTOINCREMENT, JsonValue TEXT, IsCompleted INTEGER)");
            Execute("CREATE TABLE IF NOT EXISTS BatchProcessUsersStatus (BatchProcessStatusId INTEGER PRIMARY KEY AUTOINCREMENT, JsonValue TEXT, IsCompleted INTEGER)");
        }

        /// <summary>
        /// Drops the sync tables and keeps the settings; the tables are made again, empty, so that a
        /// running service goes on syncing.
        /// </summary>
        public static void DropTableWhileSwitchAgent()
        {
            foreach (string table in SyncTables)
            {
                Execute("DROP TABLE IF EXISTS " + table);
            }
            CreateTable();
        }

        /// <summary>
        /// The stored value, or an empty string when the key is unset.
        /// </summary>
        public static string GetConfig(string key)
        {
            CreateConfigTable();
            return Query("SELECT Value FROM Config WHERE Key = $key", r => r.IsDBNull(0) ? string.Empty : r.GetString(0), ("$key", key)).FirstOrDefault() ?? string.Empty;
        }

        public static void InsertupdateConfig(string key, string value)
        {
            CreateConfigTable();
            Execute("INSERT INTO Config (Key, Value) VALUES ($key, $value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value", ("$key", key), ("$value", value));
        }

        public static long GetMaxUSN(string flag)
        {
            return Query("SELECT Usn FROM MetaMaxUSN WHERE Flag = $flag", r => r.GetInt64(0), ("$flag", flag)).FirstOrDefault();
        }

        public static void InsertupdateMetaMaxUSN(string flag, long usn)
        {
            Execute("INSERT INTO MetaMaxUSN (Flag, Usn) VALUES ($flag, $usn) ON CONFLICT(Flag) DO UPDATE SET Usn = excluded.Usn", ("$flag", flag), ("$usn", usn));
        }

        /// <summary>
        /// Takes one group's machines (a single row without a MachineName stands for a group with
        /// none). New: the machines that are not stored for the group, or stored as disabled or with
        /// another MaxUsn; they are stored. Removed: the stored machines the list no longer holds.
        /// </summary>
        public static SyncWorkStations SyncWorkStations(List<WorkStation> workStations)
        {
            string group = workStations[0].GroupIdentifier;
            var current = workStations.Where(w => !string.IsNullOrEmpty(w.MachineName)).ToList();
            var stored = Query("SELECT MachineName, ExternalId, MaxUsn, IsDisabled FROM WorkStation WHERE GroupIdentifier = $group",
                r => (Station: new WorkStation { MachineName = r.GetString(0), ExternalId = r.IsDBNull(1) ? null : r.GetString(1), MaxUsn = r.GetInt64(2), GroupIdentifier = group }, Disabled: r.GetInt64(3) == 1),
                ("$group", group));
            var result = new SyncWorkStations
            {
                NewMachineNames = current.Where(w => !stored.Any(s => s.Station.MachineName == w.MachineName && !s.Disabled && s.Station.MaxUsn == w.MaxUsn)).ToList(),
                RemovedMachineNames = stored.Select(s => s.Station).Where(s => !current.Any(w => w.MachineName == s.MachineName)).ToList()
            };
            foreach (var station in result.NewMachineNames)
            {
                Execute("INSERT INTO WorkStation (GroupIdentifier, MachineName, ExternalId, MaxUsn, IsDisabled) VALUES ($group, $name, $id, $usn, 0) " +
                        "ON CONFLICT(GroupIdentifier, MachineName) DO UPDATE SET ExternalId = excluded.ExternalId, MaxUsn = excluded.MaxUsn, IsDisabled = 0",
                        ("$group", group), ("$name", station.MachineName), ("$id", station.ExternalId), ("$usn", station.MaxUsn));
            }
            return result;
        }

        /// <summary>
        /// Marks the stored machines that were deleted in the directory as disabled and returns
        /// them, so that a machine registered again comes back as new.
        /// </summary>
        public static SyncWorkStations SyncDisabledWorkStations(List<WorkStation> deletedWorkStations)
        {
            var disabled = new List<WorkStation>();
            foreach (var deleted in deletedWorkStations)
            {
                var rows = Query("SELECT GroupIdentifier, MachineName, ExternalId, MaxUsn FROM WorkStation WHERE ExternalId = $id AND IsDisabled = 0",
                    r => new WorkStation { GroupIdentifier = r.GetString(0), MachineName = r.GetString(1), ExternalId = r.GetString(2), MaxUsn = r.GetInt64(3) },
                    ("$id", deleted.ExternalId));
                Execute("UPDATE WorkStation SET IsDisabled = 1 WHERE ExternalId = $id", ("$id", deleted.ExternalId));
                disabled.AddRange(rows);
            }
            return new SyncWorkStations { NewMachineNames = disabled, RemovedMachineNames = new List<WorkStation>() };
        }

        public static void DeleteWorkStationMissingRecords(List<string> externalIds, string groupIdentifier)
        {
            foreach (string externalId in externalIds)
            {
                Execute("DELETE FROM WorkStation WHERE GroupIdentifier = $group AND ExternalId = $id", ("$group", groupIdentifier), ("$id", externalId));
            }
        }

        /// <summary>
        /// The same rules as SyncWorkStations, keyed by ExternalId within the group; the removed
        /// users come back with the fields the store kept, and are forgotten.
        /// </summary>
        public static UserInfoLites SyncUserInfo(List<UserInfoLite> users)
        {
            string group = users[0].GroupIdentifier;
            var current = users.Where(u => !string.IsNullOrEmpty(u.ExternalId)).ToList();
            var stored = Query("SELECT JsonValue FROM UserInfo WHERE GroupIdentifier = $group", r => JsonSerializer.Deserialize<UserInfoLite>(r.GetString(0)), ("$group", group));
            var result = new UserInfoLites
            {
                NewUserInfoLite = current.Where(u => !stored.Any(s => s.ExternalId == u.ExternalId && s.MaxUsn == u.MaxUsn)).ToList(),
                RemovedUserInfoLite = stored.Where(s => !current.Any(u => u.ExternalId == s.ExternalId)).ToList()
            };
            foreach (var user in result.NewUserInfoLite)
            {
                Execute("INSERT INTO UserInfo (GroupIdentifier, ExternalId, MaxUsn, JsonValue) VALUES ($group, $id, $usn, $json) " +
                        "ON CONFLICT(GroupIdentifier, ExternalId) DO UPDATE SET MaxUsn = excluded.MaxUsn, JsonValue = excluded.JsonValue",
                        ("$group", group), ("$id", user.ExternalId), ("$usn", user.MaxUsn), ("$json", JsonSerializer.Serialize(user)));
            }
            foreach (var user in result.RemovedUserInfoLite)
            {
                Execute("DELETE FROM UserInfo WHERE GroupIdentifier = $group AND ExternalId = $id", ("$group", group), ("$id", user.ExternalId));
            }
            return result;
        }

        /// <summary>
        /// Returns those of the deleted users that the store holds, and forgets them.
        /// </summary>
        public static List<SignalRMessageHandler.ADUserInfo> SyncDisabledUserInfo(List<SignalRMessageHandler.ADUserInfo> deletedUsers)
        {
            return deletedUsers.Where(user => Execute("DELETE FROM UserInfo WHERE ExternalId = $id", ("$id", user.Id)) > 0).ToList();
        }

        /// <summary>
        /// Id 0 stores a failed batch; a known id updates its IsCompleted. Returns the rows written.
        /// </summary>
        public static int InsertupdateBatchProcessStatus(SignalRMessageHandler.BatchProcessStatus status)
        {
            return InsertupdateBatch("BatchProcessStatus", status);
        }

        public static int InsertupdateBatchProcessUsersStatus(SignalRMessageHandler.BatchProcessStatus status)
        {
            return InsertupdateBatch("BatchProcessUsersStatus", status);
        }

        private static int InsertupdateBatch(string table, SignalRMessageHandler.BatchProcessStatus status)
        {
            if (status.BatchProcessStatusId == 0)
            {
                return Execute("INSERT INTO " + table + " (JsonValue, IsCompleted) VALUES ($json, $completed)", ("$json", status.JsonValue), ("$completed", status.IsCompleted));
            }
            return Execute("UPDATE " + table + " SET IsCompleted = $completed WHERE BatchProcessStatusId = $id", ("$completed", status.IsCompleted), ("$id", status.BatchProcessStatusId));
        }

        /// <summary>
        /// Deletes the stored workstations or users of the listed groups.
        /// </summary>
        public bool DeletedGroupUserComputers(SignalRMessageHandler.DeleteGroupSQlRequest request)
        {
            string table = request.GroupType == (int)Enums.GroupType.WorkStation ? "WorkStation" : "UserInfo";
            foreach (string group in request.GroupIdentifierList)
            {
                Execute("DELETE FROM " + table + " WHERE GroupIdentifier = $group", ("$group", group));
            }
            return true;
        }
    }
}
