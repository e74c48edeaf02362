namespace Phd
{
	/// <summary>
	/// The steps of status reporting, in the order PhaHostedService.ResendHostStatusToGateways
	/// raises them: STARTED, then per gateway RESOLVING_GW … UPDATING_GW, then COMPLETE.
	/// </summary>
	public enum ReportingModuleEventCode
	{
		REPORTING_PROGRESS_STARTED,
		REPORTING_PROGRESS_COMPLETE,
		REPORTING_PROGRESS_RESOLVING_GW,
		REPORTING_PROGRESS_RESOLVING_FINISHED,
		REPORTING_PROGRESS_CONNECTING_GW,
		REPORTING_PROGRESS_CONNECTING_FINISHED,
		REPORTING_PROGRESS_UPDATING_GW
	}

	/// <summary>
	/// One status reporting step as kept for LastStatusReportingProgress.
	/// </summary>
	public class StatusReportingMessage
	{
		public int EventCode { get; set; }
		public string Info { get; set; }
	}
}
