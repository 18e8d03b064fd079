/*
 * Drives LibraryAggregation against servers from the test devices file and checks the order in
 * which it adds items, how a stop cuts a scan short, and how clearing removes cache files. The
 * shared ItemAdded handler records each item, signals firstItem, then blocks on gate. That holds
 * the aggregation's worker inside its first item until a test releases it. The updates field
 * counts finished aggregations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MediaController.Common;
using MediaController.MediaServer;
using MediaController.MediaServerAggregation;
using MediaController.Utils;
using Xunit;

namespace MediaController.Tests
{
    public class AggregationTests : StandIn
    {
        ServerManager manager = new ServerManager();
        LibraryAggregation aggregation = new LibraryAggregation();
        List<LibraryContainer> added = new List<LibraryContainer>();
        ManualResetEvent firstItem = new ManualResetEvent(false);
        /// <summary>
        /// Unset until a test calls Set; as a ManualResetEvent it then stays open, so only the
        /// first item is held back and the rest pass straight through.
        /// </summary>
        ManualResetEvent gate = new ManualResetEvent(false);
        /// <summary>
        /// Incremented on the worker thread, hence Interlocked; the tests wait for two after
        /// scanning two servers, and for one after a stop.
        /// </summary>
        int updates;

        public AggregationTests()
        {
            aggregation.ItemAdded += (sender, e) =>
            {
                lock (added)
                    added.Add(e.NewItem);
                firstItem.Set();
                gate.WaitOne();
            };
            aggregation.OneAggregationUpdated += (sender, e) => Interlocked.Increment(ref updates);
        }

        [Fact]
        public void AggregationAddsTheAudioItemsOfOneServerAfterAnother()
        {
            Server a = manager.FindByUDN("uuid:server-a");
            Server b = manager.FindByUDN("uuid:server-b");
            aggregation.StartAggregation(a);
            aggregation.StartAggregation(b);
            // With the worker held in Alpha, server a is mid-scan and b waits in the queue behind
            // it.
            Assert.True(firstItem.WaitOne(10000));
            Assert.True(aggregation.IsProcessing(a));
            Assert.True(aggregation.IsWaitingUpdate(b));

            gate.Set();
            // Both servers finish, so the count reaches 2 and nothing is processing; a's Alpha and
            // Beta come before b's Gamma.
            WaitUntil(() => updates == 2 && !aggregation.IsProcessing());
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, added.Select(i => i.Title));
            Assert.Equal(new[] { a, a, b }, added.Select(i => i.Server));
            Assert.All(added, i => Assert.True(i.IsMusicItem));
        }

        [Fact]
        public void StopAggregationEndsTheScanAfterItsPage()
        {
            Server big = manager.FindByUDN("uuid:server-big");
            Server a = manager.FindByUDN("uuid:server-a");
            aggregation.StartAggregation(big);
            aggregation.StartAggregation(a);
            Assert.True(firstItem.WaitOne(10000));
            // The gate opens from a pool thread after 300 ms, so StopAggregation is called while
            // big's worker is still held in its first item, whether or not that call returns
            // before the worker resumes.
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(300); gate.Set(); });
            aggregation.StopAggregation(big, false);

            // The stopped worker hands on to the server waiting in the queue.
            WaitUntil(() => updates == 1 && !aggregation.IsProcessing());
            // server-big holds 450 tracks; the page in progress is finished and the scan then
            // ends, so exactly 200 are added.
            Assert.Equal(200, added.Count(i => i.Server == big));
            Assert.Equal(new[] { "Alpha", "Beta" }, added.Where(i => i.Server == a).Select(i => i.Title));
        }

        [Fact]
        public void ClearServerAndClearAllEmptyTheLibraryAndItsCache()
        {
            Server a = manager.FindByUDN("uuid:server-a");
            // Cache files are named from the UDN with characters not allowed in file names
            // replaced by "-", plus a suffix and .xml; an empty LibraryCollection element is
            // enough content.
            string cacheOfA = Path.Combine(LibraryAggregation.CacheFolder, Helper.ReplaceInvalidFileNameChars("uuid:server-a", "-") + "_20260101000000.xml");
            string cacheOfB = Path.Combine(LibraryAggregation.CacheFolder, Helper.ReplaceInvalidFileNameChars("uuid:server-b", "-") + "_20260101000000.xml");
            File.WriteAllText(cacheOfA, "<LibraryCollection />");
            File.WriteAllText(cacheOfB, "<LibraryCollection />");
            var cleared = new List<string>();
            aggregation.ServerItemCleared += (sender, e) => cleared.Add("server");
            aggregation.AllItemCleared += (sender, e) => cleared.Add("all");

            // Without the flag the cache file stays, yet ServerItemCleared is still raised; with
            // the flag only a's file is deleted.
            aggregation.ClearServer(a, false);
            Assert.True(File.Exists(cacheOfA));
            aggregation.ClearServer(a, true);
            Assert.False(File.Exists(cacheOfA));
            Assert.True(File.Exists(cacheOfB));

            // ClearAll deletes the remaining file and raises AllItemCleared once, giving the event
            // order server, server, all.
            aggregation.ClearAll();
            Assert.False(File.Exists(cacheOfB));
            Assert.Equal(new[] { "server", "server", "all" }, cleared);
        }
    }
}
