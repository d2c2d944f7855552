/*
 * Formats upload schedules as user-facing sentences. The three message methods share Describe,
 * which picks the wording by frequency, and GetTimeOfDay and GetDayOfWeekEng supply the time and
 * day parts.
 */
using System;

namespace ScoutUtil.Utils.Schedule
{
    /// <summary>
    /// Texts of an upload schedule, and the values Set-ObrotroCallHomeSchedule takes
    /// (-DayOfWeek Monday, -TimeOfDay 03:00). day is the day of the week, 0 = Sunday.
    /// </summary>
    public static class ScheduleUtil
    {
        public static string GetTimeOfDay(int hour, int minute)
        {
            // Pads both parts to two digits: hour 3 and minute 5 give 03:05.
            return string.Format("{0:00}:{1:00}", hour, minute);
        }

        public static string GetDayOfWeekEng(int day)
        {
            // DayOfWeek names are fixed English identifiers whatever the culture: 1 gives Monday,
            // while a value outside 0 to 6 gives its number as text.
            return ((DayOfWeek)day).ToString();
        }

        public static string ScheduleMessageWillBe(ScheduleFrequency frequency, int day, int hour, int minute)
        {
            return "Uploads will be " + Describe(frequency, day, hour, minute) + ".";
        }

        public static string ScheduleMessageCurrentlyIs(ScheduleFrequency frequency, int day, int hour, int minute)
        {
            return "Uploads are currently " + Describe(frequency, day, hour, minute) + ".";
        }

        public static string ScheduleMessageAppliedIs(ScheduleFrequency frequency, int day, int hour, int minute)
        {
            return "Schedule applied: uploads are " + Describe(frequency, day, hour, minute) + ".";
        }

        private static string Describe(ScheduleFrequency frequency, int day, int hour, int minute)
        {
            switch (frequency)
            {
                case ScheduleFrequency.Daily:
                    // The day argument is ignored for daily schedules.
                    return "daily at " + GetTimeOfDay(hour, minute);
                case ScheduleFrequency.Weekly:
                    // Weekly, day 1, 3:00 gives "weekly on Monday at 03:00", so
                    // ScheduleMessageWillBe returns "Uploads will be weekly on Monday at 03:00.".
                    return "weekly on " + GetDayOfWeekEng(day) + " at " + GetTimeOfDay(hour, minute);
                default:
                    // Any other frequency reads as off.
                    return "off";
            }
        }
    }
}
