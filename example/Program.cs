// Drives the help viewer as a caller does: Example COLLECTION FILTER SECOND_FILTER KEYWORD URL...
namespace VsHelp.Example {
    using System;
    using System.Runtime.InteropServices;
    using VsHelp.Stubs;

    /// <summary>
    /// An instance is the sink for DisplayTopicFromURLEx below, printing the URL before and after
    /// the topic shows.
    /// </summary>
    public class Program : IVsHelpTopicShowEvents {
        public void OnBeforeTopicShow(string url, object browser) { Console.WriteLine("before showing " + url); }

        public void OnTopicShowComplete(string url, object browser) { Console.WriteLine("shown " + url); }

        // A call the viewer refuses reaches the caller as a COMException: print it and go on.
        static T Try<T>(string step, Func<T> call) {
            try {
                T result = call();
                Console.WriteLine(step + ": " + result);
                return result;
            } catch (COMException e) {
                // X8 prints the signed HRESULT's 32 bits as eight hex digits, so -1 prints
                // FFFFFFFF.
                Console.WriteLine(step + ": refused, 0x" + e.ErrorCode.ToString("X8"));
                // For strings this is null, which ends the topic walks below.
                return default(T);
            }
        }

        /// <summary>
        /// Wraps an action so success prints "step: done" and refusals are caught the same way.
        /// </summary>
        static void Try(string step, Action call) { Try(step, () => { call(); return "done"; }); }

        public static int Main(string[] args) {
            if (args.Length < 5) {
                Console.Error.WriteLine("usage: Example COLLECTION FILTER SECOND_FILTER KEYWORD URL...");
                return 2;
            }

            DExploreAppObj viewer = new DExploreAppObj();
            Try("Contents", viewer.Contents);
            IVsHelpEvents_Event events = ComEvents.Provider(viewer);
            IVsHelpEvents_OnCollectionChangedEventHandler onCollection = (collection, filter) => Console.WriteLine("heard collection " + collection + ", filter " + filter);
            IVsHelpEvents_OnFilterChangedEventHandler onFilter = filter => Console.WriteLine("heard filter " + filter);
            events.OnCollectionChanged += onCollection;
            events.OnFilterChanged += onFilter;
            // Same collection, another filter: the tests expect the first call to be heard as a
            // collection change and the second as a filter change only.
            Try("SetCollection " + args[0] + " " + args[1], () => viewer.SetCollection(args[0], args[1]));
            Try("SetCollection " + args[0] + " " + args[2], () => viewer.SetCollection(args[0], args[2]));

            // Each URL from args[4] on is shown in order, building the topics the walks below move
            // through.
            for (int i = 4; i < args.Length; i++) {
                string url = args[i];
                Try("DisplayTopicFromURL " + url, () => viewer.DisplayTopicFromURL(url));
            }

            // Walks forward from the first URL until GetNextTopic is refused, then back from
            // there; with a, b, c shown that gives b, c, then b, a.
            string at = args[4], next;
            while ((next = Try("GetNextTopic " + at, () => viewer.GetNextTopic(at))) != null) at = next;
            while ((next = Try("GetPrevTopic " + at, () => viewer.GetPrevTopic(at))) != null) at = next;

            string last = args[args.Length - 1];
            Try("DisplayTopicFromURLEx " + last, () => viewer.DisplayTopicFromURLEx(last, new Program()));
            Try("DisplayTopicFromKeyword " + args[3], () => viewer.DisplayTopicFromKeyword(args[3]));
            Try("SyncContents " + last, () => viewer.SyncContents(last));
            Try("SyncIndex " + args[3], () => viewer.SyncIndex(args[3], 1));
            Try("Index", viewer.Index);
            Try("Search", viewer.Search);

            // In the tests the last removal already unadvises and releases the connection point,
            // before Dispose runs.
            events.OnCollectionChanged -= onCollection;
            events.OnFilterChanged -= onFilter;
            ((IDisposable)events).Dispose();
            // A reference comparison; the tests expect the viewer itself for its current
            // collection.
            Try("GetObject " + args[0], () => viewer.GetObject(args[0], "") == viewer ? "the viewer" : "another object");
            Try("Close", viewer.Close);
            return 0;
        }
    }
}
