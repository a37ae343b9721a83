using Microsoft.Data.Sqlite;
using Polly;
using Polly.Retry;
using SQLite.Attributes;
using SQLite.models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using System.IO;

namespace SQLite
{
    /// <summary>
    /// Holds only static state: the database path, the connection string, the log level and two
    /// caches are shared by every caller in the process. There is no instance and no per-call
    /// configuration.
    /// </summary>
    public static class SQLite
    {
        /// <summary>
        /// Log drops a message when its level is greater than the configured level, so later
        /// members are more verbose. None silences everything because no message is logged at None,
        /// and Debug shows all.
        /// </summary>
        public enum LogLevel { None, Error, Warning, Info, Debug }

        /// <summary>
        /// The static constructor sets this and Configure replaces it; the value is used only for
        /// log messages and for building _connectionString.
        /// </summary>
        private static string _databasePath = null;
        /// <summary>
        /// Read each time GetConnectionAsync opens a connection, so a Configure call takes effect
        /// for every later operation but leaves connections already open untouched.
        /// </summary>
        private static string _connectionString = null;
        private static readonly object _logLock = new object();
        /// <summary>
        /// Memoizes GetSqlType per CLR type; the concurrent dictionary lets table creation for
        /// several types run in parallel without a lock.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, (string Type, bool IsNullable)> TypeMapCache = new ConcurrentDictionary<Type, (string, bool)>();
        /// <summary>
        /// Keyed by lowercased table name; UpdateTableSchemaAsync removes a table's entry after it
        /// has altered that table.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> TableSchemaCache = new ConcurrentDictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Shared by BindParameter when writing, ConvertValue when reading, and
        /// HandleBinaryExpression when naming json_extract keys. Changing the naming policy would
        /// stop stored JSON from round-tripping and would stop JSON member queries from matching.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = false, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        /// <summary>
        /// Default Error means only Error messages are printed until SetLogLevel is called; most
        /// calls in this class log at Debug.
        /// </summary>
        private static LogLevel _logLevel = LogLevel.Error;

        /// <summary>
        /// Runs once, before the first use of any member, so the default database is ready even
        /// when Configure is never called. The file goes in a per-project folder under the user's
        /// local application data, and the folder is created if missing; the file itself is created
        /// on first open because of Mode=ReadWriteCreate.
        /// </summary>
        static SQLite()
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GetCleanProjectName());
            Directory.CreateDirectory(appData);
            _databasePath = Path.Combine(appData, "data.db");
            _connectionString = $"Data Source={_databasePath};Mode=ReadWriteCreate;Cache=Shared";
        }

        /// <summary>
        /// Switches every later operation to another file. A bare file name such as "data.db" has
        /// an empty directory part, so nothing is created and the file resolves against the current
        /// working directory. Call it before creating tables, since tables created earlier stay in
        /// the old file.
        /// </summary>
        public static void Configure(string databasePath)
        {
            _databasePath = databasePath;
            string dir = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            _connectionString = $"Data Source={_databasePath};Mode=ReadWriteCreate;Cache=Shared";
        }

        /// <summary>
        /// Takes effect at once for all threads; Log reads the field on every call without a lock.
        /// </summary>
        public static void SetLogLevel(LogLevel level) => _logLevel = level;

        /// <summary>
        /// Turns the application's assembly name into a safe folder name. For example "My.App-2
        /// Beta" is lowercased to "my.app-2 beta", dots, dashes and spaces become underscores to
        /// give "my_app_2_beta", and any remaining character outside a-z, 0-9 and underscore is
        /// removed. A name that becomes empty gets a fixed fallback, and one starting with a digit,
        /// such as "2048game", becomes "db_2048game".
        /// </summary>
        public static string GetCleanProjectName()
        {
            // GetEntryAssembly can return null, for example when the process was not started from
            // a managed entry point, so the executing assembly's name is used instead.
            string projectName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            projectName = projectName?.ToLower() ?? "mydb";
            projectName = Regex.Replace(projectName, @"[\.\- ]", "_");
            projectName = Regex.Replace(projectName, @"[^a-z0-9_]", "");
            if (string.IsNullOrEmpty(projectName)) projectName = "landetor_db";
            // A leading digit is prefixed so the result never starts with a number.
            if (projectName.Length > 0 && char.IsDigit(projectName[0])) projectName = "db_" + projectName;
            return projectName;
        }

        /// <summary>
        /// Messages above the configured level return before the lock is taken, so filtered logging
        /// costs only a comparison. The lock keeps lines from interleaving when several operations
        /// log at once.
        /// </summary>
        private static void Log(string message, LogLevel level = LogLevel.Debug)
        {
            if (level > _logLevel) return;
            lock (_logLock)
            {
                // Timestamps are in UTC with milliseconds, so lines from concurrent operations can
                // be ordered.
                string msg = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
                System.Diagnostics.Debug.Print(msg);
                // Debug output always gets the line; the console gets it only when the configured
                // level is Info or Debug.
                if (_logLevel >= LogLevel.Info) Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Opens a new connection for one operation; the caller owns it and must dispose it. Only
        /// opening is retried, and only on SQLITE_BUSY: after the first failure it waits 2 seconds,
        /// then 4, then 8, so there are at most four attempts and 14 seconds of waiting before the
        /// last error is thrown. Any other exception, including cancellation, propagates at once.
        /// </summary>
        private static async Task<SqliteConnection> GetConnectionAsync(CancellationToken ct = default)
        {
            // The policy is built on every call; it has no state carried between calls.
            var policy = Policy
                .Handle<SqliteException>(ex => ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_BUSY)
                .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)), onRetry: (exception, timeSpan, retryCount, context) => Log($"Retry {retryCount} after {timeSpan.TotalSeconds}s due to: {exception.Message}"));

            var conn = await policy.ExecuteAsync(async (token) =>
            {
                var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync(token);
                return connection;
            }, ct);

            using var cmd = conn.CreateCommand();
            // WAL lets readers work while one writer commits, and it is stored in the database
            // file. synchronous=NORMAL reduces fsyncs under WAL, and busy_timeout makes statements
            // on this connection wait up to 5000 milliseconds for a lock before failing with
            // SQLITE_BUSY. These run after the retry policy and are not retried themselves.
            cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
            try
            {
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch
            {
                // A failed PRAGMA leaves the caller no connection to dispose, so it is closed here.
                conn.Dispose();
                throw;
            }

            return conn;
        }

        public static async Task CreateDatabaseIfNotExistAsync(CancellationToken ct = default)
        {
            try
            {
                Log($"Ensuring database at: {_databasePath}");
                using var conn = await GetConnectionAsync(ct);
                Log($"Database ready: {_databasePath}");
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to create or check database: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates the table for T on first use and otherwise adds any columns for properties added
        /// since. Both catch blocks wrap into SQLiteDataException, so callers see a single
        /// exception type; a SQLiteDataException from the schema update is wrapped a second time,
        /// and cancellation is wrapped too.
        /// </summary>
        public static async Task CreateTableIfNotExistAsync<T>(CancellationToken ct = default) where T : class
        {
            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                Log($"Checking if table '{tableName}' exists...");

                using var checkCmd = conn.CreateCommand();
                // The table name is passed as a parameter here because it is a value compared
                // against sqlite_master, not an identifier inside SQL.
                checkCmd.CommandText = @"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@t;";
                checkCmd.Parameters.AddWithValue("@t", tableName);
                // COUNT(*) comes back as a long; any count above zero means the table exists.
                bool exists = Convert.ToInt32(await checkCmd.ExecuteScalarAsync(ct)) > 0;

                if (!exists)
                {
                    Log($"Table '{tableName}' does not exist. Creating...");
                    await CreateTableAsync<T>(conn, tableName, ct);
                }
                else
                {
                    Log($"Table '{tableName}' exists.");
                    await UpdateTableSchemaAsync<T>(conn, tableName, ct);
                }
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to create or check table for type {typeof(T).Name}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new SQLiteDataException($"Unexpected error while creating or checking table for type {typeof(T).Name}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Builds a CREATE TABLE from T's public instance properties, skipping id, isloading,
        /// ispersisted (compared in lowercase) and any [NotMapped] property. Each column is named
        /// by the lowercased property name and typed by GetSqlType, with NOT NULL when that type is
        /// not nullable. For a class with string Name, int Age and Guid ID the result is CREATE
        /// TABLE "person" ("name" TEXT, "age" INTEGER NOT NULL, "id" TEXT PRIMARY KEY).
        /// </summary>
        private static async Task CreateTableAsync<T>(SqliteConnection conn, string tableName, CancellationToken ct)
        {
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var columns = properties
                .Where(p => p.Name.ToLower() != "id" && p.Name.ToLower() != "isloading" 
                    && p.Name.ToLower() != "ispersisted" && p.GetCustomAttribute<NotMappedAttribute>() == null)
                .Select(p =>
                {
                    var (type, isNullable) = GetSqlType(p.PropertyType);
                    return $"\"{p.Name.ToLower()}\" {type}{(isNullable ? "" : " NOT NULL")}";
                })
                .ToList();

            // id is always TEXT because BindParameter writes Guids as strings and reads parse them
            // back from text.
            columns.Add("\"id\" TEXT PRIMARY KEY");

            var createSql = $"CREATE TABLE \"{tableName}\" ({string.Join(", ", columns)});";
            Log($"Creating table '{tableName}': {createSql}");
            using var cmd = conn.CreateCommand();
            cmd.CommandText = createSql;
            await cmd.ExecuteNonQueryAsync(ct);

            // Create unique indices for [Unique] properties
            foreach (var prop in properties.Where(p => p.GetCustomAttribute<UniqueAttribute>() != null))
            {
                // AddAsync's ON CONFLICT clause names the first [Unique] column, and SQLite
                // accepts that target only when a unique index covers the column, so this index is
                // what makes the upsert valid. Index names follow idx_<table>_<column>, and IF NOT
                // EXISTS lets this run again harmlessly.
                using var indexCmd = conn.CreateCommand();
                indexCmd.CommandText = $"CREATE UNIQUE INDEX IF NOT EXISTS \"idx_{tableName}_{prop.Name.ToLower()}\" ON \"{tableName}\" (\"{prop.Name.ToLower()}\");";
                await indexCmd.ExecuteNonQueryAsync(ct);
            }

            Log($"Table '{tableName}' created successfully.");
        }

        /// <summary>
        /// Performs an additive migration only. It adds a column for every mapped property that the
        /// table lacks and never drops, renames or retypes a column, so columns of removed
        /// properties stay and reads skip them. Two properties whose names differ only by case make
        /// ToDictionary throw an ArgumentException, which is not caught here and reaches the
        /// caller's general catch.
        /// </summary>
        private static async Task UpdateTableSchemaAsync<T>(SqliteConnection conn, string tableName, CancellationToken ct)
        {
            try
            {
                Log($"Starting schema update for table '{tableName}'...");
                var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.Name.ToLower() != "id" && p.Name.ToLower() != "isloading" 
                        && p.Name.ToLower() != "ispersisted" && p.GetCustomAttribute<NotMappedAttribute>() == null)
                    .ToDictionary(p => p.Name.ToLower(), p => (Type: p.PropertyType, IsUnique: p.GetCustomAttribute<UniqueAttribute>() != null));

                var existingCols = new HashSet<string>();
                using (var pragmaCmd = conn.CreateCommand())
                {
                    // table_info returns one row per column, and ordinal 1 of each row is the
                    // column name; names are lowercased to match the property keys.
                    pragmaCmd.CommandText = $"PRAGMA table_info(\"{tableName}\");";
                    using var reader = await pragmaCmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct)) existingCols.Add(reader.GetString(1).ToLower());
                }

                // A property is compared by lowercased name only, so a property whose type changed
                // keeps its old column and type.
                foreach (var (colName, (colType, isUnique)) in properties.Where(p => !existingCols.Contains(p.Key)))
                {
                    var (sqlType, isNullable) = GetSqlType(colType);
                    using var addCmd = conn.CreateCommand();
                    // SQLite refuses to add a NOT NULL column without a non-null default, so
                    // GetDefault supplies one and existing rows take it. An int property becomes
                    // "ADD COLUMN \"age\" INTEGER NOT NULL DEFAULT 0", while a string or other
                    // nullable type is added with no constraint and existing rows hold NULL.
                    addCmd.CommandText = isNullable ? $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{colName}\" {sqlType};" : $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{colName}\" {sqlType} NOT NULL DEFAULT {GetDefault(colType)};";
                    Log($"Adding column '{colName}': {addCmd.CommandText}");
                    await addCmd.ExecuteNonQueryAsync(ct);
                }

                // Update unique indices for [Unique] properties
                foreach (var (colName, (colType, isUnique)) in properties.Where(p => p.Value.IsUnique))
                {
                    // The index is attempted for every [Unique] property, new or old. It fails
                    // when existing rows already hold duplicate values in that column; the failure
                    // is logged at Debug and the migration continues, but AddAsync's ON CONFLICT
                    // on that column cannot work until the index exists.
                    using var idxCmd = conn.CreateCommand();
                    idxCmd.CommandText = $"CREATE UNIQUE INDEX IF NOT EXISTS \"idx_{tableName}_{colName}\" ON \"{tableName}\" (\"{colName}\");";
                    try
                    {
                        await idxCmd.ExecuteNonQueryAsync(ct);
                    }
                    catch (SqliteException ex)
                    {
                        Log($"Could not create unique index on '{colName}': {ex.Message}");
                    }
                }

                // Dropped after all changes so that the entry does not describe columns from
                // before this migration.
                TableSchemaCache.TryRemove(tableName, out _);
                Log($"Schema update for table '{tableName}' completed successfully.");
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to update schema for table {tableName}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns SQL literal text that is spliced raw into ALTER TABLE, not a bound value. It is
        /// called only for types GetSqlType marks non-nullable, and each of those types has its own
        /// arm here, so the final fallback arm serves only for other types. The date and GUID
        /// literals match the text shapes that ConvertValue parses.
        /// </summary>
        private static string GetDefault(Type t) => t switch
        {
            Type _ when t == typeof(string) => "''",
            Type _ when t == typeof(bool) => "0",
            Type _ when t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) => "0",
            Type _ when t == typeof(decimal) || t == typeof(double) || t == typeof(float) => "0.0",
            Type _ when t == typeof(DateTime) || t == typeof(DateTimeOffset) => "'1970-01-01 00:00:00'",
            Type _ when t == typeof(TimeSpan) => "'00:00:00'",
            Type _ when t == typeof(Guid) => "'00000000-0000-0000-0000-000000000000'",
            _ => "''"
        };

        /// <summary>
        /// Gives the SQLite column type and whether the column may hold NULL. Non-nullable integers
        /// and bool map to INTEGER NOT NULL, floating types and decimal map to REAL, and DateTime,
        /// DateTimeOffset, TimeSpan and Guid map to TEXT, each nullable only in its T? form.
        /// Everything else, including string, enums, char, collections and classes, becomes
        /// nullable TEXT.
        /// </summary>
        private static (string Type, bool IsNullable) GetSqlType(Type t)
        {
            if (TypeMapCache.TryGetValue(t, out var cached)) return cached;
            var result = t switch
            {
                Type _ when t == typeof(byte) || t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(bool) => ("INTEGER", false),
                Type _ when t == typeof(byte?) || t == typeof(short?) || t == typeof(int?) || t == typeof(long?) || t == typeof(bool?) => ("INTEGER", true),
                Type _ when t == typeof(float) || t == typeof(double) || t == typeof(decimal) => ("REAL", false),
                Type _ when t == typeof(float?) || t == typeof(double?) || t == typeof(decimal?) => ("REAL", true),
                Type _ when t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) => ("TEXT", false),
                Type _ when t == typeof(DateTime?) || t == typeof(DateTimeOffset?) || t == typeof(TimeSpan?) || t == typeof(Guid?) => ("TEXT", true),
                Type _ when t == typeof(string) => ("TEXT", true),
                _ => ("TEXT", true)
            };
            // If two threads compute the same type at once, TryAdd keeps the first result; both
            // results are equal, so losing the race changes nothing.
            TypeMapCache.TryAdd(t, result);
            return result;
        }

        /// <summary>
        /// Turns a raw reader value, a long, double, string or blob, into a value for the property
        /// type. Null or DBNull gives default for a non-nullable value type, such as 0 for int, and
        /// null otherwise. Conversion never throws to the caller: unparsable text gives the type's
        /// default, for example "abc" for an int gives 0, and any other exception is logged and
        /// also yields the default.
        /// </summary>
        private static object ConvertValue(object value, Type targetType)
        {
            if (value == null || value == DBNull.Value) return targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null ? Activator.CreateInstance(targetType) : null;
            try
            {
                // Nullable targets, such as int? or Guid?, convert to the underlying type
                // recursively. A null value already returned null at the top.
                if (Nullable.GetUnderlyingType(targetType) is Type underlyingType)
                {
                    return ConvertValue(value, underlyingType);
                }

                // Text is the storage form for dates, GUIDs, time spans, enums and JSON, and may
                // also arrive for numeric columns; each type is tried in turn and the first match
                // returns.
                if (value is string strVal)
                {
                    // Values stored as JSON-quoted strings, which BindParameter produces for
                    // enums, have their quotes removed first. For example, "\"Active\"" becomes
                    // "Active", which Enum.TryParse can then read. A string property keeps its
                    // value exactly as stored.
                    if (targetType != typeof(string) && strVal.StartsWith("\"") && strVal.EndsWith("\""))
                    {
                        try { strVal = JsonSerializer.Deserialize<string>(strVal, JsonOptions); } catch { }
                    }

                    if (targetType == typeof(byte)) return byte.TryParse(strVal, out var b) ? b : (byte)0;
                    if (targetType == typeof(short)) return short.TryParse(strVal, out var s) ? s : (short)0;
                    if (targetType == typeof(int)) return int.TryParse(strVal, out var i) ? i : 0;
                    if (targetType == typeof(long)) return long.TryParse(strVal, out var l) ? l : 0L;
                    if (targetType == typeof(float)) return float.TryParse(strVal, out var f) ? f : 0f;
                    if (targetType == typeof(double)) return double.TryParse(strVal, out var d) ? d : 0.0;
                    if (targetType == typeof(decimal)) return decimal.TryParse(strVal, out var dec) ? dec : decimal.Zero;
                    // Accepts "1" as well as any text bool.TryParse accepts, such as "true" or
                    // "True"; anything else is false.
                    if (targetType == typeof(bool)) return strVal == "1" || (bool.TryParse(strVal, out var b2) && b2);
                    // BindParameter writes DateTime as "yyyy-MM-dd HH:mm:ss.fff" with no offset,
                    // so the Kind cannot be recovered and is set to Unspecified; a value saved as
                    // UTC comes back with the same clock time but Unspecified kind.
                    if (targetType == typeof(DateTime)) return DateTime.TryParse(strVal, out var dt) ? DateTime.SpecifyKind(dt, DateTimeKind.Unspecified) : default;
                    if (targetType == typeof(DateTimeOffset)) return DateTimeOffset.TryParse(strVal, out var dto) ? dto : default;
                    if (targetType == typeof(TimeSpan)) return TimeSpan.TryParse(strVal, out var ts) ? ts : default;
                    if (targetType == typeof(Guid)) return Guid.TryParse(strVal, out var g) ? g : default;
                    if (targetType == typeof(string)) return strVal;
                    // Matches the JSON object BindParameter writes for Dictionary<string, string>;
                    // malformed JSON throws and is caught below.
                    if (targetType == typeof(Dictionary<string, string>)) return JsonSerializer.Deserialize<Dictionary<string, string>>(strVal, JsonOptions);
                    // Parses names case-insensitively, and numeric text such as "1" also parses to
                    // that underlying value. Unrecognised text gives the enum's zero value.
                    if (targetType.IsEnum) return Enum.TryParse(targetType, strVal, true, out var enumVal) ? enumVal : Activator.CreateInstance(targetType);
                    // Any other class or generic type, such as a List<string>, is rebuilt from the
                    // JSON text written by BindParameter with the same options.
                    if (targetType.IsClass || targetType.IsGenericType) return JsonSerializer.Deserialize(strVal, targetType, JsonOptions);
                }

                // SQLite hands back INTEGER as long and REAL as double, so the checks below narrow
                // those to the property's exact type.
                if (value.GetType() == targetType) return value;
                if (targetType == typeof(bool) && value is long lb) return lb != 0;
                if (targetType == typeof(int) && value is long li) return (int)li;
                if (targetType == typeof(short) && value is long ls) return (short)ls;
                if (targetType == typeof(byte) && value is long lb2) return (byte)lb2;
                if (targetType == typeof(float) && value is double df) return (float)df;
                if (targetType == typeof(decimal) && value is double dd) return (decimal)dd;

                // Any pair not handled above, such as long to double or long to decimal, is left
                // to Convert.ChangeType; an impossible pair throws and is caught below.
                return Convert.ChangeType(value, targetType);
            }
            catch (Exception ex)
            {
                Log($"Failed to convert value '{value}' to type {targetType.Name}: {ex.Message}");
                // Falls back to the same default rule as for null input at the top.
                return targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null ? Activator.CreateInstance(targetType) : null;
            }
        }

        /// <summary>
        /// Turns a CLR value into the text or number that is stored, chosen by the declared
        /// property type. Guids become their standard string form, DateTime becomes "2024-05-01
        /// 13:45:10.250"-style text without an offset, DateTimeOffset adds an offset such as
        /// "+02:00", TimeSpan uses its default form such as "01:30:00", and bool becomes 1 or 0.
        /// ConvertValue parses each of these forms back.
        /// </summary>
        private static void BindParameter(SqliteCommand cmd, string paramName, object value, Type propertyType)
        {
            if (value == null || value == DBNull.Value)
            {
                // Null is bound as DBNull because ADO.NET parameters need it to send SQL NULL.
                cmd.Parameters.AddWithValue(paramName, DBNull.Value);
                return;
            }

            if (propertyType == typeof(Guid) || propertyType == typeof(Guid?))
            {
                cmd.Parameters.AddWithValue(paramName, ((Guid)value).ToString());
            }
            else if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
            {
                cmd.Parameters.AddWithValue(paramName, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            else if (propertyType == typeof(DateTimeOffset) || propertyType == typeof(DateTimeOffset?))
            {
                cmd.Parameters.AddWithValue(paramName, ((DateTimeOffset)value).ToString("yyyy-MM-dd HH:mm:ss.fffzzz"));
            }
            else if (propertyType == typeof(TimeSpan) || propertyType == typeof(TimeSpan?))
            {
                cmd.Parameters.AddWithValue(paramName, ((TimeSpan)value).ToString());
            }
            else if (propertyType == typeof(bool) || propertyType == typeof(bool?))
            {
                cmd.Parameters.AddWithValue(paramName, (bool)value ? 1 : 0);
            }
            else if ((propertyType == typeof(Dictionary<string, string>) || 
                    (propertyType.IsClass && propertyType != typeof(string)) || 
                    propertyType.IsGenericType || 
                    propertyType.IsEnum))
            {
                // Enums, dictionaries, collections, arrays and other non-string classes are stored
                // as JSON using JsonOptions. Nullable<T> is itself generic, so types not matched
                // above, such as int?, also reach this branch, where a number serializes to its
                // digits.
                cmd.Parameters.AddWithValue(paramName, JsonSerializer.Serialize(value, JsonOptions));
            }
            else
            {
                // Strings, non-nullable numbers and byte arrays are passed through for
                // Microsoft.Data.Sqlite to bind directly.
                cmd.Parameters.AddWithValue(paramName, value);
            }
        }

        public static async Task<Guid> AddAsync<T>(T entity, CancellationToken ct = default) where T : BaseModel
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // Identify unique property for conflict resolution
                var uniqueProps = props.Where(p => p.GetCustomAttribute<UniqueAttribute>() != null)
                    .Select(p => p.Name.ToLower()).ToList();
                var columns = props
                    .Where(p => p.Name.ToLower() != "isloading" && p.Name.ToLower() != "ispersisted" 
                        && p.GetCustomAttribute<NotMappedAttribute>() == null)
                    .Select(p => $"\"{p.Name.ToLower()}\"")
                    .ToList();
                var paramsList = props
                    .Where(p => p.Name.ToLower() != "isloading" && p.Name.ToLower() != "ispersisted" 
                        && p.GetCustomAttribute<NotMappedAttribute>() == null)
                    .Select(p => "@" + p.Name.ToLower())
                    .ToList();

                string sql;
                if (uniqueProps.Any())
                {
                    // Upsert with unique constraint on first [Unique] property
                    var updateSet = columns
                        .Where(c => c != "\"id\"" && !uniqueProps.Contains(c.Replace("\"", "")))
                        .Select(c => $"{c} = excluded.{c}")
                        .ToList();
                    sql = $"INSERT INTO \"{tableName}\" ({string.Join(", ", columns)}) VALUES ({string.Join(", ", paramsList)}) " +
                          $"ON CONFLICT (\"{uniqueProps.First()}\") DO UPDATE SET {string.Join(", ", updateSet)} RETURNING id;";
                }
                else
                {
                    // Standard insert if no unique constraints
                    sql = $"INSERT INTO \"{tableName}\" ({string.Join(", ", columns)}) VALUES ({string.Join(", ", paramsList)}) RETURNING id;";
                }

                Log($"Executing upsert in table '{tableName}': {sql}");
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // Uses the same filter as the column list, so every placeholder in the SQL gets
                // exactly one bound value.
                foreach (var prop in props.Where(p => p.Name.ToLower() != "isloading" && p.Name.ToLower() != "ispersisted" 
                    && p.GetCustomAttribute<NotMappedAttribute>() == null))
                {
                    var value = prop.GetValue(entity);
                    BindParameter(cmd, "@" + prop.Name.ToLower(), value, prop.PropertyType);
                }

                // Execute and get the ID (either inserted or updated)
                var result = await cmd.ExecuteScalarAsync(ct);
                // If no row came back, the entity's own ID is used instead. Guid.Parse throws when
                // the stored id text is not a GUID. An upsert onto an existing row gives the entity
                // that row's id, so its later saves find it.
                Guid returnedId = Guid.Parse(result?.ToString() ?? entity.ID.ToString());
                Log($"Upserted row in table '{tableName}' with returned ID: {returnedId}");
                // Once persisted, the entity's save action runs UpdateAsync on it, and it holds
                // the cancellation token passed to this call.
                entity.ID = returnedId;
                entity.IsPersisted = true;
                entity.SetSaveAction(async () => await UpdateAsync(entity, ct));
                return returnedId;
            }
            catch (SqliteException ex)
            {
                // The general catch also wraps non-database failures, such as a FormatException
                // from Guid.Parse, so this method throws only SQLiteDataException after the null
                // check.
                throw new SQLiteDataException($"Failed to upsert entity in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new SQLiteDataException($"Unexpected error while upserting entity in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Bulk form of AddAsync with the same column list and upsert rules, run on one connection.
        /// A null or empty sequence throws ArgumentNullException. The sequence is enumerated for
        /// Any and again for ToList, so a lazily built sequence runs twice. Returned ids are in the
        /// same order as the input.
        /// </summary>
        public static async Task<List<Guid>> AddAsync<T>(IEnumerable<T> entities, CancellationToken ct = default) where T : BaseModel
        {
            if (entities == null || !entities.Any()) throw new ArgumentNullException(nameof(entities));

            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // Identify unique property for conflict resolution
                var uniqueProps = props.Where(p => p.GetCustomAttribute<UniqueAttribute>() != null)
                    .Select(p => p.Name.ToLower()).ToList();
                var columns = props
                    .Where(p => p.Name.ToLower() != "isloading" && p.Name.ToLower() != "ispersisted" 
                        && p.GetCustomAttribute<NotMappedAttribute>() == null)
                    .Select(p => $"\"{p.Name.ToLower()}\"")
                    .ToList();
                // Built once outside the loop because it depends only on the type, not on the
                // entity.
                var updateSet = columns
                    .Where(c => c != "\"id\"" && !uniqueProps.Contains(c.Replace("\"", "")))
                    .Select(c => $"{c} = excluded.{c}")
                    .ToList();
                var resultIds = new List<Guid>();
                var entityList = entities.ToList();

                // All rows go in under one transaction, so any failure rolls back the whole batch.
                // Entities take their rows' ids and are marked persisted, with their save actions,
                // only once it commits.
                using var transaction = conn.BeginTransaction();
                try
                {
                    foreach (var entity in entityList)
                    {
                        // The SQL text is the same for every entity; it is rebuilt on each
                        // iteration.
                        var paramsList = props
                            .Where(p => p.Name.ToLower() != "isloading" && p.Name.ToLower() != "ispersisted" 
                                && p.GetCustomAttribute<NotMappedAttribute>() == null)
                            .Select(p => "@" + p.Name.ToLower())
                            .ToList();

                        string sql = uniqueProps.Any()
                            ? $"INSERT INTO \"{tableName}\" ({string.Join(", ", columns)}) VALUES ({string.Join(", ", paramsList)}) " +
                              $"ON CONFLICT (\"{uniqueProps.First()}\") DO UPDATE SET {string.Join(", ", updateSet)} RETURNING id;"
                            : $"INSERT INTO \"{tableName}\" ({string.Join(", ", columns)}) VALUES ({string.Join(", ", paramsList)}) RETURNING id;";

                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = sql;
                        // Microsoft.Data.Sqlite rejects a command on a connection with a pending
                        // transaction unless the command is given that transaction, so this
                        // assignment is required.
                        cmd.Transaction = transaction;
                        foreach (var prop in props.Where(p => p.Name.ToLower() != "isloading" && p.Name.ToLower() != "ispersisted" 
                            && p.GetCustomAttribute<NotMappedAttribute>() == null))
                        {
                            var value = prop.GetValue(entity);
                            BindParameter(cmd, "@" + prop.Name.ToLower(), value, prop.PropertyType);
                        }

                        // Execute and get the ID
                        var result = await cmd.ExecuteScalarAsync(ct);
                        // Same id fallback as the single-entity AddAsync; a non-GUID id throws and
                        // triggers the rollback below.
                        Guid returnedId = Guid.Parse(result?.ToString() ?? entity.ID.ToString());
                        resultIds.Add(returnedId);
                    }
                    transaction.Commit();
                    // Ids are paired with entities by index, which holds because each loop
                    // iteration appended exactly one id.
                    for (int i = 0; i < entityList.Count; i++)
                    {
                        var entity = entityList[i];
                        entity.ID = resultIds[i];
                        entity.IsPersisted = true;
                        entity.SetSaveAction(async () => await UpdateAsync(entity, ct));
                    }
                    Log($"Bulk upserted {entityList.Count} entities in table '{tableName}'");
                    return resultIds;
                }
                catch
                {
                    // Rolls back on any failure, including cancellation, before rethrowing. Only
                    // SqliteException is wrapped by the outer catch, so other errors reach the
                    // caller unchanged.
                    transaction.Rollback();
                    throw;
                }
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to bulk upsert entities in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Matches id as text in the same Guid string form that BindParameter writes, so only ids
        /// stored through this class are sure to match.
        /// </summary>
        public static async Task<bool> ExistsAsync<T>(Guid id, CancellationToken ct = default) where T : class
        {
            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                using var cmd = conn.CreateCommand();
                // The table name is an identifier and cannot be a parameter, so it is placed in
                // double quotes in the SQL text.
                cmd.CommandText = "SELECT COUNT(*) FROM \"" + tableName + "\" WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id.ToString());
                return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) > 0;
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to check existence in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Overwrites every mapped column except id on the row whose id equals entity.ID. When no
        /// row matches, nothing is inserted and nothing is thrown; the entity is only marked not
        /// persisted, so a caller can tell from IsPersisted and call AddAsync instead. Only
        /// SqliteException is wrapped.
        /// </summary>
        public static async Task UpdateAsync<T>(T entity, CancellationToken ct = default) where T : BaseModel
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var updateCols = props
                    .Where(p => p.Name.ToLower() != "id" && p.Name.ToLower() != "isloading" 
                        && p.Name.ToLower() != "ispersisted" && p.GetCustomAttribute<NotMappedAttribute>() == null)
                    .Select(p => $"\"{p.Name.ToLower()}\" = @{p.Name.ToLower()}")
                    .ToList();

                var sql = $"UPDATE \"{tableName}\" SET {string.Join(", ", updateCols)} WHERE id = @id;";
                Log($"Executing update in table '{tableName}': {sql}");
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // This filter keeps id, unlike the SET list, because @id is needed for the WHERE
                // clause.
                foreach (var prop in props.Where(p => p.Name.ToLower() != "isloading" && p.Name.ToLower() != "ispersisted" 
                    && p.GetCustomAttribute<NotMappedAttribute>() == null))
                {
                    var value = prop.GetValue(entity);
                    BindParameter(cmd, "@" + prop.Name.ToLower(), value, prop.PropertyType);
                }

                int rowsAffected = await cmd.ExecuteNonQueryAsync(ct);
                Log($"Updated {rowsAffected} row(s) in table '{tableName}'.");
                // Zero rows can mean that the row was deleted, or that the entity was never added.
                if (rowsAffected == 0)
                {
                    entity.IsPersisted = false;
                    Log($"Entity with ID {entity.ID} not found in table '{tableName}'. Marked as non-persisted.");
                }
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to update entity in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads every row and builds one T per row. Each result column is matched to a property by
        /// case-insensitive name; columns with no matching property, such as columns left by
        /// removed properties, are skipped. Null columns bypass ConvertValue and are set as null,
        /// which reflection turns into the default for a value type.
        /// </summary>
        public static async Task<List<T>> GetAllAsync<T>(CancellationToken ct = default) where T : BaseModel, new()
        {
            try
            {
                var entities = new List<T>();
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT * FROM \"" + tableName + "\";";
                Log($"Getting all from table '{tableName}': {cmd.CommandText}");
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // IsLoading is true while properties are being filled from the row and is set
                    // back to false once the row is done.
                    var entity = new T { IsLoading = true };
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var colName = reader.GetName(i).ToLower();
                        // Property lookup is a linear scan for each column of each row, so cost
                        // grows with columns times properties times rows.
                        var prop = props.FirstOrDefault(p => p.Name.ToLower() == colName);
                        if (prop != null && colName != "isloading" && colName != "ispersisted" 
                            && prop.GetCustomAttribute<NotMappedAttribute>() == null)
                        {
                            var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            if (value != null) value = ConvertValue(value, prop.PropertyType);
                            // Read-only properties are skipped rather than failing the load.
                            if (prop.CanWrite) prop.SetValue(entity, value);
                        }
                    }
                    entity.IsLoading = false;
                    entity.IsPersisted = true;
                    // Loaded entities get the same save action as added ones, so saving them runs
                    // UpdateAsync.
                    entity.SetSaveAction(async () => await UpdateAsync(entity, ct));
                    entities.Add(entity);
                }
                return entities;
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to get all entities from table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        public static async Task<List<T>> FindAllAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken ct = default) where T : BaseModel, new()
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            try
            {
                var entities = new List<T>();
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                // Keyed by lowercased name; two properties differing only by case make
                // ToDictionary throw an ArgumentException, which is not wrapped here.
                var propMap = props.ToDictionary(p => p.Name.ToLower(), p => p.PropertyType);

                var (whereClause, parameters) = BuildWhereClause(predicate, props.Select(p => p.Name.ToLower()).ToList(), propMap);
                string sql = $"SELECT * FROM \"{tableName}\" WHERE {whereClause};";
                Log($"Finding all in table '{tableName}': {sql}");
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // Each parameter is bound by its runtime type, not the property type. A captured
                // Guid becomes its string, a DBNull becomes NULL, and a collection becomes a JSON
                // array for json_each.
                foreach (var param in parameters) BindParameter(cmd, "@" + param.Key, param.Value, param.Value?.GetType());

                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var entity = new T { IsLoading = true };
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var colName = reader.GetName(i).ToLower();
                        var prop = props.FirstOrDefault(p => p.Name.ToLower() == colName);
                        if (prop != null && colName != "isloading" && colName != "ispersisted" 
                            && prop.GetCustomAttribute<NotMappedAttribute>() == null)
                        {
                            var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            if (value != null) value = ConvertValue(value, prop.PropertyType);
                            if (prop.CanWrite) prop.SetValue(entity, value);
                        }
                    }
                    entity.IsLoading = false;
                    entity.IsPersisted = true;
                    entity.SetSaveAction(async () => await UpdateAsync(entity, ct));
                    entities.Add(entity);
                }
                return entities;
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to find entities in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the first matching row, or null when none matches. Without a predicate it takes
        /// the first row SQLite produces; with no ORDER BY, which row that is is not fixed.
        /// </summary>
        public static async Task<T> FindAsync<T>(Expression<Func<T, bool>> predicate = null, CancellationToken ct = default) where T : BaseModel, new()
        {
            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var propMap = props.ToDictionary(p => p.Name.ToLower(), p => p.PropertyType);

                using var cmd = conn.CreateCommand();
                if (predicate == null)
                {
                    cmd.CommandText = "SELECT * FROM \"" + tableName + "\" LIMIT 1;";
                }
                else
                {
                    var (whereClause, parameters) = BuildWhereClause(predicate, props.Select(p => p.Name.ToLower()).ToList(), propMap);
                    cmd.CommandText = $"SELECT * FROM \"{tableName}\" WHERE {whereClause} LIMIT 1;";
                    foreach (var param in parameters) BindParameter(cmd, "@" + param.Key, param.Value, param.Value?.GetType());
                }

                Log($"Finding in table '{tableName}': {cmd.CommandText}");
                using var reader = await cmd.ExecuteReaderAsync(ct);
                if (await reader.ReadAsync(ct))
                {
                    var entity = new T { IsLoading = true };
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var colName = reader.GetName(i).ToLower();
                        var prop = props.FirstOrDefault(p => p.Name.ToLower() == colName);
                        if (prop != null && colName != "isloading" && colName != "ispersisted" 
                            && prop.GetCustomAttribute<NotMappedAttribute>() == null)
                        {
                            var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            if (value != null) value = ConvertValue(value, prop.PropertyType);
                            if (prop.CanWrite) prop.SetValue(entity, value);
                        }
                    }
                    entity.IsLoading = false;
                    entity.IsPersisted = true;
                    entity.SetSaveAction(async () => await UpdateAsync(entity, ct));
                    return entity;
                }
                // default is null here because T is constrained to a class.
                return default;
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to find entity in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Counts every row; the scalar is a long, so counts beyond int range are kept.
        /// </summary>
        public static async Task<long> CountAsync<T>(CancellationToken ct = default) where T : class
        {
            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM \"" + tableName + "\";";
                Log($"Counting all in table '{tableName}': {cmd.CommandText}");
                return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to count entities in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Counts rows that match the translated predicate, using the same parameter binding as
        /// FindAllAsync.
        /// </summary>
        public static async Task<long> CountAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken ct = default) where T : class
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var propMap = props.ToDictionary(p => p.Name.ToLower(), p => p.PropertyType);

                var (whereClause, parameters) = BuildWhereClause(predicate, props.Select(p => p.Name.ToLower()).ToList(), propMap);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT COUNT(*) FROM \"{tableName}\" WHERE {whereClause};";
                foreach (var param in parameters) BindParameter(cmd, "@" + param.Key, param.Value, param.Value?.GetType());
                Log($"Counting in table '{tableName}': {cmd.CommandText}");
                return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to count entities in table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes by the value of a property named exactly "ID", which is looked up
        /// case-sensitively. If that property is missing or is not a Guid, the as Guid? gives null
        /// and an ArgumentException is thrown. These ArgumentExceptions are not wrapped, since only
        /// SqliteException is caught. Deleting a row that does not exist affects zero rows and is
        /// only logged.
        /// </summary>
        public static async Task RemoveAsync<T>(T entity, CancellationToken ct = default) where T : class
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var idProp = typeof(T).GetProperty("ID") ?? throw new ArgumentException("Entity must have an ID property");
                var id = idProp.GetValue(entity) as Guid? ?? throw new ArgumentException("Entity ID cannot be null");
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM \"" + tableName + "\" WHERE id = @id;";
                cmd.Parameters.AddWithValue("@id", id.ToString());
                Log($"Removing from table '{tableName}': {cmd.CommandText} with id: {id}");
                int rowsAffected = await cmd.ExecuteNonQueryAsync(ct);
                Log($"Removed {rowsAffected} row(s) from table '{tableName}'.");
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to remove entity from table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes every row that matches the translated predicate. A predicate that translates to
        /// a true constant, such as x =&gt; true giving WHERE 1, deletes every row.
        /// </summary>
        public static async Task RemoveAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken ct = default) where T : class
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var propMap = props.ToDictionary(p => p.Name.ToLower(), p => p.PropertyType);

                var (whereClause, parameters) = BuildWhereClause(predicate, props.Select(p => p.Name.ToLower()).ToList(), propMap);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"DELETE FROM \"{tableName}\" WHERE {whereClause};";
                foreach (var param in parameters) BindParameter(cmd, "@" + param.Key, param.Value, param.Value?.GetType());
                Log($"Removing from table '{tableName}': {cmd.CommandText}");
                int rowsAffected = await cmd.ExecuteNonQueryAsync(ct);
                Log($"Removed {rowsAffected} row(s) from table '{tableName}'.");
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to remove entities from table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes all rows but keeps the table and its indexes, so later inserts need no
        /// CreateTableIfNotExistAsync.
        /// </summary>
        public static async Task RemoveAllAsync<T>(CancellationToken ct = default) where T : class
        {
            try
            {
                using var conn = await GetConnectionAsync(ct);
                var tableName = typeof(T).Name.ToLower();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM \"" + tableName + "\";";
                Log($"Removing all from table '{tableName}': {cmd.CommandText}");
                int rowsAffected = await cmd.ExecuteNonQueryAsync(ct);
                Log($"Removed {rowsAffected} row(s) from table '{tableName}'.");
            }
            catch (SqliteException ex)
            {
                throw new SQLiteDataException($"Failed to remove all entities from table {typeof(T).Name.ToLower()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Nested in the static class, so callers refer to it as SQLite.SQLiteDataException.
        /// Database failures arrive with the SqliteException as InnerException.
        /// </summary>
        public class SQLiteDataException : Exception
        {
            public SQLiteDataException(string message, Exception innerException = null) : base(message, innerException) { }
        }

        private static (string WhereClause, Dictionary<string, object> Parameters) BuildWhereClause<T>(
            Expression<Func<T, bool>> predicate, List<string> propertyNames, Dictionary<string, Type> propertyMap)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                string whereClause = ProcessExpression(predicate.Body, propertyNames, propertyMap, parameters, predicate.Parameters[0]);
                return (whereClause, parameters);
            }
            catch (Exception ex)
            {
                throw new SQLiteDataException($"Failed to build WHERE clause: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Dispatches on the node kind and returns a SQL fragment. Supported shapes are bool and
        /// other constants, AndAlso and OrElse, comparisons, string and collection method calls,
        /// Not, Convert, and member access. Any other node throws. Every failure is wrapped in
        /// SQLiteDataException, and nested calls wrap again, so the innermost message sits deepest
        /// in the chain.
        /// </summary>
        private static string ProcessExpression(Expression expression, IEnumerable<string> propertyNames, 
            Dictionary<string, Type> propertyMap, Dictionary<string, object> parameters, ParameterExpression entityParameter)
        {
            try
            {
                switch (expression)
                {
                    case ConstantExpression constant:
                        // Boolean constants become the literals 1 and 0, so x => true becomes
                        // WHERE 1, which matches every row.
                        if (constant.Type == typeof(bool))
                        {
                            Log($"Processing constant boolean: {constant.Value}");
                            return (bool)constant.Value ? "1" : "0";
                        }
                        // Any other constant, including null as DBNull, is bound as a parameter
                        // rather than written into the SQL text.
                        string paramName = $"param_{parameters.Count}";
                        parameters.Add(paramName, constant.Value ?? DBNull.Value);
                        Log($"Adding parameter @{paramName} with value: {constant.Value}");
                        return $"@{paramName}";

                    case BinaryExpression binaryExpression:
                        // Both sides are wrapped in parentheses so that mixed && and || keep C#
                        // precedence. The left side is processed first, so its parameters get the
                        // lower numbers.
                        if (binaryExpression.NodeType == ExpressionType.AndAlso || binaryExpression.NodeType == ExpressionType.OrElse)
                        {
                            string left = ProcessExpression(binaryExpression.Left, propertyNames, propertyMap, parameters, entityParameter);
                            string right = ProcessExpression(binaryExpression.Right, propertyNames, propertyMap, parameters, entityParameter);
                            string op = binaryExpression.NodeType == ExpressionType.AndAlso ? "AND" : "OR";
                            Log($"Processing {op} expression: {left} {op} {right}");
                            return $"({left} {op} {right})";
                        }

                        // Handle IsNullOrEmpty == true/false
                        if (binaryExpression.NodeType == ExpressionType.Equal && 
                            binaryExpression.Left is MethodCallExpression mce && 
                            mce.Method.DeclaringType == typeof(string) && 
                            mce.Method.Name == "IsNullOrEmpty" && 
                            binaryExpression.Right is ConstantExpression ce && 
                            ce.Type == typeof(bool))
                        {
                            // string.IsNullOrEmpty(x.Name) == false becomes (NOT ("name" IS NULL
                            // OR "name" = '')). Only == is matched here; != falls through to
                            // HandleBinaryExpression.
                            string condition = HandleMethodCallExpression(mce, propertyNames, propertyMap, parameters, entityParameter);
                            string result = ((bool)ce.Value) ? condition : $"(NOT {condition})";
                            Log($"Processing IsNullOrEmpty == {(bool)ce.Value}: {result}");
                            return result;
                        }

                        // Handle true/false == IsNullOrEmpty (reverse case)
                        if (binaryExpression.NodeType == ExpressionType.Equal && 
                            binaryExpression.Right is MethodCallExpression mce2 && 
                            mce2.Method.DeclaringType == typeof(string) && 
                            mce2.Method.Name == "IsNullOrEmpty" && 
                            binaryExpression.Left is ConstantExpression ce2 && 
                            ce2.Type == typeof(bool))
                        {
                            // The mirrored form true == string.IsNullOrEmpty(x.Name) gets the same
                            // translation.
                            string condition = HandleMethodCallExpression(mce2, propertyNames, propertyMap, parameters, entityParameter);
                            string result = ((bool)ce2.Value) ? condition : $"(NOT {condition})";
                            Log($"Processing {(bool)ce2.Value} == IsNullOrEmpty: {result}");
                            return result;
                        }

                        // All other comparisons, such as ==, <, and property against value, are
                        // handled there.
                        return HandleBinaryExpression(binaryExpression, propertyNames, propertyMap, parameters, entityParameter);

                    case MethodCallExpression methodCallExpression:
                        // A method call used on its own as a condition, such as
                        // x.Name.StartsWith("a"), is translated whole.
                        string methodResult = HandleMethodCallExpression(methodCallExpression, propertyNames, propertyMap, parameters, entityParameter);
                        Log($"Processed method call {methodCallExpression.Method.Name}: {methodResult}");
                        return methodResult;

                    case UnaryExpression unaryExpression:
                        // !x.IsActive becomes (NOT "isactive" = @param_0) with the parameter bound
                        // to 1, and !x.Name.Contains("a") becomes (NOT "name" LIKE ...).
                        if (unaryExpression.NodeType == ExpressionType.Not)
                        {
                            Expression operand = unaryExpression.Operand;
                            if (operand is MethodCallExpression methodCallExpr)
                            {
                                string condition = HandleMethodCallExpression(methodCallExpr, propertyNames, propertyMap, parameters, entityParameter);
                                Log($"Applying NOT to method call {methodCallExpr.Method.Name}: NOT ({condition})");
                                return $"(NOT {condition})";
                            }
                            string innerCondition = ProcessExpression(operand, propertyNames, propertyMap, parameters, entityParameter);
                            Log($"Applying NOT to expression: {innerCondition}");
                            return $"(NOT {innerCondition})";
                        }
                        // Conversion nodes are removed and only their operand is translated.
                        if (unaryExpression.NodeType == ExpressionType.Convert)
                        {
                            return ProcessExpression(unaryExpression.Operand, propertyNames, propertyMap, parameters, entityParameter);
                        }
                        throw new ArgumentException($"Unsupported unary expression type: {unaryExpression.NodeType}");

                    case MemberExpression memberExpression:
                        // A bare property used as a condition: a bool property becomes a
                        // comparison with 1, and a dictionary or non-string class property becomes
                        // an IS NOT NULL test. Any other property type used alone throws.
                        if (memberExpression.Expression == entityParameter)
                        {
                            string propName = memberExpression.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            if (propertyMap[propName] == typeof(bool))
                            {
                                string paramNameBool = $"param_{parameters.Count}";
                                parameters.Add(paramNameBool, 1);
                                Log($"Found boolean property access: {propName}, assuming {propName} = true");
                                return $"\"{propName}\" = @{paramNameBool}";
                            }
                            if (propertyMap[propName] == typeof(Dictionary<string, string>) || 
                                (propertyMap[propName].IsClass && propertyMap[propName] != typeof(string)))
                            {
                                string paramNameJson = $"param_{parameters.Count}";
                                parameters.Add(paramNameJson, DBNull.Value);
                                Log($"Found JSON property access: {propName}, checking for NULL");
                                return $"\"{propName}\" IS NOT NULL";
                            }
                            throw new ArgumentException($"Unsupported member access: '{propName}' must be a boolean or JSON property for direct access");
                        }
                        // A member that does not come from the entity, such as a captured local or
                        // DateTime.Now, is evaluated now and bound with its value at the time of
                        // the call.
                        var memberValue = EvaluateExpression(memberExpression, entityParameter);
                        string paramNameMember = $"param_{parameters.Count}";
                        parameters.Add(paramNameMember, memberValue ?? DBNull.Value);
                        Log($"Evaluated non-entity member {memberExpression} to parameter @{paramNameMember} with value: {memberValue}");
                        return $"@{paramNameMember}";

                    default:
                        throw new ArgumentException($"Unsupported expression type: {expression.NodeType}");
                }
            }
            catch (Exception ex)
            {
                Log($"Error processing expression {expression}: {ex.Message}");
                throw new SQLiteDataException($"Failed to process expression: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Computes, in C#, the value of a subtree that does not read the entity, such as a
        /// captured variable, a static property or arithmetic on them. The entity parameter and its
        /// direct members throw instead, because they have no value until the query runs. Errors
        /// are rewrapped as ArgumentException.
        /// </summary>
        private static object EvaluateExpression(Expression expression, ParameterExpression entityParameter)
        {
            if (expression == null) throw new ArgumentNullException(nameof(expression));

            try
            {
                switch (expression)
                {
                    case ParameterExpression param:
                        if (param == entityParameter) throw new ArgumentException($"Cannot evaluate entity parameter: {param.Name}");
                        break;

                    // This guarded case comes before the general MemberExpression case, so direct
                    // entity members are rejected before any attempt to read them.
                    case MemberExpression member when member.Expression == entityParameter:
                        throw new ArgumentException($"Cannot evaluate entity property: {member}");

                    case ConstantExpression constant:
                        Log($"Evaluated constant expression: {constant.Value}");
                        return constant.Value;

                    case MemberExpression memberExpr:
                        // A static property such as DateTime.Now has no target expression, and its
                        // getter is called at translation time.
                        if (memberExpr.Expression == null && memberExpr.Member is PropertyInfo prop && prop.GetGetMethod()?.IsStatic == true)
                        {
                            object staticValue = prop.GetValue(null);
                            Log($"Evaluated static property {memberExpr} to: {staticValue}");
                            return staticValue;
                        }
                        if (memberExpr.Expression == null && memberExpr.Member is FieldInfo staticField && staticField.IsStatic)
                        {
                            object staticValue = staticField.GetValue(null);
                            Log($"Evaluated static field {memberExpr} to: {staticValue}");
                            return staticValue;
                        }
                        // A captured local appears as a field read on a constant object: the
                        // parent evaluates to that object and the member is read from it. A null
                        // parent gives null instead of throwing.
                        object parentObject = EvaluateExpression(memberExpr.Expression, entityParameter);
                        if (parentObject == null)
                        {
                            Log($"Evaluated {memberExpr} to null due to null parent object");
                            return null;
                        }
                        if (memberExpr.Member is PropertyInfo propInfo)
                        {
                            object propValue = propInfo.GetValue(parentObject);
                            Log($"Evaluated property {memberExpr} to: {propValue}");
                            return propValue;
                        }
                        if (memberExpr.Member is FieldInfo fieldInfo)
                        {
                            object fieldValue = fieldInfo.GetValue(parentObject);
                            Log($"Evaluated field {memberExpr} to: {fieldValue}");
                            return fieldValue;
                        }
                        throw new ArgumentException($"Unsupported member type: {memberExpr.Member.MemberType}");

                    case MethodCallExpression methodCall:
                        // Arguments are evaluated before the instance, and both recursively, so a
                        // call nested in a call works.
                        object[] args = methodCall.Arguments.Select(arg => EvaluateExpression(arg, entityParameter)).ToArray();
                        object instance = null;
                        if (methodCall.Object != null) instance = EvaluateExpression(methodCall.Object, entityParameter);

                        // Convert.ToInt64 is applied directly to a single argument; any conversion
                        // error is rethrown as an ArgumentException.
                        if (methodCall.Method.DeclaringType == typeof(Convert) && methodCall.Method.Name == "ToInt64")
                        {
                            if (args.Length != 1) throw new ArgumentException("Convert.ToInt64 expects a single argument");
                            try
                            {
                                return Convert.ToInt64(args[0]);
                            }
                            catch (Exception ex)
                            {
                                throw new ArgumentException($"Failed to convert value {args[0]} to Int64: {ex.Message}", ex);
                            }
                        }

                        // Computed in C#; this is reached only when the argument evaluates without
                        // the entity.
                        if (methodCall.Method.DeclaringType == typeof(string) && methodCall.Method.Name == "IsNullOrEmpty")
                        {
                            if (args.Length != 1) throw new ArgumentException("string.IsNullOrEmpty expects a single argument");
                            object arg = args[0];
                            return arg == null || (string)arg == "";
                        }

                        // These string tests are computed in C# with OrdinalIgnoreCase. This path
                        // serves only values that do not involve the entity; entity properties use
                        // LIKE in HandleMethodCallExpression.
                        if (methodCall.Method.DeclaringType == typeof(string) && methodCall.Method.Name == "Contains")
                        {
                            if (args.Length != 1) throw new ArgumentException("string.Contains expects a single argument");
                            string value = args[0]?.ToString();
                            string target = instance?.ToString();
                            return target?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false;
                        }
                        if (methodCall.Method.DeclaringType == typeof(string) && methodCall.Method.Name == "StartsWith")
                        {
                            if (args.Length != 1) throw new ArgumentException("string.StartsWith expects a single argument");
                            string value = args[0]?.ToString();
                            string target = instance?.ToString();
                            return target?.StartsWith(value, StringComparison.OrdinalIgnoreCase) ?? false;
                        }
                        if (methodCall.Method.DeclaringType == typeof(string) && methodCall.Method.Name == "EndsWith")
                        {
                            if (args.Length != 1) throw new ArgumentException("string.EndsWith expects a single argument");
                            string value = args[0]?.ToString();
                            string target = instance?.ToString();
                            return target?.EndsWith(value, StringComparison.OrdinalIgnoreCase) ?? false;
                        }

                        // Any other method is invoked by reflection with the evaluated instance,
                        // which is null for a static method.
                        try
                        {
                            return methodCall.Method.Invoke(instance, args);
                        }
                        catch (Exception ex)
                        {
                            throw new ArgumentException($"Failed to invoke method {methodCall.Method.Name}: {ex.Message}", ex);
                        }

                    case UnaryExpression unary:
                        object operand = EvaluateExpression(unary.Operand, entityParameter);
                        // A Convert from DateTime to DateTimeOffset uses a zero offset whatever
                        // the DateTime's Kind. Other conversions go through Convert.ChangeType to
                        // the underlying type of a nullable target, so a cast from int to long?
                        // yields a long.
                        if (unary.NodeType == ExpressionType.Convert)
                        {
                            try
                            {
                                if (operand is DateTime dt && unary.Type == typeof(DateTimeOffset))
                                {
                                    return new DateTimeOffset(dt, TimeSpan.Zero);
                                }
                                return Convert.ChangeType(operand, Nullable.GetUnderlyingType(unary.Type) ?? unary.Type);
                            }
                            catch (Exception ex)
                            {
                                throw new ArgumentException($"Failed to convert {operand} to {unary.Type}: {ex.Message}", ex);
                            }
                        }
                        if (unary.NodeType == ExpressionType.Not && operand is bool boolOperand)
                        {
                            return !boolOperand;
                        }
                        throw new ArgumentException($"Unsupported unary expression type: {unary.NodeType}");

                    // Arithmetic is computed only when both operands have the same type among int,
                    // long and double, or both are strings for +. A zero divisor, like any other
                    // unmatched pair, falls out of the switch and throws an ArgumentException
                    // rather than a DivideByZeroException.
                    case BinaryExpression binary:
                        object left = EvaluateExpression(binary.Left, entityParameter);
                        object right = EvaluateExpression(binary.Right, entityParameter);

                        switch (binary.NodeType)
                        {
                            case ExpressionType.Add:
                                if (left is int li && right is int ri) return li + ri;
                                if (left is long ll && right is long rl) return ll + rl;
                                if (left is double ld && right is double rd) return ld + rd;
                                if (left is string ls && right is string rs) return ls + rs;
                                break;
                            case ExpressionType.Subtract:
                                if (left is int li2 && right is int ri2) return li2 - ri2;
                                if (left is long ll2 && right is long rl2) return ll2 - rl2;
                                if (left is double ld2 && right is double rd2) return ld2 - rd2;
                                break;
                            case ExpressionType.Multiply:
                                if (left is int li3 && right is int ri3) return li3 * ri3;
                                if (left is long ll3 && right is long rl3) return ll3 * rl3;
                                if (left is double ld3 && right is double rd3) return ld3 * rd3;
                                break;
                            case ExpressionType.Divide:
                                if (left is int li4 && right is int ri4 && ri4 != 0) return li4 / ri4;
                                if (left is long ll4 && right is long rl4 && rl4 != 0) return ll4 / rl4;
                                if (left is double ld4 && right is double rd4 && rd4 != 0) return ld4 / rd4;
                                break;
                            case ExpressionType.Equal:
                                // object.Equals compares boxed values, so 5 boxed as int and 5
                                // boxed as long are not equal.
                                return Equals(left, right);
                            case ExpressionType.NotEqual:
                                return !Equals(left, right);
                            case ExpressionType.GreaterThan:
                                if (left is IComparable lc && right is IComparable rc) return lc.CompareTo(rc) > 0;
                                break;
                            case ExpressionType.LessThan:
                                if (left is IComparable lc2 && right is IComparable rc2) return lc2.CompareTo(rc2) < 0;
                                break;
                            case ExpressionType.GreaterThanOrEqual:
                                if (left is IComparable lc3 && right is IComparable rc3) return lc3.CompareTo(rc3) >= 0;
                                break;
                            case ExpressionType.LessThanOrEqual:
                                if (left is IComparable lc4 && right is IComparable rc4) return lc4.CompareTo(rc4) <= 0;
                                break;
                        }

                        throw new ArgumentException($"Unsupported binary expression types for operation {binary.NodeType}");
                }

                // Reached only when no case above returned, for example a parameter that is not
                // the entity parameter. The whole node is compiled as a parameterless lambda and
                // invoked. It is compiled anew each time, since the node holds this call's
                // captured values.
                return Expression.Lambda(expression).Compile().DynamicInvoke();
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"Failed to evaluate expression: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Works out which side of a comparison names an entity column, what SQL stands for that
        /// column, and what value it is compared to. The left side is tried first, in these forms:
        /// x.Prop, x.Str.Length, x.Obj.Member for JSON, and x.Prop.ToLower(), ToUpper() or Trim().
        /// The right side is tried only if the left matched nothing, and without the Length and
        /// JSON forms. The SQL keeps the operands in their source order.
        /// </summary>
        private static string HandleBinaryExpression(BinaryExpression binaryExpression, 
            IEnumerable<string> propertyNames, Dictionary<string, Type> propertyMap, 
            Dictionary<string, object> parameters, ParameterExpression entityParameter)
        {
            string propertyName = null;
            Expression valueExpression = null;
            bool isLeftProperty = false;
            bool isJsonProperty = false;
            string jsonKey = null;
            string columnExpression = null;

            // Unwrapping the enum conversion lets x.Status == Status.Active find the Status
            // column; the other side stays a Convert node and is evaluated to the enum's number.
            if (LookThroughEnumConvert(binaryExpression.Left) is MemberExpression leftMember)
            {
                // x.Name.Length > 3 records "name" here; the LENGTH("name") expression is produced
                // further down, where the column SQL is chosen.
                if (leftMember.Expression is MemberExpression parentMember && parentMember.Expression == entityParameter && 
                    leftMember.Member.Name == "Length" && parentMember.Type == typeof(string))
                {
                    propertyName = parentMember.Member.Name.ToLower();
                    if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                    valueExpression = binaryExpression.Right;
                    isLeftProperty = true;
                }
                else if (leftMember.Expression == entityParameter)
                {
                    propertyName = leftMember.Member.Name.ToLower();
                    if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                    valueExpression = binaryExpression.Right;
                    isLeftProperty = true;
                }
                else if (leftMember.Expression is MemberExpression grandParentMember && grandParentMember.Expression == entityParameter)
                {
                    // Only a dictionary or non-string class property qualifies as a JSON parent.
                    // Otherwise nothing is recorded, and the later attempt to evaluate both sides
                    // rejects the entity member.
                    if (propertyMap.ContainsKey(grandParentMember.Member.Name.ToLower()) && 
                        (propertyMap[grandParentMember.Member.Name.ToLower()] == typeof(Dictionary<string, string>) || 
                         (propertyMap[grandParentMember.Member.Name.ToLower()]?.IsClass ?? false) && 
                         propertyMap[grandParentMember.Member.Name.ToLower()] != typeof(string)))
                    {
                        propertyName = grandParentMember.Member.Name.ToLower();
                        if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                        // The key is named by the same camelCase policy used to serialize, so
                        // ZipCode is looked up as $.zipCode.
                        jsonKey = JsonOptions.PropertyNamingPolicy.ConvertName(leftMember.Member.Name);
                        valueExpression = binaryExpression.Right;
                        isJsonProperty = true;
                        isLeftProperty = true;
                    }
                }
            }
            else if (binaryExpression.Left is MethodCallExpression leftMethodCall && leftMethodCall.Method.Name == "ToLower")
            {
                if (leftMethodCall.Object is MemberExpression leftMemberExpr && leftMemberExpr.Expression == entityParameter)
                {
                    propertyName = leftMemberExpr.Member.Name.ToLower();
                    if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                    columnExpression = $"LOWER(\"{propertyName}\")";
                    valueExpression = binaryExpression.Right;
                    isLeftProperty = true;
                }
            }
            else if (binaryExpression.Left is MethodCallExpression leftToUpperCall && leftToUpperCall.Method.Name == "ToUpper")
            {
                if (leftToUpperCall.Object is MemberExpression leftToUpperMemberExpr && leftToUpperMemberExpr.Expression == entityParameter)
                {
                    propertyName = leftToUpperMemberExpr.Member.Name.ToLower();
                    if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                    columnExpression = $"UPPER(\"{propertyName}\")";
                    valueExpression = binaryExpression.Right;
                    isLeftProperty = true;
                }
            }
            else if (binaryExpression.Left is MethodCallExpression leftTrimCall && leftTrimCall.Method.Name == "Trim")
            {
                if (leftTrimCall.Object is MemberExpression leftTrimMemberExpr && leftTrimMemberExpr.Expression == entityParameter)
                {
                    propertyName = leftTrimMemberExpr.Member.Name.ToLower();
                    if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                    columnExpression = $"TRIM(\"{propertyName}\")";
                    valueExpression = binaryExpression.Right;
                    isLeftProperty = true;
                }
            }

            if (!isLeftProperty)
            {
                // Handles a value written first, so 18 < x.Age becomes @param_0 < "age".
                if (LookThroughEnumConvert(binaryExpression.Right) is MemberExpression rightMember && rightMember.Expression == entityParameter)
                {
                    propertyName = rightMember.Member.Name.ToLower();
                    if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                    valueExpression = binaryExpression.Left;
                    isLeftProperty = false;
                }
                else if (binaryExpression.Right is MethodCallExpression rightMethodCall && rightMethodCall.Method.Name == "ToLower")
                {
                    if (rightMethodCall.Object is MemberExpression rightMemberExpr && rightMemberExpr.Expression == entityParameter)
                    {
                        propertyName = rightMemberExpr.Member.Name.ToLower();
                        if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                        columnExpression = $"LOWER(\"{propertyName}\")";
                        valueExpression = binaryExpression.Left;
                        isLeftProperty = false;
                    }
                }
                else if (binaryExpression.Right is MethodCallExpression rightToUpperCall && rightToUpperCall.Method.Name == "ToUpper")
                {
                    if (rightToUpperCall.Object is MemberExpression rightToUpperMemberExpr && rightToUpperMemberExpr.Expression == entityParameter)
                    {
                        propertyName = rightToUpperMemberExpr.Member.Name.ToLower();
                        if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                        columnExpression = $"UPPER(\"{propertyName}\")";
                        valueExpression = binaryExpression.Left;
                        isLeftProperty = false;
                    }
                }
                else if (binaryExpression.Right is MethodCallExpression rightTrimCall && rightTrimCall.Method.Name == "Trim")
                {
                    if (rightTrimCall.Object is MemberExpression rightTrimMemberExpr && rightTrimMemberExpr.Expression == entityParameter)
                    {
                        propertyName = rightTrimMemberExpr.Member.Name.ToLower();
                        if (!propertyNames.Contains(propertyName)) throw new ArgumentException($"Property '{propertyName}' does not exist in the entity");
                        columnExpression = $"TRIM(\"{propertyName}\")";
                        valueExpression = binaryExpression.Left;
                        isLeftProperty = false;
                    }
                }
            }

            // Neither side reads the entity, for example a captured flag == true, so the
            // comparison is decided now and written as the literal 1 or 0. Only the six comparison
            // operators are accepted here.
            if (propertyName == null && columnExpression == null)
            {
                var leftValue = EvaluateExpression(binaryExpression.Left, entityParameter);
                var rightValue = EvaluateExpression(binaryExpression.Right, entityParameter);
                bool result;
                switch (binaryExpression.NodeType)
                {
                    case ExpressionType.Equal:
                        result = Equals(leftValue, rightValue);
                        break;
                    case ExpressionType.NotEqual:
                        result = !Equals(leftValue, rightValue);
                        break;
                    case ExpressionType.GreaterThan:
                        if (leftValue is IComparable lc && rightValue is IComparable rc)
                            result = lc.CompareTo(rc) > 0;
                        else
                            throw new ArgumentException($"Cannot compare types {leftValue?.GetType()} and {rightValue?.GetType()}");
                        break;
                    case ExpressionType.LessThan:
                        if (leftValue is IComparable lc2 && rightValue is IComparable rc2)
                            result = lc2.CompareTo(rc2) < 0;
                        else
                            throw new ArgumentException($"Cannot compare types {leftValue?.GetType()} and {rightValue?.GetType()}");
                        break;
                    case ExpressionType.GreaterThanOrEqual:
                        if (leftValue is IComparable lc3 && rightValue is IComparable rc3)
                            result = lc3.CompareTo(rc3) >= 0;
                        else
                            throw new ArgumentException($"Cannot compare types {leftValue?.GetType()} and {rightValue?.GetType()}");
                        break;
                    case ExpressionType.LessThanOrEqual:
                        if (leftValue is IComparable lc4 && rightValue is IComparable rc4)
                            result = lc4.CompareTo(rc4) <= 0;
                        else
                            throw new ArgumentException($"Cannot compare types {leftValue?.GetType()} and {rightValue?.GetType()}");
                        break;
                    default:
                        throw new ArgumentException($"Unsupported binary operation for constant evaluation: {binaryExpression.NodeType}");
                }
                // A constant 1 or 0 is valid SQL on its own, so it can sit inside AND and OR like
                // any other condition.
                return result ? "1" : "0";
            }

            string operatorStr;
            switch (binaryExpression.NodeType)
            {
                case ExpressionType.Equal:
                    // A null value, literal or variable, turns = into IS further down, since
                    // "= NULL" never matches in SQL.
                    operatorStr = "=";
                    break;
                case ExpressionType.NotEqual:
                    // SQLite accepts != as well as <> for inequality.
                    operatorStr = "!=";
                    break;
                case ExpressionType.GreaterThan:
                    operatorStr = ">";
                    break;
                case ExpressionType.LessThan:
                    operatorStr = "<";
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    operatorStr = ">=";
                    break;
                case ExpressionType.LessThanOrEqual:
                    operatorStr = "<=";
                    break;
                default:
                    throw new ArgumentException($"Unsupported binary operation: {binaryExpression.NodeType}");
            }

            // Still null only when no ToLower, ToUpper or Trim wrapper was found; the plain
            // column, json_extract or LENGTH form is chosen here.
            if (columnExpression == null)
            {
                // A JSON member is read with json_extract under its camelCase key, as the JSON is
                // stored, for example x.Address.City becomes json_extract("address", '$.city').
                columnExpression = isJsonProperty ? $"json_extract(\"{propertyName}\", '$.{jsonKey}')" : $"\"{propertyName}\"";
                // Checked on the left side only, matching where the Length form is detected above.
                if (!isJsonProperty && binaryExpression.Left is MemberExpression me && 
                    me.Expression is MemberExpression parentMe && 
                    me.Member.Name == "Length")
                {
                    columnExpression = $"LENGTH(\"{propertyName}\")";
                }
            }

            object value;
            if (valueExpression is ConstantExpression ce4)
            {
                // A null literal becomes DBNull, which the null test below turns into IS NULL.
                value = ce4.Value ?? DBNull.Value;
            }
            else if (valueExpression is MemberExpression otherMember && otherMember.Expression == entityParameter)
            {
                string otherName = otherMember.Member.Name.ToLower();
                if (!propertyNames.Contains(otherName)) throw new ArgumentException($"Property '{otherName}' does not exist in the entity");
                if (isJsonProperty) throw new ArgumentException("JSON property comparisons with another property are not supported");
                return isLeftProperty ? $"{columnExpression} {operatorStr} \"{otherName}\"" : $"\"{otherName}\" {operatorStr} {columnExpression}";
            }
            else if (valueExpression is MethodCallExpression valueToLowerCall && valueToLowerCall.Method.Name == "ToLower")
            {
                // The value side's ToLower runs in C# before binding, so LOWER("email") = @param_0
                // compares two lowercase strings. A null value throws instead of producing IS
                // NULL.
                string lowerValue = EvaluateExpression(valueToLowerCall.Object, entityParameter)?.ToString();
                if (lowerValue == null) throw new ArgumentException("ToLower value cannot be null");
                value = lowerValue.ToLower();
            }
            else if (valueExpression is MethodCallExpression valueToUpperCall && valueToUpperCall.Method.Name == "ToUpper")
            {
                string upperValue = EvaluateExpression(valueToUpperCall.Object, entityParameter)?.ToString();
                if (upperValue == null) throw new ArgumentException("ToUpper value cannot be null");
                value = upperValue.ToUpper();
            }
            else if (valueExpression is MethodCallExpression valueTrimCall && valueTrimCall.Method.Name == "Trim")
            {
                string trimValue = EvaluateExpression(valueTrimCall.Object, entityParameter)?.ToString();
                if (trimValue == null) throw new ArgumentException("Trim value cannot be null");
                value = trimValue.Trim();
            }
            else
            {
                // Any other value side, such as a captured variable, a static member or
                // arithmetic, is evaluated to one value and bound once.
                value = EvaluateExpression(valueExpression, entityParameter) ?? DBNull.Value;
            }
            // A null comparison needs IS / IS NOT NULL with no parameter bound, whether the null
            // is a literal or a variable. A parameter bound to NULL never compares equal.
            if (value == DBNull.Value && (operatorStr == "=" || operatorStr == "!="))
            {
                return $"{columnExpression} {(operatorStr == "=" ? "IS" : "IS NOT")} NULL";
            }
            // With <, >, <= and >= a null is still bound as a parameter; comparing with NULL in
            // SQL gives NULL, so such a condition matches no row.
            string paramName = $"param_{parameters.Count}";
            parameters.Add(paramName, value);
            return isLeftProperty ? $"{columnExpression} {operatorStr} @{paramName}" : $"@{paramName} {operatorStr} {columnExpression}";
        }

        /// <summary>
        /// Escapes LIKE's wildcards % and _, and the escape character itself, in a value from the
        /// caller, so they match themselves in a pattern that ends with LikeEscape.
        /// </summary>
        private static string EscapeLike(string value) => Regex.Replace(value, @"[\\%_]", @"\$0");
        /// <summary>
        /// Written after each LIKE pattern built by HandleMethodCallExpression. For example
        /// Contains("50%_off") binds "%50\%\_off%", so the percent and underscore match only
        /// themselves while the outer percents remain wildcards.
        /// </summary>
        private const string LikeEscape = "ESCAPE '\\'";

        /// <summary>
        /// An enum property is compared through a Convert node to its underlying number, as in
        /// x.Status == Status.Active. This gives the property inside that node.
        /// </summary>
        private static Expression LookThroughEnumConvert(Expression expression) =>
            expression is UnaryExpression { NodeType: ExpressionType.Convert } convert && (Nullable.GetUnderlyingType(convert.Operand.Type) ?? convert.Operand.Type).IsEnum ? convert.Operand : expression;

        /// <summary>
        /// Translates a method call into SQL. String methods on an entity property become SQL
        /// functions or LIKE patterns, and string methods on other values are computed and bound as
        /// parameters. IsNullOrEmpty accepts only an entity property. Collection Contains becomes
        /// an IN list or a json_each lookup. Any other method throws, and every failure is wrapped
        /// in SQLiteDataException.
        /// </summary>
        private static string HandleMethodCallExpression(MethodCallExpression methodCallExpression, 
            IEnumerable<string> propertyNames, Dictionary<string, Type> propertyMap, 
            Dictionary<string, object> parameters, ParameterExpression entityParameter)
        {
            try
            {
                if (methodCallExpression.Method.DeclaringType == typeof(string))
                {
                    if (methodCallExpression.Method.Name == "ToLower")
                    {
                        // On an entity property the call turns into a SQL function around the
                        // column, as in LOWER("name").
                        if (methodCallExpression.Object is MemberExpression memberExpr && memberExpr.Expression == entityParameter)
                        {
                            string propName = memberExpr.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            return $"LOWER(\"{propName}\")";
                        }
                        // Handle ToLower() on non-entity expressions (e.g., variable.ToLower())
                        if (methodCallExpression.Object != null)
                        {
                            // On any other value, such as search.ToLower(), the result is computed
                            // in C# and bound; a null value throws.
                            var value = EvaluateExpression(methodCallExpression.Object, entityParameter)?.ToString();
                            if (value == null) throw new ArgumentException("ToLower value cannot be null");
                            string paramName = $"param_{parameters.Count}";
                            parameters.Add(paramName, value.ToLower());
                            return $"@{paramName}";
                        }
                        throw new ArgumentException("ToLower target must be an entity property or a valid expression");
                    }
                    if (methodCallExpression.Method.Name == "ToUpper")
                    {
                        // Same two forms as ToLower, with UPPER in SQL and ToUpper in C#.
                        if (methodCallExpression.Object is MemberExpression memberExpr && memberExpr.Expression == entityParameter)
                        {
                            string propName = memberExpr.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            return $"UPPER(\"{propName}\")";
                        }
                        if (methodCallExpression.Object != null)
                        {
                            var value = EvaluateExpression(methodCallExpression.Object, entityParameter)?.ToString();
                            if (value == null) throw new ArgumentException("ToUpper value cannot be null");
                            string paramName = $"param_{parameters.Count}";
                            parameters.Add(paramName, value.ToUpper());
                            return $"@{paramName}";
                        }
                        throw new ArgumentException("ToUpper target must be an entity property or a valid expression");
                    }
                    if (methodCallExpression.Method.Name == "Trim")
                    {
                        // Same two forms again; SQL TRIM and C# Trim both remove surrounding
                        // spaces.
                        if (methodCallExpression.Object is MemberExpression memberExpr && memberExpr.Expression == entityParameter)
                        {
                            string propName = memberExpr.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            return $"TRIM(\"{propName}\")";
                        }
                        if (methodCallExpression.Object != null)
                        {
                            var value = EvaluateExpression(methodCallExpression.Object, entityParameter)?.ToString();
                            if (value == null) throw new ArgumentException("Trim value cannot be null");
                            string paramName = $"param_{parameters.Count}";
                            parameters.Add(paramName, value.Trim());
                            return $"@{paramName}";
                        }
                        throw new ArgumentException("Trim target must be an entity property or a valid expression");
                    }
                    if (methodCallExpression.Method.Name == "IsNullOrEmpty")
                    {
                        if (methodCallExpression.Arguments.Count != 1) throw new ArgumentException("string.IsNullOrEmpty expects a single argument");
                        Expression arg = methodCallExpression.Arguments[0];
                        // string.IsNullOrEmpty(x.Name) becomes ("name" IS NULL OR "name" = ''),
                        // which covers both null and empty values.
                        if (arg is MemberExpression memberExpr && memberExpr.Expression == entityParameter)
                        {
                            string propName = memberExpr.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            return $"(\"{propName}\" IS NULL OR \"{propName}\" = '')";
                        }
                        throw new ArgumentException("IsNullOrEmpty argument must be an entity property");
                    }
                    if (methodCallExpression.Method.Name == "Contains")
                    {
                        if (methodCallExpression.Arguments.Count != 1) throw new ArgumentException("string.Contains expects a single argument");
                        Expression target = methodCallExpression.Object;
                        Expression value = methodCallExpression.Arguments[0];
                        // x.Name.Contains("ab") becomes "name" LIKE @param_0 ESCAPE '\' with
                        // param_0 = "%ab%". The search value is evaluated in C# and may be a
                        // captured variable, but a null value throws.
                        if (target is MemberExpression targetMember && targetMember.Expression == entityParameter)
                        {
                            string propName = targetMember.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            string val = EvaluateExpression(value, entityParameter)?.ToString();
                            if (val == null) throw new ArgumentException("Contains value cannot be null");
                            string paramName = $"param_{parameters.Count}";
                            // LIKE wildcards typed by the caller match themselves (EscapeLike).
                            // SQLite's LIKE is case-insensitive only for ASCII letters.
                            parameters.Add(paramName, $"%{EscapeLike(val)}%");
                            return $"\"{propName}\" LIKE @{paramName} {LikeEscape}";
                        }
                        throw new ArgumentException("Contains target must be an entity property");
                    }
                    if (methodCallExpression.Method.Name == "StartsWith")
                    {
                        if (methodCallExpression.Arguments.Count != 1) throw new ArgumentException("string.StartsWith expects a single argument");
                        Expression target = methodCallExpression.Object;
                        Expression value = methodCallExpression.Arguments[0];
                        // StartsWith("ab") binds "ab%", so only the end of the pattern is a
                        // wildcard.
                        if (target is MemberExpression targetMember && targetMember.Expression == entityParameter)
                        {
                            string propName = targetMember.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            string val = EvaluateExpression(value, entityParameter)?.ToString();
                            if (val == null) throw new ArgumentException("StartsWith value cannot be null");
                            string paramName = $"param_{parameters.Count}";
                            parameters.Add(paramName, $"{EscapeLike(val)}%");
                            return $"\"{propName}\" LIKE @{paramName} {LikeEscape}";
                        }
                        throw new ArgumentException("StartsWith target must be an entity property");
                    }
                    if (methodCallExpression.Method.Name == "EndsWith")
                    {
                        if (methodCallExpression.Arguments.Count != 1) throw new ArgumentException("string.EndsWith expects a single argument");
                        Expression target = methodCallExpression.Object;
                        Expression value = methodCallExpression.Arguments[0];
                        // EndsWith("ab") binds "%ab", so only the start of the pattern is a
                        // wildcard.
                        if (target is MemberExpression targetMember && targetMember.Expression == entityParameter)
                        {
                            string propName = targetMember.Member.Name.ToLower();
                            if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                            string val = EvaluateExpression(value, entityParameter)?.ToString();
                            if (val == null) throw new ArgumentException("EndsWith value cannot be null");
                            string paramName = $"param_{parameters.Count}";
                            parameters.Add(paramName, $"%{EscapeLike(val)}");
                            return $"\"{propName}\" LIKE @{paramName} {LikeEscape}";
                        }
                        throw new ArgumentException("EndsWith target must be an entity property");
                    }
                }

                if (methodCallExpression.Method.Name == "Contains")
                {
                    Expression sourceExpr;
                    Expression valueExpr;
                    // Two call shapes are accepted: the static Enumerable.Contains(source, value)
                    // form and the instance form such as list.Contains(value) on any type that
                    // implements IEnumerable.
                    if (methodCallExpression.Method.IsStatic && methodCallExpression.Method.DeclaringType == typeof(Enumerable))
                    {
                        if (methodCallExpression.Arguments.Count != 2) throw new ArgumentException("Enumerable.Contains expects two arguments");
                        sourceExpr = methodCallExpression.Arguments[0];
                        valueExpr = methodCallExpression.Arguments[1];
                    }
                    else if (typeof(System.Collections.IEnumerable).IsAssignableFrom(methodCallExpression.Method.DeclaringType))
                    {
                        if (methodCallExpression.Arguments.Count != 1) throw new ArgumentException("Contains expects one argument");
                        sourceExpr = methodCallExpression.Object;
                        valueExpr = methodCallExpression.Arguments[0];
                    }
                    else
                    {
                        throw new ArgumentException($"Unsupported Contains method on type {methodCallExpression.Method.DeclaringType}");
                    }

                    // An entity property as the value, as in ids.Contains(x.ID), becomes "id" IN
                    // (@param_0, @param_1) with one parameter per element. Each element is bound
                    // by its runtime type, so Guids are bound as the same strings stored in id.
                    if (valueExpr is MemberExpression valueMember && valueMember.Expression == entityParameter)
                    {
                        string propName = valueMember.Member.Name.ToLower();
                        if (!propertyNames.Contains(propName)) throw new ArgumentException($"Property '{propName}' does not exist in the entity");
                        object source = EvaluateExpression(sourceExpr, entityParameter);
                        // A null collection writes 0, so the condition matches no row instead of
                        // failing.
                        if (source == null) return "0";
                        if (!typeof(System.Collections.IEnumerable).IsAssignableFrom(source.GetType()))
                            throw new ArgumentException($"Contains source must be an enumerable, got {source.GetType()}");
                        
                        // Convert enumerable to IEnumerable<object>
                        var sourceEnumerable = source as System.Collections.Generic.IEnumerable<object> ?? (source as System.Collections.IEnumerable)?.Cast<object>();
                        if (sourceEnumerable == null)
                            throw new ArgumentException($"Cannot cast {source.GetType()} to IEnumerable<object>");

                        // The lambda adds parameters as a side effect; ToList runs it at once and
                        // in order, so the names are consecutive before the emptiness check.
                        var paramList = sourceEnumerable.Select((v, i) =>
                        {
                            string paramName = $"param_{parameters.Count}";
                            parameters.Add(paramName, v ?? DBNull.Value);
                            return $"@{paramName}";
                        }).ToList();
                        // An empty collection also writes 0, because IN () is not valid SQLite
                        // syntax.
                        if (!paramList.Any()) return "0";
                        return $"\"{propName}\" IN ({string.Join(", ", paramList)})";
                    }

                    // When the value is not an entity property, both the collection and the value
                    // are evaluated in C#, and the membership test runs in SQL.
                    object collection = EvaluateExpression(sourceExpr, entityParameter);
                    if (collection == null) throw new ArgumentException("Contains source cannot be null");
                    if (!typeof(System.Collections.IEnumerable).IsAssignableFrom(collection.GetType()))
                        throw new ArgumentException($"Contains source must be an enumerable, got {collection.GetType()}");
                    
                    object value = EvaluateExpression(valueExpr, entityParameter);
                    if (value == null) throw new ArgumentException("Contains value cannot be null");
                    string paramName = $"param_{parameters.Count}";
                    parameters.Add(paramName, value);
                    // The collection is bound as a JSON array, by BindParameter, and the value is
                    // looked for among its elements.
                    string collectionParamName = $"param_{parameters.Count}";
                    // The collection's runtime type is generic or a class, so BindParameter
                    // serializes it as a JSON array, and json_each yields one row per element in
                    // its value column.
                    parameters.Add(collectionParamName, collection);
                    return $"@{paramName} IN (SELECT value FROM json_each(@{collectionParamName}))";
                }

                // Any other method, on strings or elsewhere, has no translation and is rejected
                // here rather than being run in C#.
                throw new ArgumentException($"Unsupported method call: {methodCallExpression.Method.Name} on type {methodCallExpression.Method.DeclaringType}");
            }
            catch (Exception ex)
            {
                throw new SQLiteDataException($"Failed to process method call {methodCallExpression.Method.Name}: {ex.Message}", ex);
            }
        }
    }
}
