/*
 * Adds and removes Explorer context-menu entries under the current user's registry; each entry
 * runs an executable with a URL-protocol argument that carries the clicked path. Install reads the
 * installation folder from the program's own registry key. It then walks three shell roots and
 * writes one subkey per entry, holding the icon, selection model, separators, position and a
 * command value. Uninstall walks the same roots and deletes the same entry names, so the localized
 * names must be the same at both times. Both methods log any exception and do not rethrow it.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Reflection;
using System.Linq;
using File = System.IO.File;

namespace ExplorerExtension
{
    public static class ExplorerExtensionManager
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Paths are relative to HKEY_CURRENT_USER; the code tells the any-file root by its '*' and
        /// the folder-background root by "Background".
        /// </summary>
        private static readonly string[] paths =
        {
            @"SOFTWARE\Classes\*\shell\",
            @"SOFTWARE\Classes\Directory\Background\shell\",
            @"SOFTWARE\Classes\Directory\shell\"
        };
        /// <summary>
        /// The order must match commandArguments in Install, because both arrays are read with the
        /// same index c.
        /// </summary>
        private static readonly string[] commands =
        {
            Localization.Hedge.ContextCopyToClipboard,
            Localization.Hedge.ContextPasteFromClipboard,
            Localization.Hedge.ContextSetAsSource,
            Localization.Hedge.ContextSetAsDestination
        };

        public static void Install(string registryKey, string executable, string urlProtocol)
        {
            try
            {
                // Each argument is appended to the quoted executable path; %v is the shell
                // placeholder for the target path.
                string[] commandArguments =
                {
                   $" \"{urlProtocol}copyToClipboard?path=\"%v\"\"&showHedge=False",
                   $" \"{urlProtocol}pasteFromClipboard?path=\"%v\"\"",
                   $" \"{urlProtocol}setContextSource?path=\"%v\"\"",
                   $" \"{urlProtocol}setDestination?path=\"%v\"\""
                };
                // Joins InstallationPath and executable with no separator, so the stored path must
                // end in one: "C:\App\" plus "app.exe" gives "\"C:\App\app.exe\"". A missing key
                // throws here, is caught below, and nothing is written.
                var icon = $"\"{(string) Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + registryKey).GetValue("InstallationPath")}{executable}\"";
                for (int p = 0; p < paths.Length; p++)
                {
                    // Opened writable; a missing root is created on the next lines.
                    var mainKey = Registry.CurrentUser.OpenSubKey(paths[p], true);

                    if (mainKey == null)
                    {
                        mainKey = Registry.CurrentUser.CreateSubKey(paths[p]);
                    }

                    using (mainKey)
                    {
                        RegistryKey sub = null;
                        // The any-file root gets only the copy and set-as-source entries, with
                        // their values written out here rather than taken from commandArguments.
                        if (paths[p].Contains('*'))
                        {
                            string subParent = GetSubParent(Localization.Hedge.ContextCopyToClipboard);
                            // CreateSubKey also opens an existing key, so reinstalling overwrites
                            // the earlier values; the reopen gives a writable handle.
                            mainKey.CreateSubKey(subParent);
                            sub = mainKey.OpenSubKey(subParent, true);
                            sub.SetValue("MultiSelectmodel", "Player");
                            sub.SetValue("Icon", $"{icon},0");
                            sub.SetValue("SeparatorBefore", "");
                            sub.SetValue("Position","Bottom");
                            sub.CreateSubKey("command").SetValue("", $"{icon} \"{urlProtocol}copyToClipboard?path=\"%v\"\"&showHedge=False");

                            subParent = GetSubParent(Localization.Hedge.ContextSetAsSource);
                            mainKey.CreateSubKey(subParent);
                            sub = mainKey.OpenSubKey(subParent, true);
                            sub.SetValue("MultiSelectmodel", "Player");
                            sub.SetValue("Icon", $"{icon},0");
                            sub.SetValue("SeparatorAfter", "");
                            sub.SetValue("Position", "Bottom");
                            sub.CreateSubKey("command").SetValue("", $"{icon} \"{urlProtocol}setContextSource?path=\"%v\"");
                        }
                        else
                        {
                            // Folder and background roots get all four entries, built from
                            // commands and commandArguments by the same index.
                            for (int c = 0; c < commands.Length; ++c)
                            {
                                string subParent = GetSubParent(commands[c]);
                                mainKey.CreateSubKey(subParent);
                                sub = mainKey.OpenSubKey(subParent, true);
                                sub.SetValue("Icon", $"{icon},0");

                                // Traced per entry: copy and set-as-source get MultiSelectmodel
                                // Player, copy also gets SeparatorBefore and set-as-source gets
                                // SeparatorAfter.
                                if (commands[c] == Localization.Hedge.ContextSetAsSource || commands[c] == Localization.Hedge.ContextCopyToClipboard)
                                {
                                    sub.SetValue("MultiSelectmodel", "Player");
                                }
                                if (commands[c] == Localization.Hedge.ContextCopyToClipboard)
                                {
                                    sub.SetValue("SeparatorBefore", "");
                                }
                                if (commands[c] == Localization.Hedge.ContextSetAsSource)
                                {
                                    sub.SetValue("SeparatorAfter", "");
                                }
                                else if (!paths[p].Contains("Background"))
                                {
                                    if (commands[c] == Localization.Hedge.ContextCopyToClipboard)
                                    {
                                        sub.SetValue("MultiSelectmodel", "Player");
                                    }
                                    else
                                    {
                                        // Registry value names are case-insensitive, so this
                                        // writes the same value as "MultiSelectmodel" above.
                                        sub.SetValue("MultiSelectModel", "Single");
                                    }
                                }
                                sub.SetValue("Position", "Bottom");

                                // The command's default value is the quoted executable followed by
                                // the argument with the same index.
                                sub.CreateSubKey("command").SetValue("", $"{icon}" + commandArguments[c]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; roots finished before the failure keep their
                // entries.
                m_Logger.Error("Exception occured while enabling the Explorer Extension. Error: " + ex.Message);
            }           
        }

        public static void Uninstall()    
        {
            try
            {
                for (int p = 0; p < paths.Length; p++)
                {
                    // OpenSubKey returns null when the root is absent; disposing a null key in
                    // using is allowed, and the null-conditional calls below skip it.
                    using (var mainKey = Registry.CurrentUser.OpenSubKey(paths[p], true))
                    {
                        if (paths[p].Contains('*'))
                        {
                            // An absent root or entry is skipped, so every other entry is still
                            // deleted.
                            mainKey?.DeleteSubKeyTree(GetSubParent(Localization.Hedge.ContextSetAsSource), false);
                            mainKey?.DeleteSubKeyTree(GetSubParent(Localization.Hedge.ContextCopyToClipboard), false);
                        }
                        else
                        {
                            // Deletes all four entries that Install writes under the folder and
                            // background roots.
                            for (int c = 0; c < commands.Length; ++c)
                            {
                                mainKey?.DeleteSubKeyTree(GetSubParent(commands[c]), false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway leaves entries on the remaining roots in place.
                m_Logger.Error("Exception occured while disbaling the Explorer Extension. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns its input unchanged, so each entry's subkey name is the localized label itself.
        /// </summary>
        private static string GetSubParent(string subParent)
        {
            return subParent;
        }
    }
}
