using System.Collections.Generic;
using ScoutUtil.Models;
using ScoutUtil.Utils;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// The CDC tools that CDC.ps1 can drive, each with its state on this machine (CdcUtil.CheckTool).
    /// One list for the process: the tool settings window edits it and the CDF trace page reads it.
    /// </summary>
    public class CdcToolManagementViewModel : BaseViewModel
    {
        private static CdcToolManagementViewModel instance;
        private static readonly object syncRoot = new object();

        public List<RowToolData> toolList { get; private set; }

        private CdcToolManagementViewModel()
        {
            toolList = new List<RowToolData>();
            foreach (string tool in new[] { "EventViewer", "Perfmon", "Netsh", "PSR", "WPR", "DebugView", "ProcMon", "ProcDump", "Wireshark" })
            {
                RowToolData row = new RowToolData { Tool = tool };
                CdcUtil.CheckTool(row);
                toolList.Add(row);
            }
        }

        public static CdcToolManagementViewModel Instance
        {
            get
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new CdcToolManagementViewModel();
                    }
                    return instance;
                }
            }
        }
    }
}
