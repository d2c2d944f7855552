/*
 * Schedule frequencies; Weekly is 0, the default, and Off comes last.
 */
namespace ScoutUtil.Utils.Schedule
{
	public enum ScheduleFrequency
	{
		Weekly,
		Daily,
		Off
	}
}
