/*
 * Starts a CDC diagnostic collection by driving the PowerShell script at CdcUtil.CdcScriptPath.
 * Execute validates the -config/-c file and the optional -p/-path folder, requires the script to
 * exist and refuses to start while the temp CDC config reports a running task. StartCDC then
 * rewrites the user's config, stores the enabled-tool count in CdcContext.CollectToolsCount and
 * deletes Constants.tempOutputFile. It runs the script once to validate the config and, only if
 * the output reports success, runs it again with -start against Constants.tempCdcConfigFile.
 * Script failures return the PSUtils error code, and exceptions map to ErrScript.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ScoutUtil.Utils
{
    public class StartCDCCommand : AbstractCommand
    {
        public StartCDCCommand(string name, Dictionary<string, string> options) : base(name, options)
        {
        }

        public string Config
        {
            get { return GetOptionValue("-config") ?? GetOptionValue("-c"); }
        }

        public string Path
        {
            get { return GetOptionValue("-p") ?? GetOptionValue("-path"); }
        }

        private bool ValidateConfigFile()
        {
            if (string.IsNullOrEmpty(Config))
            {
                Console.WriteLine("The config file must be assigned.");
                return false;
            }
            if (!File.Exists(Config))
            {
                Console.WriteLine("The config file was not found.");
                return false;
            }

            return true;
        }

        private bool ValidatePath()
        {
            if (string.IsNullOrEmpty(Path))
            {
                // A missing path is allowed here; StartCDC then keeps the config's LogsLocation.
                return true;
            }

            // A missing folder is created now, and a create failure prints its message and fails
            // validation; an existing folder is kept here but deleted later by
            // SubstituteLogPathInConfigFile.
            if (!Directory.Exists(Path))
            {
                try
                {
                    Directory.CreateDirectory(Path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }
            }
            return true;
        }

        public override bool ValidateOptions()
        {
            return (ValidateConfigFile() && ValidatePath());
        }

        private bool IsCdcTaskRunning()
        {
            // With no temp config file, no task is assumed. The Status comparison is ordinal and
            // case-sensitive, so only "Running" and "stopping" block; a missing Status key throws,
            // and Execute turns that into ErrScript.
            if (File.Exists(Constants.tempCdcConfigFile))
            {
                dynamic configData = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(Constants.tempCdcConfigFile));
                string sStatus = configData["Status"].ToString();

                if (String.Equals(sStatus, "Running") || String.Equals(sStatus, "stopping"))
                {
                    Console.WriteLine("A CDC task is already running. Please stop the task first before running another.");
                    return true;
                }

                return false;
            }
            return false;
        }

        private bool SubstituteLogPathInConfigFile(string configFile, string outputPath)
        {

            Dictionary<string, object> configData = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(configFile));
            // Counts keys starting with Collect whose value prints as true in any case; a JSON
            // true prints as "True", so {"CollectA": true, "CollectB": "false"} gives 1. The count
            // goes into the shared CdcContext.
            CdcContext.CollectToolsCount = configData.Count(item => item.Key.StartsWith("Collect") && item.Value.ToString().ToLower().Equals("true"));
            Console.WriteLine("Number of tools to collect: " + CdcContext.CollectToolsCount);

            if (CdcContext.CollectToolsCount == 0)
            {
                Console.WriteLine("No tools are configured to be collected for CDC.");
                return false;
            }

            // Both keys must exist, or the indexer throws KeyNotFoundException and Execute reports
            // ErrScript. Because this check comes after the count, a config whose only enabled
            // tool is CollectCDF still fails here.
            if (configData["CollectCDF"].ToString().ToLower().Equals("true") || configData["CollectReceiverLogs"].ToString().ToLower().Equals("true"))
            {
                Console.WriteLine("Collecting CDF or Receiver logs with CDC is not supported. Modify the file and try again.");
                return false;
            }
            
            // Once the config is read and checked, any existing output folder is deleted
            // recursively with all its contents; a config inside it is written back below.
            if (Directory.Exists(outputPath))
            {
                // Directory.Exists returns false for a null path, so without -p nothing is
                // deleted.
                Directory.Delete(outputPath, true);
            }

            // Without -p the config keeps its own LogsLocation.
            if (!string.IsNullOrEmpty(outputPath))
            {
                configData["LogsLocation"] = outputPath;
            }
            // The user's config file itself is overwritten with the indented, updated JSON, and
            // that same file is what validation receives next.
            string sUpdatedConfig = JsonConvert.SerializeObject(configData, Formatting.Indented);
            new FileInfo(configFile).Directory.Create();
            File.WriteAllText(configFile, sUpdatedConfig);

            return true;
        }

        private void ClearCdcTempFiles()
        {
            if (File.Exists(Constants.tempOutputFile))
            {
                File.Delete(Constants.tempOutputFile);
            }
        }

        private string GenerateCdcValidateConfigFileScript(string configFile)
        {
            // The config path is escaped because it sits inside double quotes in the script text.
            return string.Format("{0} -ConfigFilePath \"{1}\"", CdcUtil.CdcScriptPath, EscapeForPowerShell(configFile));
        }

        private string GenerateCdcCollectScriptAsConfigFile()
        {
            // The start run points at Constants.tempCdcConfigFile, the file that IsCdcTaskRunning
            // and StopCDCCommand read, not at the user's config.
            return string.Format("{0} -ConfigFilePath {1} -start", CdcUtil.CdcScriptPath, Constants.tempCdcConfigFile);
        }

        private int StartCDC(string configFile, string outputPath)
        {
            int iExitCode;
            ErrorCode objErrCode;

            // A false result covers both a config with no enabled tools and one with CDF or
            // receiver collection; each case has already printed its own reason.
            if (!SubstituteLogPathInConfigFile(configFile, outputPath))
            {
                Console.WriteLine("Invalid cdc config file, please check it.");
                return (int)ErrorCode.ErrInvalidConfig;
            }

            //clear temp cdc related files
            ClearCdcTempFiles();

            string strCommand = GenerateCdcValidateConfigFileScript(configFile);
            Console.WriteLine("Ready to validate the CDC config setting file on the local machine.");
            
            // A non-success code returns at once with the output printed; after a success code,
            // the outcome is decided by the output text.
            string strOutout = PSUtils.GetPSScriptOutput(strCommand, out objErrCode);
            iExitCode = (int)objErrCode;

            if (iExitCode != (int)ErrorCode.ErrSuccess)
            {
                Console.WriteLine(strOutout);
                return iExitCode;
            }

            // Matching is a case-insensitive substring search, so the phrase anywhere in the
            // validation output counts.
            if (strOutout.IndexOf("Status of config file is set to Success", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Console.WriteLine("The CDC config setting file is valid. CDC collection will begin.");
                strCommand = GenerateCdcCollectScriptAsConfigFile();
                strOutout = PSUtils.GetPSScriptOutput(strCommand, out objErrCode);
                iExitCode = (int)objErrCode;

                if (iExitCode != (int)ErrorCode.ErrSuccess)
                {
                    Console.WriteLine("CDC diagnostic collection failed to start.");
                    Console.WriteLine(strOutout);
                    return iExitCode;
                }

                Console.WriteLine(strOutout);

                // Even with a success code, a start run whose output lacks "start script ended"
                // returns ErrRemoveSession.
                if (strOutout.IndexOf("start script ended", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Console.WriteLine("CDC diagnostic collection started successfully.");
                    return (int)ErrorCode.ErrSuccess;
                }
                else
                {
                    Console.WriteLine("CDC diagnostic collection failed to start.");
                    return (int)ErrorCode.ErrRemoveSession;
                }
            }
            else
            {
                Console.WriteLine("The CDC config setting file is invalid, please check and modify it firstly before retry.");
                return (int)ErrorCode.ErrInvalidConfig;
            }
        }

        public override int Execute()
        {
            try
            {
                // ValidateOptions may already have created the -p folder by the time a later check
                // fails.
                if (!ValidateOptions())
                {
                    Console.WriteLine("Invalid parameter error, please check the command parameters.");
                    return (int)ErrorCode.ErrInvalidParameters;
                }

                if (!File.Exists(CdcUtil.CdcScriptPath))
                {
                    Console.WriteLine("The CDC script {0} is not existed. Please check it firstly.", CdcUtil.CdcScriptPath);
                    return (int)ErrorCode.ErrPathNotFound;
                }

                // This check runs after the script path check but before the config is read and
                // the output folder deleted.
                if(IsCdcTaskRunning())
                {
                    Console.WriteLine("There is already one CDC task running, please stop it firstly.");
                    return (int)ErrorCode.ErrCDCRunning;
                }

                return StartCDC(Config, Path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return (int)ErrorCode.ErrScript;
            }
        }
    }
}
