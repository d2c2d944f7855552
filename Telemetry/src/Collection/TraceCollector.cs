/*
 * Gathers trace files from a separate trace service over a named pipe and adds them to the
 * telemetry package under an AOTTraces folder. Collect runs collectAOTAndWriteTraceFiles on a
 * background task with a ten-minute budget, using a cancellation token that later reaches each
 * package write. The worker sends one trace request carrying the trace duration, deserializes the
 * reply into a list of file paths, and copies each file into the package. A file that cannot be
 * opened because it is in use is first copied to a temp folder. When the context names a
 * TargetFile, an AOTListener.json describing the trace settings is also written beside that file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using Telemetry.HeaderGeneration;
using Telemetry.NamedPipeWrapper;

namespace Telemetry.Collection
{
    [Export(typeof(ICollector))]
    public class TraceCollector : ICollector
    {
        public const string CollectorId = "trace";

		/// <summary>
		/// Defaults to the configured pipe name and is settable, so a different pipe server can be
		/// targeted.
		/// </summary>
		public String ServerPipeName { get; set; } = Configuration.Current.AotProcessNamedPipeName;

		public string CollectorID => CollectorId;

        public string ZipEntryName => "traces.json";

        /// <summary>
        /// Returns false only on a machine that has the StoreFront role but neither the VDA nor the
        /// DDC role. For example, StoreFront plus VDA gives true, and a machine with none of the
        /// three roles also gives true.
        /// </summary>
        public bool HaveDataAvailable(PackageContext context)
        {
            bool isVda = new XenDesktopVdaCollector().GetIsRolePresent();
            bool isDdc = new XenDesktopDdcCollector().GetIsRolePresent();
            bool isStoreFront = new XenDesktopStoreFrontCollector().GetIsRolePresent();
            if (isStoreFront && !isVda && !isDdc)
            {
                return false;
            }

            return true;
        }

        private const int CollectionTimeOutMilliSec = 600000; //10 minutes

        //Begin Collecting AOT Traces and store in Telemetry Package 
        public void collectAOTAndWriteTraceFiles(PackageContext context, IPackageWriter packageWriter, int traceDurationSeconds, CancellationToken token)
        {
            OneTraceFile[]   traceFiles = null;
            GetAOTTraceRsp response = null;
            // The pipe client is disposed as soon as the reply is read, before any file is
            // written.
            using ( PipeClient<TelemetryServiceMessageTypes> pc = new PipeClient<TelemetryServiceMessageTypes>( ServerPipeName ) )
            {
                pc.Connect( 5000 );

                GetAOTTraceReq request = new GetAOTTraceReq(traceDurationSeconds);
                WireMsg<TelemetryServiceMessageTypes> msg = pc.SendRequest<GetAOTTraceReq>( TelemetryServiceMessageTypes.MsgTypeGetAOTTraceReq, request );

                // Any other reply type leaves both response and traceFiles null. The payload
                // length is logged before deserializing.
                if ( msg.MsgType == TelemetryServiceMessageTypes.MsgTypeGetAOTTraceRsp )
                {
                    context.Journal.AddMessage(CollectorId, "Trace collector: captured trace size is: " + Convert.ToString(msg.Payload.Length));

                    response = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<GetAOTTraceRsp>( msg.Payload );
                    traceFiles = response.Files;
                }
                   
            }
           
            //we are just writing AOT duration information into the collect folder
            if (context.ContainsKey("TargetFile") && response != null)
            {
                // With a TargetFile and a reply, the listener JSON is always written, but trace
                // files are copied only when the reply carried a file list. A null list marks the
                // JSON as a network share directory.
                CreateAotListenerJsonFile(context,traceFiles);
                if (traceFiles != null)
                {
                    WriteTraceFiles(packageWriter, traceFiles, token,context);
                }
            }
            else
            {
                WriteTraceFiles(packageWriter, traceFiles, token, context);
            }
        }

        /// <summary>
        /// Runs the worker on another thread so the wait below can be bounded. Every exception,
        /// including those thrown inside the worker, is logged and never propagates to the caller.
        /// </summary>
        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {            
            context.Journal.AddMessage(CollectorId, "Begin trace collection.");

            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;

            try
            {                
                // Get duration parameters
                int traceDurationSeconds = CollectorParameterParser.GetTraceDuration(context);              

                // Set AOT round trip time timeout (larger than AOT duration)
                var task = Task.Factory.StartNew(() => collectAOTAndWriteTraceFiles(context, packageWriter, traceDurationSeconds, token), cts.Token);

                // Wait until we finished or timeout elapsed
                if (!task.Wait(CollectionTimeOutMilliSec))
                {
                    // On timeout the token is cancelled, but the second Wait has no limit, so
                    // Collect returns only after the worker stops. The worker sees cancellation
                    // only through the token it passes to WritePackage.
                    context.Journal.AddMessage(CollectorId, "Cancel trace collection.");
                    cts.Cancel();
                    task.Wait();
                }                

                context.Journal.AddMessage(CollectorId, "Completed writing Traces.");
            }
            catch (AggregateException ae)
            {
                // Task.Wait wraps worker exceptions in an AggregateException. Each inner exception
                // is logged, with the fault reason shown for a FaultException<FaultDetail>.
                // Returning true marks every inner exception as handled, so nothing is rethrown.
                ae.Handle(x =>
                {
                    if (x is FaultException<FaultDetail>)
                    {
                        context.Journal.AddMessage(CollectorId, "Trace Collection FaultException: " + ((FaultException<FaultDetail>)x).Reason.ToString());
                    }
                    else
                    {
                        context.Journal.AddMessage(CollectorId, "Trace Collection AggregateException: " + x.Message);
                    }
                    return true;
                });
            }
            catch ( Exception e )
            {
                context.Journal.AddMessage(CollectorId, "Trace Collection Exception: " + e.ToString() );
            }
        }

        /// <summary>
        /// Each file is handled in its own try, so one failure does not stop the rest. Entries are
        /// named AOTTraces/ plus the bare file name, so the source directory is dropped.
        /// </summary>
        private void WriteTraceFiles(IPackageWriter packageWriter, OneTraceFile[] traceFiles, CancellationToken token, PackageContext context)
        {
            context.Journal.AddMessage(CollectorId, "Begin to write trace files to folder AOTTraces");

            foreach (OneTraceFile traceFile in traceFiles)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(traceFile.FullName);
                    string fileName = fileInfo.Name;

                    using (Stream stream = new FileStream(traceFile.FullName, FileMode.Open, FileAccess.Read))
                    {
                        packageWriter.WritePackage("AOTTraces/" + fileName, stream, token);
                    }
                }
                catch (System.IO.FileNotFoundException e)
                {
                    // FileNotFoundException derives from IOException, so this catch must stay
                    // ahead of the IOException one; otherwise missing files would go down the
                    // copy-and-retry path.
                    context.Journal.AddMessage(CollectorId, e.ToString());
                    Trace.TraceError("AOT trace file {0} not found: {1}", traceFile.FullName, e.Message);
                }
                catch (System.IO.IOException e)
                {
                    // Other IO errors, such as the file being held open by another process, are
                    // retried from a copy.
                    Trace.TraceInformation("WriteTraceFiles: {0} Will copy it to temp folder and retry.", e.Message);
                    CopyInUseTraceFile(packageWriter, traceFile.FullName, token, context);
                }
                catch (Exception e)
                {
                    context.Journal.AddMessage(CollectorId, e.ToString());
                    Trace.TraceError("Error while saving AOT trace file {0} to bundle: {1}", traceFile.FullName, e.Message);
                }
            }
        }

        /// <summary>
        /// Copies the file into a Temp folder under the common application data directory, packages
        /// the copy under the entry name the original would have received, then deletes the copy.
        /// File.Copy does not overwrite, so an existing copy with the same name makes it throw. Any
        /// exception is logged and the delete is skipped.
        /// </summary>
        private void CopyInUseTraceFile(IPackageWriter packageWriter, string traceFile, CancellationToken token, PackageContext context)
        {
            try
            {
                string destinationDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrotro\TelemetryService\ObrotroAOT", "Temp");
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                string destinationPath = Path.Combine(destinationDir, Path.GetFileName(traceFile));
                File.Copy(traceFile, destinationPath);
                Trace.TraceInformation("File {0} copied to {1}", traceFile, destinationDir);

                using (Stream stream = new FileStream(destinationPath, FileMode.Open, FileAccess.Read))
                {
                    packageWriter.WritePackage("AOTTraces/" + Path.GetFileName(traceFile), stream, token);
                }

                File.Delete(destinationPath);
            }
            catch (Exception e)
            {
                context.Journal.AddMessage(CollectorId, e.ToString());
                Trace.TraceError("Error while copying and adding AOT trace file {0} to bundle: {1}", traceFile, e.Message);
            }
        }

        // Creates AOTListener.json in the folder of the target file
        private void CreateAotListenerJsonFile(PackageContext context, OneTraceFile[] traceFiles)
        {            
            // AOTListener.json is placed in the directory of the TargetFile path, and
            // File.CreateText replaces any existing file there.
            string folderPath = new FileInfo(context["TargetFile"]).Directory.FullName;

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            using (StreamWriter file = File.CreateText(Path.Combine(folderPath, "AOTListener.json")))
            {
                int traceInterval = 0;
                bool isNetworkShareDirectory = false;
                TraceListenerParameter traceParam = ListenerParameterParser.GetTraceParams();
                // Empty when no listener parameters are found or their persist directory is blank.
                string persistDirectory = (traceParam != null && !String.IsNullOrWhiteSpace(traceParam.persistDirectory)) ? traceParam.persistDirectory : "";

                // The interval comes from the same duration parameter that the trace request used.
                traceInterval = CollectorParameterParser.GetTraceDuration(context);
                   
                if (null == traceFiles)
                {
                    isNetworkShareDirectory = true;
                }

                // Newtonsoft writes this dictionary as a single JSON object with these four keys.
                Dictionary<string, object> dataProps = new Dictionary<string, object>() {
                                    { "PersistDirectory", persistDirectory},
                                    { "TraceInterval", traceInterval },
                                    { "IsNetworkShareDirectory", isNetworkShareDirectory},
                                    {"MachineName",System.Net.Dns.GetHostName() }
                                    };
                JsonSerializer jsonSerializer = new JsonSerializer();
                jsonSerializer.Serialize(file, dataProps);
            }
        }
    }
}
