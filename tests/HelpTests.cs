/*
 * Runs xUnit facts against the help viewer and checks what reached it through a journal file.
 * xUnit builds a new instance per fact, so each fact gets its own empty temp file, named in
 * HELP_VIEWER_JOURNAL, and its own viewer. Facts then read regex-filtered journal lines in order,
 * or the strings that handlers appended to heard. The class is its own topic-show sink.
 */
namespace VsHelp.Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using VsHelp.Stubs;
    using Xunit;

    // The library's jobs against the stand-in viewer, whose journal shows what reached it.
    public class HelpTests : IVsHelpTopicShowEvents {
        readonly string journal = Path.GetTempFileName();
        /// <summary>
        /// Handlers append here in arrival order; facts compare the whole list, so an extra or
        /// missing event fails them.
        /// </summary>
        readonly List<string> heard = new List<string>();
        readonly DExploreAppObj viewer;

        public HelpTests() {
            GC.Collect(); // earlier tests' objects release themselves before this journal starts
            GC.WaitForPendingFinalizers();
            Environment.SetEnvironmentVariable("HELP_VIEWER_JOURNAL", journal);
            viewer = new DExploreAppObj();
        }

        /// <summary>
        /// Appends True or False for a null browser, e.g. "before page.htmTrue".
        /// </summary>
        void IVsHelpTopicShowEvents.OnBeforeTopicShow(string url, object browser) { heard.Add("before " + url + (browser == null)); }

        void IVsHelpTopicShowEvents.OnTopicShowComplete(string url, object browser) { heard.Add("after " + url + (browser == null)); }

        /// <summary>
        /// Rereads the whole file on each call, keeping matching lines in file order.
        /// </summary>
        string[] Journal(string pattern) => File.ReadAllLines(journal).Where(line => Regex.IsMatch(line, pattern)).ToArray();

        void Show(params string[] urls) { foreach (string url in urls) viewer.DisplayTopicFromURL(url); }

        [Fact]
        public void PanesReachTheViewerInOrder() {
            viewer.Contents(); viewer.Index(); viewer.Search(); viewer.IndexResults(); viewer.SearchResults(); viewer.FilterUI(); viewer.CanShowFilterUI();
            // The lookahead drops AddRef and Release lines, and only calls with no arguments
            // match, so seven lines with a zero result are expected in call order.
            Assert.Equal(new[] { "Contents", "Index", "Search", "IndexResults", "SearchResults", "FilterUI", "CanShowFilterUI" }.Select(pane => pane + "() -> 0x00000000"),
                         Journal(@"^(?!AddRef|Release)\w+\(\) -> "));
        }

        [Fact]
        public void TopicsShowByUrlIdOldHelpAndKeywords() {
            viewer.DisplayTopicFromURL("intro.htm");
            viewer.DisplayTopicFromId("api.chm", 12);
            viewer.DisplayTopicFrom_OLD_Help("old.hlp", 3);
            viewer.DisplayTopicFromKeyword("api");
            viewer.DisplayTopicFromF1Keyword("intro");
            Assert.Throws<COMException>(() => viewer.DisplayTopicFromKeyword("missing"));
            // Group 1 is the text between ": shows " and " -> "; the refused keyword adds no
            // entry, and an id or old-help number is expected after #.
            Assert.Equal(new[] { "intro.htm", "api.chm#12", "old.hlp#3", "api.chm#12", "intro.htm" },
                         Journal(": shows ").Select(line => Regex.Match(line, ": shows (.*) -> ").Groups[1].Value));
        }

        [Fact]
        public void TopicShowEventsComeBeforeAndAfter() {
            viewer.DisplayTopicFromURLEx("page.htm", this);
            Assert.Equal(new[] { "before page.htmTrue", "after page.htmTrue" }, heard);
            Assert.Single(Journal(@"^DisplayTopicFromURLEx\(page.htm, events\): shows page.htm -> 0x0+$"));
        }

        [Fact]
        public void MovesAndSyncsAcrossShownTopics() {
            Show("a.htm", "b.htm", "c.htm", "b.htm");
            Assert.Equal("c.htm", viewer.GetNextTopic("b.htm"));
            Assert.Equal("a.htm", viewer.GetPrevTopic("b.htm"));
            viewer.SyncContents("c.htm");
            viewer.CanSyncContents("a.htm");
            viewer.SyncIndex("b", 1);
            Assert.Single(Journal(@"^SyncIndex\(b, 1\) -> 0x0+$"));
            // These assertions need the repeated b.htm to add no entry after c.htm, so nothing
            // follows c.htm.
            Assert.Throws<COMException>(() => viewer.GetNextTopic("c.htm"));
            Assert.Throws<COMException>(() => viewer.SyncContents("x.htm"));
        }

        [Fact]
        public void HandlersHearOnlyTheirOwnChange() {
            IVsHelpEvents_Event events = ComEvents.Provider(viewer);
            events.OnCollectionChanged += (collection, filter) => heard.Add(collection + " " + filter);
            events.OnFilterChanged += heard.Add;
            viewer.SetCollection("books", "all");
            viewer.SetCollection("books", "web");
            viewer.SetCollection("books", "web");
            // Collection plus filter on the first call, only the new filter on the second, nothing
            // on the unchanged third.
            Assert.Equal(new[] { "books all", "web" }, heard);
        }

        [Fact]
        public void RemovalTakesTheFirstMatchAndTheLastReleasesThePoint() {
            viewer.SetCollection("books", "all");
            IVsHelpEvents_Event events = ComEvents.Provider(viewer);
            IVsHelpEvents_OnFilterChangedEventHandler handler = heard.Add;
            events.OnFilterChanged += handler;
            events.OnFilterChanged += handler;
            // A fresh delegate that was never added: removing it matches nothing and changes
            // nothing.
            events.OnFilterChanged -= filter => { };
            // Removes one of the two copies; the other still hears "web" once.
            events.OnFilterChanged -= handler;
            viewer.SetCollection("books", "web");
            Assert.Equal(new[] { "web" }, heard);
            // Expected journal: this second removal unadvises cookies 1 and 2 and releases the
            // point, and adding again finds the point anew.
            events.OnFilterChanged -= handler;
            events.OnFilterChanged += handler;
            Assert.Equal(new[] { "FindConnectionPoint(507E4490) -> 0x00000000", "Unadvise(1) -> 0x00000000", "Unadvise(2) -> 0x00000000", "point.Release() -> 0x00000000", "FindConnectionPoint(507E4490) -> 0x00000000" },
                         Journal(@"^(FindConnectionPoint|Unadvise|point\.Release\(\) -> 0x0+$)"));
        }

        [Fact]
        public void RemovingOneKindKeepsTheOtherConnected() {
            viewer.SetCollection("books", "all");
            IVsHelpEvents_Event events = ComEvents.Provider(viewer);
            IVsHelpEvents_OnCollectionChangedEventHandler handler = (collection, filter) => heard.Add(collection);
            events.OnCollectionChanged += handler;
            events.OnFilterChanged += heard.Add;
            // The filter handler is still connected and keeps the point, so no release is
            // journaled and "web" is still heard.
            events.OnCollectionChanged -= handler;
            viewer.SetCollection("books", "web");
            Assert.Equal(new[] { "web" }, heard);
            Assert.Empty(Journal(@"^point\.Release\(\) -> 0x0+$"));
        }

        [Fact]
        public void DisposeDropsEveryHandler() {
            ((IDisposable)ComEvents.Provider(viewer)).Dispose();
            // The single release checked below must come from this provider, since the one
            // disposed above made no connection.
            IVsHelpEvents_Event events = ComEvents.Provider(viewer);
            events.OnCollectionChanged += (collection, filter) => heard.Add(collection);
            events.OnFilterChanged += heard.Add;
            ((IDisposable)events).Dispose();
            viewer.SetCollection("books", "all");
            Assert.Empty(heard);
            Assert.Single(Journal(@"^SetCollection\(books, all\): sends OnCollectionChanged to 0 sinks"));
            Assert.Single(Journal(@"^point\.Release\(\) -> 0x0+$"));
        }

        [Fact]
        public void GetObjectGivesTheViewerForItsCollection() {
            viewer.SetCollection("books", "all");
            Assert.Same(viewer, viewer.GetObject("books", ""));
            // papers is not the current collection, so it is refused.
            Assert.Throws<COMException>(() => viewer.GetObject("papers", ""));
        }

        [Fact]
        public void CloseLeavesNoTopicToMoveTo() {
            Show("a.htm", "b.htm");
            viewer.Close();
            // After Close the shown topics give no move, even from a.htm, which had b.htm after
            // it.
            Assert.Throws<COMException>(() => viewer.GetNextTopic("a.htm"));
        }
    }
}
