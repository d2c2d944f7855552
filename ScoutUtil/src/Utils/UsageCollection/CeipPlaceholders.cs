namespace ScoutUtil.Utils.UsageCollection
{
	/// <summary>
	/// Members have no explicit values, so METRIC is 0 and PROPERTY is 1.
	/// </summary>
	public enum PropertyType
	{
		METRIC,
		PROPERTY
	}

	#region CeipCollector

	public interface ICeipCollector
	{
		//logs the sent CEIP string
		bool TrackCeipEvent(string eventCategory, string eventAction,
			string eventLabel = null, string eventValue = null, string customKeyValPairSepByAmp = null);

		//stuff to do when application flows are closed
		bool Close();
	}
	#endregion CeipCollector
}
