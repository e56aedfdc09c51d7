using System.IO;
using System.Linq;
using BrateNix;
using IBusinessLogic.Entities.Preset;

namespace IBusinessLogic.Entities.WorkFlow
{
    /// <summary>
    /// The workflow of the preset the SessionVariable setting selects, from the presets folder;
    /// the default workflow when no preset of that name exists.
    /// </summary>
    public class WorkFlowProvider
    {
        public static WorkFlowProvider Instance { get; } = new WorkFlowProvider();

        private WorkFlowCopy m_SelectedPreset;

        private WorkFlowProvider()
        {
        }

        private static string PresetsFolder => Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, SettingProvider.PRESETS_FOLDERNAME);

        /// <summary>
        /// Loaded when first asked for and again when another preset is selected, so review
        /// values and counters changed on it stay until they are saved.
        /// </summary>
        public WorkFlowCopy SelectedPreset
        {
            get
            {
                var name = SettingProvider.Instance.GetSetting("SessionVariable").GetValue<string>("SelectedPreset");
                if (m_SelectedPreset == null || (m_SelectedPreset.Name ?? string.Empty) != name)
                {
                    m_SelectedPreset = PresetHelper.LoadPresets(PresetsFolder).MapToWorkflows(SettingProvider.Instance.GetSetting("Iconik").GetValue<bool>("Enabled")).OfType<WorkFlowCopy>().FirstOrDefault(workFlow => workFlow.Name == name)
                                       ?? WorkFlowHelper.GetDefaultWorkFlowCopy().PopulatedWithOrganizeSettings();
                }
                return m_SelectedPreset;
            }
        }

        /// <summary>
        /// Writes the workflow's review values and counter back to the preset it came from; the
        /// default workflow has no preset to write.
        /// </summary>
        public void SaveSourceReviewValuesAndIncrementer(WorkFlowCopy workFlow)
        {
            var presets = PresetHelper.LoadPresets(PresetsFolder);
            var preset = presets.FirstOrDefault(candidate => candidate.Name == workFlow.Name);
            if (preset != null)
            {
                workFlow.MapToPreset(preset, true);
                PresetHelper.SavePresets(presets.Where(candidate => candidate.FileName == preset.FileName).ToList(), preset.FileName);
            }
        }
    }
}
