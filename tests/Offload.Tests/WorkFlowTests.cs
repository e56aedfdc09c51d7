using System;
using System.IO;
using System.Linq;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Review;
using IBusinessLogic.Entities.WorkFlow;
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
        private static readonly CustomDateTime Date = new CustomDateTime(new DateTime(2024, 3, 7, 9, 5, 2));

        private static bool Passes(IFilterRule[] rules, string fileName) => rules.Pass(new FileInformation(fileName, 10, FileAttributes.Normal));

        [Fact]
        public void ExtensionRulesFromTheirJsonLeaveFilesOutOrLetOnlySomeIn()
        {
            var exclude = "[{\"filterRule\":\"extension\",\"comparison\":\"is not\",\"extensions\":[\".tmp\",\".THM\"]}]".JsonToFilterRules();
            var include = "mov; .MP4".ToFilterRules(FileFilterType.Include);

            Assert.True(Passes(exclude, "A001.mov"));
            Assert.False(Passes(exclude, "A001.thm"));
            Assert.Equal(FileFilterType.DoNotCopyTheseFiles, exclude.ToFileFilterType());
            Assert.True(Passes(include, "clip.mp4"));
            Assert.False(Passes(include, "clip.wav"));
            Assert.Equal(FileFilterType.OnlyCopyTheseFiles, include.ToFileFilterType());
            var json = include.FilterRulesToJson();
            Assert.Contains("\"comparison\":\"is\"", json);
            Assert.False(Passes(json.JsonToFilterRules(), "clip.wav"));
            Assert.Empty("not json".JsonToFilterRules());
        }

        [Fact]
        public void FolderAndRenamePatternsFillTheirVariables()
        {
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            workFlow.FolderFormat = "{yyyy}-{MM}-{DD}/{Source Name}_{Counter}/{File Extension}";
            workFlow.RenamePattern = "{source name}_{File Counter}_{Filename}";
            workFlow.Incrementer = "007";

            Assert.Equal(@"2024-03-07\A_B_007", workFlow.GetFolderFormat("A:B", "A:B", Date, false));
            Assert.Equal("A_B_000042_clip.mov", workFlow.GetRenamePattern("A:B", "A:B", Date, "clip.mov", 42));
        }

        [Fact]
        public void AReviewFieldsValueReplacesItsVariable()
        {
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            workFlow.FolderFormat = @"{Camera}\{Source Name}";
            workFlow.AddVariablesToSourceReview();

            var camera = workFlow.SourceReview.Fields.OfType<ReviewFieldString>().Single(field => field.Variable == "{Camera}");
            Assert.True(workFlow.RequiresInput());
            camera.SetValue("B-Cam ");

            Assert.Equal(@"B-Cam\A001", workFlow.GetFolderFormat("A001", "A001", Date, true));
        }
    }
}
