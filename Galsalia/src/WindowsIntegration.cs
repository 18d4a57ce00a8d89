/*
 * Registers the installed application with Windows for the current user. It keeps a JSON
 * installation record, writes an uninstall entry under the current-user registry hive, and makes
 * desktop and Start menu shortcuts through the shell's COM link object. Register is the install
 * path: it builds or carries over the record, adds files whose hashes match, checks that any
 * existing uninstall entry belongs to this installation, fills in the registry values, then
 * creates shortcuts and saves the record last. RepairShortcuts and RestoreRegistration reuse a
 * saved record and likewise call CreateShortcuts before writing the record, because
 * CreateShortcuts edits the record's shortcut list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace CalraDex
{
    internal static class WindowsIntegration
    {

        /// <summary>
        /// Written into the record and into the uninstall entry's DisplayVersion on each Register
        /// call.
        /// </summary>
        internal const string Version = "0.1.0-preview.32";

        /// <summary>
        /// Stored as the record's UpdateSequence by Register.
        /// </summary>
        internal const int Sequence = 32;

        /// <summary>
        /// Creating this class with new creates the shell's link COM object; the code then casts it
        /// to IShellLinkW to set or read fields and to IPersistFile to load or save the .lnk file.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }

        /// <summary>
        /// The methods are called through the native interface's slot order, so their order here
        /// must not change; adding, removing or reordering members would call the wrong native
        /// method.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {

            void GetPath([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int count, IntPtr data, uint flags);

            void GetIDList(out IntPtr list);

            void SetIDList(IntPtr list);

            void GetDescription([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);

            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);

            void GetWorkingDirectory([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);

            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string text);

            void GetArguments([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);

            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);

            void GetHotkey(out short hotkey);

            void SetHotkey(short hotkey);

            void GetShowCmd(out int command);

            void SetShowCmd(int command);

            void GetIconLocation([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count, out int index);

            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string text, int index);

            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);

            void Resolve(IntPtr window, uint flags);

            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        }

        /// <summary>
        /// Used after a shortcut is saved so the shell learns about the new or changed link file.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(uint eventId, uint flags, string item, IntPtr item2);

        /// <summary>
        /// The executable inside the active application directory; Register records it and uses it
        /// as the icon source.
        /// </summary>
        internal static string AppExe
        {
            get
            {
                return Path.Combine(Engine.AppDir, "Galsalia.exe");
            }
        }

        internal static string Uninstaller
        {
            get
            {
                return Path.Combine(Engine.AppDir, "Uninstall.exe");
            }
        }

        /// <summary>
        /// Returns null on any failure, such as a missing file, bad JSON, an owner other than the
        /// fixed name, a root that fails ValidateRoot, or a PlainPath check that throws, so callers
        /// can treat null as "no usable record".
        /// </summary>
        internal static InstallationRecord ReadRecord()
        {
            try
            {
                Engine.PlainPath(InstallationPaths.RecordFile);

                var record = Engine.Json.Deserialize<InstallationRecord>(File.ReadAllText(InstallationPaths.RecordFile, Engine.Utf8));
                if (record == null || record.Owner != "Galsalia")
                {
                    return null;
                }

                InstallationPaths.ValidateRoot(record.AppRoot);

                Engine.PlainPath(record.AppRoot);
                return record;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when the record points at the directory this process runs from, both the
        /// executable and the uninstaller exist, and the registry entry has the expected
        /// DisplayName and an InstallLocation equal to this directory; any registry exception gives
        /// false.
        /// </summary>
        internal static bool Installed()
        {
            var record = ReadRecord();
            if (record == null || !Engine.SamePath(record.ActiveDirectory, Engine.AppDir) ||
                !File.Exists(AppExe) || !File.Exists(Uninstaller))
            {
                return false;
            }

            try
            {
                // Uses the 64-bit view on a 64-bit OS, matching the view that Register and
                // RestoreRegistration write to, so the entry is found where it was written.
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var uninstall = hive.OpenSubKey(InstallationPaths.RegistryPath))

                    return uninstall != null &&
                        Convert.ToString(uninstall.GetValue("DisplayName")) == "Galsalia" &&
                        Engine.SamePath(Convert.ToString(uninstall.GetValue("InstallLocation")), Engine.AppDir);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the embedded uninstaller next to the app. FileMode.CreateNew makes the copy throw
        /// if Uninstall.exe already exists, so an existing file is never overwritten. The hash is
        /// checked only after writing, so on a mismatch the written file stays on disk and the
        /// method throws.
        /// </summary>
        internal static void ExtractUninstaller(string directory)
        {
            string target = Path.Combine(directory, "Uninstall.exe");
            Engine.PlainPath(target);

            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("uninstall.exe"))
            {
                if (resource == null)
                {
                    throw new Exception("卸载组件缺失，请重新下载安装包。");
                }

                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                {
                    resource.CopyTo(output);
                }
            }

            // The same constant is the expected hash Register passes for the uninstaller, so an
            // uninstaller that fails here would also be left out of the record.
            if (Engine.HashFile(target) != "167ad13afe7497293410cce1455f06e5f9aec543141c28b5fe55d506e562384c")
            {
                throw new Exception("卸载组件校验未通过。");
            }
        }

        /// <summary>
        /// Adds a file to record.Files only if it exists and its hash equals expected; missing or
        /// different files are skipped without error. The key is the path relative to ProgramRoot,
        /// e.g. root C:\R and path C:\R\app-2\Galsalia.exe give the key app-2\Galsalia.exe.
        /// </summary>
        private static void AddFile(InstallationRecord record, string path, string expected)
        {
            Engine.PlainPath(path);

            // The trailing separator stops a sibling such as C:\R2\x from passing the prefix test
            // for root C:\R.
            string root = Path.GetFullPath(Engine.ProgramRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("应用登记路径超出安装目录。");
            }

            if (File.Exists(path) && Engine.HashFile(path) == expected)
            {
                record.Files[path.Substring(root.Length)] = expected;
            }
        }

        /// <summary>
        /// Returns shortcut error messages rather than throwing for them; a registry conflict
        /// throws before any shortcut is made or the record is written.
        /// </summary>
        internal static List<string> Register(Action<string> progress)
        {
            progress("正在登记 Windows 应用与卸载入口…");
            var previous = ReadRecord();
            var record = previous ?? new InstallationRecord();

            // When the program root has moved, a fresh record is started that keeps the old
            // shortcuts and retired roots, and the old root is retired with its file list, so
            // later shortcut checks still accept links that point into the old root.
            if (previous != null && !Engine.SamePath(previous.AppRoot, Engine.ProgramRoot))
            {
                record = new InstallationRecord
                {
                    PreviousRoots = previous.PreviousRoots ?? new List<RetiredInstallation>(),
                    Shortcuts = previous.Shortcuts
                };

                record.PreviousRoots.Add(new RetiredInstallation { Root = previous.AppRoot, Files = previous.Files });
            }

            record.Version = Version;
            record.UpdateSequence = Sequence;
            record.AppRoot = Engine.ProgramRoot;
            record.ActiveDirectory = Engine.AppDir;
            record.Executable = AppExe;
            record.Uninstaller = Uninstaller;
            record.InstalledAt = DateTimeOffset.Now.ToString("o");
            var productHashes = Engine.ProductFileHashes();
            // The running installer's own hash is the expected value for AppExe, so AppExe is
            // recorded only when it is an identical copy of this assembly.
            string installerHash = Engine.HashFile(Assembly.GetExecutingAssembly().Location);

            AddFile(record, AppExe, installerHash);
            AddFile(record, Uninstaller, "167ad13afe7497293410cce1455f06e5f9aec543141c28b5fe55d506e562384c");
            AddFile(record, Path.Combine(Engine.AppDir, "product.zip"), "e8d5a590f5e4b82da83aa842c5155ddf9018e07335958c42ca43fe8f6e36bf86");

            foreach (var entry in productHashes)
            {
                AddFile(record, Path.Combine(Engine.AppDir, "product", entry.Key), entry.Value);
            }

            // Legacy versions are recorded only if their app-<version> folder holds an executable
            // whose hash matches the embedded table; their product files are all checked against
            // one shared legacy product table.
            using (var legacyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("legacy-apps.json"))
            using (var legacyReader = new StreamReader(legacyStream, Engine.Utf8))
            {
                var legacyInstallers = Engine.Json.Deserialize<Dictionary<string, string>>(legacyReader.ReadToEnd());
                Dictionary<string, string> legacyProduct;
                using (var productStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("legacy-product-hashes.json"))
                using (var productReader = new StreamReader(productStream, Engine.Utf8))
                {
                    legacyProduct = Engine.Json.Deserialize<Dictionary<string, string>>(productReader.ReadToEnd());
                }

                foreach (var entry in legacyInstallers)
                {
                    // The key becomes part of a folder name, so only plain version keys pass;
                    // "0.1.0-preview.7" matches, while "0.1.0-preview.7b" or "..\\x" is skipped.
                    if (!Regex.IsMatch(entry.Key, @"^0\.1\.0-preview\.\d+$"))
                    {
                        continue;
                    }

                    string oldRoot = Path.Combine(Engine.ProgramRoot, "app-" + entry.Key);
                    string oldExe = Path.Combine(oldRoot, "Galsalia.exe");
                    if (!File.Exists(oldExe))
                    {
                        continue;
                    }

                    Engine.PlainPath(oldExe);
                    if (Engine.HashFile(oldExe) != entry.Value)
                    {
                        continue;
                    }

                    AddFile(record, oldExe, entry.Value);
                    AddFile(record, Path.Combine(oldRoot, "product.zip"), "8fe7abee6a108a3499853a68defda2562099dcdea7196c0775cf5f449f7daa30");
                    foreach (var file in legacyProduct)
                    {
                        AddFile(record, Path.Combine(oldRoot, "product", file.Key), file.Value);
                    }
                }
            }

            using (var registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (var uninstall = registry.CreateSubKey(InstallationPaths.RegistryPath))
            {
                string existingRoot = Convert.ToString(uninstall.GetValue("GalsaliaInstallRoot"));
                string existingName = Convert.ToString(uninstall.GetValue("DisplayName"));
                // A blank existing DisplayName lets registration proceed. Otherwise it throws if
                // the name differs, the stored root is empty, or the stored root is neither the
                // current root nor the previous record's root. For example, a stored root of
                // C:\Old with previous.AppRoot C:\Old and a new root of C:\New is accepted as a
                // move.
                if (!String.IsNullOrWhiteSpace(existingName) && (!String.Equals(existingName, "Galsalia", StringComparison.Ordinal) || String.IsNullOrEmpty(existingRoot) ||
                        (!Engine.SamePath(existingRoot, Engine.ProgramRoot) && (previous == null || !Engine.SamePath(existingRoot, previous.AppRoot)))))
                {
                    throw new Exception("系统中已有另一份 Galsalia 安装登记，已保留。请联系支持确认。");
                }

                uninstall.SetValue("DisplayName", "Galsalia");
                uninstall.SetValue("DisplayVersion", Version);
                uninstall.SetValue("Publisher", "Galsalia");
                uninstall.SetValue("DisplayIcon", AppExe + ",0");
                uninstall.SetValue("InstallLocation", Engine.AppDir);
                uninstall.SetValue("GalsaliaInstallRoot", Engine.ProgramRoot);
                uninstall.SetValue("UninstallString", "\"" + Uninstaller + "\"");
                // Local date in yyyyMMdd form.
                uninstall.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                uninstall.SetValue("URLInfoAbout", "https://galsalia.example/");
                uninstall.SetValue("HelpLink", "https://galsalia.example/contact?lang=zh");
                uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                // Only recorded files that still exist are counted in the size.
                long bytes = 0;
                foreach (var file in record.Files)
                {
                    string path = Path.Combine(Engine.ProgramRoot, file.Key);
                    if (File.Exists(path))
                    {
                        bytes += new FileInfo(path).Length;
                    }
                }

                // Kilobytes, rounded up: 1025 bytes gives (1025 + 1023) / 1024 = 2. The result is
                // capped at Int32.MaxValue so it fits the DWORD value.
                uninstall.SetValue("EstimatedSize", (int)Math.Min(Int32.MaxValue, (bytes + 1023) / 1024), RegistryValueKind.DWord);
            }

            // Shortcuts come before the write because CreateShortcuts adds the new links to
            // record.Shortcuts.
            var shortcutResults = CreateShortcuts(record);
            Engine.WriteJson(InstallationPaths.RecordFile, record);
            return shortcutResults;
        }

        /// <summary>
        /// Throws when no valid record exists; otherwise returns one message for each shortcut
        /// folder that failed.
        /// </summary>
        internal static List<string> RepairShortcuts()
        {
            var record = ReadRecord();
            if (record == null)
            {
                throw new Exception("应用安装记录未找到，请运行新版安装包修复。");
            }

            var results = CreateShortcuts(record);
            Engine.WriteJson(InstallationPaths.RecordFile, record);
            return results;
        }

        /// <summary>
        /// Accepts a saved record only if its executable, uninstaller and active directory all lie
        /// under its validated root and the executable's hash equals its entry in Files. It then
        /// rewrites only the core uninstall values, leaving other existing values in place.
        /// </summary>
        internal static void RestoreRegistration(InstallationRecord record)
        {
            if (record == null || record.Owner != "Galsalia")
            {
                throw new Exception("恢复记录无效。");
            }

            string root = InstallationPaths.ValidateRoot(record.AppRoot);

            Engine.PlainPath(root);

            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string path in new[] { record.Executable, record.Uninstaller, record.ActiveDirectory })
            {
                if (!Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("恢复路径超出原安装位置。");
                }
            }

            // Builds a key in the same form AddFile uses: prefix C:\R\ and executable
            // C:\R\app-1\Galsalia.exe give app-1\Galsalia.exe.
            string relative = Path.GetFullPath(record.Executable).Substring(prefix.Length);
            string expected;
            if (!record.Files.TryGetValue(relative, out expected) || !File.Exists(record.Executable) || Engine.HashFile(record.Executable) != expected)
            {
                throw new Exception("原版本不完整，无法自动恢复，请联系支持。");
            }

            // Switched before creating shortcuts, because CreateShortcuts uses Engine.ProgramRoot
            // to decide which existing links it may replace.
            Engine.SelectProgramRoot(root);

            using (var registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (var uninstall = registry.CreateSubKey(InstallationPaths.RegistryPath))
            {
                string existingRoot = Convert.ToString(uninstall.GetValue("GalsaliaInstallRoot"));
                // An empty stored root counts as free; any other root must equal the restored one.
                if (!String.IsNullOrEmpty(existingRoot) && !Engine.SamePath(existingRoot, root))
                {
                    throw new Exception("现有登记属于其他位置，已保留。");
                }

                uninstall.SetValue("DisplayName", "Galsalia");
                uninstall.SetValue("DisplayVersion", record.Version);
                uninstall.SetValue("DisplayIcon", record.Executable + ",0");
                uninstall.SetValue("InstallLocation", record.ActiveDirectory);
                uninstall.SetValue("GalsaliaInstallRoot", record.AppRoot);
                uninstall.SetValue("UninstallString", "\"" + record.Uninstaller + "\"");
            }

            CreateShortcuts(record);
            Engine.WriteJson(InstallationPaths.RecordFile, record);
        }

        /// <summary>
        /// Gives the full executable path that shortcuts point to, after checking the owner and
        /// that the path lies under the validated root.
        /// </summary>
        internal static string ShortcutTarget(InstallationRecord record)
        {
            if (record == null || record.Owner != "Galsalia")
            {
                throw new Exception("应用入口记录不完整。");
            }

            string root = InstallationPaths.ValidateRoot(record.AppRoot);

            string path = Path.GetFullPath(record.Executable);

            if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("应用入口超出安装目录。");
            }

            Engine.PlainPath(path);
            return path;
        }

        /// <summary>
        /// Handles the desktop and a Galsalia folder under Start menu Programs on their own; each
        /// folder's exception becomes one message, so a failure in one folder does not stop the
        /// other.
        /// </summary>
        private static List<string> CreateShortcuts(InstallationRecord record)
        {
            string target = ShortcutTarget(record);
            var errors = new List<string>();

            foreach (string folder in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Galsalia")
            })
            {
                try
                {
                    Engine.PlainPath(folder);

                    Directory.CreateDirectory(folder);

                    string path = Path.Combine(folder, "Galsalia.lnk");

                    Engine.PlainPath(path);

                    // An existing link is replaced only when its target lies under the current
                    // program root or a retired root; a link with an empty or foreign target is
                    // kept and reported.
                    if (File.Exists(path))
                    {
                        string currentTarget = ReadShortcut(path);
                        var ours = new List<string> { Engine.ProgramRoot };
                        if (record.PreviousRoots != null)
                        {
                            ours.AddRange(record.PreviousRoots.Select(x => x.Root));
                        }

                        if (String.IsNullOrWhiteSpace(currentTarget) || !ours.Any(
                            x => Path.GetFullPath(currentTarget).StartsWith(Path.GetFullPath(x).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                        {
                            throw new Exception("已保留这里原有的同名快捷方式：" + path);
                        }
                    }

                    // Each shortcut launches the target with the --app argument.
                    SaveShortcut(path, target, "--app");

                    // Reads the link back so a save that left a different or missing target is
                    // reported as an error.
                    if (!File.Exists(path) || !Engine.SamePath(ReadShortcut(path), target))
                    {
                        throw new Exception("快捷方式未能保存：" + path);
                    }

                    // Removes any earlier entry for this path before adding the new one, so each
                    // path is listed once with the hash of the link just saved.
                    record.Shortcuts.RemoveAll(x => Engine.SamePath(x.Path, path));
                    record.Shortcuts.Add(new InstalledLink { Path = path, Target = target, Sha256 = Engine.HashFile(path) });

                    SHChangeNotify(0x00000002, 0x0005, path, IntPtr.Zero);
                }
                catch (Exception exception)
                {
                    errors.Add(exception.Message);
                }
            }

            return errors;
        }

        /// <summary>
        /// Loads the .lnk through IPersistFile and returns its target path; the COM object is
        /// released even when loading throws.
        /// </summary>
        internal static string ReadShortcut(string path)
        {
            var link = new ShellLink();
            try
            {

                ((IPersistFile)link).Load(path, 0);

                // 32768 characters is enough for the longest Windows extended-length path.
                var value = new StringBuilder(32768);

                ((IShellLinkW)link).GetPath(value, value.Capacity, IntPtr.Zero, 0);
                return value.ToString();
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }

        /// <summary>
        /// Saves the link under a unique temporary name beside the final path, then replaces or
        /// moves it into place, so the final path never holds a half-written link.
        /// </summary>
        private static void SaveShortcut(string path, string target, string arguments)
        {
            var link = new ShellLink();
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".lnk";
            try
            {
                var shell = (IShellLinkW)link;

                shell.SetPath(target);

                shell.SetArguments(arguments);

                shell.SetWorkingDirectory(Path.GetDirectoryName(target));

                shell.SetDescription("Galsalia · 你的桌面工作入口");

                shell.SetIconLocation(target, 0);

                // 1 asks for a normal window when the shortcut starts the program.
                shell.SetShowCmd(1);

                ((IPersistFile)link).Save(temp, true);

                if (File.Exists(path))
                {
                    // A null backup name means the replaced link is not kept.
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
                // A failed replace or move leaves the temporary link behind.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }
    }
}
