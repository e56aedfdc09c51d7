/*
 * Holds the settings of a copy workflow: naming patterns, hash choice, review collections, filter
 * rules and several string lists, plus flags read elsewhere. The constructor fills a default
 * blacklist of 15 folder names, 3 file names and 2 name prefixes, and leaves IconikParameters,
 * IconikSidecarExtensions and IconikSidecarDestinations empty rather than null. DeepCopy starts
 * from a shallow clone and then replaces the strings, arrays and review collections with copies.
 * The computed properties at the end test the rename, folder and label patterns for variable names
 * supplied by SettingProvider.Instance.
 */
using System.Collections.Generic;
using BrateNix;
using IBusinessLogic.Entities.BlackWhiteList;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Review;
using Resources.Types;
using static Utilities.StringExtensions.StringHelper;

namespace IBusinessLogic.Entities.WorkFlow
{
    public class WorkFlowCopy : IWorkFlow
    {
        #region Properties

        /// <summary>
        /// A read-only list built by the constructor; DeepCopy keeps the same instance.
        /// </summary>
        public IReadOnlyList<IBlackList> BlackListFilter;

        public string Name;

        public string Description;

        public string RenamePattern;

        public string FolderFormat;

        public string LabelPattern;

        public string[] SanatizePatterns;

        public HashTypeEnum HashType { get; set; }

        /// <summary>
        /// Starts as an empty list. DeepCopy keeps the same list instance, so adding to a copy's
        /// LegacyChecksums also changes the original's.
        /// </summary>
        public List<HashTypeEnum> LegacyChecksums { get; set; }

        public bool CreateMHLSidecars { get; set; }

        public IgnoreFoldersType IgnoreFoldersType;

        public FileFilterType FileFilterType;

        public string[] IconikParameters;

        public string[] IconikSidecarExtensions;

        public string[] IconikSidecarDestinations;

        public IFilterRule[] FilterRules;

        public ReviewCollection SourceReview;

        public ReviewCollection ClipReview;

        /// <summary>
        /// DeepCopy only shallow-clones this, so the outer dictionary is shared between the copy
        /// and the original.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> ClipReviewValues;

        public string Incrementer;

        public bool CheckpointEnabled { get; set; }

        public CheckpointMode CheckpointMode { get; set; }

        public bool DestinationLogAndMhlEnabled { get; set; }

        public MHLType MHLType { get; set; }

        public bool Pro { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// new copy workflow
        /// </summary>
        public WorkFlowCopy()
        {
            // Only LegacyChecksums, the blacklist, HashType and the three Iconik arrays get values
            // here. Every other reference field starts null, and DeepCopy's null checks then leave
            // those arrays and review collections null in the copy.
            LegacyChecksums = new List<HashTypeEnum>();

            // configure the black list
            BlackListFilter = new List<IBlackList>
            {
                new FolderName("$RECYCLE.BIN"),
                new FolderName("System Volume Information"),
                new FolderName("HedgeEnabled"),
                new FolderName("."),
                new FolderName(".."),
                new FolderName(".DS_Store"),
                new FolderName(".Trashes"),
                new FolderName(".Spotlight-V100"),
                new FolderName(".fseventsd"),
                new FolderName(".MobileBackups"),
                new FolderName(".DocumentRevisions-V100"),
                new FolderName(".TemporaryItems"),
                new FolderName(".}}CP-POOL{{"),
                new FolderName(".afpDeleted"),
                new FolderName("Backups.backupdb"),
                new FileName(".DS_Store"),
                new FileName(".hedge-enabled"),
                new FileName(".file"),
                new WildCardStart("._"),
                new WildCardStart(".dat.nosync"),
            };

            HashType = HashTypeEnum.NONE;
            // These start as empty arrays, not null, so by default DeepCopy gives the copy its own
            // new array.
            IconikParameters = new string[0];
            IconikSidecarExtensions = new string[0];
            IconikSidecarDestinations = new string[0];
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Does not create  a real deep copy! Items of such a list are not cloned for new objects!
        /// Some items are also dropped!
        /// </summary>
        /// <returns></returns>
        public WorkFlowCopy DeepCopy()
        {
            // MemberwiseClone copies every field by value. Value types and enums end up
            // independent, while BlackListFilter, LegacyChecksums and ClipReviewValues stay shared
            // with this object because they are not replaced below.
            WorkFlowCopy result = (WorkFlowCopy) MemberwiseClone();
            result.Name = SafeStringCopy(Name);
            result.Description = SafeStringCopy(Description);
            result.RenamePattern = SafeStringCopy(RenamePattern);
            result.FolderFormat = SafeStringCopy(FolderFormat);
            result.Incrementer = SafeStringCopy(Incrementer);
            result.LabelPattern = SafeStringCopy(LabelPattern);

            if (IconikParameters != null)
            {
                // The new array has the same length, and each element goes through SafeStringCopy.
                // When the source array is null, the clone's field is already null.
                result.IconikParameters = new string[IconikParameters.Length];

                for (var i = 0; i < IconikParameters.Length; i++)
                {
                    result.IconikParameters[i] = SafeStringCopy(IconikParameters[i]);
                }
            }

            if (FilterRules != null)
            {
                result.FilterRules = new IFilterRule[FilterRules.Length];

                for (var i = 0; i < FilterRules.Length; i++)
                {
                    // Each rule makes its own copy; a null entry stays null.
                    result.FilterRules[i] = FilterRules[i]?.DeepCopy();
                }
            }

            if (SourceReview != null)
            {
                // ReviewCollection.DeepCopy builds a new field list, so review values edited on
                // the copy leave this workflow's collections unchanged.
                result.SourceReview = SourceReview.DeepCopy();
            }
            if (ClipReview != null)
            {
                result.ClipReview = ClipReview.DeepCopy();
            }

            // SanatizePatterns and the two sidecar arrays below are copied the same way as
            // IconikParameters.
            if (SanatizePatterns != null)
            {
                result.SanatizePatterns = new string[SanatizePatterns.Length];

                for (var i = 0; i < SanatizePatterns.Length; i++)
                {
                    result.SanatizePatterns[i] = SafeStringCopy(SanatizePatterns[i]);
                }
            }

            if (IconikSidecarExtensions != null)
            {
                result.IconikSidecarExtensions = new string[IconikSidecarExtensions.Length];

                for (var i = 0; i < IconikSidecarExtensions.Length; i++)
                {
                    result.IconikSidecarExtensions[i] = SafeStringCopy(IconikSidecarExtensions[i]);
                }
            }

            if (IconikSidecarDestinations != null)
            {
                result.IconikSidecarDestinations =
                    new string[IconikSidecarDestinations.Length];

                for (var i = 0; i < IconikSidecarDestinations.Length; i++)
                {
                    result.IconikSidecarDestinations[i] =
                        SafeStringCopy(IconikSidecarDestinations[i]);
                }
            }

            return result;
        }

        #endregion // Public Methods


        #region RenamingPatternSettings

        /// <summary>
        /// A null or empty array counts as no filter.
        /// </summary>
        public bool FileFilterIsUsed => FilterRules != null && FilterRules.Length > 0;

        /// <summary>
        /// True when RenamePattern is anything other than SettingProvider.Instance.VAR_FILENAME,
        /// compared ignoring case. RenamePattern must be non-null, or Equals throws
        /// NullReferenceException.
        /// </summary>
        public bool RenamingIsUsed =>
            !RenamePattern.Equals(SettingProvider.Instance.VAR_FILENAME,
                System.StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Applies the same test to FolderFormat against VAR_SOURCENAME, with the same non-null
        /// requirement.
        /// </summary>
        public bool FolderFormatIsUsed =>
            !FolderFormat.Equals(SettingProvider.Instance.VAR_SOURCENAME,
                System.StringComparison.InvariantCultureIgnoreCase);

        public bool LabelPatternIsUsed => !string.IsNullOrEmpty(LabelPattern);

        /// <summary>
        /// Short-circuits to false when LabelPattern is null or empty. Otherwise it is true if any
        /// variable that WorkFlowHelper.GetVariablesFromPattern finds in LabelPattern appears in
        /// FolderFormat or RenamePattern.
        /// </summary>
        public bool LabelPatternVariablesUsedInRenamePatternOrFolderFormat =>
            LabelPatternIsUsed && (FolderFormat.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                                      WorkFlowHelper.GetVariablesFromPattern(LabelPattern)) ||
                                  RenamePattern.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                                      WorkFlowHelper.GetVariablesFromPattern(LabelPattern)));

        /// <summary>
        /// Tests for VAR_FILENAME through ContainsAny, rather than the whole-pattern equality that
        /// RenamingIsUsed uses.
        /// </summary>
        public bool OriginalFileNameInRenamePattern =>
            RenamePattern.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                SettingProvider.Instance.VAR_FILENAME);

        /// <summary>
        /// Checks all three patterns for VAR_SOURCECOUNTER, while FileCounterIsUsed below checks
        /// only RenamePattern and FolderFormat for VAR_FILECOUNTER.
        /// </summary>
        public bool IncrementerIsUsed => FolderFormat.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                                             SettingProvider.Instance.VAR_SOURCECOUNTER) ||
                                         RenamePattern.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                                             SettingProvider.Instance.VAR_SOURCECOUNTER) ||
                                         LabelPattern.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                                             SettingProvider.Instance.VAR_SOURCECOUNTER);

        public bool FileCounterIsUsed => RenamePattern.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                                             SettingProvider.Instance.VAR_FILECOUNTER) ||
                                         FolderFormat.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                                             SettingProvider.Instance.VAR_FILECOUNTER);

        /// <summary>
        /// Checks only FolderFormat, against the extension variable and seven file date and time
        /// parts: four-digit year, two-digit year, month, day, hour, minute and second.
        /// </summary>
        public bool SortIntoFoldersIsUsed =>
            FolderFormat.ContainsAny(System.StringComparison.InvariantCultureIgnoreCase,
                new[]
                {
                    SettingProvider.Instance.VAR_FILE_EXTENSION,
                    SettingProvider.Instance.VAR_FILE_YEAR4,
                    SettingProvider.Instance.VAR_FILE_YEAR2,
                    SettingProvider.Instance.VAR_FILE_MONTH,
                    SettingProvider.Instance.VAR_FILE_DAY,
                    SettingProvider.Instance.VAR_FILE_HOUR,
                    SettingProvider.Instance.VAR_FILE_MINUTE,
                    SettingProvider.Instance.VAR_FILE_SECOND,
                });

        #endregion // RenamingPatternSettings
    }
}
