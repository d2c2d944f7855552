/*
 * Entry point of the update agent. It first configures file logging from the LogToFile app
 * setting, then runs UpdateAgentService under the service control manager. When started from a
 * console, it instead calls the service's start and stop handlers directly and keeps running until
 * a key is pressed.
 */
using Obrotro.Diagnostics.Tracing;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ServiceProcess;
using System.Reflection;

namespace Obrotro.UpdateServices.UpdateAgent
{    
    [ExcludeFromCodeCoverage]
    static class Program
    {        
        static void Main(string[] args)
        {            
            DebugLogger();
            RunService();
        }

        /// <summary>
        /// Only the exact value "1" turns on file logging. A missing key makes Equals throw on
        /// null, and the empty catch then leaves the default logger in place, as it does for any
        /// other failure here.
        /// </summary>
        static void DebugLogger()
        {
            //This needs to be done first than any other logging
            try
            {
                if (System.Configuration.ConfigurationManager.AppSettings["LogToFile"].Equals("1"))
                {
                    // Logs go under the common application data folder in Obrotro\Update
                    // Services\Logs; CreateDirectory does nothing if the folder already exists.
                    var debugLogFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Obrotro", "Update Services", "Logs");
                    System.IO.Directory.CreateDirectory(debugLogFolder);

                    var instrumentationPathPrefix = Path.Combine(debugLogFolder, "VdaUpdateServiceLogs.csv");
                    // The name ends in .csv, so the CSV provider is always chosen.
                    var traceProvider = Path.GetExtension(instrumentationPathPrefix).Equals(".csv", System.StringComparison.OrdinalIgnoreCase)
                        ? CsvProvider.Create(fileName: Path.GetFileNameWithoutExtension(instrumentationPathPrefix),
                           directory: debugLogFolder,
                           dailyLog: true)
                        : LogFileProvider.Create(fileName: Path.GetFileNameWithoutExtension(instrumentationPathPrefix),
                           directory: debugLogFolder,
                           dailyLog: true);
                    // Whatever provider type or module is requested, the loader hands back this
                    // one provider, so all tracing goes to the daily CSV file.
                    TraceProviderFactory.ExternalProviderLoader = (providerTypeString, moduleName) => traceProvider;

                    // Prevents the logger from creating environment variables.
                    TraceProviderFactory.ProviderType = ",";
                }
            }
            catch { }
        }
      
        static void RunService()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[]
            {
               new UpdateAgentService()
            };

            // UserInteractive is true when the process was launched from a console or debugger
            // rather than by the service control manager.
            if (System.Environment.UserInteractive)
            {
                RunInteractive(ServicesToRun);
            }
            else
            {
                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// OnStart and OnStop are protected on ServiceBase, so they are looked up by reflection
        /// with NonPublic | Instance and invoked on each service; OnStart gets an empty argument
        /// array.
        /// </summary>
        static void RunInteractive(ServiceBase[] services)
        {
            CustomLogger.TraceInfo("Services running in interactive mode.");

            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (ServiceBase service in services)
            {
                CustomLogger.TraceInfo("Starting service: " + service.ServiceName + " ...");
                onStartMethod.Invoke(service, new object[] { new string[] { } });
            }
            System.Console.WriteLine();
            System.Console.WriteLine("Press any key to stop the process.");
            // The process stays up until a key is pressed, then stops the services in the same
            // order they were started.
            System.Console.ReadKey();
            System.Console.WriteLine();

            MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
                BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (ServiceBase service in services)
            {
                CustomLogger.TraceInfo("Stopping service: " + service.ServiceName + " ...");
                onStopMethod.Invoke(service, null);
            }

            CustomLogger.TraceInfo("All services stopped.");
        }
    }
}
