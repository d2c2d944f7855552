namespace ScoutUtil.Utils.Schedule
{
	/// <summary>
	/// Upload schedule read from Get-ObrotroCallHomeSchedule: frequency, day of week (0 = Sunday), hour and minute.
	/// </summary>
	public class UploadSchedule
	{
		public ScheduleFrequency frequency;
		public int day;
		public int hour;
		public int minute;
	}
}
