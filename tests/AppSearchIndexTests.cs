/*
 * Checks the order, filtering, length preference and character folding of AppSearchIndex.Search on
 * small hand-built indexes. Results are reduced to display names, so each test compares one
 * ordered list. Every test depends on the private members found by reflection below.
 */
using System.Reflection;
using Xunit;

namespace customMenu.Tests
{
    /// <summary>
    /// BuildAsync needs an STA thread, COM and the registry, so the index is made here as Build
    /// makes it: the fields filled through the private Normalize, then the private constructor.
    /// </summary>
    public class AppSearchIndexTests
    {
        /// <summary>
        /// If Normalize is renamed or its signature changes, this is null and every test fails at
        /// its first Normalize call.
        /// </summary>
        private static readonly MethodInfo NormalizeMethod =
            typeof(AppSearchIndex).GetMethod("Normalize", BindingFlags.NonPublic | BindingFlags.Static)!;

        private static string Normalize(string value)
        {
            return (string)NormalizeMethod.Invoke(null, new object[] { value })!;
        }

        private static InstalledApp App(string displayName, string executablePath, params string[] aliases)
        {
            var app = new InstalledApp { DisplayName = displayName, ExecutablePath = executablePath };
            app.Aliases.AddRange(aliases);
            return app;
        }

        private static AppSearchIndex MakeIndex(params InstalledApp[] apps)
        {
            foreach (var app in apps)
            {
                app.NormalizedName = Normalize(app.DisplayName);
                // The file name is normalized apart from the full path, because the ranking test
                // tells a file-name hit from a path-only hit.
                app.NormalizedFileName = Normalize(Path.GetFileName(app.ExecutablePath));
                app.NormalizedPath = Normalize(app.ExecutablePath);
                foreach (var alias in app.Aliases)
                    app.NormalizedAliases.Add(Normalize(alias));
            }
            // The constructor is found by its exact parameter type, List<InstalledApp>, and ToList
            // passes a new list built from the array.
            var constructor = typeof(AppSearchIndex).GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(List<InstalledApp>) })!;
            return (AppSearchIndex)constructor.Invoke(new object[] { apps.ToList() });
        }

        private static string[] Search(AppSearchIndex index, string query, int maxResults = 30)
        {
            return index.Search(query, maxResults).Select(a => a.DisplayName).ToArray();
        }

        [Fact]
        public void Search_RanksByTierAndCutsAtMaxResults()
        {
            // Given in reverse so that the order comes from the scores alone.
            var index = MakeIndex(
                App("Other", "/apps/other.exe"),
                App("Viewer", "/pad/view.exe"),
                App("Memo", "/apps/memo.exe", "Scratchpad"),
                App("Writer", "/apps/wordpad.exe"),
                App("Notepad", "/apps/note.exe"),
                App("Editor", "/apps/padedit.exe"),
                App("Padding Tool", "/apps/tool.exe"),
                App("Pad", "/apps/p.exe"));

            // Traced from the data: Pad is an exact name match, Padding Tool a name prefix, Editor
            // a file-name prefix (padedit), Notepad a name substring, Writer a file-name substring
            // (wordpad), Memo an alias hit (Scratchpad) and Viewer a path-only hit (/pad/). Other
            // has "pad" nowhere and is left out.
            var tiers = new[] { "Pad", "Padding Tool", "Editor", "Notepad", "Writer", "Memo", "Viewer" };
            Assert.Equal(tiers, Search(index, "pad"));
            // With a limit of 3, the cut comes after ranking, so the top three tiers are kept.
            Assert.Equal(tiers.Take(3), Search(index, "pad", 3));
        }

        [Fact]
        public void Search_NeedsEveryTokenAndGivesNothingForABlankQuery()
        {
            var index = MakeIndex(
                App("Notepad", "/apps/notepad.exe"),
                App("Note Taker", "/apps/taker.exe"));

            // The full-width space splits tokens too.
            Assert.Equal(new[] { "Notepad" }, Search(index, "note　pad"));
            // Both names start with "note", and the shorter Notepad comes first.
            Assert.Equal(new[] { "Notepad", "Note Taker" }, Search(index, "note"));
            // A blank or whitespace-only query, tab and full-width space included, returns nothing
            // rather than every app.
            Assert.Empty(Search(index, ""));
            Assert.Empty(Search(index, " 　\t"));
        }

        [Fact]
        public void Search_PrefersShortNamesThenOrdersByDisplayName()
        {
            var longer = "Pab" + new string('b', 38);  // 41 chars: the bonus floors at 0, not -1.
            var longest = "Paa" + new string('a', 47); // 50 chars
            var index = MakeIndex(
                App("Paint Shop Deluxe", "/apps/shop.exe"),
                App("Pay", "/apps/pay.exe"),
                App(longer, "/apps/b.exe"),
                App("Paint", "/apps/paint.exe"),
                App(longest, "/apps/a.exe"),
                App("Pax", "/apps/pax.exe"));

            // The two 3-letter names tie and fall back to name order, and then length decides. The
            // longest name comes before the longer one because both are past the floor and tie,
            // and "Paa" sorts before "Pab".
            Assert.Equal(
                new[] { "Pax", "Pay", "Paint", "Paint Shop Deluxe", longest, longer },
                Search(index, "pa"));
        }

        [Fact]
        public void Search_FoldsWidthKanaAndCase()
        {
            var index = MakeIndex(
                App("メモ帳", "/bin/memo.exe"),
                App("Paint", "/bin/mspaint.exe"));

            // Half-width katakana and hiragana both find the katakana name, and full-width
            // capitals find Paint by its name.
            Assert.Equal(new[] { "メモ帳" }, Search(index, "ﾒﾓ"));
            Assert.Equal(new[] { "メモ帳" }, Search(index, "めも"));
            Assert.Equal(new[] { "Paint" }, Search(index, "ＰＡ"));
        }
    }
}
