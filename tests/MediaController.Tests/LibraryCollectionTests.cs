/*
 * Tests LibraryCollection on tracks built through Didl: the cursor FindItem resumes from, refusal
 * of duplicates, how removals and clears keep later adds and lookups working, forwarding to a
 * parent, and listing by kind. The two servers differ only in UDN, so the same item id can appear
 * once per server.
 */
using System.Collections.Generic;
using System.Linq;
using MediaController.Common;
using MediaController.MediaServer;
using MediaController.MediaServerAggregation;
using Xunit;

namespace MediaController.Tests
{
    public class LibraryCollectionTests : StandIn
    {
        static Server one = new Server { UniqueDeviceName = "uuid:one" };
        static Server two = new Server { UniqueDeviceName = "uuid:two" };

        static LibraryContainer Track(Server server, string id)
        {
            return Didl.Objects(server, Didl.Item(id, "object.item.audioItem.musicTrack"))[0];
        }

        [Fact]
        public void FindItemSearchesOnFromItsLastHitAndWrapsAround()
        {
            var collection = new LibraryCollection();
            // Two items share the id x, one from each server.
            LibraryContainer x1 = Track(one, "x"), x2 = Track(two, "x");
            collection.AddItem(x1);
            collection.AddItem(Track(one, "y"));
            collection.AddItem(x2);

            // Each call searches on from the last hit and wraps around: x1, then x2, then x1
            // again.
            Assert.Same(x1, collection.FindItem("x"));
            Assert.Same(x2, collection.FindItem("x"));
            Assert.Same(x1, collection.FindItem("x"));
            Assert.Null(collection.FindItem("z"));
            Assert.Null(new LibraryCollection().FindItem("x"));
        }

        [Fact]
        public void CheckUniqueItemRefusesASecondItemWithTheSameTag()
        {
            var collection = new LibraryCollection { CheckUniqueItem = true };
            int added = 0;
            collection.ItemAdded += (sender, e) => added++;
            collection.AddItem(Track(one, "x"));
            // Same server and id is refused without raising ItemAdded; the same id from server two
            // is accepted, so the count is 2.
            collection.AddItem(Track(one, "x"));
            collection.AddItem(Track(two, "x"));

            Assert.Equal(2, collection.Items.Count);
            Assert.Equal(2, added);
        }

        [Fact]
        public void RemovalsKeepTheCursorInRange()
        {
            var collection = new LibraryCollection();
            List<LibraryContainer> items = new[] { "a", "b", "c" }.Select(id => Track(one, id)).ToList();
            items.ForEach(collection.AddItem);
            // Removing items before the cursor must not leave it past the end: after a and b go,
            // adding d gives c, d.
            collection.RemoveItem(items[0]);
            collection.RemoveItem(items[1]);
            collection.AddItem(Track(one, "d"));
            Assert.Equal(new[] { "c", "d" }, collection.Items.Select(i => i.Id));

            collection.AddItem(Track(two, "e"));
            // Removes c and d, all of server one's items, leaving only e.
            collection.ClearServerItems("uuid:one");
            collection.AddItem(Track(two, "f"));
            Assert.Equal(new[] { "e", "f" }, collection.Items.Select(i => i.Id));
            // FindItem still finds items after the clear.
            Assert.Equal("e", collection.FindItem("e").Id);

            // After a full clear, adding leaves exactly the new item.
            collection.ClearAllItems();
            collection.AddItem(Track(two, "g"));
            Assert.Equal("g", collection.Items.Single().Id);
        }

        [Fact]
        public void ParentHearsWhatItsChildAddsAndRemoves()
        {
            var parent = new LibraryCollection();
            // A child with a Parent passes its adds and removes on to the parent's Items.
            var child = new LibraryCollection { Parent = parent };
            LibraryContainer x = Track(one, "x");
            child.AddItem(x);
            Assert.Same(x, parent.Items.Single());
            child.RemoveItem(x);
            Assert.Empty(parent.Items);
        }

        [Fact]
        public void ItemsAreListedByKind()
        {
            var collection = new LibraryCollection();
            Didl.Objects(one,
                Didl.Item("song", "object.item.audioItem.musicTrack"),
                Didl.Item("film", "object.item.videoItem.movie"),
                Didl.Item("photo", "object.item.imageItem.photo"),
                "<container id=\"album\" parentID=\"0\"><dc:title>album</dc:title><upnp:class>object.container.album.musicAlbum</upnp:class></container>")
                .ForEach(collection.AddItem);

            // Single() also shows that the musicAlbum container is not listed as music, though its
            // class names music.
            Assert.Equal("song", collection.GetMusicItem().Single().Id);
            Assert.Equal("film", collection.GetVideoItem().Single().Id);
            Assert.Equal("photo", collection.GetPhotoItem().Single().Id);
            Assert.True(collection.FindItem("album").IsContainer);
        }
    }
}
