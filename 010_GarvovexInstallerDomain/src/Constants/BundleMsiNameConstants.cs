/*
 * Holds the string names that identify each package in the bundle; most values come from nameof,
 * so each of those strings equals the constant's own name.
 */
namespace Garvovex.Installer.Domain.Constants
{
    public class BundleMsiNameConstants
    {
        public const string Client = nameof(Client);

        public const string Engine = nameof(Engine);

        public const string Proxy = nameof(Proxy);

        public const string Printing = nameof(Printing);

        public const string Repository = nameof(Repository);

        /// <summary>
        /// The two repository database entries use literals rather than nameof, so their values
        /// differ from the constant names and do not change if a constant is renamed.
        /// </summary>
        public const string RepositoryDatabase = "PostgreSQL14";

        public const string RepositoryDatabase125 = "PostgreSQL125";

        public const string Scheduler = nameof(Scheduler);

        public const string ServiceDispatcher = nameof(ServiceDispatcher);

        public const string Essbase = nameof(Essbase);

        /// <summary>
        /// Odbc and Rest are upper-case literals, so their values differ in case from the constant
        /// names.
        /// </summary>
        public const string Odbc = "ODBC";

        public const string Rest = "REST";

        public const string Salesforce = nameof(Salesforce);

        public const string SapConnector = nameof(SapConnector);

        public const string WebConnector = nameof(WebConnector);

        public const string WebStorage = nameof(WebStorage);

        public const string ExtensionBundles = nameof(ExtensionBundles);
    }
}
