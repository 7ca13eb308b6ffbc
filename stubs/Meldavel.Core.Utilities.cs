// Stand-in for the platform's core utilities (Meldavel.Core.Utilities): the execution context,
// SQL Server access through System.Data.SqlClient on the connection string of the setting
// FENNETIX_CONNECTION_STRING (DataAccessHandler, Utilities, FennetixDBTransaction: one unit of work),
// validation errors, the platform's defaults (<data folder>/defaults.json), business day and month
// ranges that start at the default BUSINESS_DAY_START_TIME (hour), server time from this machine's
// clock, AES encryption keyed by the setting FENNETIX_ENCRYPTION_KEY, lookups and task types from the
// data folder, RemoteUseCases (the client of the platform's web server at the setting
// FENNETIX_SERVER_URL, default http://localhost:5000/), and StandInRecords, which keeps the in-memory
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

    /// <summary>
    /// Records of a stand-in that live in a table of the database, because the library's own SQL reads that table too: each
    /// property is the column of the same name (or of the name given), a record whose key is below 0 is inserted with the table's
    /// identity, else updated. A varbinary column of a property that is no byte array holds its value encrypted with the default
    /// CUSTOMER_ENCRYPTION_PASS_PHRASE (ENCRYPTBYPASSPHRASE), as the platform keeps a customer's personal data.
    /// </summary>
    public static class StandInTable
    {
        private static string Column(System.Reflection.PropertyInfo property, Dictionary<string, string> names)
        {
            string column;
            return names != null && names.TryGetValue(property.Name, out column) ? column : property.Name;
        }

        private static List<System.Reflection.PropertyInfo> Properties<T>(string table, Dictionary<string, string> names, SqlTransaction sqlTransaction, out DataTable columns)
        {
            DataTable found = columns = new DataAccessHandler().executeSelectQuery("select top 0 * from " + table, null, sqlTransaction);
            return typeof(T).GetProperties().Where(p => p.CanWrite && found.Columns.Contains(Column(p, names))).ToList();
        }

        private static bool Encrypted(System.Reflection.PropertyInfo property, DataColumn column)
        {
            return column.DataType == typeof(byte[]) && property.PropertyType != typeof(byte[]);
        }

        private static SqlParameter PassPhrase()
        {
            return new SqlParameter("@standInPassPhrase", FennetixDefaultContainerList.GetFennetixDefault(null, "CUSTOMER_ENCRYPTION_PASS_PHRASE"));
        }

        /// <summary>
        /// A property's value as its column holds it: a flag in a text column is Y or N, an enum its name in a text column and its
        /// number in another, a date SQL Server can't hold and an empty unique identifier are NULL, a value to encrypt is text.
        /// </summary>
        private static object Value(object value, DataColumn column)
        {
            if (value is bool && column.DataType == typeof(string)) { return (bool)value ? "Y" : "N"; }
            if (value is Enum) { return column.DataType == typeof(string) ? value.ToString() : (object)Convert.ToInt32(value); }
            if (value is DateTime && (DateTime)value < new DateTime(1753, 1, 1)) { return DBNull.Value; }
            if (column.DataType == typeof(byte[]) && !(value is byte[]))
            {
                return value == null ? (object)DBNull.Value : value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                    : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (column.DataType == typeof(Guid) && value is string && (string)value == string.Empty) { return DBNull.Value; }
            return value ?? DBNull.Value;
        }

        public static List<T> Select<T>(string table, Dictionary<string, string> names, string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters) where T : new()
        {
            DataTable columns;
            List<System.Reflection.PropertyInfo> properties = Properties<T>(table, names, sqlTransaction, out columns);
            List<System.Reflection.PropertyInfo> encrypted = properties.Where(p => Encrypted(p, columns.Columns[Column(p, names)])).ToList();
            // an encrypted column is read decrypted, as the column of its name with Text after it
            Func<System.Reflection.PropertyInfo, string> source = p => Column(p, names) + (encrypted.Contains(p) ? "Text" : "");
            string decrypted = string.Concat(encrypted.Select(p => ", convert(nvarchar(max), decryptbypassphrase(@standInPassPhrase, " + Column(p, names) + ")) " + source(p)));
            if (encrypted.Any())
            {
                parameters = (parameters ?? new SqlParameter[0]).Concat(new[] { PassPhrase() }).ToArray();
            }
            List<T> records = new List<T>();
            foreach (DataRow row in new DataAccessHandler().executeSelectQuery("select *" + decrypted + " from " + table + " where " + where, parameters, sqlTransaction).Rows)
            {
                T record = new T();
                foreach (System.Reflection.PropertyInfo property in properties.Where(p => row[source(p)] != DBNull.Value))
                {
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    object value = row[source(property)];
                    property.SetValue(record, type.IsEnum ? Enum.Parse(type, value.ToString()) : type == typeof(bool) && value is string ? (string)value == "Y"
                        : type == typeof(string) ? value.ToString()
                        : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
                }
                records.Add(record);
            }
            return records;
        }

        /// <summary>Inserts the record (its key property gets the new identity) or updates the row of its key.</summary>
        public static void Save<T>(string table, string key, Dictionary<string, string> names, T record, SqlTransaction sqlTransaction)
        {
            DataTable columns;
            List<System.Reflection.PropertyInfo> properties = Properties<T>(table, names, sqlTransaction, out columns);
            System.Reflection.PropertyInfo keyProperty = properties.First(p => p.Name == key);
            List<System.Reflection.PropertyInfo> values = properties.Where(p => p != keyProperty).ToList();
            List<SqlParameter> parameters = values.Select(p => new SqlParameter("@" + p.Name, Value(p.GetValue(record), columns.Columns[Column(p, names)]))).ToList();
            List<System.Reflection.PropertyInfo> encrypted = values.Where(p => Encrypted(p, columns.Columns[Column(p, names)])).ToList();
            Func<System.Reflection.PropertyInfo, string> value = p => encrypted.Contains(p) ? "encryptbypassphrase(@standInPassPhrase, @" + p.Name + ")" : "@" + p.Name;
            encrypted.ForEach(p => parameters.Single(x => x.ParameterName == "@" + p.Name).SqlDbType = SqlDbType.NVarChar);
            if (encrypted.Any())
            {
                parameters.Add(PassPhrase());
            }
            int id = (int)keyProperty.GetValue(record);
            if (id < 0)
            {
                string insert = "insert into " + table + " (" + string.Join(", ", values.Select(p => Column(p, names))) + ") values ("
                    + string.Join(", ", values.Select(value)) + "); select cast(scope_identity() as int)";
                keyProperty.SetValue(record, Convert.ToInt32(new DataAccessHandler().executeScalar(insert, parameters.ToArray(), sqlTransaction)));
                return;
            }
            parameters.Add(new SqlParameter("@" + key, id));
            new DataAccessHandler().executeUpdateQuery("update " + table + " set " + string.Join(", ", values.Select(p => Column(p, names) + " = " + value(p)))
                + " where " + Column(keyProperty, names) + " = @" + key, parameters.ToArray(), sqlTransaction);
        }
    }

    /// <summary>Search helpers shared by the record lists of the stand-ins.</summary>
    public static class StandInSearch
    {
        public static T Copy<T>(T record) { return record == null ? record : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(record)); }

        /// <summary>True when the value names no id (empty or -1) or names this one.</summary>
        public static bool Id(string value, int id)
        {
            int wanted;
            return !int.TryParse(value, out wanted) || wanted == -1 || wanted == id;
        }

        public static bool Flag(string value, bool flag)
        {
            return string.IsNullOrWhiteSpace(value) || (value == "Y" || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) == flag;
        }

        public static bool InList(string commaSeparatedIds, int id)
        {
            return (commaSeparatedIds ?? "").Split(',').Select(v => v.Trim()).Contains(id.ToString());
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

// The POS environment and the Utilities object that the transaction files carry (SQL through
// DataAccessHandler, server time from this machine's clock), and the smaller core helpers they
// call: transaction numbers and rounding (CommonFuncs), AES encryption with the key of the setting
// FENNETIX_ENCRYPTION_KEY, dates and images (GenericUtils), lookup values (LookupValuesDTO.json),
// site time zone offsets, and the event log (entries kept in memory).
namespace Meldavel.Core.Utilities
{
    /// <summary>Card reader device of the POS: a plain stand-in (no reader on this machine).</summary>
    public class DeviceClass { }

    /// <summary>The POS environment: user, site and machine from the execution context; every other member is the
    /// default of the same name (defaults.json) when there is one.</summary>
    public class FennetixEnv
    {
        public FennetixEnv(ExecutionContext executionContext)
        {
            foreach (System.Reflection.PropertyInfo property in GetType().GetProperties())
            {
                string value = FennetixDefaultContainerList.GetFennetixDefault(executionContext, property.Name, null);
                if (!string.IsNullOrEmpty(value))
                {
                    property.SetValue(this, property.PropertyType == typeof(bool) ? (value == "Y" || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
                        : Convert.ChangeType(value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            LoginID = executionContext.GetUserId(); Username = executionContext.GetUserId(); User_Id = executionContext.GetUserPKId();
            SiteId = executionContext.GetSiteId(); IsCorporate = executionContext.GetIsCorporate();
            POSMachineId = executionContext.GetMachineId(); POSMachine = executionContext.POSMachineName;
        }
        public string LoginID { get; set; }
        public string Username { get; set; }
        public int User_Id { get; set; } = -1;
        public int ManagerId { get; set; } = -1;
        public string ApproverId { get; set; } = "-1";
        public DateTime ApprovalTime { get; set; }
        public int SiteId { get; set; } = -1;
        public bool IsCorporate { get; set; }
        public bool IsClientServer { get; set; }
        public int POSMachineId { get; set; } = -1;
        public string POSMachine { get; set; }
        public int POSTypeId { get; set; } = -1;
        public bool POSTTransactionProcessingExists { get; set; }
        public int specialPricingId { get; set; } = -1;
        public string specialPricingRemarks { get; set; }
        public string SalesReturnType { get; set; }
        public string MifareCustomerKey { get; set; }
        public float CardFaceValue { get; set; }
        public int CardDepositProductId { get; set; } = -1;
        public int LockerDepositProductId { get; set; } = -1;
        public int rentalDepositProductId { get; set; } = -1;
        public int CreditCardSurchargeProductId { get; set; } = -1;
        public int ExcessVoucherValueProductId { get; set; } = -1;
        public int RoundOffPaymentModeId { get; set; } = -1;
        public double RoundOffAmountTo { get; set; }
        public int RoundingPrecision { get; set; } = 2;
        public string RoundingType { get; set; }
        public int MaxTokenNumber { get; set; }
        public string MaxTransactionNumber { get; set; }
        public double TRANSACTION_AMOUNT_LIMIT { get; set; }
        public string AMOUNT_FORMAT { get; set; }
        public string AMOUNT_WITH_CURRENCY_SYMBOL { get; set; }
        public string DATETIME_FORMAT { get; set; }
        public string ALLOW_TRANSACTION_ON_ZERO_STOCK { get; set; }
        public string CARD_MANDATORY_FOR_TRANSACTION { get; set; }
        public string CHECKIN_DETAILS_RFID_TAG { get; set; }
        public string WRIST_BAND_FACE_VALUE { get; set; }
        public bool MIFARE_CARD { get; set; }
    }

    /// <summary>Message texts of the languages module for the Utilities' context.</summary>
    public class MessageUtils
    {
        private readonly ExecutionContext executionContext;
        public MessageUtils(ExecutionContext executionContext) { this.executionContext = executionContext; }
        public string getMessage(int messageNumber, params object[] parameters) { return Meldavel.Fennetix.Languages.MessageContainerList.GetMessage(executionContext, messageNumber, parameters); }
        public string getMessage(string literal, params object[] parameters) { return Meldavel.Fennetix.Languages.MessageContainerList.GetMessage(executionContext, literal, parameters); }
    }

    /// <summary>The platform's utilities object: context, environment, messages, server time and SQL through System.Data.SqlClient.</summary>
    public class Utilities
    {
        public enum RandomNumberType { Numeric }
        private static readonly Random random = new Random();

        public Utilities(ExecutionContext executionContext)
        {
            ExecutionContext = executionContext; FennetixEnv = new FennetixEnv(executionContext); MessageUtils = new MessageUtils(executionContext); ReaderDevice = new DeviceClass();
        }
        public ExecutionContext ExecutionContext { get; set; }
        public FennetixEnv FennetixEnv { get; set; }
        public MessageUtils MessageUtils { get; set; }
        public DeviceClass ReaderDevice { get; set; }

        public DateTime getServerTime() { return ServerDateTime.Now; }
        public string getFennetixDefaults(string name) { return FennetixDefaultContainerList.GetFennetixDefault(ExecutionContext, name); }

        public SqlConnection createConnection()
        {
            SqlConnection connection = new SqlConnection(DataAccessHandler.ConnectionString);
            connection.Open();
            return connection;
        }

        public SqlCommand getCommand(SqlTransaction sqlTransaction = null)
        {
            SqlCommand command = sqlTransaction != null ? sqlTransaction.Connection.CreateCommand() : createConnection().CreateCommand();
            command.Transaction = sqlTransaction;
            return command;
        }

        public object executeScalar(string query, params SqlParameter[] parameters) { return executeScalar(query, (SqlTransaction)null, parameters); }
        public object executeScalar(string query, SqlTransaction sqlTransaction, params SqlParameter[] parameters) { return new DataAccessHandler().executeScalar(query, parameters, sqlTransaction); }
        public int executeNonQuery(string query, params SqlParameter[] parameters) { return executeNonQuery(query, (SqlTransaction)null, parameters); }
        public int executeNonQuery(string query, SqlTransaction sqlTransaction, params SqlParameter[] parameters) { return new DataAccessHandler().executeUpdateQuery(query, parameters, sqlTransaction); }
        public DataTable executeDataTable(string query, params SqlParameter[] parameters) { return executeDataTable(query, (SqlTransaction)null, parameters); }
        public DataTable executeDataTable(string query, SqlTransaction sqlTransaction, params SqlParameter[] parameters) { return new DataAccessHandler().executeSelectQuery(query, parameters, sqlTransaction); }

        /// <summary>A random string of digits of the given length.</summary>
        public string GenerateRandomNumber(int length, RandomNumberType randomNumberType)
        {
            lock (random)
            {
                return new string(Enumerable.Range(0, length).Select(i => (char)('0' + random.Next(10))).ToArray());
            }
        }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    /// <summary>Transaction numbers from trx_header and amount rounding.</summary>
    public class CommonFuncs
    {
        private readonly Utilities utilities;
        public CommonFuncs(Utilities utilities) { this.utilities = utilities; }

        public int getTodaysFirstTrxId(SqlTransaction sqlTransaction)
        {
            object value = utilities.executeScalar("select min(TrxId) from trx_header where TrxDate >= @businessDayStart", sqlTransaction,
                new SqlParameter("@businessDayStart", new BusinessDate(utilities.ExecutionContext).Start));
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        public string getNextTrxNo(int posMachineId, int orderTypeGroupId, SqlTransaction sqlTransaction) { return NextNumber(sqlTransaction); }
        public string getNextBillNo(int posMachineId, int orderTypeGroupId, SqlTransaction sqlTransaction) { return NextNumber(sqlTransaction); }

        private string NextNumber(SqlTransaction sqlTransaction)
        {
            return Convert.ToString(utilities.executeScalar("select isnull(max(try_convert(bigint, trx_no)), 0) + 1 from trx_header", sqlTransaction));
        }

        /// <summary>Rounds to a multiple of roundOffAmountTo (when above 0) by the rounding type (FLOOR/DOWN, CEILING/UP, else nearest), then to the precision.</summary>
        public double RoundOff(double amount, double roundOffAmountTo, int roundingPrecision, string roundingType)
        {
            double rounded = amount;
            if (roundOffAmountTo > 0)
            {
                double units = amount / roundOffAmountTo;
                string type = (roundingType ?? "").ToUpperInvariant();
                units = type == "FLOOR" || type == "DOWN" ? Math.Floor(units) : type == "CEILING" || type == "UP" ? Math.Ceiling(units) : Math.Round(units, MidpointRounding.AwayFromZero);
                rounded = units * roundOffAmountTo;
            }
            return Math.Round(rounded, roundingPrecision, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>AES encryption of customer identifiers with a key from the setting FENNETIX_ENCRYPTION_KEY.</summary>
    public static class Encryption
    {
        private static byte[] Key()
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("FENNETIX_ENCRYPTION_KEY") ?? ""));
            }
        }

        public static string Encrypt(string plainText)
        {
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = Key(); aes.GenerateIV();
                byte[] data = System.Text.Encoding.UTF8.GetBytes(plainText ?? "");
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string encryptedText)
        {
            byte[] data = Convert.FromBase64String(encryptedText);
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = Key(); aes.IV = data.Take(16).ToArray();
                return System.Text.Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }

    public static class GenericUtils
    {
        /// <summary>The dates between from and to (inclusive) that fall on the day and month of date.</summary>
        public static List<DateTime> GetBetweenDates(DateTime fromDate, DateTime toDate, DateTime date)
        {
            List<DateTime> dates = new List<DateTime>();
            for (int year = fromDate.Year; year <= toDate.Year; year++)
            {
                if (date.Month == 2 && date.Day == 29 && !DateTime.IsLeapYear(year))
                {
                    continue;
                }
                DateTime day = new DateTime(year, date.Month, date.Day);
                if (day >= fromDate.Date && day <= toDate)
                {
                    dates.Add(day);
                }
            }
            return dates;
        }

        public static System.Drawing.Image ConvertBase64StringToImage(string base64String)
        {
            return System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String(base64String)));
        }
    }

    public class LookupValuesDTO
    {
        public enum SearchByLookupValuesParameters { LOOKUP, LOOKUP_NAME, LOOKUP_VALUE, SITE_ID }
        public int LookupValueId { get; set; } = -1;
        public string LookupName { get; set; }
        public string LookupValue { get; set; }
        public string Description { get; set; }
        public int SiteId { get; set; } = -1;
    }

    /// <summary>Lookup values from the data folder (LookupValuesDTO.json).</summary>
    public class LookupValuesList
    {
        private readonly ExecutionContext executionContext;
        public LookupValuesList(ExecutionContext executionContext) { this.executionContext = executionContext; }

        public List<LookupValuesDTO> GetAllLookupValues(List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<LookupValuesDTO> result = StandInRecords.Get<LookupValuesDTO>();
            foreach (KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string> parameter in searchParameters ?? new List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>>())
            {
                string value = parameter.Value;
                switch (parameter.Key)
                {
                    case LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP:
                    case LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP_NAME: result = result.Where(x => x.LookupName == value); break;
                    case LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP_VALUE: result = result.Where(x => x.LookupValue == value); break;
                    case LookupValuesDTO.SearchByLookupValuesParameters.SITE_ID: result = result.Where(x => value == "-1" || x.SiteId == -1 || x.SiteId.ToString() == value); break;
                }
            }
            return result.ToList();
        }

        public DateTime GetServerDateTime() { return ServerDateTime.Now; }
    }

    /// <summary>The time zone offset of a site from the server, in seconds: sites keep this machine's time.</summary>
    public class TimeZoneUtil
    {
        public int GetOffSetDuration(int siteId, DateTime dateTime)
        {
            ExecutionContext executionContext = new ExecutionContext("", siteId, siteId, -1, -1, false, -1);
            return (int)(Meldavel.Fennetix.Site.SiteContainerList.ToSiteDateTime(executionContext, dateTime) - dateTime).TotalSeconds;
        }
    }

    /// <summary>The platform's event log: each entry is kept in memory (EventLog.json).</summary>
    public class EventLog
    {
        private readonly ExecutionContext executionContext;
        public EventLog() { }
        public EventLog(ExecutionContext executionContext) { this.executionContext = executionContext; }
        public string Source { get; set; }
        public char Type { get; set; }
        public string UserName { get; set; }
        public string Data { get; set; }
        public string Description { get; set; }
        public int Category { get; set; }
        public string Module { get; set; }
        public string Guid { get; set; }
        public DateTime Timestamp { get; set; }

        public void logEvent(string source, char type, string userName, string data, string description, int category, string module, string guid, SqlTransaction sqlTransaction = null)
        {
            StandInRecords.Save(new EventLog(executionContext) { Source = source, Type = type, UserName = userName, Data = data, Description = description, Category = category, Module = module, Guid = guid, Timestamp = ServerDateTime.Now });
        }
    }
}

// Unit of work over one SQL Server transaction, the client of the platform's web server
// (base URL from the setting FENNETIX_SERVER_URL), lookups and task types from the data folder.
namespace Meldavel.Core.Utilities
{
    /// <summary>One SqlTransaction on its own connection to DataAccessHandler.ConnectionString.</summary>
    public class FennetixDBTransaction : IDisposable
    {
        private SqlConnection connection;
        public SqlTransaction SQLTrx { get; private set; }
        public void BeginTransaction()
        {
            connection = new SqlConnection(DataAccessHandler.ConnectionString);
            connection.Open();
            SQLTrx = connection.BeginTransaction();
        }
        public void EndTransaction() { SQLTrx.Commit(); Dispose(); }
        public void RollBack()
        {
            if (SQLTrx != null && SQLTrx.Connection != null) { SQLTrx.Rollback(); }
            Dispose();
        }
        public void Dispose()
        {
            if (SQLTrx != null) { SQLTrx.Dispose(); SQLTrx = null; }
            if (connection != null) { connection.Dispose(); connection = null; }
        }
    }

    /// <summary>Posts a request as JSON to the web server and returns the named property of the JSON answer.</summary>
    public class RemoteUseCases
    {
        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient();
        protected readonly ExecutionContext executionContext;
        public RemoteUseCases(ExecutionContext executionContext) { this.executionContext = executionContext; }
        public static string ServerUrl
        {
            get { string url = Environment.GetEnvironmentVariable("FENNETIX_SERVER_URL") ?? "http://localhost:5000/"; return url.EndsWith("/") ? url : url + "/"; }
        }
        protected async System.Threading.Tasks.Task<T> Post<T>(string relativeUrl, object body, string responseDataName = "data")
        {
            System.Net.Http.StringContent content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
            using (System.Net.Http.HttpResponseMessage response = await httpClient.PostAsync(ServerUrl + relativeUrl, content))
            {
                string answer = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) { throw new Exception((int)response.StatusCode + " " + response.ReasonPhrase + ": " + answer); }
                Newtonsoft.Json.Linq.JToken data = Newtonsoft.Json.Linq.JObject.Parse(answer)[responseDataName];
                return data == null ? default(T) : data.ToObject<T>();
            }
        }
    }

    public class LookupValuesContainerDTO
    {
        public int LookupValueId { get; set; } = -1;
        public string LookupValue { get; set; }
        public string Description { get; set; }
    }

    public class LookupsContainerDTO
    {
        public int LookupId { get; set; } = -1;
        public string LookupName { get; set; }
        public int SiteId { get; set; } = -1;
        public List<LookupValuesContainerDTO> LookupValuesContainerDTOList { get; set; } = new List<LookupValuesContainerDTO>();
    }

    /// <summary>Lookups of a site (or of every site: SiteId -1) from LookupsContainerDTO.json; an unknown name has no values.</summary>
    public static class LookupsContainerList
    {
        public static LookupsContainerDTO GetLookupsContainerDTO(int siteId, string lookupName, ExecutionContext executionContext = null)
        {
            return StandInRecords.Get<LookupsContainerDTO>().FirstOrDefault(l => l.LookupName == lookupName && (l.SiteId == siteId || l.SiteId == -1))
                ?? new LookupsContainerDTO { LookupName = lookupName, SiteId = siteId };
        }
    }

    public class TaskTypesContainerDTO
    {
        public int TaskTypeId { get; set; } = -1;
        public string TaskType { get; set; }
        public string Category { get; set; }
        public string RequiresManagerApproval { get; set; }
        public int SiteId { get; set; } = -1;
    }

    /// <summary>Task types of a site (or of every site: SiteId -1) from TaskTypesContainerDTO.json.</summary>
    public static class TaskTypesContainerList
    {
        public static List<TaskTypesContainerDTO> GetTaskTypesContainerDTOList(int siteId)
        {
            return StandInRecords.Get<TaskTypesContainerDTO>().Where(t => t.SiteId == siteId || t.SiteId == -1).ToList();
        }
    }
}
