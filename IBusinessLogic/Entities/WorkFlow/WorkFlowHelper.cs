/*
 * Turns a copy workflow's label, rename and folder patterns into concrete strings and keeps its
 * review forms in step with those patterns. A pattern is first normalised by CleanupPattern.
 * Values entered in the source review are substituted next, then the fixed variables: source name,
 * counter, and date and time parts, some of which can be recovered from a custom label through a
 * regex built from the label pattern. Forbidden characters and repeated separators are handled
 * last. AddVariablesToSourceReview builds the source review from the pattern tokens, presets are
 * mapped to and from workflows, and every variable token comes from the shared setting provider
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Utilities.Collection;
using Utilities.Formatting;
using Utilities.StringExtensions;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Preset;
using IBusinessLogic.Entities.Review;
using Localization;
using Resources.Types;
using Path = LongPath.Path;

namespace IBusinessLogic.Entities.WorkFlow
{
    /// <summary>
    /// Every member is static. Apart from their arguments, the members read state only from the
    /// setting provider singleton (tokens and stored settings) and from localized header strings.
    /// </summary>
    public static class WorkFlowHelper
    {
        /// <summary>
        /// Determines whether the given <paramref name="workFlow"/> requires input
        /// </summary>
        public static bool RequiresInput(this WorkFlowCopy workFlow)
        {
            // A null review never needs input. A review flagged AlwaysShow needs input even when
            // it has no fields; otherwise the decision is left to ReviewHelper.RequireInput on the
            // fields.
            return workFlow.SourceReview != null && (workFlow.SourceReview.AlwaysShow || ReviewHelper.RequireInput(workFlow.SourceReview.Fields));
        }

        /// <summary>
        /// Adds the <paramref name="workFlow"/>'s label pattern and the rename pattern to
        /// the <para>SourceReview</para> if the review does not contain
        /// any fields
        /// </summary>
        public static void AddVariablesToSourceReview(this WorkFlowCopy workFlow)
        {
            // A review is built only when none exists, so a review mapped from a preset or built
            // earlier is left untouched, and a second call adds nothing.
            if (workFlow.SourceReview == null)
            {
                // Patterns are scanned in the order label, rename, folder. The first pattern that
                // yields a field creates the review; later patterns only append fields whose
                // Variable is not already present.
                if (workFlow.LabelPatternIsUsed)
                {
                    AddReviewFieldsforPattern(workFlow, workFlow.LabelPattern);
                }

                if (!string.IsNullOrEmpty(workFlow.RenamePattern))
                {
                    AddReviewFieldsforPattern(workFlow, workFlow.RenamePattern);
                }

                if (!string.IsNullOrEmpty(workFlow.FolderFormat))
                {
                    AddReviewFieldsforPattern(workFlow, workFlow.FolderFormat);
                }
                else
                { // Always append source name!
                    // An empty folder format falls back to the source-name token (see
                    // WithDefaultPatterns), so a source-name field is requested as if the folder
                    // pattern held only that token.
                    AddReviewFieldsforPattern(workFlow, BrateNix.SettingProvider.Instance.VAR_SOURCENAME);
                }

                // Each AddReviewFieldsforPattern call resets SourceReview to null when it created
                // the review and added no fields, so the review can still be null at this point.
                if (workFlow.SourceReview != null)
                {
                    // A source-name field that came only from the rename or folder pattern is
                    // removed when a label pattern is in use without that token. GetFolderFormat
                    // and GetRenamePattern then pass the computed label as the source name, so
                    // there is nothing for the user to enter.
                    if (workFlow.SourceReview.Fields.Any(field => field.Variable.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCENAME)) &&
                        workFlow.LabelPatternIsUsed && !workFlow.SourceNameUsedInLabelPattern())
                    {
                        workFlow.SourceReview.Fields.RemoveAll(field => field.Variable.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCENAME));
                    }
                }

                // Sort the review based upon usage
                workFlow.SourceReview?.Fields.Sort();
            }
        }

        /// <summary>
        /// Determines whether the given <paramref name="workFlow"/> contains a reference to the SourceName variable
        /// in the label pattern.
        /// </summary>
        public static bool SourceNameUsedInLabelPattern(this WorkFlowCopy workFlow)
        {
            // The Contains test is case-sensitive. A label pattern is detected only when it holds
            // the token in its canonical casing, which CleanupPattern produces.
            return workFlow.LabelPatternIsUsed && workFlow.LabelPattern.Contains(BrateNix.SettingProvider.Instance.VAR_SOURCENAME);
        }

        /// <summary>
        /// Determines whether the given <paramref name="workFlow"/> contains a reference to the SourceName variable
        /// in the rename or folder pattern, or has no folder pattern.
        /// </summary>
        public static bool SourceNameUsedInRenameOrFolderPattern(this WorkFlowCopy workFlow)
        {
            // Returns true when there is no folder format, because the folder then defaults to the
            // source-name token. A null or empty rename pattern is skipped; otherwise both
            // patterns are searched case-sensitively.
            return (!string.IsNullOrEmpty(workFlow.RenamePattern) && workFlow.RenamePattern.Contains(BrateNix.SettingProvider.Instance.VAR_SOURCENAME)) ||
                   string.IsNullOrEmpty(workFlow.FolderFormat) || workFlow.FolderFormat.Contains(BrateNix.SettingProvider.Instance.VAR_SOURCENAME);
        }

        /// <summary>
        /// Searches for {SomeVariable} in <paramref name="pattern"/> and adds the variables to the <paramref name="workFlow"/>'s
        /// <para>SourceReview</para>
        /// If the pattern does not contain any variables, then doesn't create a review object.
        /// </summary>
        private static void AddReviewFieldsforPattern(WorkFlowCopy workFlow, string pattern)
        {
            // Cleanup pattern first
            pattern = pattern.CleanupPattern();

            // Matches brace groups that contain no inner braces. For example, "A_{Shoot}\{Camera
            // Tag}" yields "{Shoot}" and "{Camera Tag}". Each match keeps its braces and becomes
            // the field's Variable.
            Regex pattern_regex = new Regex("{[^{}]+}");
            // Remembered so that the review is discarded at the end only if this call created it.
            // A review that existed before the call stays, even if it is empty.
            bool noReviewExists = workFlow.SourceReview == null;

            // Created up front so that the field checks below always have a collection to search,
            // even for the first pattern.
            workFlow.SourceReview = workFlow.SourceReview ?? new ReviewCollection();

            foreach (Match match in pattern_regex.Matches(pattern))
            {
                // The token without braces becomes the visible header; for example, "{Camera Tag}"
                // becomes "Camera Tag".
                string matchValue = match.Value.TrimStart('{').TrimEnd('}');
                // An exact, case-sensitive Variable check means a token repeated across patterns
                // gets one field, and this if guards the whole type chain below. Date and time
                // tokens are instead merged into one shared date-time field further down.
                if (!workFlow.SourceReview.Fields.Exists(field => field.Variable.Equals(match.Value))) // Not already in the review?
                // Make sure not to add the pseudo variables.
                if (!match.Value.ContainsAny(StringComparison.InvariantCultureIgnoreCase,
                    BrateNix.SettingProvider.Instance.VAR_FILECOUNTER,
                    BrateNix.SettingProvider.Instance.VAR_FILENAME,
                    BrateNix.SettingProvider.Instance.VAR_FILE_NAME,
                    BrateNix.SettingProvider.Instance.VAR_FILE_EXTENSION,
                    BrateNix.SettingProvider.Instance.VAR_FILE_YEAR4,
                    BrateNix.SettingProvider.Instance.VAR_FILE_YEAR2,
                    BrateNix.SettingProvider.Instance.VAR_FILE_MONTH,
                    BrateNix.SettingProvider.Instance.VAR_FILE_DAY,
                    BrateNix.SettingProvider.Instance.VAR_FILE_HOUR,
                    BrateNix.SettingProvider.Instance.VAR_FILE_MINUTE,
                    BrateNix.SettingProvider.Instance.VAR_FILE_SECOND))
                {
                    // SourceName
                    if (match.Value.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The source-name field is persistent, and its default is the token
                        // itself. While the user has not edited it, ReplaceFixedVariables turns
                        // that default into the real source name.
                        ReviewFieldString sourceNameField = new ReviewFieldString
                        {
                            Variable = match.Value,
                            DefaultValue = match.Value,
                            Header = matchValue,
                            Editable = true,
                            Persistent = PersistenceType.Persistent,
                            Mandatory = true
                        };

                        // Appended in discovery order; AddVariablesToSourceReview sorts the fields
                        // once every pattern has been scanned.
                        workFlow.SourceReview.Fields.Add(sourceNameField);
                    }
                    // SourceCounter
                    else if (match.Value.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The counter starts from the workflow's current Incrementer string and is
                        // flagged AutoIncrement. IncrementSourceReviewCounters advances it and
                        // writes it back to Incrementer.
                        ReviewFieldInteger sourceCounterField = new ReviewFieldInteger
                        {
                            Value = workFlow.Incrementer,
                            AutoIncrement = true,
                            Variable = match.Value,
                            DefaultValue = match.Value,
                            Header = matchValue,
                            Editable = true,
                            Persistent = PersistenceType.Default,
                            Mandatory = true
                        };

                        workFlow.SourceReview.Fields.Add(sourceCounterField);
                    }
                    // Date: Year, Month, Day
                    else if (match.Value.Equals(BrateNix.SettingProvider.Instance.VAR_MONTH) ||
                             match.Value.In(StringComparison.InvariantCultureIgnoreCase,
                                BrateNix.SettingProvider.Instance.VAR_YEAR4,
                                BrateNix.SettingProvider.Instance.VAR_YEAR2,
                                BrateNix.SettingProvider.Instance.VAR_DAY))
                    {
                        // All date and time tokens share one ReviewFieldDateTime, the first found
                        // by type. The first date token creates it with Variable "{Date}"; later
                        // date tokens only switch the date part on.
                        ReviewFieldDateTime dateTimeField = workFlow.SourceReview.Fields.FirstOrDefault(field => field is ReviewFieldDateTime) as ReviewFieldDateTime;
                        if (dateTimeField == null)
                        {
                            dateTimeField = new ReviewFieldDateTime
                            {
                                Variable = "{Date}",
                                Editable = true,
                                Persistent = PersistenceType.Persistent,
                                Mandatory = true,
                                DateEnabled = true,
                                Header = Hedge.ReviewFieldHeaderDate,
                            };

                            // A date field created here is persistent. It stays persistent if a
                            // time token later enables its time part.
                            workFlow.SourceReview.Fields.Add(dateTimeField);
                        }
                        else
                        {
                            dateTimeField.DateEnabled = true;
                            // The header follows whichever parts are enabled: date only, or the
                            // combined date-and-time header when the time part is already on.
                            dateTimeField.Header = dateTimeField.TimeEnabled ? Hedge.ReviewFieldHeaderDateTime : Hedge.ReviewFieldHeaderDate;
                        }
                    }
                    // Time: Hours, Minutes, Seconds
                    else if (match.Value.Equals(BrateNix.SettingProvider.Instance.VAR_MINUTE) ||
                             match.Value.In(StringComparison.InvariantCultureIgnoreCase,
                                BrateNix.SettingProvider.Instance.VAR_HOUR,
                                BrateNix.SettingProvider.Instance.VAR_SECOND))
                    {
                        // Mirror of the date branch. A field created here takes the first time
                        // token seen as its Variable and is not persisted.
                        ReviewFieldDateTime dateTimeField = workFlow.SourceReview.Fields.FirstOrDefault(field => field is ReviewFieldDateTime) as ReviewFieldDateTime;
                        if (dateTimeField == null)
                        {
                            dateTimeField = new ReviewFieldDateTime
                            {
                                Variable = match.Value,
                                Editable = true,
                                Persistent = PersistenceType.NotPersistent,
                                Mandatory = true,
                                TimeEnabled = true,
                                Header = Hedge.ReviewFieldHeaderTime
                            };

                            workFlow.SourceReview.Fields.Add(dateTimeField);
                        }
                        else
                        {
                            dateTimeField.TimeEnabled = true;
                            // A field first created by a date token now shows the combined header.
                            // Its persistence setting is unchanged.
                            dateTimeField.Header = dateTimeField.DateEnabled ? Hedge.ReviewFieldHeaderDateTime : Hedge.ReviewFieldHeaderTime;
                        }
                    }
                    // Anything else becomes a String
                    else
                    {
                        // Any other token becomes an editable, mandatory text field. It has no
                        // default and is not persisted, so its value starts empty.
                        ReviewFieldString stringField = new ReviewFieldString
                        {
                            Variable = match.Value,
                            Header = matchValue,
                            Editable = true,
                            Persistent = PersistenceType.NotPersistent,
                            Mandatory = true
                        };

                        workFlow.SourceReview.Fields.Add(stringField);
                    }
                }
            }

            // Destroy review if there are no fields (fixes chicken and egg problem)
            if (noReviewExists && workFlow.SourceReview.Fields.Count == 0)
            {
                // Dropping an empty review that this call created keeps RequiresInput false for
                // patterns made only of file pseudo variables. A later pattern call can still
                // create the review.
                workFlow.SourceReview = null;
            }
        }

        /// <summary>
        /// Searches for {SomeVariable} in <paramref name="pattern"/> and adds
        /// unique matches to an array, 
        /// </summary>
        public static string[] GetVariablesFromPattern(this string pattern)
        {
            // Returns every brace token in order of appearance, duplicates included, except the
            // source-name token (compared without case). For example, "{A}_{A}" gives two entries.
            return (from Match match in new Regex("{[^{}]+}").Matches(pattern)
                    select match.Value into match
                    where !match.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase)
                    select match).ToArray();
        }

        /// <summary>
        /// Replaces all the fixed variables in the <paramref name="field"/>
        /// using the <paramref name="dateTime"/>, <paramref name="sourceName"/> and <paramref name="sourceCounter"/>
        /// variables.
        /// </summary>
        public static void ReplaceFixedVariables(this IReviewField field, CustomDateTime dateTime, string sourceName, string sourceCounter)
        {
            // Each typed branch resolves fixed variables in the field's current value, or in its
            // cleaned default when the value is empty, and stores the result as the value.
            if (field is ReviewFieldString)
            {
                var stringField = field as ReviewFieldString;
                if (string.IsNullOrEmpty(stringField.Value))
                {
                    // An unedited source-name field whose default is the token thus gets the real
                    // source name as its value.
                    stringField.Value = ReplaceFixedVariablesInValue(stringField.DefaultValue.CleanupPattern(), dateTime, sourceName, sourceCounter);
                }
                else
                {
                    stringField.Value = ReplaceFixedVariablesInValue(stringField.Value.CleanupPattern(), dateTime, sourceName, sourceCounter);
                }
            }

            if (field is ReviewFieldInteger)
            {
                var integerField = field as ReviewFieldInteger;
                // Integer fields hold their value as a string, so a default or value can contain a
                // token such as the counter and is resolved like text.
                if (string.IsNullOrEmpty(integerField.Value))
                {
                    integerField.Value = ReplaceFixedVariablesInValue(integerField.DefaultValue.CleanupPattern(), dateTime, sourceName, sourceCounter);
                }
                else
                {
                    integerField.Value = ReplaceFixedVariablesInValue(integerField.Value.CleanupPattern(), dateTime, sourceName, sourceCounter);
                }
            }

            if (field is ReviewFieldSelection)
            {
                var selectionField = field as ReviewFieldSelection;
                // Option keys are kept; only each option's text is resolved. Iterating by index
                // with ElementAt means no enumerator is open while an entry is written.
                for (int i = 0; i < selectionField.Options.Count; i++)
                {
                    selectionField.Options[selectionField.Options.ElementAt(i).Key] =
                        ReplaceFixedVariablesInValue(selectionField.Options.ElementAt(i).Value.CleanupPattern(), dateTime, sourceName, sourceCounter);
                }

                // The selected value is resolved separately from the option texts, so it ends up
                // in the same resolved form as the matching option.
                if (string.IsNullOrEmpty(selectionField.Value))
                {
                    selectionField.Value = ReplaceFixedVariablesInValue(selectionField.DefaultValue.CleanupPattern(), dateTime, sourceName, sourceCounter);
                }
                else
                {
                    selectionField.Value = ReplaceFixedVariablesInValue(selectionField.Value.CleanupPattern(), dateTime, sourceName, sourceCounter);
                }
            }

            if (field is ReviewFieldDateTime)
            {
                var datetimefield = field as ReviewFieldDateTime;
                // An unset date-time takes the whole supplied moment. A set one keeps its own date
                // part only when DateEnabled and its own time part only when TimeEnabled. For
                // example, a stored day with only DateEnabled keeps that day but takes hour,
                // minute, second and millisecond from dateTime.
                if (!datetimefield.Value.HasValue)
                {
                    datetimefield.Value = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond);
                }
                else
                {
                    datetimefield.Value = new DateTime(datetimefield.DateEnabled ? datetimefield.Value.Value.Year : dateTime.Year,
                                                       datetimefield.DateEnabled ? datetimefield.Value.Value.Month : dateTime.Month,
                                                       datetimefield.DateEnabled ? datetimefield.Value.Value.Day : dateTime.Day,
                                                       datetimefield.TimeEnabled ? datetimefield.Value.Value.Hour : dateTime.Hour,
                                                       datetimefield.TimeEnabled ? datetimefield.Value.Value.Minute : dateTime.Minute,
                                                       datetimefield.TimeEnabled ? datetimefield.Value.Value.Second : dateTime.Second,
                                                       datetimefield.TimeEnabled ? datetimefield.Value.Value.Millisecond : dateTime.Millisecond);
                }
            }
        }

        /// <summary>
        /// Replaces all the fixed variables in the <paramref name="value"/>
        /// using the <paramref name="dateTime"/>, <paramref name="sourceName"/>, <paramref name="sourceCounter"/>
        /// and <paramref name="customVariables"/> variables.
        /// </summary>
        private static string ReplaceFixedVariablesInValue(this string value, CustomDateTime dateTime, string sourceName, string sourceCounter, Dictionary<string, string> customVariables = null)
        {
            // Null or empty input is returned as it is, before sourceName or sourceCounter are
            // read. A non-empty value needs both to be non-null, because both are trimmed.
            if (!string.IsNullOrEmpty(value))
            {
              
                if (customVariables == null)
                {
                    // An empty dictionary makes every lookup below miss, so each part falls back
                    // to sourceCounter or dateTime.
                    customVariables = new Dictionary<string, string>();
                }
              

                // The source name is replaced first and is never taken from customVariables.
                // Replacements run in sequence, so an inserted value that contains a later token
                // is replaced as well.
                value = value.Replace(BrateNix.SettingProvider.Instance.VAR_SOURCENAME, sourceName.Trim());

                string valueToReplace;

                #region Uppercase
                // For the counter and for each date or time part, a value recovered from the
                // custom label wins over sourceCounter or dateTime. For example, if the dictionary
                // holds the counter as "007", the counter token becomes "007" whatever
                // sourceCounter is.
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, sourceCounter.Trim());
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_DATE, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_DATE, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_DATE, dateTime.ToString());
                // Years, months, days, hours, minutes and seconds are zero-padded through custom
                // format strings, e.g. "MM" for month and "HH" for 24-hour time.
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_YEAR4, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR4, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR4, dateTime.ToString("yyyy"));
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_YEAR2, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR2, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR2, dateTime.ToString("yy"));
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_MONTH, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_MONTH, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_MONTH, dateTime.ToString("MM"));
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_DAY, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_DAY, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_DAY, dateTime.ToString("dd"));
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_HOUR, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_HOUR, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_HOUR, dateTime.ToString("HH"));
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_MINUTE, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_MINUTE, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_MINUTE, dateTime.ToString("mm"));
                value = customVariables.TryGetValue(BrateNix.SettingProvider.Instance.VAR_SECOND, out valueToReplace) ? value.Replace(BrateNix.SettingProvider.Instance.VAR_SECOND, valueToReplace.Trim()) : value.Replace(BrateNix.SettingProvider.Instance.VAR_SECOND, dateTime.ToString("ss"));
                #endregion Uppercase

                // Deprecated token forms are resolved as well, but only from sourceName,
                // sourceCounter and dateTime; customVariables are not consulted for them.
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SOURCENAME, sourceName.Trim());
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SOURCECOUNTER1, sourceCounter.Trim());
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SOURCECOUNTER2, sourceCounter.Trim());
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_YEAR1, dateTime.ToString("yyyy"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_YEAR4, dateTime.ToString("yyyy"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_YEAR2, dateTime.ToString("yy"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MONTH1, dateTime.ToString("MM"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MONTH2, dateTime.ToString("MM"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_DAY1, dateTime.ToString("dd"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_DAY2, dateTime.ToString("dd"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_HOUR1, dateTime.ToString("HH"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_HOUR2, dateTime.ToString("HH"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MINUTE1, dateTime.ToString("mm"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MINUTE2, dateTime.ToString("mm"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SECOND1, dateTime.ToString("ss"));
                value = value.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SECOND2, dateTime.ToString("ss"));
            }
            return value;
        }

        /// <summary>
        /// Replaces all the variables in the <paramref name="fields"/> using the
        /// <paramref name="fields"/> or <paramref name="otherFields"/> using <paramref name="dateTime"/>,
        /// <paramref name="sourceName"/> and <paramref name="sourceCounter"/>
        /// when no matching variable is found.
        /// </summary>
        public static void ReplaceVariables(this List<IReviewField> fields, CustomDateTime dateTime, string sourceName, string sourceCounter, List<IReviewField> otherFields = null)
        {
            // Fixed variables are resolved in every field first, so the field-to-field references
            // below see values that are already resolved.
            fields.ForEach(f => f.ReplaceFixedVariables(dateTime, sourceName, sourceCounter));

            // A text or selection value that contains another field's token gets that field's
            // value, and passes repeat while any pass changes something. For example, A="{B}-x",
            // B="{C}", C="cam" gives A="{C}-x" on the first pass and "cam-x" on the second, and
            // the third pass ends the loop.
            bool replacedFluidVariable = true;
            while (replacedFluidVariable)
            {
                replacedFluidVariable = false;

                // Only text and selection values are rewritten. Integer, boolean and date-time
                // fields can be looked up but are never changed by this loop.
                foreach (var field in fields.Where(rf => rf is ReviewFieldString || rf is ReviewFieldSelection))
                {
                    replacedFluidVariable = ReplaceVariablesinField(field, fields, replacedFluidVariable);
                }

                // otherFields serve only as lookup sources; their own values are not rewritten.
                if (otherFields != null)
                {
                    foreach (var field in fields.Where(rf => rf is ReviewFieldString || rf is ReviewFieldSelection))
                    {
                        replacedFluidVariable = ReplaceVariablesinField(field, otherFields, replacedFluidVariable);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when an earlier field in this pass or this field replaced something, so one
        /// change anywhere keeps the outer loop going.
        /// </summary>
        private static bool ReplaceVariablesinField(IReviewField field, List<IReviewField> fields, bool replacedFluidVariable)
        {
            bool replaced = false;
            if (field is ReviewFieldString)
            {
                (field as ReviewFieldString).Value = ReplaceVariablesInValue((field as ReviewFieldString).Value, fields, out replaced);
            }
            else if (field is ReviewFieldSelection)
            {
                (field as ReviewFieldSelection).Value = ReplaceVariablesInValue((field as ReviewFieldSelection).Value, fields, out replaced);
            }
            // Other field types leave replaced false and pass the incoming flag through unchanged.
            return replacedFluidVariable || replaced;
        }

        /// <summary>
        /// Replaces all variables references in <paramref name="value"/> using the 
        /// review <paramref name="fields"/> where the review's 
        /// variable matches. Returns a boolean via <paramref name="replacedVariable"/>,
        /// indicating if any variable was replaced in the value.
        /// </summary>
        private static string ReplaceVariablesInValue(this string value, List<IReviewField> fields, out bool replacedVariable)
        {
            replacedVariable = false;
            if (!string.IsNullOrEmpty(value))
            {
                // Same token shape as elsewhere in this class: a brace group with no inner braces.
                Regex pattern_regex = new Regex("{[^{}]+}");

                foreach (var match in pattern_regex.Matches(value).Cast<Match>())
                {
                    // The lookup ignores case, so "{camera}" resolves from a field whose Variable
                    // is "{Camera}"; the first such field wins.
                    IReviewField varField = fields.FirstOrDefault(rf => rf.Variable.Equals(match.Value, StringComparison.InvariantCultureIgnoreCase));
                    if (varField != null)
                    {
                        // A field whose value is still its own token is skipped. This keeps an
                        // unresolved or self-referencing value from being reported as a
                        // replacement on every pass.
                        if (!match.Value.Equals(varField.ValueToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The out flag is overwritten by each Replace call made, so with
                            // several tokens in one value it reflects the last call.
                            value = value.Replace(match.Value, varField.ValueToString(), StringComparison.InvariantCultureIgnoreCase, out replacedVariable);
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Increments all integer SourceReview-fields on the <paramref name="workFlow"/>, where
        /// the <para>AutoIncrement</para> is set to true.
        /// If a SourceCounter field is present in the SourceReview, it is set.
        /// </summary>
        public static void IncrementSourceReviewCounters(this WorkFlowCopy workFlow)
        {
            if (workFlow.SourceReview != null)
            {
                // Every auto-increment integer field advances, not only the counter. ToList
                // materialises the selection before ForEach runs.
                workFlow.SourceReview.Fields.Where(srf => srf is ReviewFieldInteger && (srf as ReviewFieldInteger).AutoIncrement).ToList()
                    .ForEach(field => (field as ReviewFieldInteger).Increment());

                // The counter is matched by exact, case-sensitive Variable. Its advanced value is
                // copied to Incrementer, which GetFolderFormat, GetRenamePattern and later field
                // creation all read.
                IReviewField sourceCounterField = workFlow.SourceReview.Fields.FirstOrDefault(field => field.Variable == BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER);
                if (sourceCounterField != null)
                {
                    workFlow.Incrementer = sourceCounterField.ValueToString();
                }
            }
        }

        /// <summary>
        /// Builds the destination folder path. The cleaned folder format is optionally cut before
        /// file-variable segments, review values are substituted, and fixed variables are resolved
        /// with the label in the source-name role. Forbidden characters then become "_", doubled
        /// separators are removed, and a leading backslash is trimmed.
        /// </summary>
        public static string GetFolderFormat(this WorkFlowCopy workFlow, string label, string sourceName, CustomDateTime dateTime, bool includeSortIntoFoldersVariables)
        {
            // CleanupPattern has already turned forward slashes into backslashes and trimmed outer
            // backslashes before the segments are examined.
            string finalFolderFormat = workFlow.FolderFormat.CleanupPattern();

            if (!includeSortIntoFoldersVariables)
            {// We want it to downstram differently
                // When false, only the folder segments before the first one holding a file date,
                // time or extension variable are kept; GetSortIntoFoldersFormat builds the
                // remainder.
                finalFolderFormat = finalFolderFormat.UntilSortIntoFoldersVariables();
            }

            // Replace other variables not fixed
            finalFolderFormat = finalFolderFormat.ReplaceSourceReviewVariables(workFlow.SourceReview);

            Dictionary<string, string> variablesFromCustomLabel;
            // The boolean result is ignored. If the label does not fit the label pattern, the
            // dictionary stays empty and fixed variables fall back to dateTime and Incrementer.
            ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out variablesFromCustomLabel);

            // Review values go in before fixed variables, so fixed tokens inside a review value
            // are resolved too. SanatizePattern runs last, on the finished string.
            return finalFolderFormat
                    .ReplaceFixedVariablesInValue(dateTime, label, workFlow.Incrementer, variablesFromCustomLabel)
                    .ReplaceForbiddenFolderCharacters("_", true)
                    .RemoveDoublePathSeparators()
                    .SanatizePattern(workFlow.SanatizePatterns).TrimStart('\\');
        }

        public static string GetSortIntoFoldersFormat(this WorkFlowCopy workFlow, string label, string sourceName, CustomDateTime dateTime)
        {
            // Starts at the first folder segment that contains a file date, time or extension
            // variable. If no segment does, the result is empty.
            string sortIntoFoldersFormat = workFlow.FolderFormat.CleanupPattern().FromSortIntoFoldersVariables();

            // Replace other variables not fixed
            sortIntoFoldersFormat = sortIntoFoldersFormat.ReplaceSourceReviewVariables(workFlow.SourceReview);

            Dictionary<string, string> variablesFromCustomLabel;
            ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out variablesFromCustomLabel);

            // Same sequence as GetFolderFormat, except that no leading backslash is trimmed.
            return sortIntoFoldersFormat
                   .ReplaceFixedVariablesInValue(dateTime, label, workFlow.Incrementer, variablesFromCustomLabel)
                   .ReplaceForbiddenFolderCharacters("_", true)
                   .RemoveDoublePathSeparators()
                   .SanatizePattern(workFlow.SanatizePatterns);
        }

        public static string GetRenamePattern(this WorkFlowCopy workFlow, string label, string sourceName, CustomDateTime dateTime, string fileName = null, int fileCounter = -1)
        {
            // A null RenamePattern stays null through CleanupPattern and the review substitution.
            string renamePattern = workFlow.RenamePattern.CleanupPattern();

            // Replace other variables not fixed
            renamePattern = renamePattern.ReplaceSourceReviewVariables(workFlow.SourceReview);

            Dictionary<string, string> variablesFromCustomLabel;
            ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out variablesFromCustomLabel);
            // The label takes the source-name role here, and custom-label values override the
            // counter and the date and time parts.
            renamePattern = renamePattern.ReplaceFixedVariablesInValue(dateTime, label, workFlow.Incrementer, variablesFromCustomLabel);

            // A fileCounter of zero or less leaves the file-counter token in place.
            if (!string.IsNullOrEmpty(renamePattern) && fileCounter > 0)
            {
                // Zero-padded to six digits; for example, 42 becomes "000042". The token match is
                // case-sensitive and relies on CleanupPattern's canonical casing.
                renamePattern = renamePattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILECOUNTER, fileCounter.ToString("D6"));
            }

            // Forbidden characters are replaced before the file name is inserted, so the
            // characters of the real file name are not rewritten.
            renamePattern = renamePattern.ReplaceForbiddenFileCharacters("_", true).SanatizePattern(workFlow.SanatizePatterns);

            // Without a file name, the file-name and extension tokens stay in the result.
            if (!string.IsNullOrEmpty(renamePattern) && !string.IsNullOrEmpty(fileName))
            {
                // The original extension is appended, even when the pattern has no file name token,
                // unless the pattern places it with the extension variable.
                renamePattern = renamePattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILENAME, Path.GetFileNameWithoutExtension(fileName)) + (renamePattern.Contains(BrateNix.SettingProvider.Instance.VAR_FILE_EXTENSION) ? string.Empty : Path.GetExtension(fileName));
                // Runs after the append. A pattern that places the extension token gets the
                // extension there and nothing appended; GetExtension keeps the leading dot.
                renamePattern = renamePattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_EXTENSION, Path.GetExtension(fileName));
            }

            return renamePattern;
        }

        public static string GetLabelPattern(this WorkFlowCopy workFlow, CustomDateTime dateTime, string sourceName)
        {
            // Unlike the folder and rename builders, this passes the real source name, no
            // custom-label values, and does no forbidden-character replacement.
            var labelPattern = workFlow.LabelPattern.CleanupPattern().ReplaceSourceReviewVariables(workFlow.SourceReview);

            return labelPattern.ReplaceFixedVariablesInValue(dateTime, sourceName, workFlow.Incrementer).SanatizePattern(workFlow.SanatizePatterns); 
        }

        /// <summary>
        /// Replaces all the variables in the <paramref name="pattern"/> using the 
        /// label <paramref name="sourceName"/>, <paramref name="sourceCounter"/> and <paramref name="dateTime"/>
        /// then returns the result.
        /// </summary>
        public static string ReplaceVariables(this string pattern, WorkFlowCopy workFlow, string label, string sourceName, CustomDateTime dateTime)
        {
            // Replace other variables not fixed
            pattern = pattern.CleanupPattern();

            // Same order as GetRenamePattern without the file steps and forbidden-character
            // handling: review values, then fixed variables with the label and custom-label
            // values, then SanatizePattern.
            pattern = pattern.ReplaceSourceReviewVariables(workFlow.SourceReview);

            Dictionary<string, string> variablesFromCustomLabel;
            ExtractVariablesFromCustomLabel(workFlow, label, sourceName, out variablesFromCustomLabel);
            pattern = pattern.ReplaceFixedVariablesInValue(dateTime, label, workFlow.Incrementer, variablesFromCustomLabel);

            return pattern.SanatizePattern(workFlow.SanatizePatterns);
        }

        /// <summary>
        /// Replaces all variables references in <paramref name="pattern"/> using the review
        /// <paramref name="sourceReview"/> where the review's variable matches.
        /// </summary>
        private static string ReplaceSourceReviewVariables(this string pattern, ReviewCollection sourceReview)
        {
            // A null review leaves the pattern unchanged.
            if (sourceReview != null)
            {
                // The source-name field is skipped so that its token survives to
                // ReplaceFixedVariablesInValue, which fills it with the label or source name
                // passed there.
                foreach (var field in sourceReview.Fields.Where(f => !f.Variable.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCENAME)))
                {
                    // A date-time field substitutes every date and time token, each formatted by
                    // the field's ValueToString for that token. A null result makes string.Replace
                    // delete the token.
                    if (field is ReviewFieldDateTime)
                    {
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR4, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_YEAR4)?.Trim());
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR2, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_YEAR2)?.Trim());
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_MONTH, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_MONTH)?.Trim());
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_DAY, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_DAY)?.Trim());
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_HOUR, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_HOUR)?.Trim());
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_MINUTE, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_MINUTE)?.Trim());
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_SECOND, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_SECOND)?.Trim());
                        pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_DATE, field.ValueToString(BrateNix.SettingProvider.Instance.VAR_DATE)?.Trim());
                    }
                    else
                    {
                        // Other fields replace their Variable exactly, with case. Fields run in
                        // review order, so a token inside an inserted value is replaced only if
                        // its field comes later in the list.
                        pattern = pattern.Replace(field.Variable, field.ValueToString()?.Trim());
                    }
                }
            }
            return pattern;
        }

        /// <summary>
        /// Cleans up patterns, removing deprecated variables, replacing incorrect formats e.g. "Mm" -> "MM" or "mM" -> "mm" etc.
        /// </summary>
        public static string CleanupPattern(this string pattern)
        {
            // Null passes through unchanged. Each step rewrites case variants and deprecated forms
            // to the canonical token. Month and minute get no case-insensitive step, and their
            // corrections compare with exact case.
            if (pattern != null)
            {
                // Replacing a token with itself under a case-insensitive comparison only
                // normalises its casing to the canonical spelling.
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_SOURCENAME, BrateNix.SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SOURCENAME, BrateNix.SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SOURCECOUNTER1, BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SOURCECOUNTER2, BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILENAME, BrateNix.SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_NAME, BrateNix.SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILECOUNTER, BrateNix.SettingProvider.Instance.VAR_FILECOUNTER, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR4, BrateNix.SettingProvider.Instance.VAR_YEAR4, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_YEAR2, BrateNix.SettingProvider.Instance.VAR_YEAR2, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_YEAR1, BrateNix.SettingProvider.Instance.VAR_YEAR4, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_YEAR4, BrateNix.SettingProvider.Instance.VAR_YEAR4, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_YEAR2, BrateNix.SettingProvider.Instance.VAR_YEAR2, StringComparison.InvariantCultureIgnoreCase);
                // Mixed-case endings before a closing brace are forced to "MM}" or "mm}", e.g.
                // "{Mm}" becomes "{MM}". This runs before the deprecated month and minute forms
                // are mapped.
                pattern = pattern.Replace("Mm}", "MM}", StringComparison.InvariantCulture);
                pattern = pattern.Replace("mM}", "mm}", StringComparison.InvariantCulture);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MONTH1, BrateNix.SettingProvider.Instance.VAR_MONTH, StringComparison.InvariantCulture);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MONTH2, BrateNix.SettingProvider.Instance.VAR_MONTH, StringComparison.InvariantCulture);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_DAY, BrateNix.SettingProvider.Instance.VAR_DAY, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_DAY1, BrateNix.SettingProvider.Instance.VAR_DAY, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_DAY2, BrateNix.SettingProvider.Instance.VAR_DAY, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_HOUR, BrateNix.SettingProvider.Instance.VAR_HOUR, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_HOUR1, BrateNix.SettingProvider.Instance.VAR_HOUR, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_HOUR2, BrateNix.SettingProvider.Instance.VAR_HOUR, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MINUTE1, BrateNix.SettingProvider.Instance.VAR_MINUTE, StringComparison.InvariantCulture);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_MINUTE2, BrateNix.SettingProvider.Instance.VAR_MINUTE, StringComparison.InvariantCulture);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_SECOND, BrateNix.SettingProvider.Instance.VAR_SECOND, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SECOND1, BrateNix.SettingProvider.Instance.VAR_SECOND, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.DEPRECATED_SECOND2, BrateNix.SettingProvider.Instance.VAR_SECOND, StringComparison.InvariantCultureIgnoreCase);

                // File variable clean up
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_YEAR4, BrateNix.SettingProvider.Instance.VAR_FILE_YEAR4, StringComparison.InvariantCultureIgnoreCase);
                // Same casing normalisation for the file-based tokens, which the sort-into-folders
                // split and the rename step match.
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_YEAR2, BrateNix.SettingProvider.Instance.VAR_FILE_YEAR2, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_DAY, BrateNix.SettingProvider.Instance.VAR_FILE_DAY, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_HOUR, BrateNix.SettingProvider.Instance.VAR_FILE_HOUR, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_SECOND, BrateNix.SettingProvider.Instance.VAR_FILE_SECOND, StringComparison.InvariantCultureIgnoreCase);
                pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_FILE_EXTENSION, BrateNix.SettingProvider.Instance.VAR_FILE_EXTENSION, StringComparison.InvariantCultureIgnoreCase);

                // Forward slashes become backslashes, RemoveDoubleCharacters is applied to
                // backslashes, and outer backslashes are trimmed. For example, "/A/B/" becomes
                // "A\B".
                pattern = pattern.Replace("/", "\\", StringComparison.InvariantCultureIgnoreCase);

                pattern = pattern.RemoveDoubleCharacters("\\");

                pattern = pattern.TrimStart('\\').TrimEnd('\\');
            }
            return pattern;
        }

        /// <summary>
        /// Chops off the end of the pattern that comes after a File variable
        /// </summary>
        public static string UntilSortIntoFoldersVariables(this string pattern)
        {
            // Keeps whole segments up to, but not including, the first one containing a file date,
            // time or extension variable, compared without case. For example, "Shoot\Day1\"
            // followed by a file-year segment yields "Shoot\Day1".
            string[] folders = pattern.Split(Path.DirectorySeparatorChar);
            string result = string.Empty;

            foreach (var folder in folders)
            {
                if (folder.FirstIndexOf(StringComparison.InvariantCultureIgnoreCase, BrateNix.SettingProvider.Instance.VAR_FILE_YEAR4,
                                                                                     BrateNix.SettingProvider.Instance.VAR_FILE_YEAR2,
                                                                                     BrateNix.SettingProvider.Instance.VAR_FILE_MONTH,
                                                                                     BrateNix.SettingProvider.Instance.VAR_FILE_DAY,
                                                                                     BrateNix.SettingProvider.Instance.VAR_FILE_HOUR,
                                                                                     BrateNix.SettingProvider.Instance.VAR_FILE_MINUTE,
                                                                                     BrateNix.SettingProvider.Instance.VAR_FILE_EXTENSION) >= 0)
                {
                    break;
                }

                // Segments are rejoined with backslashes, and the final trailing backslash is
                // trimmed on return.
                result += folder + "\\";
            }
            return result.TrimEnd('\\');
        }

        /// <summary>
        /// Chops off the beginning of the pattern up to the folder that contains the first file variable
        /// </summary>
        public static string FromSortIntoFoldersVariables(this string pattern)
        {
            // Complement of UntilSortIntoFoldersVariables. From the first segment with a file
            // variable onward, every segment is kept, including later ones without file variables.
            string[] folders = pattern.Split(Path.DirectorySeparatorChar);
            string result = string.Empty;

            bool start = false;
            foreach (var folder in folders)
            {
                if (folder.FirstIndexOf(StringComparison.InvariantCultureIgnoreCase, BrateNix.SettingProvider.Instance.VAR_FILE_YEAR4,
                                                                              BrateNix.SettingProvider.Instance.VAR_FILE_YEAR2,
                                                                              BrateNix.SettingProvider.Instance.VAR_FILE_MONTH,
                                                                              BrateNix.SettingProvider.Instance.VAR_FILE_DAY,
                                                                              BrateNix.SettingProvider.Instance.VAR_FILE_HOUR,
                                                                              BrateNix.SettingProvider.Instance.VAR_FILE_MINUTE,
                                                                              BrateNix.SettingProvider.Instance.VAR_FILE_EXTENSION) >= 0)
                {
                    start = true;
                }

                if (start)
                {
                    result += folder + "\\";
                }
            }
            return result.TrimEnd('\\');
        }

        /// <summary>
        /// Finds the first case-insensitive occurrence of variable and replaces every exact-case
        /// copy of that occurrence's text with the canonical spelling. Occurrences in other casings
        /// are left as they are.
        /// </summary>
        private static string SetCasingForVariable(string pattern, string variable)
        {
            //DateTime Case adjustment
            if (pattern.IndexOf(variable, StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                pattern = pattern.Replace(pattern.Substring(pattern.IndexOf(variable, StringComparison.InvariantCultureIgnoreCase), variable.Length), variable);
            }
            return pattern;
        }

        #region Map To/From

        /// <summary>
        /// Maps the values of the given <paramref name="workFlow"/> 
        /// into the <paramref name="preset"/> review and clip-review parameters,
        /// and, unless <paramref name="onlyReviewVariables"/> is set, into the preset's other settings
        /// </summary>
        public static void MapToPreset(this WorkFlowCopy workFlow, Preset.Preset preset, bool onlyReviewVariables)
        {
            // A null preset is ignored. Values go only into elements already in the preset,
            // matched by exact name; no elements are added.
            if (preset != null)
            {
                if (workFlow.SourceReview != null && preset.SourceReviewElements != null)
                {
                    foreach (var field in workFlow.SourceReview.Fields)
                    {
                        var srp = preset.SourceReviewElements.FirstOrDefault(srp2 => srp2.Name.Equals(field.Variable));
                        if (srp != null)
                        {
                            // A missing element type is filled from the field's class; an existing
                            // type is kept even if it differs.
                            if (!srp.Type.HasValue)
                            {
                                srp.Type = field.ToParameterType();
                            }

                            // Only source fields with Default persistence store their value.
                            // Persistent and NotPersistent fields leave the element's value
                            // unchanged.
                            if (field.Persistent == PersistenceType.Default)
                            {
                                srp.Value = field.ValueToString();
                            }
                        }
                    }
                }

                if (workFlow.ClipReview != null && preset.ClipReviewElements != null)
                {
                    foreach (var field in workFlow.ClipReview.Fields)
                    {
                        var crp = preset.ClipReviewElements.FirstOrDefault(crp2 => crp2.Name.Equals(field.Variable));
                        if (crp != null)
                        {
                            if (!crp.Type.HasValue)
                            {
                                crp.Type = field.ToParameterType();
                            }

                            // Clip review values are always written, whatever their persistence.
                            crp.Value = field.ValueToString();
                        }
                    }
                }

                if (!onlyReviewVariables)
                {
                    // From here on, the preset's general settings are replaced; when
                    // onlyReviewVariables is set, only the review element values and types above
                    // change.
                    preset.Name = workFlow.Name;
                    preset.Description = workFlow.Description;

                    // Exactly one extension list is set, chosen by the filter type; the other
                    // becomes null. MapToWorkflows reads the type back from CopyOnlyfiles being
                    // non-null.
                    preset.DoNotCopyFiles = workFlow.FileFilterType == FileFilterType.Exclude ? workFlow.FilterRules.ToExtensionsArray() : null;
                    preset.CopyOnlyfiles = workFlow.FileFilterType == FileFilterType.Include ? workFlow.FilterRules.ToExtensionsArray() : null;
                    // A rename pattern that is only the file-name token, or a folder pattern that
                    // is only the source-name token, is stored as empty. These are the values
                    // WithDefaultPatterns restores.
                    preset.RenamePattern = workFlow.RenamePattern.Equals(BrateNix.SettingProvider.Instance.VAR_FILENAME, StringComparison.InvariantCultureIgnoreCase) ? string.Empty : workFlow.RenamePattern;
                    preset.FolderPattern = workFlow.FolderFormat.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCENAME, StringComparison.InvariantCultureIgnoreCase) ? string.Empty : workFlow.FolderFormat.Replace('\\', '/');
                    // Folder and label separators are stored as forward slashes; CleanupPattern
                    // turns them back into backslashes when mapped in again.
                    preset.LabelPattern = workFlow.LabelPattern.Replace('\\', '/');
                    preset.SanatizePatterns = workFlow.SanatizePatterns;
                    preset.SourceCounter = workFlow.Incrementer;
                    // IgnoreFoldersType becomes two booleans, and Preserve sets both to false.
                    preset.FlattenFolders = workFlow.IgnoreFoldersType == IgnoreFoldersType.Flatten;
                    preset.IgnoreEmptyFolders = workFlow.IgnoreFoldersType == IgnoreFoldersType.Ignore;

                    preset.IconikSidecarElements = workFlow.IconikParameters;
                    preset.IconikSidecarExtensions = workFlow.IconikSidecarExtensions;
                    preset.IconikSidecarDestinations = workFlow.IconikSidecarDestinations;
                }
            }
        }

        /// <summary>
        /// Maps the <paramref name="presets"/> into a collection of <see cref="IWorkFlow"/>s
        /// </summary>
        public static List<IWorkFlow> MapToWorkflows(this List<Preset.Preset> presets, bool iconikEnabled)
        {
            var workFlows = new List<IWorkFlow>();

            foreach (var preset in presets)
            {
                // Each preset starts from a fresh default workflow, so hashing, checkpoint and MHL
                // settings come from stored settings, not from the preset.
                var workFlow = GetDefaultWorkFlowCopy();

                workFlow.Name = preset.Name;
                workFlow.Description = preset.Description;
                // Empty preset patterns keep the default empty string. Others are cleaned, which
                // converts stored forward slashes back to backslashes.
                workFlow.RenamePattern = string.IsNullOrEmpty(preset.RenamePattern) ? workFlow.RenamePattern : preset.RenamePattern.CleanupPattern();
                workFlow.FolderFormat = string.IsNullOrEmpty(preset.FolderPattern) ? workFlow.FolderFormat : preset.FolderPattern.CleanupPattern();
                workFlow.LabelPattern = string.IsNullOrEmpty(preset.LabelPattern) ? workFlow.LabelPattern : preset.LabelPattern.CleanupPattern();
                workFlow.SanatizePatterns = preset.SanatizePatterns;
                workFlow.Incrementer = preset.SourceCounter;
                // Flatten wins when both flags are set; neither flag gives Preserve.
                workFlow.IgnoreFoldersType = preset.FlattenFolders ? IgnoreFoldersType.Flatten : preset.IgnoreEmptyFolders ? IgnoreFoldersType.Ignore : IgnoreFoldersType.Preserve;

                // Cleanup iconik values
                workFlow.IconikParameters = new string[0];
                workFlow.IconikSidecarExtensions = new string[0];
                workFlow.IconikSidecarDestinations = new string[0];

                // Add iconik stuff if iconik is enabled
                if (iconikEnabled)
                {
                    // Review Params
                    if (preset.IconikSidecarElements != null && preset.IconikSidecarElements.Length > 0)
                    {
                        // The workflow's sidecar arrays are reset to empty first. Preset lists
                        // replace them only when the feature is enabled and the list is non-empty,
                        // so the workflow never receives a null array here.
                        workFlow.IconikParameters = preset.IconikSidecarElements;
                    }

                    // Extensions
                    if (preset.IconikSidecarExtensions != null && preset.IconikSidecarExtensions.Length > 0)
                    {
                        workFlow.IconikSidecarExtensions = preset.IconikSidecarExtensions;
                    }

                    // Destinations
                    if (preset.IconikSidecarDestinations != null && preset.IconikSidecarDestinations.Length > 0)
                    {
                        workFlow.IconikSidecarDestinations = preset.IconikSidecarDestinations;
                    }
                }

                // What kind of filter?
                workFlow.FileFilterType = (preset.CopyOnlyfiles != null) ? FileFilterType.Include : FileFilterType.Exclude;

                // Add the favorite's rules
                List<IFilterRule> filterRulesList = new List<IFilterRule>();

                // The filter type is Include whenever CopyOnlyfiles is non-null, even if it is
                // empty. Each list is joined with "; " and parsed by FilterRuleHelper into rules
                // of its own type.
                if (preset.DoNotCopyFiles != null && preset.DoNotCopyFiles.Length > 0)
                {
                    filterRulesList.AddRange(FilterRuleHelper.ToFilterRules(string.Join("; ", preset.DoNotCopyFiles), FileFilterType.Exclude)?.ToList());
                }

                if (preset.CopyOnlyfiles != null && preset.CopyOnlyfiles.Length > 0)
                {
                    filterRulesList.AddRange(FilterRuleHelper.ToFilterRules(string.Join("; ", preset.CopyOnlyfiles), FileFilterType.Include)?.ToList());
                }
                // Rules from both lists end up in one array, exclusions first.
                workFlow.FilterRules = filterRulesList.ToArray();

                // Reviews are created only for non-empty element arrays; otherwise the new
                // workflow keeps its SourceReview and ClipReview as constructed.
                if (preset.SourceReviewElements?.Length > 0)
                {
                    workFlow.SourceReview = MapReviewParameters(preset.SourceReviewElements);
                }

                if (preset.ClipReviewElements?.Length > 0)
                {
                    workFlow.ClipReview = MapReviewParameters(preset.ClipReviewElements);
                }

                workFlows.Add(workFlow);
            }
            return workFlows;
        }

        /// <summary>
        /// The first matching rule picks the field class: selection (by type or options), count (by
        /// type or AutoIncrement), boolean (by type or default "true"/"false"), date-time (by type
        /// or a "{date}" default in any case), hidden, and otherwise text.
        /// </summary>
        private static ReviewCollection MapReviewParameters(ReviewElement[] reviewParameters)
        {
            ReviewCollection reviewCollection = new ReviewCollection();

            foreach (var rp in reviewParameters)
            {
                IReviewField field = null;

                // Special case when the review parameter contains options or the type is
                // a selection
                if (rp.Type.Equals(ReviewElementType.Selection) || rp.Options?.Length > 0)
                {
                    // When option names repeat, the first option's value is kept. For example,
                    // options A=1 and A=2 give the single entry A=1, so ToDictionary never sees a
                    // duplicate key.
                    field = new ReviewFieldSelection
                    {
                        DefaultValue = rp.DefaultValue,
                        Value = string.IsNullOrEmpty(rp.Value) ? rp.DefaultValue : rp.Value,
                        Options = (rp.Options ?? new ReviewOption[0]).GroupBy(option => option.Name).ToDictionary(group => group.Key, group => group.First().Value)
                    };
                }

                // Special case when the review parameter has a count type or has an autoincrement
                else if (rp.Type.Equals(ReviewElementType.Count) || rp.AutoIncrement == true)
                {
                    // Clear the autoincrement
                    rp.AutoIncrement = null;

                    // The element's own AutoIncrement is cleared on the passed-in preset object;
                    // the field is always auto-increment. An empty default and an empty value both
                    // fall back to "0".
                    field = new ReviewFieldInteger
                    {
                        DefaultValue = string.IsNullOrEmpty(rp.DefaultValue) ? "0" : rp.DefaultValue,
                        Value = string.IsNullOrEmpty(rp.Value) ? string.IsNullOrEmpty(rp.DefaultValue) ? "0" : rp.DefaultValue : rp.Value,
                        AutoIncrement = true
                    };
                }

                // Special case when the review parameter has a defaultvalue matching true or false or boolean as review element type
                else if (rp.Type.Equals(ReviewElementType.Boolean) || (rp.DefaultValue != null && rp.DefaultValue.In(StringComparison.InvariantCultureIgnoreCase, "true", "false")))
                {
                    // Convert.ToBoolean(null) returns false. Text other than "true" or "false" in
                    // either case raises FormatException. An empty value falls back to the
                    // default.
                    field = new ReviewFieldBoolean
                    {
                        DefaultValue = Convert.ToBoolean(rp.DefaultValue),
                        Value = string.IsNullOrEmpty(rp.Value) ? Convert.ToBoolean(rp.DefaultValue) : Convert.ToBoolean(rp.Value)
                    };
                }

                // Special case when the second parameter has a defaultvalue matching the date variable {Date} or it has the datetype as Review Element Type
                else if (rp.Type.Equals(ReviewElementType.DateTime) || rp.DefaultValue != null && rp.DefaultValue.ToLowerInvariant() == "{date}")
                {
                    // Only the date part is enabled. A stored value must be exactly yyyy-MM-dd, or
                    // ParseExact throws FormatException.
                    field = new ReviewFieldDateTime
                    {
                        DateEnabled = true
                    };

                    // An empty value leaves the date unset, so ReplaceFixedVariables later fills
                    // it from the supplied date and time.
                    if (string.IsNullOrEmpty(rp.Value))
                    {
                        (field as ReviewFieldDateTime).Value = null;
                    }
                    else
                    {
                        (field as ReviewFieldDateTime).Value = DateTime.ParseExact(rp.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                }

                // Special case when the second parameter has a Review Element Type of Hidden
                else if (rp.Type.Equals(ReviewElementType.Hidden))
                {
                    // Hidden fields ignore rp.Value and always take the default.
                    field = new ReviewFieldHidden
                    {
                        DefaultValue = rp.DefaultValue,
                        Value = rp.DefaultValue
                    };
                }

                // Anything else should become a string
                else
                {
                    field = new ReviewFieldString
                    {
                        DefaultValue = rp.DefaultValue,
                        Value = string.IsNullOrEmpty(rp.Value) ? rp.DefaultValue : rp.Value
                    };

                    // A text field whose default is exactly the source-name token is made
                    // persistent, matching the field AddReviewFieldsforPattern creates for that
                    // token.
                    if (BrateNix.SettingProvider.Instance.VAR_SOURCENAME.Equals((field as ReviewFieldString).DefaultValue))
                    {
                        (field as ReviewFieldString).Persistent = PersistenceType.Persistent;
                    }
                }

                if (field != null)
                {
                    // The header is the name without braces, e.g. "{Camera Tag}" becomes "Camera
                    // Tag". Variable keeps the braces so that pattern tokens match it.
                    field.Header = rp.Name.TrimStart('{').TrimEnd('}');
                    field.Variable = rp.Name;
                    reviewCollection.Fields.Add(field);
                }
            }
            return reviewCollection;
        }
        #endregion

        /// <summary>
        /// Maps the values of the given<paramref name="workFlow"/>'s iconik parameters 
        /// into a Dictionary
        /// </summary>
        public static Dictionary<string, string> MapToIconikParameters(this WorkFlowCopy workFlow, string[] iconikParametersArray, string calculatedLabel, CustomDateTime dateTime, string incrementer)
        {
            Dictionary<string, string> iconikParameters = new Dictionary<string, string>();
            // The workflow's own parameter list wins when it is non-empty; otherwise the supplied
            // array is used, and a null result yields an empty dictionary.
            string[] iconikParams = workFlow.IconikParameters != null && workFlow.IconikParameters.Length > 0 ? workFlow.IconikParameters : iconikParametersArray;

            if (iconikParams != null)
            {
                // Clip elements always go in as empty first
                if (workFlow.ClipReview != null)
                {
                    // Clip fields only reserve their header with an empty value. A source field
                    // with the same header overwrites that entry below.
                    foreach (string iconikParameter in iconikParams)
                    {
                        var reviewField = workFlow.ClipReview.Fields.FirstOrDefault(f => f.Variable.Equals(iconikParameter, StringComparison.InvariantCultureIgnoreCase));
                        if (reviewField != null)
                        {
                            iconikParameters.Add(reviewField.Header, string.Empty);
                        }
                    }
                }

                if (workFlow.SourceReview != null)
                {
                    foreach (string iconikParameter in iconikParams)
                    {
                        // If the source name is added to the iconik parameters
                        // add the calculated label.
                        if (iconikParameter.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCENAME) && workFlow.LabelPatternIsUsed)
                        {
                            iconikParameters.Add(iconikParameter, calculatedLabel);
                        }
                        else
                        {
                            var reviewField = workFlow.SourceReview.Fields.FirstOrDefault(f => f.Variable.Equals(iconikParameter, StringComparison.InvariantCultureIgnoreCase));
                            if (reviewField != null)
                            {
                                string value = reviewField.ValueToString();
                                // Source values overwrite any header already present, including
                                // the empty clip entries. A null value becomes an empty string.
                                if (iconikParameters.ContainsKey(reviewField.Header))
                                {
                                    iconikParameters[reviewField.Header] = value ?? string.Empty;
                                }
                                else
                                {
                                    iconikParameters.Add(reviewField.Header, value ?? string.Empty);
                                }
                            }
                        }
                    }
                }

                // Replace variables in the iconik parameter values
                foreach (var iconikParameter in iconikParams.Where(parameter => parameter.In<string>(BrateNix.SettingProvider.Instance.DefaultVariables)))
                {
                    // Default variables not yet present are added under their name without braces.
                    // Their fixed variables are resolved, so the counter token becomes
                    // incrementer.
                    var key = iconikParameter.TrimStart('{').TrimEnd('}');
                    if (!iconikParameters.ContainsKey(key))
                    {
                        // No custom-label values are passed, so date and time parts come straight
                        // from dateTime.
                        var value = iconikParameter.ReplaceFixedVariablesInValue(dateTime, calculatedLabel, incrementer);
                        iconikParameters.Add(key, value);
                    }
                }
            }
            return iconikParameters;
        }

        /// <summary>
        /// Copies all non-pristine values from the <paramref name="source"/>
        /// onto the <paramref name="destination"/> review by mapping on a per
        /// varible basis.
        /// </summary>
        public static void CopyReviewValues(this ReviewCollection source, ReviewCollection destination, bool copyCounterValue)
        {
            // A null destination is ignored. The counter field is copied only when
            // copyCounterValue is true.
            if (destination != null)
            {
                foreach (var field in source.Fields)
                {
                    if (!field.Variable.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER) || (field.Variable.Equals(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER) & copyCounterValue))
                    {
                        // Other fields are matched by Variable, ignoring case, and are copied only
                        // when the source field is not pristine.
                        IReviewField destField = destination.Fields.FirstOrDefault(destF => destF.Variable.Equals(field.Variable, StringComparison.InvariantCultureIgnoreCase));
                        if (destField != null && !field.IsPristine)
                        {
                            // Each class check is independent. A pair whose classes differ copies
                            // nothing.
                            if (destField is ReviewFieldString &&
                                field is ReviewFieldString)
                            {
                                (destField as ReviewFieldString).Value = (field as ReviewFieldString).Value;
                            }
                            if (destField is ReviewFieldInteger &&
                                field is ReviewFieldInteger)
                            {
                                (destField as ReviewFieldInteger).Value = (field as ReviewFieldInteger).Value;
                            }
                            if (destField is ReviewFieldDateTime &&
                                field is ReviewFieldDateTime)
                            {
                                (destField as ReviewFieldDateTime).Value = (field as ReviewFieldDateTime).Value;
                            }
                            if (destField is ReviewFieldSelection &&
                                field is ReviewFieldSelection)
                            {
                                (destField as ReviewFieldSelection).Value = (field as ReviewFieldSelection).Value;
                            }
                            if (destField is ReviewFieldBoolean &&
                                field is ReviewFieldBoolean)
                            {
                                (destField as ReviewFieldBoolean).Value = (field as ReviewFieldBoolean).Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the <paramref name="workFlow"/>'s <para>SourceReview</para> field's values
        /// and and resets the incrementer.
        /// </summary>
        public static void Clear(this WorkFlowCopy workFlow)
        {
            // SourceReview must be non-null here; each field resets itself through ResetValue.
            foreach (var field in workFlow.SourceReview.Fields)
            {
                field.ResetValue();
            }

            // The counter restarts at 1, padded to its current width but to at least three digits.
            // For example, "0042" becomes "0001" and "7" becomes "001".
            workFlow.Incrementer = 1.ToString("D" + Math.Max(3, workFlow.Incrementer.Length));
        }

        /// <summary>
        /// Sets the rename and folder pattern of the given <paramref name="workFlow"/>
        /// to default, using the file name and source name variables
        /// </summary>
        public static WorkFlowCopy WithDefaultPatterns(this WorkFlowCopy workFlow)
        {
            // Only empty patterns are replaced, with the file-name and source-name tokens, which
            // MapToPreset stores back as empty.
            workFlow.RenamePattern = string.IsNullOrEmpty(workFlow.RenamePattern) ? BrateNix.SettingProvider.Instance.VAR_FILENAME : workFlow.RenamePattern;
            workFlow.FolderFormat = string.IsNullOrEmpty(workFlow.FolderFormat) ? BrateNix.SettingProvider.Instance.VAR_SOURCENAME : workFlow.FolderFormat;
            return workFlow;
        }

        /// <summary>
        /// Populates the organize settings with settings read from persistance
        /// </summary>
        public static WorkFlowCopy PopulatedWithOrganizeSettings(this WorkFlowCopy workFlow)
        {
            // Populate
            workFlow.RenamePattern = BrateNix.SettingProvider.Instance.GetSetting("Rename").GetValue<string>("Pattern");
            // Stored settings overwrite the workflow's own values. AddVariablesToSourceReview then
            // builds the review only if the workflow has none.
            workFlow.FolderFormat = BrateNix.SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Pattern");
            workFlow.Incrementer = BrateNix.SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Incrementer");
            workFlow.LabelPattern = BrateNix.SettingProvider.Instance.GetSetting("Label").GetValue<string>("Pattern");
            workFlow.FilterRules = FilterRuleHelper.JsonToFilterRules(BrateNix.SettingProvider.Instance.GetSetting("Filter").GetValue<string>("Rules"));
            workFlow.IgnoreFoldersType = BrateNix.SettingProvider.Instance.GetSetting("IgnoreFolders").GetValue<IgnoreFoldersType>();

            // Must run after the patterns are set, because the review fields are derived from
            // them.
            AddVariablesToSourceReview(workFlow);

            return workFlow;
        }

        /// <summary>
        /// Determines wether the given <paramref name="workFlow"/> 
        /// has set default values for it's organize settings
        /// </summary>
        public static bool OrganizeValuesAreDefault(this WorkFlowCopy workFlow)
        {
            // True only when every organize setting is empty and folders are preserved. A pattern
            // set to a default token, such as the file-name token, counts as non-default.
            return string.IsNullOrEmpty(workFlow.FilterRules.ToExtensionsString()) &&
                   string.IsNullOrEmpty(workFlow.RenamePattern) &&
                   string.IsNullOrEmpty(workFlow.FolderFormat) &&
                   string.IsNullOrEmpty(workFlow.LabelPattern) &&
                   workFlow.IgnoreFoldersType == IgnoreFoldersType.Preserve;
        }

        /// <summary>
        /// Determines wether the given <paramref name="workFlow"/> 
        /// has custom variables registered.
        /// </summary>
        public static bool HasCustomVariablesOrSourceReview(this WorkFlowCopy workFlow)
        {
            // A review without fields never counts, even with AlwaysShow. A review with fields
            // counts when AlwaysShow is set or when any field's Variable is outside the default
            // variable list, compared without case.
            if (workFlow.SourceReview?.Fields.Count > 0)
            {
                if (!workFlow.SourceReview.AlwaysShow)
                {
                    return !workFlow.SourceReview.Fields.All(field => field.Variable.In(StringComparison.InvariantCultureIgnoreCase, BrateNix.SettingProvider.Instance.DefaultVariables));
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets the <paramref name="workFlow"/>'s source name variable to it's default
        /// value.
        /// </summary>
        public static WorkFlowCopy ResetSourceName(WorkFlowCopy workFlow)
        {
            // Every text field is reset to its default, not only the source-name field; other
            // field classes are untouched.
            if (workFlow.SourceReview != null)
            {
                workFlow.SourceReview.Fields.Where(field => field is ReviewFieldString).ToList()
                        .ForEach(srf => (srf as ReviewFieldString).Value = (srf as ReviewFieldString).DefaultValue);
            }

            return workFlow;
        }

        public static WorkFlowCopy GetDefaultWorkFlowCopy()
        {
            // Patterns start empty, the counter starts at "001", there are no filter rules, and
            // folders are preserved. Hashing, checkpoint and MHL come from stored settings.
            var workFlow = new WorkFlowCopy();
            workFlow.HashType = BrateNix.SettingProvider.Instance.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType");
            workFlow.CheckpointEnabled = BrateNix.SettingProvider.Instance.GetSetting("Checkpoint").GetValue<bool>("Enabled");
            workFlow.CheckpointMode = BrateNix.SettingProvider.Instance.GetSetting("Checkpoint").GetValue<CheckpointMode>("Mode");
            workFlow.MHLType = BrateNix.SettingProvider.Instance.GetSetting("MHL").GetValue<MHLType>();
            workFlow.CreateMHLSidecars = BrateNix.SettingProvider.Instance.GetSetting("Sidecar").GetValue<bool>("MHL");
            workFlow.RenamePattern = string.Empty;
            workFlow.FolderFormat = string.Empty;
            workFlow.LabelPattern = string.Empty;
            workFlow.Incrementer = "001";
            workFlow.FilterRules = new IFilterRule[] { };
            workFlow.IgnoreFoldersType = IgnoreFoldersType.Preserve;
            return workFlow;
        }

        public static WorkFlowVerification GetDefaultWorkFlowVerification()
        {
            var workFlow = new WorkFlowVerification();
            workFlow.HashType = BrateNix.SettingProvider.Instance.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType");

            return workFlow;
        }

        /// <summary>
        /// Attempts to extract all relevant variables from the given <paramref name="customLabel"/>.
        /// </summary>
        public static bool ExtractVariablesFromCustomLabel(WorkFlowCopy workFlowCopy, string customLabel, string sourceName, out Dictionary<string, string> variables)
        {
            // variables is always a new dictionary. The method returns true when no lookup is
            // needed or values were read, and false when the label does not fit the label pattern.
            variables = new Dictionary<string, string>();

            // No need when we don't have a custom label or when the custom label is not used in the rename or folder patterns
            if (customLabel == null || workFlowCopy.LabelPatternVariablesUsedInRenamePatternOrFolderFormat == false)
            {
                return true;
            }

            // The counter group needs at least as many digits as the current Incrementer; for
            // example, "001" requires three or more digits.
            Regex regex = BuildRegexFromLabelPattern(workFlowCopy.LabelPattern, sourceName, workFlowCopy.Incrementer.Length);
            if (!regex.IsMatch(customLabel))
            {
                return false;
            }

            // Reached only when the regex matches somewhere in the label; the regex is unanchored,
            // so the match need not start at the beginning.
            variables = DistilValuesFromCustomLabel(regex, customLabel);
            return true;
        }

        private static Dictionary<string, string> DistilValuesFromCustomLabel(Regex regex, string customLabel)
        {
            Dictionary<string, string> variables = new Dictionary<string, string>();
            // Only the counter and the date and time parts are collected. A group that did not
            // match, or that the pattern lacks, has an empty value and is skipped.
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER);
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_YEAR4);
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_YEAR2);
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_MONTH);
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_DAY);
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_HOUR);
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_MINUTE);
            AddMatchedVariableToDictionary(regex, customLabel, variables, BrateNix.SettingProvider.Instance.VAR_SECOND);
            return variables;
        }

        private static void AddMatchedVariableToDictionary(Regex regex, string label, Dictionary<string, string> variables, string variable)
        {
            // The regex is matched again for each variable; group names are the tokens without
            // braces or spaces.
            var value = regex.Match(label).Groups[variable.GetRegexGroupName()].Value;
            if (!String.IsNullOrEmpty(value))
            {
                variables.Add(variable, value);
            }
        }

        /// <summary>
        /// Builds a regex from the recognised variables of the label pattern, in order. For
        /// example, "X_" followed by the counter token, "-", and the day token gives the counter
        /// group, ".{1}", and the day group.
        /// </summary>
        private static Regex BuildRegexFromLabelPattern(string labelPattern, string sourceName, int incrementerLength)
        {
            string pattern = string.Empty;

            var variablesRegex = new Regex("{[^{}]+}");
            // Keep track to know whether the pattern match can start at an exact position or should be anywhere.
            bool startExactPosition = false;
            string lastMatchValue = string.Empty;
            // Each pass finds the earliest recognised variable by index and then cuts the pattern
            // just after it.
            while (labelPattern.Length > 0)
            {
                int nextMatchIndex = -1;
                foreach (Match match in variablesRegex.Matches(labelPattern))
                {
                    if (match.Value.ContainsAny(StringComparison.InvariantCultureIgnoreCase,
                        BrateNix.SettingProvider.Instance.VAR_SOURCENAME,
                        BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER,
                        BrateNix.SettingProvider.Instance.VAR_YEAR4,
                        BrateNix.SettingProvider.Instance.VAR_YEAR2,
                        BrateNix.SettingProvider.Instance.VAR_MONTH,
                        BrateNix.SettingProvider.Instance.VAR_DAY,
                        BrateNix.SettingProvider.Instance.VAR_HOUR,
                        BrateNix.SettingProvider.Instance.VAR_MINUTE,
                        BrateNix.SettingProvider.Instance.VAR_SECOND))
                    {
                        // The recognised tokens are matched with ContainsAny, so any brace group
                        // that contains one of them also counts.
                        if (nextMatchIndex == -1 || match.Index < nextMatchIndex)
                        {
                            nextMatchIndex = match.Index;
                            lastMatchValue = match.Value;
                        }
                    }
                }

                if (nextMatchIndex > -1)
                {
                    // Gap text becomes ".{n}" for its n characters, so the label must have exactly
                    // that many characters there, of any kind. Text before the first variable
                    // emits nothing, and neither does a zero-length gap.
                    pattern += startExactPosition && nextMatchIndex > 0 ? string.Format(".{{{0}}}{1}", nextMatchIndex, lastMatchValue) : lastMatchValue;
                    labelPattern = labelPattern.Substring(nextMatchIndex + lastMatchValue.Length);
                    startExactPosition = true;
                }
                else
                {
                    // When no recognised variable remains, trailing literal text is dropped from
                    // the regex.
                    labelPattern = string.Empty;
                }
            }

            // Create real variable
            pattern = pattern.Replace(BrateNix.SettingProvider.Instance.VAR_SOURCENAME, Regex.Escape(sourceName))
                             .Replace(BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER, $@"(?<{BrateNix.SettingProvider.Instance.VAR_SOURCECOUNTER.GetRegexGroupName()}>[0-9]{{{incrementerLength},}})")
                             .Replace(BrateNix.SettingProvider.Instance.VAR_YEAR4, $@"(?<{BrateNix.SettingProvider.Instance.VAR_YEAR4.GetRegexGroupName()}>[0-9]{{4}})")
                             .Replace(BrateNix.SettingProvider.Instance.VAR_YEAR2, $@"(?<{BrateNix.SettingProvider.Instance.VAR_YEAR2.GetRegexGroupName()}>[0-9]{{2}})")
                             .Replace(BrateNix.SettingProvider.Instance.VAR_MONTH, $@"(?<{BrateNix.SettingProvider.Instance.VAR_MONTH.GetRegexGroupName()}>[0-9]{{2}})")
                             .Replace(BrateNix.SettingProvider.Instance.VAR_DAY, $@"(?<{BrateNix.SettingProvider.Instance.VAR_DAY.GetRegexGroupName()}>[0-9]{{2}})")
                             .Replace(BrateNix.SettingProvider.Instance.VAR_HOUR, $@"(?<{BrateNix.SettingProvider.Instance.VAR_HOUR.GetRegexGroupName()}>[0-9]{{2}})")
                             .Replace(BrateNix.SettingProvider.Instance.VAR_MINUTE, $@"(?<{BrateNix.SettingProvider.Instance.VAR_MINUTE.GetRegexGroupName()}>[0-9]{{2}})")
                             .Replace(BrateNix.SettingProvider.Instance.VAR_SECOND, $@"(?<{BrateNix.SettingProvider.Instance.VAR_SECOND.GetRegexGroupName()}>[0-9]{{2}})");
            // The source name becomes escaped literal text, and the counter group needs at least
            // incrementerLength digits. Year4 needs exactly four digits, and the other date and
            // time parts need exactly two.
            return new Regex(pattern);
        }

        private static string GetRegexGroupName(this string variable)
        {
            // For example, "{Camera Tag}" becomes "CameraTag", which can serve as a named group.
            return variable.TrimStart('{').TrimEnd('}').Replace(" ", "");
        }

        /// <summary>
        /// The checks run in this order and the first matching class wins; an unrecognised class
        /// gives null.
        /// </summary>
        public static ReviewElementType? ToParameterType(this IReviewField reviewField)
        {
            if (reviewField is ReviewFieldString)
            {
                return ReviewElementType.String;
            }

            if (reviewField is ReviewFieldSelection)
            {
                return ReviewElementType.Selection;
            }

            if (reviewField is ReviewFieldInteger)
            {
                return ReviewElementType.Count;
            }

            if (reviewField is ReviewFieldBoolean)
            {
                return ReviewElementType.Boolean;
            }

            if (reviewField is ReviewFieldDateTime)
            {
                return ReviewElementType.DateTime;
            }

            if (reviewField is ReviewFieldHidden)
            {
                return ReviewElementType.Hidden;
            }

            return null;
        }

        /// <summary>
        /// Removes all superflous double, single and whitespace characters
        /// </summary>
        public static string SanatizePattern(this string pattern, params string[] characters)
        {
            // A null character list returns the pattern unchanged. Otherwise
            // RemoveDoubleCharacters runs first, then leading and trailing listed strings are
            // trimmed.
            if (characters == null)
            {
                return pattern;
            }
            // Remove all double characters
            pattern = pattern.RemoveDoubleCharacters(characters);

            // Remove all starting single or whitespace characters
            while (pattern.StartsWithAny(StringComparison.InvariantCultureIgnoreCase, characters))
            {
                // The loop repeats until no listed string starts the pattern, so stacked leading
                // separators are all removed.
                pattern = pattern.TrimStartAny(StringComparison.InvariantCultureIgnoreCase, characters);
            }

            // Remove all ending single or whitespace characters
            while (pattern.EndsWithAny(StringComparison.InvariantCultureIgnoreCase, characters))
            {
                // Same for the end: the loop stops only when no listed string ends the pattern.
                pattern = pattern.TrimEndAny(StringComparison.InvariantCultureIgnoreCase, characters);
            }
            return pattern;
        }
    }
}
