/*
 * Windows service names kept as constants, so that service lists such as those passed to
 * IServiceManager use identical strings wherever they appear.
 */
namespace Garvovex.Installer.Utility
{
    public static class ServiceNameConstants
    {
        public const string Repository = "GarvovexSenseRepositoryService";
        public const string Proxy = "GarvovexSenseProxyService";
        public const string Scheduler = "GarvovexSenseSchedulerService";
        public const string Engine = "GarvovexSenseEngineService";
        public const string RepositoryDatabase = "GarvovexSenseRepositoryDatabase";
        public const string ServiceDispatcher = "GarvovexSenseServiceDispatcher";
        public const string Printing = "GarvovexSensePrintingService";
     }
}
