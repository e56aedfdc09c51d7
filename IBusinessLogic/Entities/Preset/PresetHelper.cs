/*
 * Loads, migrates, normalizes and saves presets stored as JSON arrays in .hedge files. A folder
 * load reads each *.hedge file through GetPresetsFromFile, after replacing a lone
 * CreateFirstPreset.hedge with a preset generated from the current settings. GetPresetsFromFile
 * detects older files by the version of the first entry, converts them and writes them back, then
 * fills in names, file names, filters, sanitize patterns and the source counter. SavePresets
 * groups presets by FileName and writes each group to its own file in the Presets folder under the
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Utilities.Collection;
using Utilities.FileSystem;
using log4net;
// ReSharper disable once RedundantNameQualifier
using Resources.Types;
using Utilities.Enums;
using BrateNix;
using IBusinessLogic.Entities.Filter;
using Newtonsoft.Json;
using File = LongPath.File;
using Path = LongPath.Path;

namespace IBusinessLogic.Entities.Preset
{
    public static class PresetHelper
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This method loads the presets from the given path.
        /// </summary>
        /// <param name="path">The path to the folder with different preset .hedge files, or a single preset .hedge file.</param>
        /// <returns>A list of valid presets.</returns>
        public static List<Preset> LoadPresets(string path)
        {
            try
            {
                // A folder is loaded file by file with normalization. A single file is
                // deserialized directly, with no migration or normalization. A missing path, or
                // any exception, gives an empty list.
                if (FileFolderHelper.IsFolder(path))
                {
                    FileFolderHelper.GetFilesFromDirectory(path, out var files, out _, out _, false, "*.hedge");
                    // first preset file creation
                    if (files.Length == 1 && Path.GetFileName(files[0]).Equals("CreateFirstPreset.hedge"))
                    {
                        // The marker file's path is replaced by the path of the generated preset
                        // file, so the loop below loads the new preset instead.
                        files[0] = CreateMyFirstTemplate();
                    }
                    // remove all presets with same name
                    var presets = new List<Preset>();
                    foreach (var file in files)
                    {
                        try
                        {
                            var presetsFromFile = GetPresetsFromFile(file);
                            // Duplicate names are removed only within the same file, keeping the
                            // first preset. The same name in different files is kept.
                            presets.AddRange(presetsFromFile.GroupBy(pta => pta.Name).Select(group => group.First()));
                        }
                        catch (Exception e)
                        {
                            // A file that fails to load is logged and skipped, and the remaining
                            // files still load.
                            m_Logger.Error($"An exception occurred in Loading Preset file '{file}'. Message: " + e.Message);
                        }
                    }
                    
                    return presets.OrderBy(preset => preset.Name).ToList();
                }
                if (File.Exists(path))
                {
                    // This branch returns the presets as stored, without the fixes applied in
                    // GetPresetsFromFile.
                    return JsonConvert.DeserializeObject<List<Preset>>(File.ReadAllText(path));
                }
                m_Logger.Error($"Preset file '{path}' does not exist.");
                return new List<Preset>();
            }
            catch (Exception e)
            {
                m_Logger.Error("An exception occurred in LoadPresets. Message: " + e.Message);
                return new List<Preset>();
            }
        }

        /// <summary>
        /// This method loads presets from a .hedge file.
        /// </summary>
        /// <param name="file">The file path.</param>
        /// <returns>A list of presets of the file.</returns>
        private static List<Preset> GetPresetsFromFile(string file)
        {
            var json = File.ReadAllText(file);
            var presetVersion = GetPresetVersion(json);
            List<Preset> presetsToAdd = null;
            var presetUpdated = false;
            // A version above zero means the current format. Anything else, including a missing
            // version that converts to 0, is read as the older Preset_V0 format and migrated.
            if (presetVersion > 0)
            {
                presetsToAdd = JsonConvert.DeserializeObject<List<Preset>>(json);
            }
            else
            {
                var deprecatedPresets = JsonConvert.DeserializeObject<List<Preset_V0>>(json);
                presetsToAdd = UpdateDeprecatedPresets(deprecatedPresets);
                presetUpdated = true;
            }

            // more bug fixing / workaround
            int n = 0;
            presetsToAdd.ForEach( pta =>
                                  {
                                      pta.FileName = Path.GetFileName(file);
                                      // set the name if it is not set
                                      pta.Name = pta.Name ?? Path.GetFileNameWithoutExtension(file) + (presetsToAdd.Count > 1 ? $" - {n++}" : "");
                                      // remove preset filter null entries
                                      HandleFileFilters(pta);
                                      // A null list becomes empty, and null or empty patterns are
                                      // dropped.
                                      pta.SanatizePatterns = pta.SanatizePatterns == null ? new string[0] : pta.SanatizePatterns.Where(chr => !string.IsNullOrEmpty(chr)).ToArray();
                                      // set source counter
                                      pta.SourceCounter = pta.SourceCounter ?? 1.ToString("D3");
                                  });

            if (presetUpdated)
            {
                // The migrated presets are written back under the same file name, so the next load
                // reads them as the current format.
                SavePresets(presetsToAdd, Path.GetFileName(file));
            }

            return presetsToAdd;
        }

        /// <summary>
        /// If both filter lists are null, or both are empty, the preset ends with an empty
        /// DoNotCopyFiles and a null CopyOnlyfiles. Otherwise only the first non-empty list,
        /// checking DoNotCopyFiles first, is cleared of null or empty entries. The other list is
        /// left as it is.
        /// </summary>
        private static void HandleFileFilters(Preset preset)
        {
            if ( (preset.DoNotCopyFiles == null && preset.CopyOnlyfiles == null) ||
                 (preset.DoNotCopyFiles != null && preset.DoNotCopyFiles.Length == 0 && preset.CopyOnlyfiles != null && preset.CopyOnlyfiles.Length == 0) )
            {
                preset.DoNotCopyFiles = new string[0];
                preset.CopyOnlyfiles = null;
                return;
            }

            if (preset.DoNotCopyFiles != null && preset.DoNotCopyFiles.Length != 0)
            {
                preset.DoNotCopyFiles = preset.DoNotCopyFiles.Where(ext => !string.IsNullOrEmpty(ext)).ToArray();
                return;
            }
            if (preset.CopyOnlyfiles != null && preset.CopyOnlyfiles.Length != 0)
            {
                preset.CopyOnlyfiles = preset.CopyOnlyfiles.Where(ext => !string.IsNullOrEmpty(ext)).ToArray();
            }
        }
        
        private static double GetPresetVersion(string json)
        {
            // Reads the version of the first array entry with invariant culture, so "1.0" parses
            // the same under any locale. An empty array throws, which the per-file catch in
            // LoadPresets logs.
            return Convert.ToDouble(JsonConvert.DeserializeObject<List<PresetVersion>>(json)[0].Version, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This method updates presets created with a deprecated preset version (1.0-)
        /// </summary>
        /// <param name="deprecatedPresets"></param>
        /// <returns></returns>
        private static List<Preset> UpdateDeprecatedPresets(List<Preset_V0> deprecatedPresets)
        {
            var presets = new List<Preset>();
            foreach (var deprecatedPreset in deprecatedPresets)
            {
                var preset = new Preset
                {
                    Version = "1.0",
                    Name = deprecatedPreset.Name,
                    Description = deprecatedPreset.Description,
                    DoNotCopyFiles = deprecatedPreset.DoNotCopyFiles,
                    CopyOnlyfiles = deprecatedPreset.CopyOnlyfiles,
                    RenamePattern = deprecatedPreset.RenamePattern,
                    FolderPattern = deprecatedPreset.FolderPattern,
                    LabelPattern = deprecatedPreset.LabelPattern,
                    SourceCounter = deprecatedPreset.SourceCounter,
                    FlattenFolders = deprecatedPreset.FlattenFolders,
                    IgnoreEmptyFolders = deprecatedPreset.IgnoreEmptyFolders,
                    IgnoreBundles = deprecatedPreset.IgnoreBundles,
                    IconikSidecarElements = deprecatedPreset.IconikSidecarParameterNames,
                    SanatizePatterns = new string[0]
                };

                if (deprecatedPreset.SourceReviewParameters != null && deprecatedPreset.SourceReviewParameters.Length != 0)
                {
                    preset.SourceReviewElements = new ReviewElement[deprecatedPreset.SourceReviewParameters.Length];
                    var idx = 0;
                    deprecatedPreset.SourceReviewParameters.
                    ToList().
                    ForEach(
                            srp =>
                            {
                                preset.SourceReviewElements[idx] = new ReviewElement { Name = srp.ParameterName, Value = srp.Value, DefaultValue = srp.DefaultValue, AutoIncrement = srp.AutoIncrement};
                                // The type is chosen by first match. AutoIncrement set to true
                                // gives AutoIncrement. A default of "true" or "false" in any case
                                // gives CheckBox. A default of "{date}" gives Date. Non-empty
                                // option labels give ComboBox. Example: default "False" with
                                // options becomes CheckBox, and the options are not copied.
                                if (srp.AutoIncrement.HasValue && srp.AutoIncrement.Value)
                                {
                                    preset.SourceReviewElements[idx].Type = ReviewElementType.AutoIncrement;
                                }
                                else if (srp.DefaultValue != null && srp.DefaultValue.ToLowerInvariant().In("true", "false"))
                                {
                                    preset.SourceReviewElements[idx].Type = ReviewElementType.CheckBox;
                                }
                                else if (srp.DefaultValue?.ToLowerInvariant() == "{date}")
                                {
                                    preset.SourceReviewElements[idx].Type = ReviewElementType.Date;
                                }
                                else if (srp.OptionLabels != null && srp.OptionLabels.Length != 0)
                                {
                                    preset.SourceReviewElements[idx].Type = ReviewElementType.ComboBox;
                                    // Each option label becomes both the name and the value of its
                                    // ReviewOption.
                                    preset.SourceReviewElements[idx].Options = srp.OptionLabels.ToList().Select(option => new ReviewOption { Name = option, Value = option}).ToArray();
                                }
                                // The index keeps the review elements in the same order as the
                                // source parameters.
                                idx++;
                            });
                }
                presets.Add(preset);
            }
            return presets;
        }

        /// <summary>
        /// This method creates a first Preset from the current settings and saves it to its own .hedge file that can be changed.
        /// </summary>
        private static string CreateMyFirstTemplate()
        {
            var folderPattern = SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Pattern");
            var renamePattern = SettingProvider.Instance.GetSetting("Rename").GetValue<string>("Pattern");
            // The stored filter rules JSON is converted to the extensions of its first extension
            // rule, and these fill DoNotCopyFiles.
            var filteringRules = SettingProvider.Instance.GetSetting("Filter").GetValue<string>("Rules");
            var sourceCounter = SettingProvider.Instance.GetSetting("FolderFormat").GetValue<string>("Incrementer");
            var labelPattern = SettingProvider.Instance.GetSetting("Label").GetValue<string>("Pattern");
            var presets = new List<Preset>();
            presets.Add(new Preset{
                Name = "My First Preset",
                FileName = "My First Preset.hedge",
                FolderPattern = folderPattern,
                RenamePattern = renamePattern,
                SourceCounter = sourceCounter,
                DoNotCopyFiles = filteringRules.JsonToFilterRules().ToExtensionsArray(),
                LabelPattern = labelPattern,
                SanatizePatterns = new string[0]
            });
            //always save this preset
            SavePresets(presets);
            // delete CreateFirstPreset.hedge
            try
            {
                // A failed deletion of the marker file is ignored, and the returned path is still
                // loaded in its place.
                File.Delete(Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, "Presets", "CreateFirstPreset.hedge"));
            }
            catch
            {
                // ignored
            }
            return Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, "Presets", "My First Preset.hedge");
        }

        /// <summary>
        /// This method saves a specific preset to a file. This method creates separate files in the Presets folder for every preset marked with different file names.
        /// </summary>
        /// <param name="presets">Presets to be saved.</param>
        /// <param name="fileName">saves this file if multiple preset belong to different files. default to null</param>
        public static void SavePresets(List<Preset> presets, string fileName = null)
        {
            // Presets with no FileName are skipped. A null or empty fileName writes every group,
            // and any other value writes only the group whose FileName equals it. Path.GetFileName
            // keeps each file inside the Presets folder. Any failure is logged and not reported to
            // the caller.
            try
            {
                // always create Presets folder
                FileFolderHelper.CreateFolderIfNotExists(Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, "Presets"));
                presets.    Where(     p => !string.IsNullOrEmpty(p.FileName)).
                            GroupBy(   p => p.FileName).
                            ToList().
                            ForEach(group =>
                                    {
                                        if (string.IsNullOrEmpty(fileName) || group.First().FileName.Equals(fileName))
                                        {
                                            using (var fs = new FileStream(Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, "Presets", Path.GetFileName(group.First().FileName)), FileMode.OpenOrCreate))
                                            {
                                                using (TextWriter writer = new StreamWriter(fs))
                                                {
                                                    writer.WriteLine(JsonConvert.SerializeObject(group, Newtonsoft.Json.Formatting.Indented));
                                                    // FileMode.OpenOrCreate does not truncate, so the
                                                    // length is cut to the write position to drop bytes
                                                    // left from a longer earlier file.
                                                    fs.SetLength(fs.Position);
                                                }
                                            }
                                        }
                                    });
            }
            catch (Exception e)
            {
                m_Logger.Error("An exception occurred in SavePresets. Message: " + e.Message);
            }
        }
    }
}
