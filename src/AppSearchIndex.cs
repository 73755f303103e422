/*
 * Builds an in-memory list of installed desktop executables and ranks them against typed queries.
 * BuildAsync runs Build on its own background STA thread. Build gathers Start menu shortcuts,
 * resolved through the shell link COM object, and registry App Paths entries into one dictionary
 * keyed by executable path. It then precomputes normalized name, file name, path and alias strings
 * and sorts by display name. Search splits the query into normalized tokens, keeps only apps where
 * every token scores above zero in ScoreToken, and orders them by total score.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using IPersistFile = System.Runtime.InteropServices.ComTypes.IPersistFile;

namespace customMenu
{
    /// <summary>1件のアプリ情報</summary>
    public class InstalledApp
    {
        public string DisplayName { get; set; } = "";
        public string ExecutablePath { get; set; } = "";

        /// <summary>
        /// Extra names for the same executable, added when another source points at the same path;
        /// a name equal to DisplayName or an existing alias, ignoring case, is not added again.
        /// </summary>
        internal List<string> Aliases { get; } = new();
        /// <summary>
        /// The normalized fields stay empty until Build fills them once; ScoreToken compares them
        /// ordinally against tokens normalized the same way.
        /// </summary>
        internal string NormalizedName = "";
        internal string NormalizedFileName = "";
        internal string NormalizedPath = "";
        internal List<string> NormalizedAliases { get; } = new();
    }

    /// <summary>
    /// インストール済みアプリの検索インデックス。
    /// スタートメニュー（COMが使えるSTAスレッドで.lnk解決）と
    /// レジストリApp Pathsを列挙して構築する。
    /// </summary>
    public class AppSearchIndex
    {
        /// <summary>
        /// Sorted by display name in Build and only read afterwards, by Count and Search.
        /// </summary>
        private readonly List<InstalledApp> apps;

        private AppSearchIndex(List<InstalledApp> apps)
        {
            this.apps = apps;
        }

        public int Count => apps.Count;

        /// <summary>別スレッド（STA）でインデックスを構築する</summary>
        public static Task<AppSearchIndex> BuildAsync()
        {
            // The task completes from the worker thread, and an exception thrown by Build is
            // passed to awaiting callers through SetException.
            var tcs = new TaskCompletionSource<AppSearchIndex>();
            var thread = new Thread(() =>
            {
                try
                {
                    tcs.SetResult(Build());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            // The apartment must be set before Start because ShortcutResolver creates the shell
            // link COM object on this thread; IsBackground lets the process exit while a build is
            // still running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return tcs.Task;
        }

        private static AppSearchIndex Build()
        {
            // Keys ignore case, so "C:\App.exe" and "c:\app.exe" become one entry.
            var byPath = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

            // Start menu first: its shortcut names become display names, and App Paths entries for
            // a path already present are skipped later.
            CollectFromStartMenu(byPath);
            CollectFromAppPaths(byPath);

            var list = byPath.Values.ToList();
            foreach (var app in list)
            {
                app.NormalizedName = Normalize(app.DisplayName);
                app.NormalizedFileName = Normalize(Path.GetFileName(app.ExecutablePath));
                app.NormalizedPath = Normalize(app.ExecutablePath);
                foreach (var alias in app.Aliases)
                    app.NormalizedAliases.Add(Normalize(alias));
            }
            list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
            return new AppSearchIndex(list);
        }

        /// <summary>アンインストーラ・セットアップ・説明書ショートカットを除外する</summary>
        private static readonly string[] ExcludedKeywords =
        {
            "uninstall", "uninst", "unins000", "setup", "installer",
            "アンインストール", "セットアップ", "readme", "はじめにお読みください"
        };

        /// <summary>
        /// Reads the all-users Programs folder, then the per-user one, with a single resolver
        /// reused for every shortcut. An exception not caught further down ends the rest of this
        /// enumeration, including the second folder, but keeps the entries already added.
        /// </summary>
        private static void CollectFromStartMenu(Dictionary<string, InstalledApp> byPath)
        {
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };

            ShortcutResolver? resolver = null;
            try
            {
                resolver = new ShortcutResolver();
                foreach (var root in roots)
                {
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                    foreach (var lnk in EnumerateShortcuts(root))
                    {
                        // The shortcut's file name is the display name, so "Paint.lnk" gives
                        // "Paint"; excluded names are dropped before the COM resolve.
                        var name = Path.GetFileNameWithoutExtension(lnk);
                        if (IsExcludedName(name)) continue;
                        if (!resolver.TryResolve(lnk, out var target, out var args)) continue;
                        // shell:AppsFolder 経由（Store/UWPアプリ）はここでは扱わない
                        if (args.Contains("shell:appsfolder", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!IsUsableExecutable(target)) continue;
                        Add(byPath, name, target);
                    }
                }
            }
            catch
            {
                // 列挙中のエラーは無視する
            }
            finally
            {
                resolver?.Dispose();
            }
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack and yields lazily. If a directory's
        /// files cannot be listed, the whole directory is skipped. If only its subdirectories
        /// cannot be listed, its files are still yielded.
        /// </summary>
        private static IEnumerable<string> EnumerateShortcuts(string root)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                string[] files;
                try { files = Directory.GetFiles(dir, "*.lnk"); }
                catch { continue; }
                foreach (var f in files) yield return f;

                try
                {
                    foreach (var sub in Directory.GetDirectories(dir))
                        stack.Push(sub);
                }
                catch
                {
                    // アクセス不可のディレクトリはスキップ
                }
            }
        }

        private static void CollectFromAppPaths(Dictionary<string, InstalledApp> byPath)
        {
            // Both the 64-bit and 32-bit views of the machine hive are read, then the current
            // user's key.
            var roots = new (RegistryHive hive, RegistryView view)[]
            {
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.CurrentUser, RegistryView.Default)
            };

            foreach (var (hive, view) in roots)
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var appPaths = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
                    if (appPaths is null) continue;

                    foreach (var subName in appPaths.GetSubKeyNames())
                    {
                        // Only subkeys named like "foo.exe" are considered; their default value is
                        // read as the executable path.
                        if (!subName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                        if (IsExcludedName(subName)) continue;
                        try
                        {
                            using var sub = appPaths.OpenSubKey(subName);
                            if (sub?.GetValue(null) is not string raw || string.IsNullOrWhiteSpace(raw)) continue;
                            // A raw value like "%ProgramFiles%\Foo\foo.exe" in quotes loses the
                            // outer quotes and whitespace and is then expanded. A value with
                            // arguments after the path no longer ends in .exe and is rejected by
                            // IsUsableExecutable.
                            var target = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
                            if (!IsUsableExecutable(target)) continue;
                            // This also drops the same path seen in the other registry view.
                            if (byPath.ContainsKey(target)) continue; // スタートメニュー側を優先
                            Add(byPath, GetFriendlyName(target), target);
                        }
                        catch
                        {
                            // 個別のサブキーでエラーが出ても続ける
                        }
                    }
                }
                catch
                {
                    // 一部のルートキーの列挙失敗は無視する
                }
            }
        }

        /// <summary>
        /// The first name seen for a path becomes its DisplayName; later, different names for that
        /// path become aliases.
        /// </summary>
        private static void Add(Dictionary<string, InstalledApp> byPath, string displayName, string executablePath)
        {
            if (byPath.TryGetValue(executablePath, out var existing))
            {
                if (!string.Equals(existing.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)
                    && !existing.Aliases.Contains(displayName, StringComparer.OrdinalIgnoreCase))
                {
                    existing.Aliases.Add(displayName);
                }
                return;
            }
            byPath[executablePath] = new InstalledApp { DisplayName = displayName, ExecutablePath = executablePath };
        }

        /// <summary>
        /// Uses the version resource's FileDescription, trimmed. If that is blank or unreadable,
        /// the file name is used, so "C:\Tools\foo.exe" gives "foo".
        /// </summary>
        private static string GetFriendlyName(string executablePath)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(executablePath);
                if (!string.IsNullOrWhiteSpace(info.FileDescription))
                    return info.FileDescription.Trim();
            }
            catch
            {
            }
            return Path.GetFileNameWithoutExtension(executablePath);
        }

        /// <summary>
        /// Requires a non-blank path ending in .exe, a file name without excluded keywords, and an
        /// existing file; an exception while checking counts as unusable.
        /// </summary>
        private static bool IsUsableExecutable(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (IsExcludedName(Path.GetFileNameWithoutExtension(path))) return false;
            try { return File.Exists(path); }
            catch { return false; }
        }

        /// <summary>
        /// Blank names count as excluded. Matching is a case-insensitive substring test, so
        /// "MySetupTool" is excluded as well as "Setup".
        /// </summary>
        private static bool IsExcludedName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            foreach (var keyword in ExcludedKeywords)
            {
                if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Tokens are split on ASCII space, full-width space and tab, and combine as AND: one token
        /// with no match removes the app.
        /// </summary>
        public IReadOnlyList<InstalledApp> Search(string query, int maxResults = 30)
        {
            if (string.IsNullOrWhiteSpace(query)) return Array.Empty<InstalledApp>();
            var tokens = query
                .Split(new[] { ' ', '　', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Normalize)
                .Where(t => t.Length > 0)
                .ToArray();
            if (tokens.Length == 0) return Array.Empty<InstalledApp>();

            var results = new List<(InstalledApp app, int score)>();
            foreach (var app in apps)
            {
                int total = 0;
                bool matched = true;
                foreach (var token in tokens)
                {
                    int s = ScoreToken(app, token);
                    if (s == 0) { matched = false; break; }
                    total += s;
                }
                if (!matched) continue;
                // Shorter names get a bonus. Query "note" against "Notepad" (7 characters) scores
                // 500 for the name prefix plus 40 - 7 = 33, total 533. Names of 40 or more
                // characters get no bonus.
                total += Math.Max(0, 40 - app.DisplayName.Length);
                results.Add((app, total));
            }

            // Equal scores fall back to display name order; Take caps the list at maxResults.
            return results
                .OrderByDescending(r => r.score)
                .ThenBy(r => r.app.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Take(maxResults)
                .Select(r => r.app)
                .ToList();
        }

        /// <summary>
        /// The first rule that matches decides the score, from an exact name match down to a path
        /// substring. A result of 0 means no field contains the token.
        /// </summary>
        private static int ScoreToken(InstalledApp app, string token)
        {
            if (app.NormalizedName == token) return 1000;
            if (app.NormalizedName.StartsWith(token, StringComparison.Ordinal)) return 500;
            if (app.NormalizedFileName.StartsWith(token, StringComparison.Ordinal)) return 400;
            if (app.NormalizedName.Contains(token, StringComparison.Ordinal)) return 250;
            if (app.NormalizedFileName.Contains(token, StringComparison.Ordinal)) return 200;
            foreach (var alias in app.NormalizedAliases)
            {
                // Any matching alias gives the same 150, and only the first one is checked.
                if (alias.Contains(token, StringComparison.Ordinal)) return 150;
            }
            if (app.NormalizedPath.Contains(token, StringComparison.Ordinal)) return 50;
            return 0;
        }

        /// <summary>検索用の正規化：互換文字の統一（NFKC）、カタカナ→ひらがな、小文字化</summary>
        private static string Normalize(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // NFKC folds compatibility forms, such as full-width "ＡＢＣ" to "ABC" and half-width
            // katakana to full-width, before lowercasing; this lets the katakana shift below see
            // those characters.
            var normalized = value.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                // Katakana U+30A1 to U+30F6 is shifted down by 0x60 into hiragana, for example 'カ'
                // (U+30AB) to 'か' (U+304B), so either script matches the other.
                sb.Append(c is >= 'ァ' and <= 'ヶ' ? (char)(c - 0x60) : c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// .lnk ショートカットの解決ラッパー。
    /// </summary>
    internal sealed class ShortcutResolver : IDisposable
    {
        private const int MaxPath = 260;
        private const int STGM_READ = 0x00000000;
        private const uint SLGP_RAWPATH = 0x00000004;

        private IShellLinkW? link;
        private IPersistFile? persistFile;

        public ShortcutResolver()
        {
            // The cast to IPersistFile queries the same COM object, so both fields refer to one
            // object.
            link = (IShellLinkW)new ShellLinkCoClass();
            persistFile = (IPersistFile)link;
        }

        public bool TryResolve(string shortcutPath, out string targetPath, out string arguments)
        {
            targetPath = "";
            arguments = "";
            if (link is null || persistFile is null) return false;

            try
            {
                // Each Load replaces the previously loaded shortcut, which is what lets one
                // instance resolve many files in turn.
                persistFile.Load(shortcutPath, STGM_READ);

                var pathBuffer = new StringBuilder(MaxPath);
                // Flags 0 asks for the resolved target; no find-data structure is requested.
                link.GetPath(pathBuffer, pathBuffer.Capacity, IntPtr.Zero, 0);
                var target = pathBuffer.ToString();
                if (string.IsNullOrEmpty(target))
                {
                    // 未解決時はパス取得を SLGP_RAWPATH（0x4）で再試行
                    pathBuffer.Clear();
                    pathBuffer.EnsureCapacity(MaxPath);
                    link.GetPath(pathBuffer, pathBuffer.Capacity, IntPtr.Zero, SLGP_RAWPATH);
                    target = pathBuffer.ToString();
                }
                if (string.IsNullOrEmpty(target)) return false;

                // Expanding variables such as %windir% lets the File.Exists check in
                // IsUsableExecutable test a real path.
                targetPath = Environment.ExpandEnvironmentVariables(target);

                var argsBuffer = new StringBuilder(1024);
                // The caller reads these arguments to skip shortcuts that launch through
                // shell:AppsFolder.
                link.GetArguments(argsBuffer, argsBuffer.Capacity);
                arguments = argsBuffer.ToString();
                return true;
            }
            catch
            {
                // 壊れたショートカットは無視して先に進む
                return false;
            }
        }

        /// <summary>
        /// persistFile is only cleared because it shares the object held by link, which is released
        /// once. A second call does nothing because link is already null.
        /// </summary>
        public void Dispose()
        {
            persistFile = null;
            if (link is not null)
            {
                try { Marshal.ReleaseComObject(link); }
                catch { }
                link = null;
            }
        }
    }

    /// <summary>シェルの ShellLink オブジェクト</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLinkCoClass
    {
    }

    /// <summary>
    /// COM calls by vtable slot, so the methods stay in the interface's order up to the last one
    /// used (GetArguments).
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    internal interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        /// <summary>
        /// These members are declared only to hold their vtable slots between GetPath and
        /// GetArguments; nothing here calls them.
        /// </summary>
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
    }
}
