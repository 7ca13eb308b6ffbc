// Stand-in for the platform's core utilities (Meldavel.Core.Utilities): the execution context,
// SQL Server access through System.Data.SqlClient on the connection string of the setting
// FENNETIX_CONNECTION_STRING, validation errors, business day and month ranges that start at the
// default BUSINESS_DAY_START_TIME (hour), and StandInRecords, which keeps the in-memory
// record lists of the other stand-ins, each started from <FENNETIX_DATA_FOLDER>/<type name>.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Meldavel.Core.Utilities
{
    /// <summary>Records of a stand-in, one list per type, read from the data folder when first asked for.</summary>
    public static class StandInRecords
    {
        private static readonly Dictionary<string, IList> lists = new Dictionary<string, IList>();

        public static string DataFolder
        {
            get { return Environment.GetEnvironmentVariable("FENNETIX_DATA_FOLDER") ?? "data"; }
        }

        public static List<T> Get<T>()
        {
            string path = Path.Combine(DataFolder, typeof(T).Name + ".json");
            lock (lists)
            {
                IList list;
                if (!lists.TryGetValue(path, out list))
                {
                    list = File.Exists(path) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path)) ?? new List<T>() : new List<T>();
                    lists[path] = list;
                }
                return (List<T>)list;
            }
        }

        public static void Save<T>(T record)
        {
            List<T> list = Get<T>();
            if (!list.Contains(record))
            {
                list.Add(record);
            }
        }

        public static int NextId<T>(Func<T, int> id)
        {
            List<T> list = Get<T>();
            return list.Count == 0 ? 1 : list.Max(id) + 1;
        }
    }

    public class ExecutionContext
    {
        private static ExecutionContext current = new ExecutionContext("", -1, -1, -1, -1, false, -1);

        public ExecutionContext(string userId, int siteId, int sitePKId, int machineId, int userPKId, bool isCorporate, int languageId,
                                string webApiToken = "", string posMachineGuid = "", string posMachineName = "", string languageCode = "")
        {
            UserId = userId; SiteId = siteId; SitePKId = sitePKId; MachineId = machineId; UserPKId = userPKId; IsCorporate = isCorporate;
            LanguageId = languageId; WebApiToken = webApiToken; POSMachineGuid = posMachineGuid; POSMachineName = posMachineName; LanguageCode = languageCode;
        }

        public string UserId { get; set; }
        public int SiteId { get; set; }
        public int SitePKId { get; set; }
        public int MachineId { get; set; }
        public int UserPKId { get; set; }
        public bool IsCorporate { get; set; }
        public int LanguageId { get; set; }
        public string WebApiToken { get; set; }
        public string POSMachineGuid { get; set; }
        public string POSMachineName { get; set; }
        public string LanguageCode { get; set; }

        public string GetUserId() { return UserId; }
        public int GetSiteId() { return SiteId; }
        public int GetMachineId() { return MachineId; }
        public int GetUserPKId() { return UserPKId; }
        public bool GetIsCorporate() { return IsCorporate; }
        public static ExecutionContext GetExecutionContext() { return current; }
        public static void SetExecutionContext(ExecutionContext executionContext) { current = executionContext; }
    }

    public class ValidationError
    {
        public ValidationError(string entityName, string fieldName, string message, int recordIndex = -1, int id = -1)
        {
            EntityName = entityName; FieldName = fieldName; Message = message; RecordIndex = recordIndex; Id = id;
        }
        public string EntityName { get; set; }
        public string FieldName { get; set; }
        public string Message { get; set; }
        public int RecordIndex { get; set; }
        public int Id { get; set; }
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { ValidationErrorList = new List<ValidationError>(); }
        public ValidationException(string message, List<ValidationError> validationErrorList) : base(message)
        {
            ValidationErrorList = validationErrorList ?? new List<ValidationError>();
        }
        public List<ValidationError> ValidationErrorList { get; private set; }
        public string GetAllValidationErrorMessages()
        {
            return ValidationErrorList.Any() ? string.Join(Environment.NewLine, ValidationErrorList.Select(e => e.Message)) : Message;
        }
    }

    public static class ServerDateTime
    {
        public static DateTime Now { get { return DateTime.Now; } }
    }

    /// <summary>Runs SQL on SQL Server through System.Data.SqlClient.</summary>
    public class DataAccessHandler
    {
        private const int BATCH_SIZE = 1000;

        public static string ConnectionString
        {
            get
            {
                return Environment.GetEnvironmentVariable("FENNETIX_CONNECTION_STRING")
                    ?? "Data Source=localhost;Initial Catalog=Fennetix;User ID=sa;Password=;Connect Timeout=5";
            }
        }

        public DataTable executeSelectQuery(string query, SqlParameter[] parameters, SqlTransaction sqlTransaction = null)
        {
            DataTable dataTable = new DataTable();
            Run(query, parameters, sqlTransaction, command => new SqlDataAdapter(command).Fill(dataTable));
            return dataTable;
        }

        public int executeUpdateQuery(string query, SqlParameter[] parameters, SqlTransaction sqlTransaction = null)
        {
            int rows = 0;
            Run(query, parameters, sqlTransaction, command => rows = command.ExecuteNonQuery());
            return rows;
        }

        public object executeScalar(string query, SqlParameter[] parameters, SqlTransaction sqlTransaction = null)
        {
            object value = null;
            Run(query, parameters, sqlTransaction, command => value = command.ExecuteScalar());
            return value;
        }

        /// <summary>Runs the query once per batch of ids; the table parameter is sent as a VALUES list.</summary>
        public DataTable BatchSelect<T>(string query, string listParameterName, IEnumerable<T> ids, SqlParameter[] parameters, SqlTransaction sqlTransaction = null)
        {
            DataTable result = new DataTable();
            List<T> idList = ids.Distinct().ToList();
            for (int start = 0; start < idList.Count; start += BATCH_SIZE)
            {
                List<SqlParameter> batchParameters = new List<SqlParameter>();
                List<string> values = new List<string>();
                foreach (T id in idList.Skip(start).Take(BATCH_SIZE))
                {
                    string name = listParameterName + batchParameters.Count;
                    values.Add("(" + name + ")");
                    batchParameters.Add(new SqlParameter(name, id));
                }
                string batchQuery = Regex.Replace(query, Regex.Escape(listParameterName) + @"\s+(\w+)", "(VALUES " + string.Join(",", values) + ") $1(Id)");
                if (parameters != null)
                {
                    batchParameters.AddRange(parameters.Select(p => new SqlParameter(p.ParameterName, p.Value)));
                }
                result.Merge(executeSelectQuery(batchQuery, batchParameters.ToArray(), sqlTransaction));
            }
            return result;
        }

        public string GetParameterName<T>(T key) { return "@" + key; }

        public string GetInClauseParameterName<T>(T key, string commaSeparatedValues)
        {
            return string.Join(",", Split(commaSeparatedValues).Select((v, i) => GetParameterName(key) + "_" + i));
        }

        public List<SqlParameter> GetSqlParametersForInClause<T>(T key, string commaSeparatedValues)
        {
            return Split(commaSeparatedValues).Select((v, i) => new SqlParameter(GetParameterName(key) + "_" + i, v)).ToList();
        }

        private static List<string> Split(string values)
        {
            return (values ?? "").Split(',').Select(v => v.Trim()).Where(v => v != "").ToList();
        }

        private static void Run(string query, SqlParameter[] parameters, SqlTransaction sqlTransaction, Action<SqlCommand> action)
        {
            SqlConnection connection = sqlTransaction != null ? sqlTransaction.Connection : new SqlConnection(ConnectionString);
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                using (SqlCommand command = new SqlCommand(query, connection, sqlTransaction))
                {
                    if (parameters != null)
                    {
                        foreach (SqlParameter parameter in parameters)
                        {
                            command.Parameters.Add(parameter.Value == null ? new SqlParameter(parameter.ParameterName, DBNull.Value) : parameter);
                        }
                    }
                    action(command);
                    command.Parameters.Clear();
                }
            }
            finally
            {
                if (sqlTransaction == null)
                {
                    connection.Dispose();
                }
            }
        }
    }
}

namespace Meldavel.Core.Utilities
{
    /// <summary>The platform's defaults: name and value pairs from <data folder>/defaults.json.</summary>
    public static class FennetixDefaultContainerList
    {
        private static Dictionary<string, string> Defaults()
        {
            string path = Path.Combine(StandInRecords.DataFolder, "defaults.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        public static string GetFennetixDefault(ExecutionContext executionContext, string name, string defaultValue = "")
        {
            string value;
            return Defaults().TryGetValue(name, out value) && value != null ? value : defaultValue;
        }

        public static string GetFennetixDefault(ExecutionContext executionContext, string name, bool unused)
        {
            return GetFennetixDefault(executionContext, name);
        }

        public static T GetFennetixDefault<T>(ExecutionContext executionContext, string name, T defaultValue = default(T))
        {
            string value = GetFennetixDefault(executionContext, name, null);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)(value == "Y" || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
            }
            return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The business day of a date: from the hour of BUSINESS_DAY_START_TIME to the same hour next day.</summary>
    public class BusinessDate
    {
        public BusinessDate(ExecutionContext executionContext) : this(executionContext.SiteId, ServerDateTime.Now) { }
        public BusinessDate(int siteId, DateTime dateTime)
        {
            int startHour = FennetixDefaultContainerList.GetFennetixDefault<int>(new ExecutionContext("", siteId, siteId, -1, -1, false, -1), "BUSINESS_DAY_START_TIME", 6);
            Start = dateTime.Date.AddHours(startHour);
            End = Start.AddDays(1);
        }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }
    }

    /// <summary>The business month of a date.</summary>
    public class MonthDate
    {
        public MonthDate(int siteId, DateTime dateTime)
        {
            BusinessDate day = new BusinessDate(siteId, dateTime);
            Start = day.Start.AddDays(1 - day.Start.Day);
            End = Start.AddMonths(1);
        }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }
    }

    public static class LogManager
    {
        public static Meldavel.Fennetix.logging.Logger GetLogger(ExecutionContext executionContext, Type type) { return new Meldavel.Fennetix.logging.Logger(type); }
    }
}
