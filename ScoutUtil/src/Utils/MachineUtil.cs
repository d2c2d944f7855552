/*
 * Builds the machine list shown to the user and removes duplicate names through a case-insensitive
 * set of known machines. RetrieveMachineList first adds the saved manually added machines, then
 * the local machine typed by installation type. When the installation type is XDDDC, it also
 * queries the broker through a PowerShell runspace, controllers first and then VDAs. Single
 * machines go out through AddMachineCallback, while the VDAs go out as one batch through
 * AddCachedMachineCallback. Because the first add of a name wins, earlier sources keep their type
 * when a later source repeats the name.
 */
using ScoutUtil.Models;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.TelemetryService;
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ScoutUtil.Utils
{
    public class MachineUtil
    {

        /// <summary>
        /// Arguments are name, type, local-machine flag and manually-added flag. The callback may
        /// be null; the name is still recorded as known.
        /// </summary>
        public Action<string, string, bool, bool> AddMachineCallback { get; set; }

        public Action<List<RowCDFData>> AddCachedMachineCallback { get; set; }

        /// <summary>
        /// Shared set that removes duplicates; names are compared ignoring case.
        /// </summary>
        public ConcurrentSet<string> KnownMachines { get; } = new ConcurrentSet<string>(StringComparer.OrdinalIgnoreCase);

        public string LocalMachineName { get; set; }

        public InstallationType InstallationType { get; set; }

        /// <summary>
        /// Overwritten, not added to, each time the VDA enumeration runs; otherwise it keeps its
        /// previous value.
        /// </summary>
        public int LvdaMachineCount { get; set; }

        public void RetrieveMachineList()
        {
            List<SavedMachine> savedMachineList = AppConfig.GetSavedMachines("manuallyAddedMachines");
            foreach (SavedMachine savedMachine in savedMachineList)
            {
                // Exact, case-sensitive match here, unlike the ignore-case comparison used for
                // controllers.
                bool isLocalMachine = savedMachine.MachineName == LocalMachineName;
                AddMachineInDataList(savedMachine.MachineName, savedMachine.MachineType, isLocalMachine, true);
            }

            string machineType;
            if (InstallationType == InstallationType.XDDDC)
            {
                machineType = "Controller";
            }
            else if (InstallationType == InstallationType.StoreFront)
            {
                machineType = "StoreFront";
            }
            else if (InstallationType == InstallationType.PVS)
            {
                machineType = "Provisioning";
            }
            else if (InstallationType == InstallationType.SPA)
            {
                machineType = "Secure Private Access";
            }
            else if (InstallationType == InstallationType.FAS)
            {
                machineType = "FAS";
            }
            else
            {
                machineType = MachineType.MACHINE_TYPE_LOCALMACHINE;
            }
            // Added after the saved machines, so if the local name was saved by hand it keeps its
            // saved type and manual flag.
            AddMachineInDataList(LocalMachineName, machineType, true, false);

            if (InstallationType == InstallationType.XDDDC)
            {
                retrieveMachineListForDDC();
            }
        }

        public void AddMachineInDataList(string name, string type, bool isLocalMachine, bool isManuallyAdded)
        {
            if (KnownMachines.Contains(name))
            {
                Logging.Debug(name + " already known, skip it.");
                return;
            }

            KnownMachines.Add(name);

            AddMachineCallback?.Invoke(name, type, isLocalMachine, isManuallyAdded);
        }

        /// <summary>
        /// Asks Get-BrokerController for DNSName only. Names arrive lowercased from invokePipe;
        /// blank names are dropped, and names already known are journaled and skipped.
        /// </summary>
        private void retrieveDDCListForDDC(Runspace rs)
        {
            var pipe = rs.CreatePipeline();
            Command cmd = new Command("Get-BrokerController");
            cmd.Parameters.Add(new CommandParameter("Property", new[] { "DNSName" }));
            pipe.Commands.Add(cmd);
            var pipeResult = InvokeDdcPipe(pipe);

            foreach (var dic in pipeResult)
            {
                string name = dic["DNSName"];
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (KnownMachines.Contains(name))
                {
                    UploadContext.journal.AddMessage(GetType().Name, "Skip machine {0} because it is already in the list", name);
                    continue;
                }

                bool isLocalMachine = name.Equals(LocalMachineName, StringComparison.OrdinalIgnoreCase);

                AddMachineInDataList(name, "Controller", isLocalMachine, false);
            }
        }

        /// <summary>
        /// VDAs are added straight to KnownMachines and gathered into one list, so
        /// AddMachineCallback is not called for them. The batch callback fires once, even when the
        /// list is empty. The record count is capped by the configured maximum, or the default when
        /// none is set.
        /// </summary>
        private void retrieveVDAListForDDC(Runspace rs)
        {
            List<RowCDFData> rowDataCache = new List<RowCDFData>();

            var pipe = rs.CreatePipeline();
            Command cmd = new Command("Get-BrokerMachine");
            var maxVDA = AppConfig.getIntValue(AppConfig.maxVDAKey, AppConfig.defaultMaxVDA);
            cmd.Parameters.Add(new CommandParameter("MaxRecordCount", maxVDA));
            cmd.Parameters.Add(new CommandParameter("Property", new[] { "DNSName", "SessionSupport", "OSType" }));
            pipe.Commands.Add(cmd);

            var pipeResult = InvokeVdaPipe(pipe);

            int machineCount = 0;
            foreach (var dic in pipeResult)
            {
                string name = dic["DNSName"];
                if (string.IsNullOrWhiteSpace(name) || KnownMachines.Contains(name))
                {
                    var message = string.IsNullOrEmpty(name) ? "Skip machine because no DNSName provided" : "Skip machine {0} because it is already in the list";
                    UploadContext.journal.AddMessage(GetType().Name, message, name);
                    continue;
                }

                String type = "";
                string OSType = dic["OSType"];
                // OSType was lowercased by invokePipe, so the lowercase match covers any casing
                // from the broker. A missing OSType counts as Windows, and any other value counts
                // as Linux.
                if (string.IsNullOrEmpty(OSType) || OSType.Contains("windows"))
                {
                    type = "Windows VDA";
                }
                else
                {
                    type = "Linux VDA";
                    machineCount++;
                }

                rowDataCache.Add(new RowCDFData
                {
                    name = name,
                    nameUI = name,
                    type = type,
                    isLocalMachine = false,
                    IsManuallyAdded = false,
                    AllowedToRemove = false
                }); ;
                KnownMachines.Add(name);
            }

            LvdaMachineCount = machineCount;

            AddCachedMachineCallback?.Invoke(rowDataCache);
        }

        /// <summary>
        /// Controllers are listed before VDAs, so a host that is both keeps the Controller type. If
        /// the snap-in fails to load, neither query runs and only the error is journaled.
        /// </summary>
        private void retrieveMachineListForDDC()
        {
            UploadContext.journal.AddMessage(GetType().Name, "Start to enumerate machine list for DDC.");

            using (Runspace RS = RunspaceFactory.CreateRunspace())
            {
                RS.Open();

                PSSnapInException e = AddPSSnapIn(RS);

                if (e == null)
                {
                    retrieveDDCListForDDC(RS);
                    retrieveVDAListForDDC(RS);
                }
                else
                {
                    UploadContext.journal.AddMessage(GetType().Name, "Error while enumerating machine list: {0}", e.Message);
                }

                RS.Close();
            }

            UploadContext.journal.AddMessage(GetType().Name, "End of enumerate machine list for DDC.");
        }

        /// <summary>
        /// A subclass can override how the broker snap-in is loaded; a non-null result stops the
        /// enumeration.
        /// </summary>
        public virtual PSSnapInException AddPSSnapIn(Runspace rs)
        {
            PSSnapInException e = null;

            rs.RunspaceConfiguration.AddPSSnapIn("Obrotro.Broker.Admin.V2", out e);
            Logging.Info("Obrotro.Broker.Admin.V2 imported, start to enumerate machines.");
            return e;
        }
        /// <summary>
        /// Turns each pipeline result into a dictionary keyed by the requested property names, with
        /// values lowercased and nulls kept as null. Each requested property must exist on every
        /// result object.
        /// </summary>
        private List<Dictionary<string, string>> invokePipe(Pipeline pipe, string[] propertyNames
            )
        {
            var results = pipe.Invoke();
            List <Dictionary<string, string>> query = new List<Dictionary<string, string>>();
            foreach (var result in results)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                foreach (string prop in propertyNames)
                {
                    row.Add(prop, result.Properties[prop].Value == null ? null : (result.Properties[prop].Value as string).ToLower());
                }
                query.Add(row);
            }
            return query;
        }
        
        /// <summary>
        /// The property lists passed here decide which keys the callers can read from each row.
        /// </summary>
        public virtual List<Dictionary<string, string>> InvokeDdcPipe(Pipeline pipe)
        {
            return invokePipe(pipe, new string[] { "DNSName" }
            );
        }

        public virtual List<Dictionary<string, string>> InvokeVdaPipe(Pipeline pipe)
        {
            return invokePipe(pipe, new string[] { "DNSName", "OSType" }
            );
        }
    }
}
