/*
 * Two usage-event collectors share one payload builder. NullCeipProvider encodes each event as a
 * measurement-protocol form string and only logs it. CeipGAProvider posts the same string when a
 * collect address is configured and falls back to logging when it is not. The Terminal classes
 * describe the shape of a result json that usage collection reads.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using ScoutUtil.Utils.Common;

namespace ScoutUtil.Utils.UsageCollection
{
	/// <summary>
	/// Logs each CEIP event and sends nothing.
	/// </summary>
	public class NullCeipProvider : ICeipCollector
	{
		/// <summary>
		/// Set once per instance and sent with every event; a null value is sent as empty.
		/// </summary>
		protected readonly string trackId, appName, appVersion, clientId;

		public NullCeipProvider(string trackId, string appName, string appVersion, string clientId)
		{
			this.trackId = trackId;
			this.appName = appName;
			this.appVersion = appVersion;
			this.clientId = clientId;
		}

		protected string Payload(string eventCategory, string eventAction, string eventLabel, string eventValue, string customKeyValPairSepByAmp)
		{
			// Each field is percent-encoded, so an & or = inside a value cannot break the form:
			// category Upload and action Start end the string with &ec=Upload&ea=Start.
			string payload = "v=1&t=event&tid=" + Uri.EscapeDataString(trackId ?? "") + "&cid=" + Uri.EscapeDataString(clientId ?? "")
				+ "&an=" + Uri.EscapeDataString(appName ?? "") + "&av=" + Uri.EscapeDataString(appVersion ?? "")
				+ "&ec=" + Uri.EscapeDataString(eventCategory ?? "") + "&ea=" + Uri.EscapeDataString(eventAction ?? "");
			// Label and value are added only when non-empty, so they are left out rather than sent
			// blank.
			if (!string.IsNullOrEmpty(eventLabel)) payload += "&el=" + Uri.EscapeDataString(eventLabel);
			if (!string.IsNullOrEmpty(eventValue)) payload += "&ev=" + Uri.EscapeDataString(eventValue);
			// The custom pairs are appended as given, so the caller must encode their values.
			if (!string.IsNullOrEmpty(customKeyValPairSepByAmp)) payload += "&" + customKeyValPairSepByAmp;
			return payload;
		}

		public virtual bool TrackCeipEvent(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null, string customKeyValPairSepByAmp = null)
		{
			Logging.Debug("CEIP event: " + Payload(eventCategory, eventAction, eventLabel, eventValue, customKeyValPairSepByAmp));
			// Always reports success, since nothing is sent.
			return true;
		}

		public virtual bool Close()
		{
			return true;
		}
	}

	/// <summary>
	/// Posts each CEIP event as a measurement-protocol hit to the collect address set under the
	/// "gaCollectURL" key of AppConfig.
	/// </summary>
	public class CeipGAProvider : NullCeipProvider
	{
		public const string gaCollectURLKey = "gaCollectURL";
		private readonly HttpClient client = new HttpClient();

		public CeipGAProvider(string trackId, string appName, string appVersion, string clientId) : base(trackId, appName, appVersion, clientId)
		{
		}

		public override bool TrackCeipEvent(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null, string customKeyValPairSepByAmp = null)
		{
			// The address is looked up on every event, so a changed setting applies from the next
			// call.
			string url = AppConfig.getValue(gaCollectURLKey);
			// Without an address the event is only logged and counts as success.
			if (string.IsNullOrEmpty(url)) return base.TrackCeipEvent(eventCategory, eventAction, eventLabel, eventValue, customKeyValPairSepByAmp);
			try
			{
				var content = new StringContent(Payload(eventCategory, eventAction, eventLabel, eventValue, customKeyValPairSepByAmp));
				// Blocks the calling thread until the post completes. Success means a 2xx status;
				// any exception, including one from a client already disposed by Close, returns
				// false.
				return client.PostAsync(url, content).Result.IsSuccessStatusCode;
			}
			catch (Exception ex)
			{
				Logging.Error("CEIP upload failed: " + ex.Message);
				return false;
			}
		}

		public override bool Close()
		{
			// After this, further posts throw inside TrackCeipEvent and return false.
			client.Dispose();
			return true;
		}
	}

	/// <summary>
	/// The parts of a health check terminal result json that usage collection reads.
	/// </summary>
	public class TerminalResult
	{
		public List<TerminalMachineReport> MachineReports { get; set; }
	}

	public class TerminalMachineReport
	{
		public List<TerminalAlert> Alerts { get; set; }
	}

	public class TerminalAlert
	{
		public string IssueKey { get; set; }
		public List<string> CheckNames { get; set; }
	}
}
