/*
 * Binds DataBaseConnector to ODBC: connections are OdbcConnection objects built from the combined
 * connection string, and table checks read the driver's Tables and Views schema collections. The
 * subclasses preset example connection strings and table names in their constructors and adjust
 * the SQL where their database needs it.
 */
using Repository.Localization;
using Repository.UserDirectoryConnectors.ODBC.Helper;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace Repository.UserDirectoryConnectors.ODBC
{
    public class ODBC : DataBaseConnector, Garvovex.Sense.UserDirectoryConnector.IUserDirectoryConnector
    {
        public override string DefaultUserDirectoryName => string.Empty;

        #region Database specific methods

        public override IDbConnection CreateConnection()
        {
            return CreateOdbcConnection();
        }

        public override bool ValidateTableNames(List<string> tableNames)
        {
            // The cast requires CreateConnection to return an OdbcConnection, so any override must
            // keep that type.
            using (var connection = (OdbcConnection) CreateConnection())
            {
                connection.Open();

                // Views are searched as well, so a view can serve as the users or attributes
                // table.
                var tables = connection.GetSchema(OdbcMetaDataCollectionNames.Tables);
                var views = connection.GetSchema(OdbcMetaDataCollectionNames.Views);

                return OdbcHelper.TablesExists(tableNames, new List<IDataTableWrapper> { new DataTableWrapper(tables), new DataTableWrapper(views)});
            }
        }

        private OdbcConnection CreateOdbcConnection()
        {
            return new OdbcConnection(ConnectionString);
        }

        #endregion

        /// <summary>
        /// Virtual so each subclass reports its own localized type name.
        /// </summary>
        public virtual string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_ODBC_userdirectorytype;
    }

    public class OdbcAccess : ODBC
    {
        public OdbcAccess()
        {
            VisibleConnectionString.Value = "Driver={Microsoft Access Driver (*.mdb, *.accdb)};DBQ=C:\\Database.accdb";
            UsersTableName.Value = "Users";
            AttributesTableName.Value = "Attributes";
        }

        public override string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_odbc_access_userdirectorytype;

        /// <summary>
        /// LCASE replaces LOWER in the user id filter.
        /// </summary>
        protected override string AppendLowerCaseDatabaseFunction(string text) => $"LCASE({text})";
    }

    public class OdbcExcel : ODBC
    {
        public OdbcExcel()
        {
            VisibleConnectionString.Value = "DRIVER={Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)};DBQ=C:\\ExcelODBCUDC.xlsx";
            // OdbcHelper.TablesExists strips the brackets before comparing with schema names, but
            // the SQL keeps them.
            UsersTableName.Value = "[Sheet1$]";
            AttributesTableName.Value = "[Sheet2$]";
        }

        public override string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_odbc_excel_userdirectorytype;

        protected override string AppendLowerCaseDatabaseFunction(string text) => $"LCASE({text})";
    }

    public class OdbcSql : ODBC
    {
        public OdbcSql()
        {
            VisibleConnectionString.Value = "Driver={SQL Server Native Client 10.0};Server=.\\SQLEXPRESS;Database=Test;Trusted_Connection=yes;";
            UsersTableName.Value = "Table1";
            AttributesTableName.Value = "Table2";
        }

        public override string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_odbc_sql_userdirectorytype;
    }

    public class OdbcTeradata : ODBC
    {
        public OdbcTeradata()
        {
            // Runs before Setup or SyncUsers reads the templates. The test query has no false
            // condition, and the tested field and the type and value columns are double-quoted.
            TESTFIELDS_STRING = "SELECT \"{0}\" FROM {1}";

            BUILDCOMMAND_STRING =
                "SELECT b.{0}, {1}, \"{2}\", \"{3}\" FROM {4} a RIGHT JOIN {5} b ON a.{6} = b.{7}";
        }

        public override string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_odbc_teradata_userdirectorytype;
    }
}
