/*
 * Reads the current user's registry entry for one plug-in under the host's per-major Plug-ins key,
 * and treats registration values found there as conflicts that block installing for that major.
 * Read collects the raw values, keeping only string and DWORD values and replacing any other kind
 * with a shared placeholder object. PluginRegistrationState then checks the values in a fixed
 * order and keeps the first conflict code found. A per-user file path equal to the path built by
 * FindReinstallProtectedRhp is exempt, but only when the machine hive holds no registration for
 * that major and Program Files has a strictly checked shape.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>Existing user registration blocking the set-based install workflow.</summary>
    internal sealed class PluginRegistrationState
    {
        public PluginRegistrationState(
            object? fileName,
            object? folderName,
            object? pluginPath,
            object? name,
            object? directoryInstall,
            object? pluginFileName = null,
            string? reinstallProtectedRhp = null)
        {
            // A name is harmless only when it is absent, empty or exactly "RhinoIfcViewer"; any
            // other value, including a DWORD or the placeholder, makes it conflict.
            bool missingOrReservedName = name == null ||
                name is string value && (value.Length == 0 ||
                    string.Equals(value, "RhinoIfcViewer", StringComparison.Ordinal));
            // The directory flag is harmless when absent, empty or a DWORD of 0; any other value,
            // including the placeholder, makes it conflict.
            bool missingOrApplicationDirectory = !HasValue(directoryInstall) ||
                directoryInstall is int install && install == 0;

            // Checks run in this order, and only the first match is kept: root FileName,
            // FolderName, nested default value, nested FileName, Name, DirectoryInstall.
            // FolderName gets no exemption for the protected path.
            if (Competes(fileName, reinstallProtectedRhp))
            {
                ConflictCode = InstallerDiagnostic.RegistrationRootFile;
            }
            else if (HasValue(folderName))
            {
                ConflictCode = InstallerDiagnostic.RegistrationRootFolder;
            }
            else if (Competes(pluginPath, reinstallProtectedRhp))
            {
                ConflictCode = InstallerDiagnostic.RegistrationPluginDefault;
            }
            else if (Competes(pluginFileName, reinstallProtectedRhp))
            {
                ConflictCode = InstallerDiagnostic.RegistrationPluginFile;
            }
            else if (!missingOrReservedName)
            {
                ConflictCode = InstallerDiagnostic.RegistrationName;
            }
            else if (!missingOrApplicationDirectory)
            {
                ConflictCode = InstallerDiagnostic.RegistrationDirectory;
            }
            else
            {
                ConflictCode = null;
            }
        }

        public bool RequiresMigration => ConflictCode != null;

        public InstallerDiagnostic? ConflictCode { get; }

        /// <summary>
        /// Present means non-null and, for strings, non-empty, so the placeholder object and any
        /// DWORD, even 0, count as present.
        /// </summary>
        internal static bool HasValue(object? value)
        {
            return value != null && (!(value is string text) || text.Length > 0);
        }

        /// <summary>
        /// A present value competes unless a protected path exists and the value is a string equal
        /// to it ignoring case. A DWORD or placeholder therefore always competes.
        /// </summary>
        private static bool Competes(object? value, string? reinstallProtectedRhp)
        {
            return HasValue(value) &&
                (reinstallProtectedRhp == null ||
                    !(value is string path) ||
                    !string.Equals(path, reinstallProtectedRhp, StringComparison.OrdinalIgnoreCase));
        }

    }

    /// <summary>Read-only acquisition of every named-plug-in signal owned by this setup.</summary>
    internal sealed class PluginRegistrationReader
    {
        internal static string? FindReinstallProtectedRhp(
            int major,
            string? programFiles,
            bool hasMachineRegistration)
        {
            // Rejects majors outside 6–9 before any path work.
            if (major < 6 || major > 9)
            {
                throw new InstallerFailure(InstallerDiagnostic.InvalidSelection);
            }
            // When the machine hive already registers the plug-in, no per-user path is exempt.
            if (hasMachineRegistration)
            {
                return null;
            }
            // Accepts only absolute drive-letter paths of at least four characters, such as
            // "C:\Program Files", with no percent, wildcard, quote, angle-bracket, pipe or further
            // colon characters; anything else yields null and so no exemption.
            if (string.IsNullOrEmpty(programFiles) || programFiles.Length < 4 ||
                programFiles.Length > 1024 || !char.IsLetter(programFiles[0]) ||
                programFiles[1] != ':' || programFiles[2] != '\\' ||
                programFiles.IndexOfAny(new char[] { '%', '*', '?', '"', '<', '>', '|' }) >= 0 ||
                programFiles.IndexOf(':', 2) >= 0)
            {
                return null;
            }
            // Components after the drive may not be "." or "..", or end in a space or a dot, all
            // of which Windows path normalisation would alter.
            foreach (string component in programFiles.Split('\\').Skip(1))
            {
                if (component == "." || component == ".." ||
                    component.EndsWith(" ", StringComparison.Ordinal) ||
                    component.EndsWith(".", StringComparison.Ordinal))
                {
                    return null;
                }
            }
            // GetFullPath must leave the path unchanged apart from a trailing backslash. For
            // example, "C:\a\\b" collapses to "C:\a\b" and is rejected.
            string absolute = Path.GetFullPath(programFiles).TrimEnd('\\');
            if (!string.Equals(
                    absolute,
                    programFiles.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Example: "C:\Program Files" with major 8 gives "C:\Program
            // Files\BrasaVan\RhinoConnector\8\RhinoIfcViewer.rhp".
            return Path.Combine(
                new string[]
                {
                    absolute,
                    "BrasaVan",
                    "RhinoConnector",
                    major.ToString(),
                    "RhinoIfcViewer.rhp"
                });
        }

        /// <summary>
        /// Opens the 64-bit registry views read-only and consults the machine hive only when a
        /// per-user file path value is present.
        /// </summary>
        public PluginRegistrationState Read(int major)
        {
            if (major < 6 || major > 9)
            {
                throw new InstallerFailure(InstallerDiagnostic.InvalidSelection);
            }
            using (RegistryKey hive = RegistryKey.OpenBaseKey(
                RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey? plugin = hive.OpenSubKey(
                @"SOFTWARE\McNeel\Rhinoceros\" + major +
                    ".0\\Plug-ins\\5f99a061-1094-4edf-a28a-c88b4c0d3391", false))
            using (RegistryKey? nested = plugin?.OpenSubKey("PlugIn", false))
            {
                object? fileName = ReadValue(plugin, "FileName");
                // An empty value name reads the key's default value.
                object? defaultPath = ReadValue(nested, string.Empty);
                object? nestedFileName = ReadValue(nested, "FileName");
                string? protectedPath = null;
                // The exemption only concerns the three path values, so when all are absent
                // protectedPath stays null and nothing is read from the machine hive.
                if (PluginRegistrationState.HasValue(fileName) ||
                    PluginRegistrationState.HasValue(defaultPath) ||
                    PluginRegistrationState.HasValue(nestedFileName))
                {
                    using (RegistryKey machineHive = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey? machinePlugin = machineHive.OpenSubKey(
                        @"SOFTWARE\McNeel\Rhinoceros\" + major +
                            ".0\\Plug-ins\\5f99a061-1094-4edf-a28a-c88b4c0d3391", false))
                    using (RegistryKey? ownedState = machineHive.OpenSubKey(
                        @"SOFTWARE\BrasaVan\RhinoConnector\" + major,
                        false))
                    {
                        // Any present machine FileName, Name or LoadMode value, or a
                        // RegistrationOwner value under the per-major state key, counts as a
                        // machine registration.
                        bool hasMachineRegistration =
                            new[]
                            {
                                ReadValue(machinePlugin, "FileName"),
                                ReadValue(machinePlugin, "Name"),
                                ReadValue(machinePlugin, "LoadMode"),
                                ReadValue(ownedState, "RegistrationOwner")
                            }.Any(PluginRegistrationState.HasValue);
                        using (RegistryKey? programs = machineHive.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion", false))
                        {
                            string? programFiles = ReadValue(programs, "ProgramFilesDir") as string;
                            // A missing or non-REG_SZ Program Files value, which ReadValue turns
                            // into null or the placeholder, stops detection with DetectionFailed.
                            if (programFiles == null)
                            {
                                throw new InstallerFailure(InstallerDiagnostic.DetectionFailed);
                            }
                            protectedPath = PluginRegistrationReader.FindReinstallProtectedRhp(
                                major, programFiles, hasMachineRegistration);
                        }
                    }
                }
                return new PluginRegistrationState(
                    fileName,
                    ReadValue(plugin, "FolderName"),
                    defaultPath,
                    ReadValue(plugin, "Name"),
                    ReadValue(plugin, "DirectoryInstall"),
                    nestedFileName,
                    protectedPath);
            }
        }

        /// <summary>
        /// DoNotExpandEnvironmentNames keeps expandable strings unexpanded, and a null key or a
        /// missing value gives null.
        /// </summary>
        private static object? ReadValue(RegistryKey? key, string name)
        {
            object? value = key?.GetValue(name, null,
                RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value == null)
            {
                return null;
            }
            // key is non-null here because a non-null value could only have come from it.
            return ClassifyValue(value, key!.GetValueKind(name));
        }

        internal static object ClassifyValue(
            object value,
            RegistryValueKind kind)
        {
            // Only REG_SZ strings and REG_DWORD integers pass through. Every other kind, such as
            // expandable strings, multi-strings or QWORDs, becomes the placeholder, which HasValue
            // treats as present and Competes never exempts.
            return kind switch
            {
                RegistryValueKind.String when value is string => value,
                RegistryValueKind.DWord when value is int => value,
                _ => _unsupportedValue
            };
        }

        /// <summary>
        /// A single shared sentinel that is neither a string nor an int.
        /// </summary>
        private static readonly object _unsupportedValue = new object();
    }
}
