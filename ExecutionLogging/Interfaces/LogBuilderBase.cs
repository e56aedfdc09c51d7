/*
 * Abstract base for report builders that fixes per-report context once in the constructor and
 * leaves WriteReport to subclasses. The constructor copies workflow settings (checkpointing, hash
 * type, legacy checksums) from the source node, and labels and storage from the nodes. It also
 * composes VersionInfo from application settings. BuildFileName turns a title plus the current
 * local time and both labels into a file name that is safe to use.
 */
using BrateNix;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using LongPath;
using Resources.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Utilities.Enums;
using Utilities.Formatting;

namespace ExecutionLogging.Interfaces
{
	internal abstract class LogBuilderBase : IReportBuilder
	{
		protected static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		protected string m_SourceLabel;
		protected string m_DestinationLabel;
		protected LicenseState m_LicenseState;
		protected HedgeMode m_HedgeMode;
		protected bool m_CheckpointEnabled;
		protected CheckpointMode m_CheckpointMode;
		protected HashTypeEnum m_HashType;
		protected List<HashTypeEnum> m_LegacyChecksums;
		protected IStorage m_Storage;

		public string VersionInfo { get; private set; }

		/// <summary>
		/// Reads sourceNode.WorkFlow several times, so the source node and its workflow must be
		/// non-null.
		/// </summary>
		public LogBuilderBase(LicenseState licenseState, HedgeMode hedgeMode, SourceNode sourceNode, DestinationNode destinationNode)
		{
			m_LicenseState = licenseState;
			m_HedgeMode = hedgeMode;
			m_CheckpointEnabled = sourceNode.WorkFlow.CheckpointEnabled;
			m_CheckpointMode = sourceNode.WorkFlow.CheckpointMode;
			m_HashType = sourceNode.WorkFlow.HashType;
			m_LegacyChecksums = sourceNode.WorkFlow.LegacyChecksums;

			m_SourceLabel = sourceNode.DisplayLabel;
			m_DestinationLabel = destinationNode.CalculatedLabel;
			m_Storage = destinationNode.Storage;

			StringBuilder sb = new StringBuilder();

			string applicationName = SettingProvider.Instance.LicenseType == LicenseType.Pro ? SettingProvider.Instance.AppNamePro : SettingProvider.Instance.AppName;
			Version appVersion = SettingProvider.Instance.ApplicationVersion;
			sb.Append(applicationName + " " + VersionFormatting.ToFriendlyString(appVersion, enablePatchNumber: false));
			// The release type is appended only when it differs from V.
			if (SettingProvider.Instance.AppReleaseType != ReleaseTypeEnum.V)
				sb.Append(" " + SettingProvider.Instance.AppReleaseType.ToString());
			// The result has the form name, version, optional release type, revision in
			// parentheses, then " - " with the OS description and build in parentheses.
			sb.Append(string.Format(" ({0})", appVersion.Revision));
			sb.Append(string.Format(" - {0} ({1})", SettingProvider.Instance.OSVersion.GetEnumDescription(), SettingProvider.Instance.OSVersionBuild));

			VersionInfo = sb.ToString();
		}

		public virtual string BuildFileName(string title, string fileExtension)
		{
			StringBuilder sb = new StringBuilder(title);
			DateTime now = DateTime.Now;
			// The title is followed directly by the date with no separator. Month, day, minute and
			// second pass through EnsureTwoDigits, but year and hour do not.
			sb.Append(string.Format("{0}-{1}-{2}", now.Year, now.Month.EnsureTwoDigits(), now.Day.EnsureTwoDigits()));
			sb.Append(" at ");
			sb.Append(string.Format("{0}.{1}.{2}", now.Hour, now.Minute.EnsureTwoDigits(), now.Second.EnsureTwoDigits()));
			sb.Append(" - " + m_SourceLabel);
			sb.Append(" - " + m_DestinationLabel);

			// Invalid characters are stripped after the labels are appended, so a label containing
			// such characters is cleaned too. The extension is added later and is never stripped.
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				sb.Replace(c.ToString(), string.Empty);
			}

			// With ForceUnderscores on, each run of non-alphanumeric characters becomes one
			// underscore. For example, "Report 2-3 at 9.05" becomes "Report_2_3_at_9_05". The
			// extension is appended after the replacement, so its dot survives.
			if (SettingProvider.Instance.GetSetting("ForceUnderscores").GetValue<bool>())
			{
				Regex rgx = new Regex("[^a-zA-Z0-9]+");
				return rgx.Replace(sb.ToString(), "_") + fileExtension;
			}
			else
			{
				sb.Append(fileExtension);
			}
			return sb.ToString();
		}

		public abstract string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, HashSet<string> mhlScopes = null);
	}
}
