/*
 * Exercises the settings singleton, preset files and the Explorer context-menu registration
 * against the current-user registry and the application data folder. NextRun builds a second
 * provider through its non-public constructor. A value written through Instance and read through
 * NextRun therefore proves it was stored, not just held in memory. ResetPresetsFolder empties the
 * presets folder before each preset test, and several tests write a changed setting back at the
 * end.
 */
using System;
using System.IO;
using System.Linq;
using BrateNix;
using ExplorerExtension;
using IBusinessLogic.Entities.Preset;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace Offload.Tests
{
    /// <summary>
    /// Settings, presets, recent lists and the Explorer extension through the registry (Mono keeps
    /// it in files) and the presets folder. One class, so no two tests share a setting at once.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Every preset test reads and writes this Presets subfolder of the provider's application
        /// data folder.
        /// </summary>
        private static string PresetsFolder => Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, "Presets");

        /// <summary>
        /// The provider as a new run of the program makes it.
        /// </summary>
        private static SettingProvider NextRun() => (SettingProvider)Activator.CreateInstance(typeof(SettingProvider), true);

        [Fact]
        public void ASettingWrittenInOneRunIsReadInTheNext()
        {
            SettingProvider.Instance.GetSetting("Rename").SetValue("{Source Name}_{Filename}", "Pattern");
            SettingProvider.Instance.GetSetting("ForceUnderscores").SetValue(true);

            // The setting and value names are given in a different case than they were written
            // with, so lookup must ignore case.
            Assert.Equal("{Source Name}_{Filename}", NextRun().GetSetting("rename").GetValue<string>("PATTERN"));
            Assert.True(NextRun().GetSetting("ForceUnderscores").GetValue<bool>());
            // Reads the raw registry value: the setting name becomes a subkey and the value name
            // becomes the registry value.
            Assert.Equal("{Source Name}_{Filename}", Registry.GetValue(@"HKEY_CURRENT_USER\Software\Hedge\Rename", "Pattern", null));
            // An unknown setting name throws rather than creating a new setting.
            Assert.Throws<ArgumentException>(() => SettingProvider.Instance.GetSetting("NoSuchSetting"));
            // Puts ForceUnderscores back to false so later tests don't inherit it.
            SettingProvider.Instance.GetSetting("ForceUnderscores").SetValue(false);
        }

        [Fact]
        public void TheCurrentSettingsAreListed()
        {
            var settings = SettingProvider.GetCurrentSettings();

            // Keys join the setting name and value name with a space, as in Rename Pattern, and a
            // setting with nothing stored lists as an empty string.
            Assert.Equal(string.Empty, settings["Source Review"]);
            Assert.Equal(SettingProvider.Instance.GetSetting("Rename").GetValue<string>("Pattern"), settings["Rename Pattern"]);
        }

        [Fact]
        public void RecentSourcesKeepTheNewestFirstAndAreCleared()
        {
            SettingProvider.Instance.ClearRecentSources();
            SettingProvider.Instance.AddRecentSource(@"DCIM\A");
            SettingProvider.Instance.AddRecentSource(@"DCIM\B");
            // Adding A again moves it to the front instead of storing a duplicate, so the list
            // reads A then B, newest first.
            SettingProvider.Instance.AddRecentSource(@"DCIM\A");

            Assert.Equal(new[] { @"DCIM\A", @"DCIM\B" }, NextRun().RecentSources);
            SettingProvider.Instance.ClearRecentSources();
            Assert.Empty(NextRun().RecentSources);
        }

        [Fact]
        public void TheFirstPresetMarkerBuildsMyFirstPresetFromTheSettings()
        {
            ResetPresetsFolder();
            // An empty marker file in the presets folder asks the next load to build the first
            // preset from the current settings.
            File.WriteAllText(Path.Combine(PresetsFolder, SettingProvider.CREATE_FIRST_PRESET), string.Empty);
            SettingProvider.Instance.GetSetting("FolderFormat").SetValue(@"{YYYY}\{Source Name}", "Pattern");
            SettingProvider.Instance.GetSetting("Rename").SetValue("{Filename}", "Pattern");
            SettingProvider.Instance.GetSetting("Filter").SetValue("[{\"filterRule\":\"extension\",\"comparison\":\"is not\",\"extensions\":[\".tmp\"]}]", "Rules");

            // Loading consumes the marker: it builds exactly one preset, saves it as My First
            // Preset.hedge and deletes the marker, as the asserts below check.
            var preset = Assert.Single(PresetHelper.LoadPresets(PresetsFolder));

            Assert.Equal(SettingProvider.MY_FIRST_PRESET, preset.Name);
            Assert.Equal(@"{YYYY}\{Source Name}", preset.FolderPattern);
            // The filter's is-not extension rule becomes the preset's list of files not to copy.
            Assert.Equal(new[] { ".tmp" }, preset.DoNotCopyFiles);
            Assert.False(File.Exists(Path.Combine(PresetsFolder, SettingProvider.CREATE_FIRST_PRESET)));
            Assert.True(File.Exists(Path.Combine(PresetsFolder, "My First Preset.hedge")));
            // Clears the filter rules so later tests start without the .tmp rule.
            SettingProvider.Instance.GetSetting("Filter").SetValue(string.Empty, "Rules");
        }

        [Fact]
        public void PresetsAreSavedAndLoadedAndAVersionZeroFileIsUpgraded()
        {
            ResetPresetsFolder();
            // Saved out of order, B before A, each to its own file named from FileName.
            PresetHelper.SavePresets(new[] { "B", "A" }.Select(name => new Preset { Version = "1.0", Name = name, FileName = name + ".hedge", FolderPattern = name }).ToList());
            var old = Path.Combine(PresetsFolder, "Old.hedge");
            // This file has no version field, which marks it as version zero; its review parameter
            // defaults to true and is expected to upgrade to a Boolean element.
            File.WriteAllText(old, "[{\"name\":\"Old\",\"folderPattern\":\"{Source Name}\",\"sourceReviewParameters\":[{\"parameterName\":\"{Camera}\",\"defaultValue\":\"true\"}]}]");

            var presets = PresetHelper.LoadPresets(PresetsFolder);

            // Loading returns presets sorted by name, whatever order they were saved in.
            Assert.Equal(new[] { "A", "B", "Old" }, presets.Select(preset => preset.Name));
            Assert.Equal("B", presets[1].FolderPattern);
            // Reads the file back directly to prove the upgrade was written to disk, not only
            // applied to the loaded preset.
            var upgraded = JsonConvert.DeserializeObject<Preset[]>(File.ReadAllText(old)).Single();
            Assert.Equal("1.0", upgraded.Version);
            Assert.Equal(Resources.Types.ReviewElementType.Boolean, upgraded.SourceReviewElements.Single().Type);
        }

        [Fact]
        public void AVersionZeroReviewParameterWithoutADefaultValueIsUpgraded()
        {
            ResetPresetsFolder();
            // This parameter has a value but no default value, so the upgrade keeps its name but
            // leaves its type unset.
            File.WriteAllText(Path.Combine(PresetsFolder, "Old.hedge"), "[{\"name\":\"Old\",\"sourceReviewParameters\":[{\"parameterName\":\"{Camera}\",\"value\":\"A\"}]}]");

            var element = Assert.Single(PresetHelper.LoadPresets(PresetsFolder)).SourceReviewElements.Single();

            Assert.Equal("{Camera}", element.Name);
            Assert.Null(element.Type);
        }

        [Fact]
        public void TheExplorerExtensionIsInstalledAndUninstalled()
        {
            Assert.NotNull(SettingProvider.Instance);
            // The three menu roots are for files, folders and folder backgrounds; Install adds two
            // entries under the first and four under each of the others.
            var menus = new[] { @"SOFTWARE\Classes\*\shell\", @"SOFTWARE\Classes\Directory\shell\", @"SOFTWARE\Classes\Directory\Background\shell\" };

            ExplorerExtensionManager.Install(SettingProvider.APPLICATION_NAME, SettingProvider.EXECUTABLE, SettingProvider.URL_PROTOCOL);

            Assert.Equal(new[] { 2, 4, 4 }, menus.Select(menu => Registry.CurrentUser.OpenSubKey(menu).GetSubKeyNames().Length));
            // The entry's default value is its command line, which opens the application's URL
            // protocol with a set-destination path query.
            var command = (string)Registry.CurrentUser.OpenSubKey(menus[1] + Localization.Hedge.ContextSetAsDestination + @"\command").GetValue("");
            Assert.Contains("offshoot://setDestination?path=", command);

            ExplorerExtensionManager.Uninstall();

            // Uninstall empties all three roots but leaves the roots in place, since OpenSubKey
            // must still return a key here.
            Assert.All(menus, menu => Assert.Empty(Registry.CurrentUser.OpenSubKey(menu).GetSubKeyNames()));
        }

        private static void ResetPresetsFolder()
        {
            // Deleting recursively and recreating leaves an empty folder whether or not it
            // existed, so presets from earlier tests can't change the load results.
            if (Directory.Exists(PresetsFolder))
            {
                Directory.Delete(PresetsFolder, true);
            }
            Directory.CreateDirectory(PresetsFolder);
        }
    }
}
