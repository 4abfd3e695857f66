/*
 * Reads users and their attributes from a users table and an attributes table through an
 * IDbConnection that each subclass creates, and turns the result rows into UdcEntity objects. The
 * setting fields hold the table names, a two-part connection string and a timeout;
 * GetConfiguration exposes them, and their current values are read each time a query is built.
 * Setup must succeed before SyncUsers: it stores the logger, checks that a connection opens, that
 * both tables exist and that each expected column can be queried, and only then sets
 * IsOperational. SyncUsers splits any user filter into chunks, runs one joined query per chunk on
 * one open connection and merges the rows by user id.
 */
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace Repository.UserDirectoryConnectors.ODBC
{
    /// <summary>
    /// Subclasses supply the connection, the table check and the default directory name, and may
    /// replace the two protected SQL templates and the lower-case function.
    /// </summary>
    public abstract class DataBaseConnector
    {
        #region Settings

        private const string USER_DIRECTORY_NAME = "User directory name";
        private const string USERS_TABLE_NAME = "Users table";
        private const string ATTRIBUTES_TABLE_NAME = "Attributes table";
        private const string VISIBLE_CONNECTION_STRING = "Connection string part 1";
        private const string SECRET_CONNECTION_STRING = "Connection string part 2 (secret)";
        private const string SYNCH_TIMEOUT = "Synchronization timeout in seconds";

        private const string DEFAULT_USERS_TABLE_NAME = "";
        private const string DEFAULT_ATTRIBUTES_TABLE_NAME = "";

        private const string DEFAULT_VISIBLE_CONNECTION_STRING = "";
        private const string DEFAULT_SECRET_CONNECTION_STRING = "";

        /// <summary>
        /// Held as text because UdcSetting takes its default as a string; SyncUsers turns the value
        /// back into seconds with int.Parse.
        /// </summary>
        private const string DEFAULT_SYNCH_TIMEOUT = "240";

        /// <summary>
        /// The condition 1 = 2 returns no rows, but the statement still fails if column {0} or
        /// table {1} does not exist. It is not const, so a subclass constructor can replace it.
        /// </summary>
        protected string TESTFIELDS_STRING = "SELECT {0} FROM {1} WHERE 1 = 2";

        /// <summary>
        /// With tables Users and Attributes this becomes SELECT b.userid, name, type, value FROM
        /// Attributes a RIGHT JOIN Users b ON a.userid = b.userid. The right join keeps every user
        /// row even when it has no attributes, with null type and value.
        /// </summary>
        protected string BUILDCOMMAND_STRING =
            "SELECT b.{0}, {1}, {2}, {3} FROM {4} a RIGHT JOIN {5} b ON a.{6} = b.{7}";

        /// <summary>
        /// Fixed column names that both tables must contain; TestFields checks each of them during
        /// Setup.
        /// </summary>
        private const string COLUMN_USERID = "userid";
        private const string COLUMN_NAME = "name";

        private const string COLUMN_ATTR_USERID = "userid";
        private const string COLUMN_ATTR_TYPE = "type";
        private const string COLUMN_ATTR_VALUE = "value";

        /// <summary>
        /// Reader ordinals, which must follow the column order in BUILDCOMMAND_STRING.
        /// </summary>
        private const int FIELD_INDEX_USERID = 0;
        private const int FIELD_INDEX_FULLNAME = 1;
        private const int FIELD_INDEX_ATTRIBUTE_TYPE = 2;
        private const int FIELD_INDEX_ATTRIBUTE_VALUE = 3;

        /// <summary>
        /// Largest number of user ids sent in one query, which bounds the number of ? parameters
        /// per command.
        /// </summary>
        private const int FILTER_CHUNK_SIZE = 50;

        /// <summary>
        /// Set by Setup; while it is null, Log drops every message.
        /// </summary>
        private Logger _logger;
        
        /// <summary>
        /// Callers use these settings directly as strings, as the string parameters and the
        /// IsNullOrWhiteSpace checks show.
        /// </summary>
        protected readonly UdcSetting UsersTableName = new UdcSetting(USERS_TABLE_NAME,
            ConnectionCategory,
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_odbc_usertablename_setting),
            false,
            SettingType.String,
            DEFAULT_USERS_TABLE_NAME,
            true);

        protected readonly UdcSetting AttributesTableName = new UdcSetting(ATTRIBUTES_TABLE_NAME,
            ConnectionCategory,
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_odbc_attributestablename_setting),
            false,
            SettingType.String,
            DEFAULT_ATTRIBUTES_TABLE_NAME,
            true);
        protected readonly UdcSetting VisibleConnectionString = new UdcSetting(VISIBLE_CONNECTION_STRING,
            ConnectionCategory,
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_odbc_visibleconnectionstring_setting),
            false,
            SettingType.String,
            DEFAULT_VISIBLE_CONNECTION_STRING,
            true);

        /// <summary>
        /// The only setting built with true as its fourth argument; ConnectionString appends its
        /// value after part 1.
        /// </summary>
        protected readonly UdcSetting SecretConnectionString = new UdcSetting(SECRET_CONNECTION_STRING,
            ConnectionCategory,
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_odbc_secretconnectionstring_setting),
            true,
            SettingType.String,
            DEFAULT_SECRET_CONNECTION_STRING,
            true);

        protected readonly UdcSetting SynchTimeout = new UdcSetting(SYNCH_TIMEOUT,
            ConnectionCategory,
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_odbc_synctimeout_setting),
            false,
            SettingType.Int,
            DEFAULT_SYNCH_TIMEOUT,
            true
        );

        /// <summary>
        /// Static so the field initializers above can use it; each get returns a new lambda that
        /// localizes the category name for the given culture.
        /// </summary>
        private static Func<CultureInfo, string> ConnectionCategory
        {
            get
            {
                return cultureInfo =>
                    cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_conn_category);
            }
        }

        /// <summary>
        /// Built in the constructor, not in a field initializer, because it needs the instance
        /// property DefaultUserDirectoryName.
        /// </summary>
        private readonly UdcSetting UserDirectoryNameSetting;

        protected DataBaseConnector()
        {
            // This calls the abstract property from the base constructor, before any subclass
            // constructor body runs, so an override must not depend on state that a subclass
            // constructor sets.
            UserDirectoryNameSetting = new UdcSetting(USER_DIRECTORY_NAME,
                ConnectionCategory,
                cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_odbc_userdirectoryname_setting),
                false,
                SettingType.String,
                DefaultUserDirectoryName,
                false);
        }

        #endregion


        #region Single override per database type

        public abstract string DefaultUserDirectoryName { get; }

        /// <summary>
        /// TestTables passes the users table name first and the attributes table name second, and
        /// treats false as missing tables.
        /// </summary>
        public abstract bool ValidateTableNames(List<string> tableNames);

        /// <summary>
        /// Every caller opens the returned connection and disposes it in a using block, so an
        /// implementation should hand out a new connection per call.
        /// </summary>
        public abstract IDbConnection CreateConnection();

        #endregion


        #region Properties

        public string UserDirectoryName => UserDirectoryNameSetting;

        /// <summary>
        /// Becomes true only when all three Setup checks pass; SyncUsers throws while it is false.
        /// </summary>
        public bool IsOperational { get; private set; }

        /// <summary>
        /// The two parts are joined with nothing between them, so part 1 must end where part 2
        /// begins, for example after a semicolon.
        /// </summary>
        protected string ConnectionString => VisibleConnectionString + SecretConnectionString;

        #endregion


        #region Methods

        /// <summary>
        /// A null or empty usersToFilterOn gives one unfiltered query over all users. A user found
        /// in several rows or chunks is merged into one entity, and the list follows the
        /// dictionary's order.
        /// </summary>
        public IList<UdcEntity> SyncUsers(params string[] usersToFilterOn)
        {
            // Keyed by user id, so the rows for one user, one per attribute, collapse into a
            // single entity.
            var result = new Dictionary<string, UdcEntity>();

            try
            {
                // Setup must have succeeded first; the catch below also logs this exception before
                // it leaves the method.
                if (!IsOperational)
                {
                    throw new UdcException(() => QRS.repository_userdirectoryconnectors_odbc_databaseconnector_no_operational_configuration);
                }

                using (var connection = CreateConnection())
                {
                    connection.Open();

                    // Example: 120 ids give three chunks of 50, 50 and 20, and so three queries.
                    var filterChunks = GetFilterChunks(usersToFilterOn, FILTER_CHUNK_SIZE);

                    foreach (var chunk in filterChunks)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            Log(LogType.Debug, "ODBC dataReader have been successfully created");

                            // int.Parse throws FormatException for a non-numeric timeout, which
                            // the catch logs and rethrows.
                            BuildCommand(
                                command,
                                int.Parse(SynchTimeout),
                                UsersTableName,
                                AttributesTableName,
                                chunk.ToList());

                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                    AddUser(result, reader);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log(LogType.Error, exception.Message);

                // A bare throw keeps the original exception and its stack trace after logging.
                throw;
            }


            return result.Values.ToList();
        }

        /// <summary>
        /// Sets the command text, timeout and parameters. A null or empty filter list leaves the
        /// query without a WHERE clause.
        /// </summary>
        private void BuildCommand(IDbCommand command, int commandTimeout, string usersTableName, string attributesTableName, IList<string> filters)
        {
            var userIdColumn = string.Format(CultureInfo.CurrentUICulture, "b.{0}", COLUMN_USERID);
            var commandString = string.Format(
                CultureInfo.CurrentUICulture,
                BUILDCOMMAND_STRING,
                COLUMN_USERID,
                COLUMN_NAME,
                COLUMN_ATTR_TYPE,
                COLUMN_ATTR_VALUE,
                attributesTableName,
                usersTableName,
                COLUMN_USERID,
                COLUMN_USERID
            );

            // The user id column is wrapped in the database's lower-case function, which is LOWER
            // unless a subclass overrides it.
            if (filters != null && filters.Count > 0)
                commandString += BuildColumnFilter(
                    command,
                    AppendLowerCaseDatabaseFunction(userIdColumn),
                    filters);


            // The logged text holds only ? markers, not the filter values.
            Log(LogType.Debug, "SQL command '" + commandString + "' built");

            command.CommandText = commandString;
            command.CommandTimeout = commandTimeout;
            command.CommandType = CommandType.Text;
        }

        /// <summary>
        /// OdbcAccess and OdbcExcel return LCASE(...) instead. The result is used only in the WHERE
        /// filter.
        /// </summary>
        protected virtual string AppendLowerCaseDatabaseFunction(string text)
        {
            return $"LOWER({text})";
        }

        /// <summary>
        /// Example with two filters and column LOWER(b.userid): the method returns " WHERE
        /// LOWER(b.userid) = ? OR LOWER(b.userid) = ?" and adds two parameters. ODBC binds ?
        /// markers by position, so the parameters go in the same order as the markers, as this loop
        /// keeps them.
        /// </summary>
        private string BuildColumnFilter(IDbCommand command, string columnName, IList<string> filters)
        {
            var result = " WHERE";

            for (var i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];

                result += string.Format(CultureInfo.CurrentUICulture, "{0} {1} = ?", i == 0 ? string.Empty : " OR", columnName);

                var commandParameter = CreateCommandParameter(command, filter, i);
                command.Parameters.Add(commandParameter);
            }

            return result;
        }

        private IDbDataParameter CreateCommandParameter(IDbCommand command, string parameterValue, int parameterIndex)
        {
            var commandParameter = command.CreateParameter();
            // The index keeps the names distinct within one command; binding itself follows the
            // order of Parameters.
            commandParameter.ParameterName = string.Format(CultureInfo.CurrentUICulture, "@ParameterValue{0}", parameterIndex);
            commandParameter.Value = parameterValue;
            return commandParameter;
        }

        /// <summary>
        /// Returns a new list in a fixed order that holds the same setting objects the connector
        /// reads, so values set on them apply to later queries.
        /// </summary>
        public IEnumerable<UdcSetting> GetConfiguration()
        {
            return new List<UdcSetting>
            {
                UserDirectoryNameSetting,
                UsersTableName,
                AttributesTableName,
                VisibleConnectionString,
                SecretConnectionString,
                SynchTimeout
            };
        }

        /// <summary>
        /// The checks run in the order connection, tables, columns, and each throws UdcException on
        /// failure. IsOperational is therefore set, and true returned, only when all of them pass.
        /// The logger is stored first so the checks can log.
        /// </summary>
        public bool Setup(Logger logger)
        {
            _logger = logger;

            TestConnection();

            TestTables();

            TestFields(UsersTableName, AttributesTableName);

            IsOperational = true;

            return IsOperational;
        }

        /// <summary>
        /// One connection serves all five column checks; the first column that fails ends the check
        /// with its exception.
        /// </summary>
        private void TestFields(string usersTableName, string attributesTableName)
        {
            using (var connection = CreateConnection())
            {
                connection.Open();

                TestField(connection, usersTableName, COLUMN_USERID);
                TestField(connection, usersTableName, COLUMN_NAME);

                TestField(connection, attributesTableName, COLUMN_ATTR_USERID);
                TestField(connection, attributesTableName, COLUMN_ATTR_TYPE);
                TestField(connection, attributesTableName, COLUMN_ATTR_VALUE);
            }
        }

        /// <summary>
        /// The reader is only opened and never read. Any failure, such as a missing table or column
        /// or a broken connection, is logged and rethrown as a UdcException that carries the field,
        /// the table and the message.
        /// </summary>
        private void TestField(IDbConnection connection, string tableName, string fieldName)
        {
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = string.Format(TESTFIELDS_STRING, fieldName, tableName);

                    using (command.ExecuteReader())
                    {
                        // Verify that the query to retrieve the header works
                    }

                    Log(LogType.Debug, "The " + fieldName + " field of the " + tableName + " table is verified successfully.");
                }
            }
            catch (Exception exception)
            {
                Log(LogType.Error,
                    string.Format(CultureInfo.InvariantCulture, QRS.repository_userdirectoryconnectors_odbc_databaseconnector_field_and_table_access_error, fieldName, tableName, exception.Message));
                throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_odbc_databaseconnector_field_and_table_access_error, fieldName, tableName, exception.Message), exception);
            }
        }

        /// <summary>
        /// Blank names are rejected before the subclass is asked. The exception filter lets the
        /// UdcExceptions thrown here pass unchanged, while errors from ValidateTableNames itself,
        /// such as a failed connection, are wrapped as a validation error.
        /// </summary>
        private void TestTables()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UsersTableName) || string.IsNullOrWhiteSpace(AttributesTableName))
                {
                    Log(LogType.Error, QRS.repository_userdirectoryconnectors_odbc_databaseconnector_table_names_are_empty);
                    throw new UdcException(() => QRS.repository_userdirectoryconnectors_odbc_databaseconnector_table_names_are_empty);
                }

                if (ValidateTableNames(new List<string> {UsersTableName, AttributesTableName}))
                {
                    Log(LogType.Debug, "Tables verified.");
                }
                else
                {
                    Log(LogType.Error, string.Format(CultureInfo.InvariantCulture, QRS.repository_userdirectoryconnectors_odbc_databaseconnector_expected_tables_not_present, UsersTableName, AttributesTableName));
                    throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_odbc_databaseconnector_expected_tables_not_present, UsersTableName, AttributesTableName));
                }
            }
            catch (Exception exception) when (!(exception is UdcException))
            {
                Log(LogType.Error, string.Format(CultureInfo.InvariantCulture, QRS.repository_userdirectoryconnectors_odbc_databaseconnector_tables_validation_error, exception.Message));
                throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_odbc_databaseconnector_tables_validation_error, exception.Message), exception);
            }
        }

        /// <summary>
        /// Creation and opening are logged separately, so the debug log shows which step was
        /// reached. An exception from either step becomes a UdcException that keeps the original as
        /// its inner exception.
        /// </summary>
        private void TestConnection()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    Log(LogType.Debug, "Connection creation verified.");
                    connection.Open();

                    Log(LogType.Debug, "Connection open verified.");
                }
            }
            catch (Exception exception)
            {
                Log(LogType.Error, QRS.repository_userdirectoryconnectors_odbc_databaseconnector_connection_error);
                throw new UdcException(() => QRS.repository_userdirectoryconnectors_odbc_databaseconnector_connection_error, exception);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Internal so other types in the assembly can log through the same logger.
        /// </summary>
        internal void Log(LogType type, string msg)
        {
            _logger?.Invoke(type, msg);
        }

        #endregion


        #region Helpers

        /// <summary>
        /// Example: rows (alice, Alice A, group, sales), (alice, Alice A, group, hr) and (bob, Bob,
        /// null, null) give alice with two attributes and bob with none. The first row for a user
        /// sets FullName, and later rows only add attributes. Rows with a null user id are skipped,
        /// and a null attribute value becomes an empty string.
        /// </summary>
        private static void AddUser(IDictionary<string, UdcEntity> users, IDataReader reader)
        {
            var userId = GetFieldStringValue(reader, FIELD_INDEX_USERID);
            var fullName = GetFieldStringValue(reader, FIELD_INDEX_FULLNAME);
            var attributeType = GetFieldStringValue(reader, FIELD_INDEX_ATTRIBUTE_TYPE);
            var attributeValue = GetFieldStringValue(reader, FIELD_INDEX_ATTRIBUTE_VALUE);

            if (userId == null) return;

            if (!users.ContainsKey(userId))
            {
                users.Add(userId, new UdcEntity
                {
                    Account = userId,
                    FullName = fullName,
                    Attributes = new HashSet<UdcAttribute>()
                });
            }

            if (!string.IsNullOrEmpty(attributeType))
                users[userId].Attributes.Add(new UdcAttribute(attributeType, attributeValue ?? string.Empty));
        }

        /// <summary>
        /// Returns null for database NULL and otherwise the trimmed text of the value, so " 42 "
        /// becomes "42".
        /// </summary>
        private static string GetFieldStringValue(IDataRecord dataRecord, int ordinal)
        {
            return !dataRecord.IsDBNull(ordinal) ? dataRecord.GetValue(ordinal).ToString().Trim() : null;
        }

        #endregion

        #region Chunkify

        /// <summary>
        /// Null or empty input yields one empty chunk, so SyncUsers still runs one unfiltered
        /// query. Otherwise the counter numbers the items 0, 1, 2 and so on, and integer division
        /// groups them: with size 50, items 0 to 49 fall in group 0 and items 50 to 99 in group 1.
        /// ToArray runs the grouping only once, because the counter's side effect would change the
        /// groups if the query were enumerated again.
        /// </summary>
        private static IEnumerable<IEnumerable<string>> GetFilterChunks(IList<string> filters, int chunkSize)
        {
            if (filters == null || !filters.Any())
                return new List<IList<string>> {new List<string>()};

            var counter = 0;
            return filters
                .GroupBy(x => counter++ / chunkSize)
                .ToArray();
        }

        #endregion

    }
}
