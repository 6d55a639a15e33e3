/*
 * Tests the sorted, filtered set with real DebuglogEntry items: merging two files, placing entries
 * that arrive later, filtering, and the matching rules of ConstructPredicate.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Xunit;

namespace LANDETRO.DebuglogViewer.Tests
{
    public class ObservableFilteredSortedSetTests : TestLog
    {
        private static string[] Descriptions(IEnumerable<DebuglogEntry> entries)
        {
            return entries.Select(entry => entry.Description).ToArray();
        }

        [Fact]
        public void MergesFilesInTimeOrderAndPlacesLaterEntries()
        {
            // Three entries share 05:06:09, and they must come out as a2, a3, b2.
            var pathA = this.Write("a.log", Header + Line("05:06:07,000", "a1") + Line("05:06:09,000", "a2") + Line("05:06:09,000", "a3"));
            var pathB = this.Write("b.log", Header + Line("05:06:08,000", "b1") + Line("05:06:09,000", "b2") + Line("05:06:10,000", "b3"));
            using (var loaderA = Start(pathA, 0))
            using (var loaderB = Start(pathB, 1))
            {
                WaitFor(() => loaderA.DebuglogEntries.Count == 3 && loaderB.DebuglogEntries.Count == 3);

                // As DebuglogCoordinator.ConstructMerged and ProcessCollectionChanged do it.
                var merged = new ObservableFilteredSortedSet<DebuglogEntry>();
                foreach (var loader in new[] { loaderA, loaderB })
                {
                    // The copy and the subscription are made under the same lock on the loader's
                    // collection, the lock that the set's callers take around every use.
                    lock (loader.DebuglogEntries)
                    {
                        // With isAlreadySorted, each search starts after the previous insert.
                        // a1–a3 fill indexes 0–2. b1 goes to index 1 and the next search starts at
                        // 2. b2 compares equal to a2 and a3, so it lands after them at 4. b3's
                        // search then starts at 5, the end.
                        merged.AddRange(loader.DebuglogEntries, isAlreadySorted: true);
                        loader.DebuglogEntries.CollectionChanged += (sender, e) =>
                        {
                            lock (merged)
                            {
                                // Later entries are searched over the whole set. The handler locks
                                // merged because the test thread reads merged under that same
                                // lock.
                                merged.AddRange(e.NewItems.Cast<DebuglogEntry>());
                            }
                        };
                    }
                }
                Assert.Equal(new[] { "a1", "b1", "a2", "a3", "b2", "b3" }, Descriptions(merged));

                // a4, at 09.500, must land after b2 (09.000) and before b3 (10.000).
                File.AppendAllText(pathA, Line("05:06:09,500", "a4"));
                WaitFor(() => { lock (merged) { return merged.Count == 7; } });
                Assert.Equal(new[] { "a1", "b1", "a2", "a3", "b2", "a4", "b3" }, Descriptions(merged));

                lock (merged)
                {
                    // Clear goes through the ClearItems override, so PermanentSet is emptied too.
                    merged.Clear();
                    Assert.Empty(merged);
                    Assert.Empty(merged.PermanentSet);
                }
            }
        }

        [Fact]
        public void FilterShowsOnlyMatchingEntriesAndPlacesLaterOnesAmongThem()
        {
            var path = this.Write("a.log", Header + Line("05:06:07,000", "a1", "Db") + Line("05:06:08,000", "a2", "Net") + Line("05:06:09,000", "a3", "Db"));
            using (var loader = Start(path))
            {
                WaitFor(() => loader.DebuglogEntries.Count == 3);
                var set = new ObservableFilteredSortedSet<DebuglogEntry>();
                set.AddRange(loader.DebuglogEntries);
                var all = loader.DebuglogEntries.ToList();

                // "db" matches "Db", so the Source rule ignores case. a2 stays in PermanentSet but
                // is not shown.
                set.Filter = DebuglogEntry.ConstructPredicate(DebuglogEntry.SourceField, "db");
                Assert.Equal(new[] { "a1", "a3" }, Descriptions(set));
                Assert.Equal(3, set.PermanentSet.Count);

                // A later entry that passes lands among the shown ones, at the index the grid is told.
                var events = new List<NotifyCollectionChangedEventArgs>();
                set.CollectionChanged += (sender, e) => events.Add(e);
                File.AppendAllText(path, Line("05:06:08,500", "a4", "Db") + Line("05:06:10,000", "a5", "Net"));
                WaitFor(() => loader.DebuglogEntries.Count == 5);
                // The entries are added in reverse, so each one needs its own full search. a5
                // fails the filter and raises no event. a4 must be shown at index 2, after a1 and
                // a3, and the single Add event must report that same index.
                set.AddRange(loader.DebuglogEntries.Skip(3).Reverse());
                Assert.Equal(new[] { "a1", "a3", "a4" }, Descriptions(set));
                Assert.Equal(2, Assert.Single(events).NewStartingIndex);

                // Clearing the filter rebuilds the shown items from all five entries.
                set.Filter = null;
                Assert.Equal(new[] { "a1", "a2", "a3", "a4", "a5" }, Descriptions(set));
            }
        }

        /// <summary>
        /// Each row gives a field, a text and the expected match; null means ConstructPredicate
        /// gives no predicate. The process ID 0x1A2B is matched as decimal 6699 and only in whole,
        /// so 669 fails. The thread ID 0x3C is matched as 60, not as "3C". Event type and source
        /// match a prefix ignoring case, the description matches any part ignoring case, and
        /// AllFields matches if any field does.
        /// </summary>
        [Theory]
        [InlineData(DebuglogEntry.DateTimeField, "05:06:07", true)]
        [InlineData(DebuglogEntry.DateTimeField, "2013", false)]
        [InlineData(DebuglogEntry.ProcessIDField, "6699", true)]
        [InlineData(DebuglogEntry.ProcessIDField, "669", false)]
        [InlineData(DebuglogEntry.ThreadIDField, "60", true)]
        [InlineData(DebuglogEntry.ThreadIDField, "3C", false)]
        [InlineData(DebuglogEntry.EventTypeField, "err", true)]
        [InlineData(DebuglogEntry.EventTypeField, "ror", false)]
        [InlineData(DebuglogEntry.SourceField, "Data", true)]
        [InlineData(DebuglogEntry.SourceField, "base", false)]
        [InlineData(DebuglogEntry.DescriptionField, "LOST", true)]
        [InlineData(DebuglogEntry.AllFields, "database", true)]
        [InlineData(DebuglogEntry.AllFields, "60", true)]
        [InlineData(DebuglogEntry.AllFields, "nothing", false)]
        [InlineData(DebuglogEntry.SourceField, " ", null)]
        [InlineData(DebuglogEntry.LogLevelField, "1", null)]
        public void ConstructPredicateMatchesEachFieldByItsRule(string field, string text, bool? expected)
        {
            var line = "2012-03-04,05:06:07,890,1,\"#1A2B\",\"#3C\",\"Error\",\"Database\",\"Connection lost\"\r\n";
            // The entry is built directly, with a loader that is never started, and its date text
            // is given ready-made.
            var entry = new DebuglogEntry(new DebuglogLoader("a.log", 0), 0, line, new System.DateTime(2012, 3, 4, 5, 6, 7, 890),
                "2012-03-04 05:06:07.890", 1, 0x1A2B, 0x3C, "Error", "Database", "Connection lost");

            var predicate = DebuglogEntry.ConstructPredicate(field, text);

            Assert.Equal(expected, predicate == null ? (bool?)null : predicate(entry));
        }
    }
}
