/*
 * Stops a running CDC collection. Execute requires the CDC script to exist, then polls the start
 * script's log until it shows completion or the poll limit passes. Finally it runs the script with
 * -stop, prints the output and returns the PSUtils error code. Any exception, such as a missing
 * temp CDC config, returns ErrScript without running -stop.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ScoutUtil.Utils
{
    public class StopCDCCommand : AbstractCommand
    {
        public StopCDCCommand(string name, Dictionary<string, string> options) : base(name, options)
        {
        }

        private int StopCDC()
        {
            ErrorCode objErrCode; 
            // The stop run passes only the -stop switch and no config path.
            string strCommand = string.Format("{0} -stop", CdcUtil.CdcScriptPath);
            Console.WriteLine(PSUtils.GetPSScriptOutput(strCommand, out objErrCode));
            
            return (int)objErrCode;
        }

        private bool CheckStartComplete()
        {
            string sStartScriptLogContent = null;

            // The log folder comes from LogsLocation in the temp CDC config; a missing file or key
            // throws out through Execute.
            dynamic configData = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(Constants.tempCdcConfigFile));
            string sCDCDirPath = configData["LogsLocation"].ToString();
            string sStartScriptLog = Path.Combine(sCDCDirPath, "StartScriptLog.txt");
            if (!File.Exists(sStartScriptLog))
            {
                Console.WriteLine("Start script has not completed.");
                return false;
            }

            // FileShare.ReadWrite lets the log be read while the start script may still have it
            // open for writing.
            using (var fs = File.Open(sStartScriptLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                // Either marker, matched case-insensitively, counts as completion: a PowerShell
                // transcript end line or the start script's own end line.
                sStartScriptLogContent = sr.ReadToEnd();
            }
            // Got to the end.
            if (sStartScriptLogContent.ToLower().Contains("windows powershell transcript end") || sStartScriptLogContent.ToLower().Contains("start script ended"))
            {
                Console.WriteLine("Start script completed.");
                return true;
            }
            else
            {
                Console.WriteLine("Start script not completed.");
                return false;
            }
        }

        /// <summary>
        ///  Wait for the CDC start to complete. If timeout then we raise warning and
        ///  just gonna let it run. Log a failure message.
        /// </summary>
        private void WaitForStartComplete()
        {
            //there is time for cdc should be start and finish config file preparation 
            int n = 0;
            // Each poll sleeps 5 seconds, and the loop exits once n exceeds 6, so the wait is about
            // 35 seconds plus read time.
            int maxPolls = 6;
            while (!CheckStartComplete())
            {
                Console.WriteLine("CheckStartStatus() - Sleep for 5 seconds.");
                System.Threading.Thread.Sleep(5000);
                n = n + 1;

                // CheckStartComplete runs at most seven times with seven sleeps, and a timeout
                // only breaks the loop; Execute still goes on to stop the collection.
                if (n > maxPolls)
                {
                    Console.WriteLine("CheckStartScriptStatus() - Start script timed out after 1 minute.");
                    break;
                }
            }
        }
        
        public override int Execute()
        {
            try
            {
                if (!File.Exists(CdcUtil.CdcScriptPath))
                {
                    Console.WriteLine("The CDC script {0} is not existed. Please check it firstly.", CdcUtil.CdcScriptPath);
                    return (int)ErrorCode.ErrPathNotFound;
                }

                WaitForStartComplete();

                return StopCDC();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return (int)ErrorCode.ErrScript;
            }
        }
    }
}
