/*
 * Runs the module's cmdlets through PowerShellRun, where each call returns ExitCode, Output and
 * Errors for one powershell command line. A machine from NewMachine can be passed to several runs
 * so that they share settings. Its registry keys are folders under registry/ that hold values.xml
 * files. Values pulls named fields out of the cmdlets' list-formatted output so that assertions
 * can compare them in order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TelemetryModule.Commands.Tests
{
    /// <summary>
    /// The module's cmdlets as the engine runs them: powershell.exe -Command "..." on a fresh machine.
    /// </summary>
    public class TelemetryModuleCommandsTests
    {
        /// <summary>
        /// The name goes into the pattern unescaped. It matches each line of the form name, spaces,
        /// colon, value, and drops a trailing \r. Matches are returned in output order, so
        /// "IsEnabled : True" gives "True" and three Get calls give three values.
        /// </summary>
        private static string[] Values(string output, string name)
        {
            return Regex.Matches(output, "^" + name + @"\s+: (.*?)\r?$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void ScheduleSetOnFreshMachineThenGetShowsItAndNextUploadAWeekOn()
        {
            // Today's weekday at 00:00 has already passed, so the next upload is seven days on.
            string today = DateTime.Today.DayOfWeek.ToString();
            // No machine is passed, so the set and the get run together on a fresh machine.
            var run = PowerShellRun.Run($"Set-ObrotroCallHomeSchedule -UploadFrequency Weekly -DayOfWeek {today} -TimeOfDay 00:00; Get-ObrotroCallHomeSchedule");

            Assert.True(run.ExitCode == 0, run.Errors);
            Assert.Equal(new[] { "Weekly" }, Values(run.Output, "UploadFrequency"));
            Assert.Equal(new[] { today }, Values(run.Output, "DayOfWeek"));
            Assert.Equal(new[] { "00:00:00" }, Values(run.Output, "StartTime"));
            // Parsing uses the current culture, so the NextUpload text is expected in that
            // culture's date format.
            Assert.Equal(DateTime.Today.AddDays(7), DateTime.Parse(Values(run.Output, "NextUpload").Single(), CultureInfo.CurrentCulture));
        }

        [Fact]
        public void RefusedAppendHeadersIsNotStoredAndTheNextUploadMakesItsPackage()
        {
            string machine = PowerShellRun.NewMachine();
            string zip = Path.Combine(machine, "pkg.zip");

            // Both runs use the same machine. The upload must still succeed after the refused set,
            // which shows that nothing from the bad header was kept.
            var set = PowerShellRun.Run("Set-ObrotroCallHomeSchedule -AppendHeaders 'Site=Lab1'", machine);
            var upload = PowerShellRun.Run($"Start-ObrotroCallHomeUpload -OutputPath '{zip}'", machine);

            Assert.Equal(1, set.ExitCode);
            Assert.Contains("The AppendHeaders is not in a valid format", set.Errors);
            Assert.True(upload.ExitCode == 0, upload.Errors);
            Assert.True(File.Exists(zip));
            // Only this test deletes the machine it created.
            Directory.Delete(machine, true);
        }

        [Fact]
        public void EnableDisableAndGetCallHomeAgree()
        {
            // A fresh machine: the token key does not exist yet.
            string machine = PowerShellRun.NewMachine();
            // The Enable cmdlet writes the upload token into values.xml in this key folder.
            string tokens = Path.Combine(machine, "registry/LocalMachine/software/obrotro/telemetry/tokens");

            var run = PowerShellRun.Run("Get-ObrotroCallHome; Enable-ObrotroCallHome -UploadToken \"t0ken\" -Confirm:$false; Get-ObrotroCallHome; Disable-ObrotroCallHome; Get-ObrotroCallHome", machine);

            Assert.True(run.ExitCode == 0, run.Errors);
            // The three Get calls give IsEnabled before Enable, after Enable and after Disable, in
            // that order.
            Assert.Equal(new[] { "False", "True", "False" }, Values(run.Output, "IsEnabled"));
            // The token is still in the file after Disable.
            Assert.Contains("t0ken", File.ReadAllText(Path.Combine(tokens, "values.xml")));
        }

        [Fact]
        public void StartTraceCreatesSessionThatLogmanLists()
        {
            string machine = PowerShellRun.NewMachine();
            string ctl = Path.Combine(machine, "Providers.ctl");
            // The comment line is skipped. The second provider is written in comma-separated,
            // uppercase form and must come out lowercase and hyphenated inside braces.
            File.WriteAllLines(ctl, new[] { "# providers", "0a1b2c3d-0000-1111-2222-333344445555  ModuleA", "0A1B2C3D,0000,1111,2222,666677778888 ModuleB" });
            string etl = Path.Combine(machine, "t.etl");
            // Without -Guids, t2 takes the providers of the ICA Client's .ctl in its InstallFolder (HKLM).
            string ica = Directory.CreateDirectory(Path.Combine(machine, "ica")).FullName;
            File.WriteAllText(Path.Combine(ica, "IcaClientTraceProviders.ctl"), "0a1b2c3d-0000-1111-2222-abcdefabcdef  IcaModule");
            string icaKey = Directory.CreateDirectory(Path.Combine(machine, "registry/LocalMachine/software/obrotro/install/ica client")).FullName;
            File.WriteAllText(Path.Combine(icaKey, "values.xml"), "<values><value name=\"InstallFolder\" type=\"string\">" + ica + "</value></values>");
            // A tracing component with neither a GUID nor an AOT value is passed over.
            string component = Directory.CreateDirectory(Path.Combine(machine, "registry/LocalMachine/system/currentcontrolset/control/obrotro/tracing/modules/noguid")).FullName;
            File.WriteAllText(Path.Combine(component, "values.xml"), "<values><value name=\"Level\" type=\"string\">4</value></values>");

            // One script starts t1 with explicit providers, t2 with none and t3 under -WhatIf, and
            // queries logman between the starts.
            var run = PowerShellRun.Run($"Start-ObrotroTrace -Name t1 -Guids '{ctl}' -Level 4 -Max 10 -Output '{etl}'; logman query -n Scout_t1 -ets; logman -ets; Start-ObrotroTrace -Name t2; logman query -n Scout_t2 -ets; Start-ObrotroTrace -Name t3 -Guids '{ctl}' -WhatIf; logman -ets", machine);

            Assert.True(run.ExitCode == 0, run.Errors);
            Assert.Contains("The tracing session has started successfully.", run.Output);
            Assert.Contains("Output Location:      " + etl, run.Output);
            Assert.Contains("{0a1b2c3d-0000-1111-2222-333344445555}  0xfffffff 4", run.Output);
            Assert.Contains("{0a1b2c3d-0000-1111-2222-666677778888}  0xfffffff 4", run.Output);
            Assert.Matches(new Regex(@"^Scout_t1\s+Trace\s+Running", RegexOptions.Multiline), run.Output);
            // t2 was started without -Level, and its provider is expected at level 16 instead of
            // the 4 given to t1.
            Assert.Contains("{0a1b2c3d-0000-1111-2222-abcdefabcdef}  0xfffffff 16", run.Output);
            Assert.Contains("What if: Performing the operation \"Start trace session\" on target \"t3\".", run.Output);
            // -WhatIf only prints the message, so no Scout_t3 session appears in the final
            // listing.
            Assert.DoesNotContain("Scout_t3", run.Output);
        }
    }
}
