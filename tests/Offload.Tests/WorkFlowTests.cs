/*
 * Checks how a copy workflow picks and names its files. Filter rules are parsed from JSON or a
 * semicolon list, and folder and rename patterns are filled from source name, date and counters.
 * The day offset is read from the registry, and review fields supply extra pattern variables. One
 * test walks a real temp folder through IOLogic so the rename pattern reaches a queued file. The
 * review tests cover deep copies, reset notifications and the JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ExecutionLogic.Process;
using FenleNex.Win.SharedDependencies.MHL;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Preset;
using IBusinessLogic.Entities.Review;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using Microsoft.Win32;
using Resources.Types;
using Xunit;

namespace Offload.Tests
{
    /// <summary>
    /// The rules a transfer names and picks its files by: filter rules, the workflow's patterns
    /// and the review fields that fill them.
    /// </summary>
    public class WorkFlowTests
    {
        /// <summary>
        /// A fixed date, 7 March 2024 09:05:02, so date variables fill to known digits such as
        /// 2024-03-07.
        /// </summary>
        private static readonly CustomDateTime Date = new CustomDateTime(new DateTime(2024, 3, 7, 9, 5, 2));

        /// <summary>
        /// Wraps a bare file name as a 10-byte normal file; only the name matters to extension
        /// rules.
        /// </summary>
        private static bool Passes(IFilterRule[] rules, string fileName) => rules.Pass(new FileInformation(fileName, 10, FileAttributes.Normal));

        [Fact]
        public void ExtensionRulesFromTheirJsonLeaveFilesOutOrLetOnlySomeIn()
        {
            var exclude = "[{\"filterRule\":\"extension\",\"comparison\":\"is not\",\"extensions\":[\".tmp\",\".THM\"]}]".JsonToFilterRules();
            // A semicolon list whose entries may lack the dot; matching ignores case, so .MP4 lets
            // clip.mp4 in.
            var include = "mov; .MP4".ToFilterRules(FileFilterType.Include);

            Assert.True(Passes(exclude, "A001.mov"));
            // .THM in the rule excludes A001.thm, so exclusion also ignores case.
            Assert.False(Passes(exclude, "A001.thm"));
            Assert.Equal(FileFilterType.DoNotCopyTheseFiles, exclude.ToFileFilterType());
            Assert.True(Passes(include, "clip.mp4"));
            Assert.False(Passes(include, "clip.wav"));
            Assert.Equal(FileFilterType.OnlyCopyTheseFiles, include.ToFileFilterType());
            var json = include.FilterRulesToJson();
            // An include list serialises with the comparison is, the counterpart of is not, and
            // keeps excluding clip.wav after the round trip.
            Assert.Contains("\"comparison\":\"is\"", json);
            Assert.False(Passes(json.JsonToFilterRules(), "clip.wav"));
            // Unparseable JSON yields an empty rule array rather than an exception.
            Assert.Empty("not json".JsonToFilterRules());
        }

        [Fact]
        public void RulesOfAnotherKindInTheFilterJsonLeaveTheDecisionToTheExtensionRule()
        {
            var workFlow = new WorkFlowCopy();
            // A fresh workflow reports no filter in use until rules are set.
            Assert.False(workFlow.FileFilterIsUsed);
            workFlow.FilterRules = "[{\"filterRule\":\"hidden\",\"comparison\":\"is true\"},{\"filterRule\":\"extension\",\"comparison\":\"is not\",\"extensions\":[\".tmp\"]}]".JsonToFilterRules();

            // The copy must carry the rules across; the hidden rule doesn't stop A001.mov, so the
            // extension rule alone decides.
            var copy = workFlow.DeepCopy();

            Assert.True(copy.FileFilterIsUsed);
            Assert.True(Passes(copy.FilterRules, "A001.mov"));
            Assert.False(Passes(copy.FilterRules, "x.tmp"));
        }

        [Fact]
        public void FolderAndRenamePatternsFillTheirVariables()
        {
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            workFlow.FolderFormat = "{yyyy}-{MM}-{DD}/{Source Name}_{Counter}/{File Extension}";
            workFlow.RenamePattern = "{source name}_{File Counter}_{Filename}";
            workFlow.Incrementer = "007";

            // Trace: {yyyy}-{MM}-{DD} gives 2024-03-07 from Date, {Source Name} turns A:B into A_B
            // and {Counter} gives the incrementer 007. {File Extension} and its slash vanish from
            // the folder path, and the forward slashes come out as backslashes.
            Assert.Equal(@"2024-03-07\A_B_007", workFlow.GetFolderFormat("A:B", "A:B", Date, false));
            // The lower-case {source name} still fills, and {File Counter} pads the given 42 to
            // six digits.
            Assert.Equal("A_B_000042_clip.mov", workFlow.GetRenamePattern("A:B", "A:B", Date, "clip.mov", 42));

            // Indexing names each file by the pattern; the extension variable places the extension
            // once.
            workFlow.RenamePattern = "{Source Name}_{Filename}{File Extension}";
            // With {File Extension} in the pattern, {Filename} gives clip without its extension;
            // in the pattern above it gave clip.mov.
            Assert.Equal("A_B_clip.mov", workFlow.GetRenamePattern("A:B", "A:B", Date, "clip.mov"));
            // A unique temp parent holding an A001 folder, so the source name is A001 and the
            // finally can delete the whole parent.
            var source = Path.Combine(Path.GetTempPath(), "workflow-" + Guid.NewGuid().ToString("N"), "A001");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "clip.mov"), "clip");
            try
            {
                var sourceNode = new SourceNode(new Node(new Drive(source), NodeLocation.SOURCES, new[] { source }) { WorkFlow = workFlow });
                // Building the transfer queue names each file; the single clip yields exactly one
                // ProcessFile.
                var file = IOLogic.BuildFileAndFolderQueue(sourceNode, CancellationToken.None, new MhlController()).ProcessList.OfType<ProcessFile>().Single();
                // A001, the source folder's name, fills {Source Name} here.
                Assert.Equal("A001_clip.mov", file.RenamedFileName);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(source), true);
            }
        }

        [Fact]
        public void BeforeTheDayOffsetTheHourCountsOnFromTheDayBefore()
        {
            // 02:00 today with the day starting at 06:00 is 26:00 of yesterday.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\Date", "Current", DateTime.Today.AddHours(2).ToString("o"));
            // With the day starting at 06:00, the pinned time of 02:00 falls before the day
            // offset.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\Date", "Offset", "06:00:00");
            try
            {
                var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
                workFlow.FolderFormat = "{DD}-{HH}";

                // The default CustomDateTime picks up the Current value set above, which keeps the
                // result independent of when the test runs.
                Assert.Equal(DateTime.Today.AddDays(-1).ToString("dd") + "-26", workFlow.GetFolderFormat("A001", "A001", new CustomDateTime(), false));
            }
            finally
            {
                // Both values are deleted afterwards so no other test inherits the pinned time or
                // the offset.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Hedge\Date", true))
                {
                    key.DeleteValue("Current");
                    key.DeleteValue("Offset");
                }
            }
        }

        [Fact]
        public void AReviewFieldsValueReplacesItsVariable()
        {
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            workFlow.FolderFormat = @"{Camera}\{Source Name}";
            // {Camera} is not a built-in variable, so a string review field is added for it.
            workFlow.AddVariablesToSourceReview();

            var camera = workFlow.SourceReview.Fields.OfType<ReviewFieldString>().Single(field => field.Variable == "{Camera}");
            // With {Camera} still empty, the workflow reports that it needs input.
            Assert.True(workFlow.RequiresInput());
            camera.SetValue("B-Cam ");

            // The trailing space in the entered value is trimmed before it replaces {Camera}.
            Assert.Equal(@"B-Cam\A001", workFlow.GetFolderFormat("A001", "A001", Date, true));
        }

        [Fact]
        public void PresetReviewElementsWithoutDefaultOrOptionsBecomeFields()
        {
            var preset = new Preset
            {
                Name = "Cam",
                SourceReviewElements = new[]
                {
                    new ReviewElement { Name = "{Camera}", Type = ReviewElementType.String, Value = "B-Cam" },
                    new ReviewElement { Name = "{Reel}", Type = ReviewElementType.Selection, Value = "R1" }
                }
            };

            // Mapping turns each review element into a field of its type, and the string element's
            // value becomes that field's value.
            var workFlow = (WorkFlowCopy)new[] { preset }.ToList().MapToWorkflows(false).Single();

            Assert.Equal("B-Cam", workFlow.SourceReview.Fields.OfType<ReviewFieldString>().Single().Value);
            // A selection element without options gives a field with an empty option list, even
            // though it has a value.
            Assert.Empty(workFlow.SourceReview.Fields.OfType<ReviewFieldSelection>().Single().Options);
        }

        [Fact]
        public void ACopiedReviewKeepsAlwaysShowAndTellsOnlyItsOwnListeners()
        {
            var review = new ReviewCollection { AlwaysShow = true };
            review.Fields.Add(new ReviewFieldString { Header = "Camera", Value = "A" });
            var changes = 0;
            // Counts change events raised by the original field only.
            review.Fields[0].PropertyChanged += (sender, args) => changes++;

            // The deep copy must carry AlwaysShow and have its own fields, so setting B on the
            // copy fires no handler on the original.
            var copy = review.DeepCopy();
            copy.Fields[0].SetValue("B");

            Assert.True(copy.AlwaysShow);
            Assert.Equal(0, changes);
        }

        [Fact]
        public void ResettingAnEditedFieldTellsItsListeners()
        {
            var changed = new List<string>();
            foreach (var field in new IReviewField[] { new ReviewFieldString { DefaultValue = "A" }, new ReviewFieldSelection { DefaultValue = "R1" } })
            {
                // The value is edited before subscribing, so only the change made by the reset is
                // recorded.
                field.SetValue("edited");
                field.PropertyChanged += (sender, args) => changed.Add(((IReviewField)sender).ValueToString());
                field.ResetValue();
            }

            // Each reset raises a change whose value is already the default: A for the string
            // field, R1 for the selection.
            Assert.Equal(new[] { "A", "R1" }, changed);
        }

        [Fact]
        public void AReviewWithDateAndSelectionFieldsIsReadBackFromItsJson()
        {
            var review = new ReviewCollection();
            review.Fields.Add(new ReviewFieldString { Header = "Camera", Value = "A" });
            review.Fields.Add(new ReviewFieldDateTime { Header = "Shot", Value = new DateTime(2024, 3, 7) });
            review.Fields.Add(new ReviewFieldSelection { Header = "Reel", Value = "R1", Options = new Dictionary<string, string> { { "R1", "Reel 1" } } });

            // A JSON round trip must keep field order, field types and option labels.
            var read = review.ReviewCollectionToJson().JsonToReviewCollection();

            Assert.Equal(new[] { "Camera", "Shot", "Reel" }, read.Fields.Select(field => field.Header));
            // A date field's string form is the date alone, in yyyy-MM-dd, with no time part.
            Assert.Equal("2024-03-07", read.Fields[1].ValueToString());
            Assert.Equal("Reel 1", ((ReviewFieldSelection)read.Fields[2]).Options["R1"]);
        }
    }
}
