/*
 * Builds the dependency-injection container for the software remediation plugin once and hands the
 * same IServiceProvider to every later caller. Configuration loads endPoints.json on its first
 * read. InitializeDependencies then registers the plugin's services, asks a plugin resolver for an
 * external ICentralDataStore through PluginAgent, and picks a consumer or commercial
 * ISoftwareRemediationProcessor from the sub-client type that store reports. The collection then
 * goes to MessageRouterContainer before the provider is built and cached. PluginAgent is read only
 * during that first successful build, and a failed lookup leaves nothing cached, so the next
 * access tries again.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AutoUpdateUtilities;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Processor;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediationProcessor.Processor;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.SystemInformation.RDP;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;
using Torritix.DordeTor.Client.WebSocketServer;
using Torritix.DordeTor.Client.AgentContracts;
using IPluginResolver = Torritix.DordeTor.Client.ServiceRegistry.IPluginResolver;
using PluginResolver = Torritix.DordeTor.Client.ServiceRegistry.PluginResolver;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation
{
    /// <summary>
    /// Marks the class as Windows-only for the platform compatibility analyzer, so calls to it from
    /// code not also marked for Windows produce warnings.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class SoftwareDiagsDependencyResolver
    {

        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(SoftwareDiagsDependencyResolver));

        /// <summary>
        /// Synchronization object.
        /// </summary>
        private static readonly object _syncObject = new object();

        /// <summary>
        /// Dependency Service Registry instance.
        /// </summary>
        private static IServiceProvider serviceProvider;

        /// <summary>
        /// Dependency Service Registry instance.
        /// </summary>
        private static ServiceCollection ServiceRegistryCollections { get; } = new ServiceCollection();


        /// <summary>
        /// Field to store the configuration values.
        /// </summary>
        private static IConfigurationRoot _configuration;

        /// <summary>
        /// Resolver instance kept outside the container and used only to find the central data
        /// store before any provider exists; it is not the instance the container hands out for
        /// IPluginResolver.
        /// </summary>
        private static IPluginResolver _pluginResolver;

        /// <summary>
        /// Get the service plugin agent class
        /// </summary>
        public static IAgent PluginAgent { get; set; }

        /// <summary>
        /// Gets or sets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public static IConfigurationRoot Configuration
        {
            // Loaded on the first read and reused after that; this getter takes no lock of its
            // own, though InitializeDependencies reaches it only while holding _syncObject.
            get
            {
                // A non-null value means a configuration was already built, so the JSON file is
                // read at most once per successful build.
                if (_configuration == null)
                {
                    // AddJsonFile without an optional flag treats the file as required, so a
                    // missing endPoints.json makes Build throw. The relative path resolves against
                    // the builder's default base path, which is the application base directory.
                    var builder = new ConfigurationBuilder()
                     .AddJsonFile("endPoints.json");
                    // Build produces the root that both this property and the singleton registered
                    // in InitializeDependencies expose.
                    _configuration = builder.Build();
                }
                // Returns the cached root, or the one just built.
                return _configuration;
            }
        }

        /// <summary>
        /// Initializes the dependencies
        /// </summary>
        public static IServiceProvider InitializeDependencies
        {
            // Every read of this property runs the whole check-register-build sequence under one
            // lock, so concurrent first callers cannot register the same services twice or build
            // two providers.
            get
            {
                // The lock is held across the synchronous central data store lookup, so other
                // callers wait until the first caller either finishes or fails.
                lock (_syncObject)
                {
                    // Once a provider exists, the registrations below are skipped and the cached
                    // provider is returned unchanged.
                    if (serviceProvider != null)
                    {
                        return serviceProvider;
                    }

                    // Registers the already-built configuration instance as a singleton of type
                    // IConfigurationRoot; reading Configuration here is what triggers the JSON
                    // load on the first build.
                    ServiceRegistryCollections.AddSingleton(Configuration);

                    // Kept across calls, so after a failed attempt the retry reuses the same
                    // resolver rather than creating another.
                    if (_pluginResolver == null)
                    {
                        _pluginResolver = new PluginResolver();
                    }
                    // Registers a type, not the _pluginResolver instance, so the container creates
                    // its own PluginResolver the first time IPluginResolver is requested.
                    ServiceRegistryCollections.AddSingleton<IPluginResolver, PluginResolver>();

                    //SecurityHelper Services
                    ServiceRegistryCollections.AddSingleton<ICertificateUtility, CertificateUtility>();
                    // Both certificate services are singletons, so every consumer inside this
                    // container shares one instance of each.
                    ServiceRegistryCollections.AddSingleton<ICertificateUtilityExtn, CertificateUtilityExtn>();

                    //Plugin Helper Services
                    ServiceRegistryCollections.AddSingleton<ISoftwareDiagsHelper, SoftwareDiagsHelper>();
                    // Helper services that the handlers and APIs below can take through
                    // constructor injection; they are created lazily on first resolution, not at
                    // registration.
                    ServiceRegistryCollections.AddSingleton<ISoftwareScanInvokeHandler, SoftwareScanInvokeHandler>();
                    ServiceRegistryCollections.AddSingleton<IRequestResponseHelper, RequestResponseHelper>();
                 
                    // Flow API helper shared as one instance across the flow-based API handlers
                    // registered below.
                    ServiceRegistryCollections.AddSingleton<IFlowApiHelper, FlowApiHelper>();

                    //Utility Services
                    ServiceRegistryCollections.AddSingleton<IDllImports, DllImports>();
                    // Windows-specific utilities, matching the class's Windows-only platform
                    // attribute.
                    ServiceRegistryCollections.AddSingleton<IServiceWindowLauncher, ServiceWindowLauncher>();
                    ServiceRegistryCollections.AddSingleton<IRegistryUtility, RegistryUtility>();

                    // RDP session utility, registered as a single shared instance like the other
                    // utilities.
                    ServiceRegistryCollections.AddSingleton<IRdpSessionUtility, RdpSessionUtility>();


                    //FlowManager 
                    ServiceRegistryCollections.AddSingleton<IFlowManager, FlowManager>();

                    //Websocket Server Services
                    ServiceRegistryCollections.AddSingleton<IWebSocketServerManager, WebSocketServerManager>();

                    //BaseService
                    ServiceRegistryCollections.AddSingleton<IKeyCodeConverter, KeyCodeConverter>();
                    // Encryption and key provider are registered next to each other and resolved
                    // from the same container, so any service that needs both gets the shared
                    // singletons.
                    ServiceRegistryCollections.AddSingleton<IEncryptionDecryption, EncryptionDecryption>();
                    ServiceRegistryCollections.AddSingleton<ISoftwareDiagsKeyProvider, SoftwareDiagsKeyProvider>();
                    // IPluginResolver is registered a second time here. A single-service lookup
                    // returns the last registration, while IEnumerable<IPluginResolver> yields two
                    // separate PluginResolver instances.
                    ServiceRegistryCollections.AddSingleton<IPluginResolver, PluginResolver>();
                    // Auto-update service is a singleton, so one instance serves the whole plugin.
                    ServiceRegistryCollections.AddSingleton<IAutoUpdate, AutoUpdate>();

                    // Software Diags Component Services 
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesApi>();
                    // Many implementations share the IBaseHandler service type.
                    // IEnumerable<IBaseHandler> returns one instance of each, in registration
                    // order, starting with CleanFilesApi. A plain GetService<IBaseHandler> returns
                    // only the last one registered.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY13Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY13FlowApi>();

                    // Handlers
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, InitSREHandler>();
                    // Scan, status, complete and fix handlers for each feature are listed as
                    // separate IBaseHandler entries, so adding a new handler class only needs one
                    // more line here to be enumerable.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesScanHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesScanStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesScanCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesFixHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesFixStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesFixCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkScanHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkScanStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkScanCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkFixHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkFixStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkFixCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceScanHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceScanStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceScanCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceFixHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceFixStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceFixCompleteHandler>();
                    // Security and FixPup API handlers sit in the middle of the handler list;
                    // their position only affects enumeration order, not lookup of other service
                    // types.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, FixPupApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, FixPupFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityScanHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityScanStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityScanCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityFixHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityFixStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SecurityFixCompleteHandler>();
                    // Handler for stopping a software scan, registered under the same IBaseHandler
                    // type as the feature handlers.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, SoftwareScanStopSREHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY13TroubleshootHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY13ScanStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY13ScanCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY13FixCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY13TroubleshootCompleteHandler>();
                    // The numbered DIY feature groups register an Api and a FlowApi pair followed
                    // by their handlers; the groups differ in which status and complete handlers
                    // they include.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1FlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY20Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY20FlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY20RecheckApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1TroubleshootHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1TroubleshootCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1WirelessApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1WirelessFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1TroubleshootWirelessHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1TroubleshootWirelessCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1WiredApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1WiredFlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1RecheckApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1TroubleshootWiredHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1TroubleshootWiredCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1RecheckHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY1RecheckCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY3Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY3FlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY3TroubleshootHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY3TroubleshootCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY4Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY4FlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY4TroubleshootHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY4TroubleshootCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY5Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY5FlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY5TroubleshootWirelessHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY5TroubleshootWirelessCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6FlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6TroubleshootHandler>();
                    // DIY6 and DIY15 add scan-status and fix handlers that the other DIY groups do
                    // not register.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6ScanStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6ScanCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6FixStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6FixCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY6TroubleshootCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY15Api>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY15FlowApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY15TroubleshootHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY15ScanStatusHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY15ScanCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY15FixCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY15TroubleshootCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY20TroubleshootNetworkCompleteHandler>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DIY20RecheckCompleteHandler>();
                    // Registered under its own interface rather than IBaseHandler, so it does not
                    // appear when the IBaseHandler list is enumerated.
                    ServiceRegistryCollections.AddSingleton<ISoftwareCancelHelper, SoftwareCancelHelper>();

                    // Message tracker registered as a single instance, so all handlers resolved
                    // from this container share one tracker.
                    ServiceRegistryCollections.AddSingleton<IMessageTracker, MessageTracker>();
                    // Last IBaseHandler registration, so it is what a single-service IBaseHandler
                    // lookup returns and the final item when the list is enumerated.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, BoostPerformanceApi>();

                    // Consumer / Commercial - ISoftwareRemediationProcessor
                    // GetSubClientType - 0 - Consumer 1 - Commercial / Others - Wrong Sub-client

                    var centralDataStore = _pluginResolver.GetExternalPlugin(PluginAgent, typeof(ICentralDataStore)) as ICentralDataStore;
                    // The resolver is given PluginAgent and the interface type. The as-cast yields
                    // null both when nothing is returned and when the result does not implement
                    // ICentralDataStore, and both cases take the failure path.
                    if (centralDataStore == null)
                    {
                        // Logged before returning, because the caller receives only null and no
                        // exception.
                        logger.Error("Central Data Store plugin could not be loaded.");
                        // Emptying the collection means the next access starts from no
                        // registrations instead of appending a second copy of everything
                        // registered above. serviceProvider stays null, so that access repeats the
                        // whole sequence.
                        ServiceRegistryCollections.Clear();
                        // Callers must handle a null provider; nothing is cached, so a later read
                        // can succeed once the central data store becomes available.
                        return null;
                    }

                    // GetAsyncResult yields the EProjectType value directly, so the async lookup
                    // is completed before the choice below, while the lock is still held.
                    var subClientCheck = centralDataStore.GetSubClientTypeAsync().GetAsyncResult();

                    // Only Consumer selects the consumer processor. Commercial and any other
                    // value, including a wrong sub-client value as described above, all register
                    // CommercialSoftwareRemediationProcessor. For example, a returned type of 1
                    // and an unexpected 5 both end up commercial.
                    if (subClientCheck == EProjectType.Consumer)
                        ServiceRegistryCollections.AddSingleton<ISoftwareRemediationProcessor, ConsumerSoftwareRemediationProcessor>();
                    else
                        ServiceRegistryCollections.AddSingleton<ISoftwareRemediationProcessor, CommercialSoftwareRemediationProcessor>();

                    // Initializing Message Router
                    MessageRouterContainer.InitializeMessageRouter(ServiceRegistryCollections, new List<EClientSource> { EClientSource.Agent });

                    // The provider is built from the registrations present at this moment, so the
                    // collection is passed to MessageRouterContainer before this call. Anything
                    // registered on the collection afterwards is not visible through this
                    // provider.
                    serviceProvider = ServiceRegistryCollections.BuildServiceProvider();

                    // The built provider is cached in serviceProvider first, so every later read
                    // returns this same instance and its singletons.
                    return serviceProvider;
                }
            }
        }
    }
}
