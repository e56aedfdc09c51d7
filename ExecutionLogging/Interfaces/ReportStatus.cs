/*
 * Lists the final report outcomes, each with a display description; SUCCESS_LIMITED displays as
 * "Stopped".
 */
using System.ComponentModel;

namespace ExecutionLogging.Interfaces
{
	internal enum ReportStatus
	{
		[Description("Success")]
		SUCCESS = 0,
		[Description("Completed with warnings")]
		WARNINGS = 1,
		[Description("Failed")]
		FAILED = 2,
		[Description("Canceled")]
		CANCELED = 3,
		[Description("Stopped")]
		SUCCESS_LIMITED = 4,
	}
}
