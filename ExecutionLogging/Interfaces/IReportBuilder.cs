/*
 * Declares the single report-writing operation: a ProcessReport goes in, a string comes out, and
 * scopes are optional.
 */
using System.Collections.Generic;

namespace ExecutionLogging.Interfaces
{
	internal interface IReportBuilder
	{
		string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, HashSet<string> mhlScopes = null);
	}
}
