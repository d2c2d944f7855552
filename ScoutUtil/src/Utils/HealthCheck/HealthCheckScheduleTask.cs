/*
 * Registers or removes the scheduled health check in Windows Task Scheduler. CreateInTaskScheduler
 * turns SchedueType, Hour and the repeat settings into one trigger and registers a task that runs
 * ExePath with CommandName as arguments. The task runs under the given account's password at the
 * highest run level, and the save callback is called only after registration succeeds. Both
 * methods catch every exception and record it in ErrorMessage and ErrorCode, so callers must check
 * those afterward.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.TaskScheduler;

namespace HealthCheck.Utils.Schedule
{
    /// <summary>
    /// When the scheduled health check runs: once, daily, or on the weekday flags (Sunday = 1 ... Saturday = 64).
    /// </summary>
    [Flags]
    public enum HealthCheckSchedueType
    {
        /// <summary>
        /// Once is zero, so it cannot be combined with weekday flags. Every value other than Once
        /// and Daily is handled as a set of weekdays.
        /// </summary>
        Once = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
        Daily = 128,
    }

    /// <summary>
    /// A Windows Task Scheduler task that runs "ExePath CommandName" at Hour:00. A failure is kept in
    /// ErrorMessage and ErrorCode (the HRESULT), not thrown.
    /// </summary>
    public class HealthCheckScheduleTask
    {
        public HealthCheckSchedueType SchedueType { get; set; }
        public int Hour { get; set; }
        public bool IsRepeatAfterEnabled { get; set; }
        public int RepeatAfter { get; set; }
        public string ExePath { get; set; }
        public string CommandName { get; set; }
        public string TaskName { get; set; }
        public string Description { get; set; }
        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }

        public void CreateInTaskScheduler(string userName, string password, System.Action saveSchedule)
        {
            try
            {
                using (var service = new TaskService())
                {
                    var definition = service.NewTask();
                    definition.RegistrationInfo.Description = Description;
                    definition.Principal.RunLevel = TaskRunLevel.Highest;
                    // Start is today at Hour:00, moved to tomorrow if that time has already
                    // passed: Hour 3 requested at 10:00 starts tomorrow at 03:00, while Hour 22
                    // starts today at 22:00.
                    var start = DateTime.Today.AddHours(Hour);
                    if (start < DateTime.Now) start = start.AddDays(1);
                    Trigger trigger;
                    // The weekday bits equal the library's DaysOfTheWeek values, so the cast keeps
                    // the chosen days: Monday | Friday = 34 gives a weekly trigger on both days.
                    if (SchedueType == HealthCheckSchedueType.Once)
                        trigger = new TimeTrigger(start);
                    else if (SchedueType == HealthCheckSchedueType.Daily)
                        trigger = new DailyTrigger { StartBoundary = start };
                    else
                        trigger = new WeeklyTrigger((DaysOfTheWeek)(short)SchedueType) { StartBoundary = start };
                    if (IsRepeatAfterEnabled)
                    {
                        // RepeatAfter counts hours, so 4 repeats the run every four hours after
                        // each start.
                        trigger.Repetition.Interval = TimeSpan.FromHours(RepeatAfter);
                    }
                    definition.Triggers.Add(trigger);
                    definition.Actions.Add(new ExecAction(ExePath, CommandName, null));
                    // CreateOrUpdate replaces any task with the same name. The password logon
                    // stores the credentials; if registration throws, for example on wrong
                    // credentials, the catch below records it.
                    service.RootFolder.RegisterTaskDefinition(TaskName, definition, TaskCreation.CreateOrUpdate, userName, password, TaskLogonType.Password);
                }
                // Skipped when registration throws, so the schedule is saved only once its task
                // exists.
                saveSchedule?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // A COMException supplies its ErrorCode; any other exception supplies its HResult.
                ErrorCode = (ex as COMException)?.ErrorCode ?? ex.HResult;
            }
        }

        public void DeleteInTaskScheduler()
        {
            try
            {
                using (var service = new TaskService())
                {
                    // With false, a missing task is not an error, so deleting twice leaves
                    // ErrorMessage untouched.
                    service.RootFolder.DeleteTask(TaskName, false);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                ErrorCode = ex.HResult;
            }
        }
    }
}
