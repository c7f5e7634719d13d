/*
 * Exercises AppList's private static helpers by reflection, along with its public IsCriticalProc
 * check. Each test builds a small AppItem list or a title string, runs one helper, and compares
 * the result with a fixed expectation. Helpers that change a list do so in place, so the
 * assertions read the same list back.
 */
using System.Collections.Generic;
using System.Reflection;
using ValriLor;
using Xunit;

namespace ValriLor.Tests
{
    // The rules behind the frozen-apps card's list and its close path.
    public class AppListTests
    {
        /// <summary>
        /// Looks up a non-public static method by name and invokes it with no target; an unknown
        /// name makes GetMethod return null and the call then throws.
        /// </summary>
        private static object Call(string name, params object[] args) =>
            typeof(AppList).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

        [Fact]
        public void DisambiguateNumbersRepeatedCaptionsOnly()
        {
            var items = new List<AppItem>
            {
                new AppItem { Title = "Docs" }, new AppItem { Title = "Docs" },
                new AppItem { Title = "docs" }, new AppItem { Title = "Docs" },
            };
            // Numbering is case-sensitive: "docs" stays as is, the first "Docs" keeps its title,
            // and later copies get "(2)" and "(3)" in order.
            Call("Disambiguate", items);
            Assert.Equal(new[] { "Docs", "Docs (2)", "docs", "Docs (3)" }, items.ConvertAll(i => i.Title));
        }

        [Fact]
        public void FolderLeafKeepsLastPartButNotAnEmptyRoot()
        {
            Assert.Equal("Q3", Call("FolderLeaf", @"C:\Reports\Q3 - File Explorer"));
            // Taking the last part of a bare root would leave nothing, so the whole root is
            // returned instead.
            Assert.Equal(@"C:\", Call("FolderLeaf", @"C:\"));
        }

        [Fact]
        public void LooksLikePathSpotsPathsAndBlanks()
        {
            foreach (var s in new[] { @"C:\x", "d:/x", @"\\server\share", "  " })
                Assert.True((bool)Call("LooksLikePath", s), s);
            Assert.False((bool)Call("LooksLikePath", "Inbox - Outlook"));
        }

        [Fact]
        public void SortPutsHungFirstThenTitleIgnoringCase()
        {
            var items = new List<AppItem>
            {
                new AppItem { Title = "beta" }, new AppItem { Title = "Zed", Hung = true },
                new AppItem { Title = "Alpha" },
            };
            Call("Sort", items);
            // "Zed" would sort last by title, so its first place shows that the hung flag outranks
            // the title.
            Assert.Equal(new[] { "Zed", "Alpha", "beta" }, items.ConvertAll(i => i.Title));
        }

        [Fact]
        public void CriticalProcessesAreKnown()
        {
            // A capitalised name still matches, and null gives false instead of throwing.
            Assert.True(AppList.IsCriticalProc("Explorer"));
            Assert.False(AppList.IsCriticalProc(null));
            Assert.False(AppList.IsCriticalProc("winword"));
        }
    }
}
