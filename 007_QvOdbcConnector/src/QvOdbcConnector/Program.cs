/*
 * Starts the ODBC connector process. Main reads the product version and pipe name from the
 * arguments and sets up three log4net loggers that share one ODBC appender and one console
 * appender. It then optionally copies a Redshift certificate, builds an Autofac container and
 * hands control to the resolved Server, whose result becomes the exit code. The static metadata
 * path must be set by Main before Configure runs, because Configure loads that embedded resource
 * while registering services. The container is disposed whether Run returns or throws, and any
 * failure ends in exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Features.AttributeFilters;
using Autofac.Features.ResolveAnything;
using log4net;
using log4net.Appender;
using Garvovex.Connectors.Odbc;
using Garvovex.Connectors.Odbc.JSON;
using Garvovex.Connectors.Odbc.Logging;
using Garvovex.Connectors.Odbc.QvConnect;
using Garvovex.Connectors.Odbc.Services;
using Garvovex.Connectors.Odbc.Services.ConnectionCacheService;
using Garvovex.Connectors.Odbc.Windows;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.Encryption;
using Garvovex.Connectors.SDK.Common.Factories;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Logging;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.OAuth;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;
using Garvovex.Connectors.SDK.Common.Utilities.EventAggregator;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Common.Windows.Connection;
using Garvovex.Connectors.SDK.Common.Windows.Select;
using QvOdbcConnector.Properties;
using GarvovexView.Qvx.QvxLibrary.Logging;

namespace QvOdbcConnector
{
    public class Program
    {
        /// <summary>
        /// Name of the embedded metadata resource; Main assigns it from the emptyconfiguration
        /// parameter before Configure reads it.
        /// </summary>
        static private string connectorMetadataPath;
        private const string useEmptyConfiguration = "emptyconfiguration";

        [STAThread]
        public static int Main(string[] args)
        {
            Dictionary<string, string> additionalParameters;
            var executionMode = Server.GetExecutionInfo(args, out additionalParameters);

            // Positional arguments: args[0] is the product version and args[1] the pipe name; with
            // one argument pipeName is null, and with none both are null.
            var pipeName = args.Length >= 2 ? args[1] : null;
            var productVersion = args.Length >= 1 ? args[0] : null;

            // Runs first so that the certificate copy, the unhandled-exception handler and
            // container setup can all log with the pipe name attached.
            InitializeLoggers(pipeName);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            CopyRedshiftSSLCert();


            IContainer container = null;
            try
            {
                // A missing key selects the full metadata. Any present value other than the exact,
                // case-sensitive string "false" selects the empty one, so "true", "" and "False"
                // all pick the empty metadata.
                connectorMetadataPath = additionalParameters.ContainsKey(useEmptyConfiguration) && additionalParameters[useEmptyConfiguration] != "false" ? "Garvovex.Connectors.Odbc.ConnectorMetadataEmpty.xml" : "Garvovex.Connectors.Odbc.ConnectorMetadata.xml";

                ODBCLogger.Info("Configuring connector");
                var containerBuilder = new ContainerBuilder();
                // The lambda captures the local variable, so resolving IContainer returns the
                // container assigned after Build below rather than the null it holds here.
                containerBuilder.Register(c => container).As<IContainer>().SingleInstance();

                Configure(containerBuilder, container);

                // Lets concrete classes that Configure never lists still be resolved, by
                // constructing them on demand.
                containerBuilder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
                
                container = containerBuilder.Build();

                // Resolved eagerly so these per-scope instances exist in the root scope before the
                // server starts.
                container.Resolve<IEventAggregator>();

                container.Resolve<IQvxCommandsController>();

                ODBCLogger.Info("Running server");
                // Server.Run's return value becomes the process exit code.
                return container.Resolve<Server>().Run(executionMode, additionalParameters, pipeName, productVersion);
            }
            catch (Exception exception)
            {
                // Failures in configuration, Build or Run are logged here, and control falls
                // through to return 1.
                ODBCLogger.Fatal("Unhandled exception " + exception.Message + ".", exception);
            }
            finally
            {
                // Null-conditional because Build may throw before container is ever assigned.
                container?.Dispose();
            }

            return 1;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The as-cast passes null when the thrown object is not an Exception.
            ODBCLogger.Fatal("Unhandled exception " + e.ToString() + ".", e.ExceptionObject as Exception);
        }

        /// <summary>
        ///     For redshift connector - copies the SSL certificate file "/opt/garvovex/redshift/lib/root.1" to "/opt/garvovex/redshift/lib/root.crt".
        /// </summary>
        private static void CopyRedshiftSSLCert()
        {
            var log = LoggingService.GetLog();

            // Only a case-insensitive "true" enables the copy; unset or any other value skips it.
            var isRedshiftCertPredefined = Environment.GetEnvironmentVariable("CONNFF_REDSHIFT_SSLCERT");

            if (!string.IsNullOrEmpty(isRedshiftCertPredefined) && string.Equals(isRedshiftCertPredefined, "true", StringComparison.OrdinalIgnoreCase))
            {
                var source = @"/opt/garvovex/redshift/lib/root.1";
                var destination = @"/opt/garvovex/redshift/lib/root.crt";

                try
                {
                    if (File.Exists(source))
                    {
                        // Overwrites an existing root.crt; a missing source file is skipped
                        // without any log entry.
                        File.Copy(source, destination, true);

                        log.InfoFormat("Succesfully copied file from {0} to {1} ", source, destination);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so startup continues without the
                    // certificate.
                    log.Error("Error while copying Redshift Cert file.", ex);
                }
            }
        }

        /// <summary>
        ///     Initialize and configure a logger.
        /// </summary>
        private static void InitializeLoggers(string pipeName)
        {
            const string loggerRepository = "odbcconnectorrepo";

            // Read from the calling assembly's file version info; this is separate from the
            // productVersion argument that Main passes to Server.
            var productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;

            // These global properties fill the %property{...} placeholders in log layouts; the
            // LoggingFormat setting references datasource, hostname, pipeName and productVersion.
            GlobalContext.Properties["datasource"] = "ODBC";
            GlobalContext.Properties["hostname"] = Environment.MachineName;
            GlobalContext.Properties["pipeName"] = pipeName;
            GlobalContext.Properties["productVersion"] = productVersion;

            // All three loggers live in this named repository, and LoggingService is pointed at it
            // below; log4net refuses to create the same repository twice, so this must run only
            // once per process.
            LogManager.CreateRepository(loggerRepository);

            var loggerOdbc = LogManager.GetLogger(loggerRepository, "ODBC");
            var loggerQvx = LogManager.GetLogger(loggerRepository, "QVX");
            var loggerSdk = LogManager.GetLogger(loggerRepository, "SDK");
            LoggingService.RepositoryName = loggerRepository;

            QvxLogger.Configure(loggerQvx, pipeName, false, false);
            SdkLogger.Configure(loggerSdk, pipeName, false);
            ODBCLogger.Configure(loggerOdbc, pipeName, false, true);

            // The same two appender instances are attached to all three loggers, so QVX, SDK and
            // ODBC output all go to one ODBC log and the console.
            var appender = LoggingService.GetDefaultAppender(StandardL4NAppenders.Odbc);
            var consoleAppender = LoggingService.GetDefaultAppender(StandardL4NAppenders.Console);

            // Attach appenders to GarvovexView logger and configure
            var logger = loggerQvx.Logger as log4net.Repository.Hierarchy.Logger;
            // The cast yields null if the logger is not a log4net hierarchy logger, in which case
            // AddAppender throws.
            logger.AddAppender(appender);
            logger.AddAppender(consoleAppender);
            // All three loggers share one repository, so each of these assignments sets the same
            // flag.
            logger.Repository.Configured = true;

            // Attach appenders to SDK logger and configure
            logger = loggerSdk.Logger as log4net.Repository.Hierarchy.Logger;
            logger.AddAppender(appender);
            logger.AddAppender(consoleAppender);
            logger.Repository.Configured = true;

            // Attach appenders to Odbc logger and configure
            logger = loggerOdbc.Logger as log4net.Repository.Hierarchy.Logger;
            logger.AddAppender(appender);
            logger.AddAppender(consoleAppender);
            logger.Repository.Configured = true;

            // logger now refers to the ODBC logger, so LogName becomes that logger's name.
            LoggingService.LogName = logger.Name;
        }

        private static void Configure(ContainerBuilder containerBuilder, IContainer container)
        {
            // Loads the resource named by connectorMetadataPath from the assembly that defines
            // OdbcConnectorSourceConnection, so Main must set the path before calling.
            var connectorMetadata =
                ConnectorMetadataFactory.Create(
                    Assembly.GetAssembly(typeof (OdbcConnectorSourceConnection))
                        .GetManifestResourceStream(connectorMetadataPath));


            // Keyed registration; ConnectorMetadataService uses attribute filtering so its
            // constructor can request this instance by the key "ConnectorMetadata".
            containerBuilder.RegisterInstance(connectorMetadata).Keyed<ConnectorMetadata>("ConnectorMetadata");
            containerBuilder.RegisterType<Server>();

            containerBuilder.RegisterType<ConnectorMetadataService>()
                .As<IConnectorMetadataService>()
                .WithAttributeFiltering();
            // InstancePerLifetimeScope gives one instance per scope; the SingleInstance
            // registrations below (file manager, connection cache, caching service) are shared
            // across every scope.
            containerBuilder.RegisterType<OdbcQueryBuilderService>().As<IQueryBuilderService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultPropertiesEditingAdapter>().As<IPropertiesEditingAdapter>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultEditRequestHandler>().As<IEditRequestHandler>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultSourceConnectionFactory>().As<ISourceConnectionFactory>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultTestConnectionService>().As<ITestConnectionService>().InstancePerLifetimeScope();
            // The same type is registered under two keys; the "ConnectionEditorController" key is
            // registered again further down.
            containerBuilder.RegisterType<DefaultEditorController>().As<IEditorController>().Keyed<IEditorController>("ConnectionEditorController").InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultEditorController>().As<IEditorController>().Keyed<IEditorController>("SelectEditorController").InstancePerLifetimeScope();
            // InstancePerDependency creates a new dialog on every resolution, unlike the
            // connection dialog, which is shared within a scope.
            containerBuilder.RegisterType<SelectBuilderDialog>().As<System.Windows.Window>().Keyed<System.Windows.Window>("SelectBuilderDialog").InstancePerDependency();
            containerBuilder.RegisterType<OdbcEnvironmentManager>().As<EnvironmentManager>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<ConnectorConfiguration>().As<IConnectorConfiguration>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcConnectionPropertiesFactory>().As<IConnectionPropertiesFactory>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<JsonRequestHandler>().As<IJsonRequestHandler>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcQueryParserService>().As<IQueryParserService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcMetadataService>().As<ISourceMetadataService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcConnectionDataReaderFactory>().As<IConnectorSourceDataReaderFactory>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcDataTypeMetadataService>().As<ISourceDataTypeMetadataService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<CommandFactory>().As<ICommandFactory>().InstancePerLifetimeScope();

            // Registered as its own type only, so consumers must depend on the concrete class.
            containerBuilder.RegisterType<OdbcDriverService>();
            containerBuilder.RegisterType<OdbcFileManager>().As<IFileManager>().SingleInstance();
            containerBuilder.RegisterType<DummyConnectionCacheService>().As<IConnectionCacheService>().SingleInstance();

            containerBuilder.RegisterType<TableInfoCacheService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultSelectPropertiesOverrider>().As<ISelectPropertiesOverrider>().InstancePerLifetimeScope();

            containerBuilder.RegisterType<ConnectionDialogViewModel>().As<IConnectionDialogViewModel>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<EditConnectionDialog>().As<System.Windows.Window>().Keyed<System.Windows.Window>("ConnectionDialog").InstancePerLifetimeScope();
            // Autofac uses the last registration for a key, so "ConnectionEditorController"
            // resolves to this custom controller and an unkeyed IEditorController also gets it;
            // "SelectEditorController" still gets DefaultEditorController.
            containerBuilder.RegisterType<CustomConnectionEditorController>().As<IEditorController>().Keyed<IEditorController>("ConnectionEditorController").InstancePerLifetimeScope();

            // The event aggregator and commands controller resolved eagerly in Main come from
            // these per-scope registrations.
            containerBuilder.RegisterType<EventAggregator>().As<IEventAggregator>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<QvxCommandsController>().As<IQvxCommandsController>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcConnectorSourceConnection>().As<ISourceConnection>().InstancePerLifetimeScope();

            containerBuilder.RegisterType<DummyEncryptionService>().As<IEncryptionService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<InMemoryCachingService>().As<ICachingService>().SingleInstance();
            // Both OAuth registrations are closed over the same token response and error types, so
            // the handler and the helper agree on payload shapes.
            containerBuilder.RegisterType<DefaultOauthResponseHandler>().As<IOAuthResponseHandler<OAuthTokenServerResponse, OAuthTokenError>>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultOAuthHelper<OAuthTokenServerResponse, OAuthTokenError>>().As<IOAuthHelper>().InstancePerLifetimeScope();
        }
    }
}
