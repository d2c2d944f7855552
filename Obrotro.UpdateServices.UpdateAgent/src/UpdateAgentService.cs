/*
 * Windows service wrapper that holds the update agent for the lifetime of the service. The
 * constructor only registers types in a service collection. OnStart builds the provider and
 * resolves one UpdateAgent, and OnStop disposes it and waits a bounded time for any running tick.
 * The REST proxy handler factory also reads the provider built at start, so named HTTP clients
 * must not be created before OnStart. Install configurations are chosen per component type through
 * a registered factory delegate.
 */
using Obrotro.UpdateServices.UpdateAgent.Model;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.Threading;

namespace Obrotro.UpdateServices.UpdateAgent
{
    [ExcludeFromCodeCoverage]
    class UpdateAgentService : ServiceBase
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Null until OnStart resolves it, which is why OnStop uses a null-conditional call.
        /// </summary>
        private UpdateAgent _UpdateAgent;
        private IServiceCollection _ServiceCollection;
        /// <summary>
        /// Assigned in StartUpdateAgent and read later by the ProxyForRest handler factory.
        /// </summary>
        private IServiceProvider _ServiceProvider;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name set here is the same one UpdateAgentServiceInstaller registers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "ObrotroUpgradeAgent";
        }

        public UpdateAgentService()
        {
            ConfigureServices();
            InitializeComponent();
        }

        ~UpdateAgentService()
        {
        }

        protected override void OnStart(string[] args)
        {
            CustomLogger.TraceVerb("Entry");

            StartUpdateAgent();

            CustomLogger.TraceVerb("Exit");
        }

        protected override void OnStop()
        {
            _UpdateAgent?.Dispose();
            // A running tick (a download retry, a status report) gets a bounded time to end, on a
            // thread of its own so that the service host finishes stopping (mono-service removes its
            // lock file) meanwhile. Mono waits at exit for every thread and the tick cannot end
            // there, so past that time the process ends without it, as it does on Windows.
            var agent = _UpdateAgent;
            new Thread(() =>
            {
                // A false return means the tick was still running after five seconds; the process
                // then exits with code 0.
                if (agent != null && !agent.WaitForRunningTick(TimeSpan.FromSeconds(5)))
                {
                    CustomLogger.TraceWarn("The running update check did not end in time; the process ends without it.");
                    Environment.Exit(0);
                }
            }).Start();
        }

        private void StartUpdateAgent()
        {
            CustomLogger.TraceVerb("Entry");

            // The provider is built here rather than in the constructor, so the ProxyForRest
            // handler can only be created after this assignment.
            _ServiceProvider = _ServiceCollection.BuildServiceProvider();
            // UpdateAgent is registered as transient, so this call creates the one instance the
            // service keeps and disposes in OnStop.
            _UpdateAgent = _ServiceProvider.GetService<UpdateAgent>();

            CustomLogger.TraceVerb("Exit");
        }
        private void ConfigureServices()
        {
            // Register Services
            _ServiceCollection = new ServiceCollection();
            _ServiceCollection.AddTransient<UpdateAgent>();
            // One ApiClientBase and one UpdateControllerClient are shared by every consumer, while
            // a new install manager is created for each resolution.
            _ServiceCollection.AddSingleton<IApiClient, ApiClientBase>();
            _ServiceCollection.AddSingleton<IUpdateControllerClient, UpdateControllerClient>();
            _ServiceCollection.AddTransient<IInstallManager, InstallManager>();
            _ServiceCollection.AddHttpClient("ProxyForRest")
                                               .ConfigurePrimaryHttpMessageHandler(() =>
                                               {
                                                   // Resolves the API client from the provider built in
                                                   // StartUpdateAgent, so the proxy lookup uses the
                                                   // update controller address; this handler therefore
                                                   // depends on OnStart having run.
                                                   var updateControllerAddress = _ServiceProvider.GetService<IApiClient>().GetUpdateControllerAddress();
                                                   return new System.Net.Http.HttpClientHandler
                                                   {
                                                       Proxy = Proxy.ReadProxyInformation(updateControllerAddress),
                                                   };
                                               });

            _ServiceCollection.AddHttpClient("ProxyForCDN")
                                               .ConfigurePrimaryHttpMessageHandler(() =>
                                               {                                                   
                                                   // The CDN client reads its proxy settings without
                                                   // passing any address.
                                                   return new System.Net.Http.HttpClientHandler
                                                   {
                                                       Proxy = Proxy.ReadCDNProxyInformation(),
                                                   };
                                               });           
            _ServiceCollection.AddTransient<CvadUpdateConfig>();
            _ServiceCollection.AddTransient<VusUpdateConfig>();
            // ComponentType.CVAD maps to CvadUpdateConfig and every other value maps to
            // VusUpdateConfig; both are transient, so each call returns a new config.
            _ServiceCollection.AddTransient<Func<ComponentType, IInstallConfig>>(serviceProvider => componentType =>
            {
                if (componentType == ComponentType.CVAD)
                {
                    return serviceProvider.GetRequiredService<CvadUpdateConfig>();
                }
                else
                {
                    return serviceProvider.GetRequiredService<VusUpdateConfig>();
                }
            });
        }   
    }
}
