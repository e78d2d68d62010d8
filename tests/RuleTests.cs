/*
 * Checks rules of the plug-in's queue, its DIDL parsing, the player and the control point against
 * the shared device. Without the device, it checks the caps and XML reading of saved playlists.
 * The queue tests build a CAudioList from a search over the fixture's tracks. The renderer test
 * starts a second DeviceHost, switches the SSDP endpoint variable to it, and restores the shared
 * endpoint in finally so later searches find the fixture again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UPnPDevice;
using Xunit;

namespace hs_client_quad_upnp.Tests
{
    [Collection("device")]
    public class RuleTests
    {
        private DeviceFixture myDevice;

        public RuleTests(DeviceFixture _device)
        {
            myDevice = _device;
        }

        private CAudioList Queue()
        {
            UPnPMediaServer server = myDevice.Server;
            // The search result is stored on the server before readContent fills the queue. The
            // assertions show the order Morning Song, Evening Song, Night Train.
            server.mediaList = server.myCDS.Search("0", "n", true, false, false, 0);
            CAudioList queue = new CAudioList(null);
            queue.readContent(server);
            return queue;
        }

        [Fact]
        public void QueueCursorStartsOnlyFromAPositionEndsWithNullAndFollowsRemovals()
        {
            CAudioList queue = Queue();
            // A new queue has no position: next gives null until getFirstSong moves to row 0, and
            // prev at row 0 stays there.
            Assert.Null(queue.getNextSong(false));
            Assert.Equal("Morning Song", queue.getFirstSong(false).Title);
            Assert.Equal("Morning Song", queue.getPrevSong().Title);
            Assert.Equal("Evening Song", queue.getNextSong(false).Title);
            Assert.Equal("Night Train", queue.getNextSong(false).Title);
            // Past the last song, next gives null and leaves no current song.
            Assert.Null(queue.getNextSong(false));
            Assert.Null(queue.getAktSong());

            queue.setAktPos(2);
            // Removing row 0 shifts the cursor from 2 to 1, so it stays on Night Train.
            queue.removeAt(0);
            Assert.Equal("Night Train", queue.getAktSong().Title);
            // A URI that isn't in the queue gives false and also clears the current song, as the
            // following assert shows.
            Assert.False(queue.hasURI("http://127.0.0.1:1/none.mp3"));
            Assert.Null(queue.getAktSong());
        }

        [Fact]
        public void ShufflePlaysEveryTrackOnceThenEnds()
        {
            CAudioList queue = Queue();
            // Three calls give three distinct titles, so no track repeats, and a fourth call ends
            // the shuffle with null.
            HashSet<string> played = new HashSet<string> { queue.getFirstSong(true).Title };
            played.Add(queue.getNextSong(true).Title);
            played.Add(queue.getNextSong(true).Title);
            Assert.Equal(3, played.Count);
            Assert.Null(queue.getNextSong(true));
        }

        [Fact]
        public void QueueTakesAtMostHundredTracksUnlessTheCountIsZero()
        {
            MediaObject track = myDevice.Server.myCDS.Search("0", "Evening", true, false, false, 1)[0];
            CAudioList queue = new CAudioList(null);
            int updates = 0;
            queue.onUpdateSongList = _pos => updates++;
            // The same track is appended 101 times. Duplicates are accepted, but only 100 are
            // added and reported to onUpdateSongList; the 101st is neither added nor reported.
            for (int i = 0; i < 101; i++)
                queue.appendMediaObject(track);
            Assert.Equal(100, queue.getSize());
            Assert.Equal(100, updates);
            // Passing 0 as the second argument takes the track past the cap, which gives 101.
            queue.appendMediaObject(track, 0);
            Assert.Equal(101, queue.getSize());
        }

        [Fact]
        public void AFolderWithoutResIsNotSentAndTheArtistFallsBackToTheCreator()
        {
            XmlDocument doc = new XmlDocument();
            // A container with no res element, and an item with neither res nor artist, only
            // dc:creator.
            doc.LoadXml("<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">"
                + "<container id=\"77\"><dc:title>Radio</dc:title><upnp:class>object.container</upnp:class></container>"
                + "<item id=\"78\"><dc:title>News</dc:title><dc:creator>Station</dc:creator><upnp:class>object.item.audioItem.musicTrack</upnp:class></item></DIDL-Lite>");
            MediaContainer folder = new MediaContainer((XmlElement)doc.DocumentElement.ChildNodes[0], myDevice.Server);
            MediaItem item = new MediaItem((XmlElement)doc.DocumentElement.ChildNodes[1], myDevice.Server);
            // Without a res element, both the folder and the item have an empty URI.
            Assert.Equal("", folder.URI());
            Assert.True(folder.myIsDir);
            Assert.Equal("Station", item.Artist);
            Assert.Equal("", item.URI());

            AVTransportService avts = myDevice.Renderer.myAVTS;
            string playing = myDevice.Server.myCDS.Search("0", "Night", true, false, false, 1)[0].URI();
            // Something is playing first, so the checks below can show that the renderer's media
            // is left unchanged.
            avts.SetAVTransportURI(playing, "");
            CUPnPAudioPlayer player = new CUPnPAudioPlayer(myDevice.Renderer);
            // callBase on the folder sets myContainerModeError and no playing song, and sends
            // nothing to the renderer.
            player.callBase(folder, 0);
            Assert.True(player.myContainerModeError);
            Assert.Null(player.myPlayingSong);
            Assert.Equal(playing, avts.GetMediaInfo().CurrentURI);
        }

        [Fact]
        public void ARendererThatIsGoneGivesTheDefaultsAndIsDroppedByTheRescan()
        {
            string folder = Path.Combine(myDevice.Folder, "Alpha Band");
            // A second host serving only the Alpha Band folder, which the test can stop without
            // touching the shared device.
            DeviceHost gone = new DeviceHost(folder, 0);
            gone.Start();
            // The shared endpoint is saved before the switch and put back in finally.
            string endpoint = Environment.GetEnvironmentVariable("UPNP_SSDP_ENDPOINT");
            UPnPControlPoint cp = new UPnPControlPoint();
            Environment.SetEnvironmentVariable("UPNP_SSDP_ENDPOINT", "127.0.0.1:" + gone.SsdpPort);
            try
            {
                cp.FindRenderer();
                // A control point searching this endpoint finds the second host's renderer at
                // index 0.
                UPnPMediaRenderer renderer = cp.myRendererList[0];
                Assert.Equal(gone.RendererUDN, renderer.UDN);
                renderer.myRCS.SetVolume(80);
                Assert.Equal(80, renderer.myRCS.GetVolume());
                // From here on the renderer doesn't answer, and each call below gives a fixed
                // default rather than throwing: unknown state, false, zero, empty text, or normal
                // mode.
                gone.Stop();

                Assert.Equal(TRANSPORT_STATE.tsUnknown, renderer.myAVTS.TransportState());
                Assert.False(renderer.myAVTS.SetAVTransportURI("http://127.0.0.1:1/a.mp3", ""));
                PositionInfo position = renderer.myAVTS.GetPositionInfo();
                Assert.Equal(0u, position.Track);
                Assert.Equal("", position.TrackURI);
                Assert.Equal("", renderer.myAVTS.GetMediaInfo().CurrentURI);
                Assert.Equal(PLAY_MODE.pmNormal, renderer.myAVTS.CurrentPlayMode());
                Assert.Equal(0, renderer.myAVTS.TrackCount());
                Assert.Equal(0, renderer.myRCS.GetVolume());

                List<string> removed = new List<string>();
                cp.myOnRendererRemove = _udn => removed.Add(_udn);
                // CheckRenderer with no argument drops the renderer that no longer answers and
                // reports its UDN once through myOnRendererRemove.
                cp.CheckRenderer();
                Assert.Empty(cp.myRendererList);
                Assert.Equal(new List<string> { gone.RendererUDN }, removed);
            }
            finally
            {
                Environment.SetEnvironmentVariable("UPNP_SSDP_ENDPOINT", endpoint);
            }
        }
    }

    /// <summary>
    /// These tests need no device fixture, since playlists are plain objects.
    /// </summary>
    public class PlaylistRuleTests
    {
        private static CPlaylistItem Item(int _n)
        {
            return new CPlaylistItem("uuid:s", "Artist", "Album", "Title " + _n);
        }

        [Fact]
        public void PlaylistsAndTheirItemsAreCappedWhenAppended()
        {
            CPlaylist playlist = new CPlaylist("full");
            // Append gives true for items 0 to 99, false for the 101st, and Count stays at 100.
            for (int i = 0; i < 100; i++)
                Assert.True(playlist.Append(Item(i)));
            Assert.False(playlist.Append(Item(100)));
            Assert.Equal(100, playlist.Count);

            // With a capacity of 2, a third playlist is refused, and index 2 is past the end, so
            // RemoveAt gives false.
            CPlaylists playlists = new CPlaylists(2);
            Assert.True(playlists.Append(new CPlaylist("b")));
            Assert.True(playlists.Append(new CPlaylist("a")));
            Assert.False(playlists.Append(playlist));
            Assert.Equal(2, playlists.Count());
            Assert.False(playlists.RemoveAt(2));
            // "a" was appended after "b" but comes first, so both the data list and playlistAt are
            // ordered by name.
            Assert.Equal("a", playlists.getDataList()[0].myText2);
            Assert.Equal("a", playlists.playlistAt(0).Name);
        }

        [Fact]
        public void ReadingPlaylistsReplacesThemAndTakesEveryItemWritten()
        {
            // 120 items, more than the 100 that Append allows, and a date attribute that isn't a
            // date.
            string xml = "<userdef><playlists><playlist name=\"long\" date=\"x\">";
            for (int i = 0; i < 120; i++)
                xml += "<item server=\"uuid:s\" artist=\"A\" album=\"B\" title=\"T" + i + "\" />";
            xml += "</playlist><playlist name=\"empty\" /></playlists><after /></userdef>";
            // A capacity of 1, plus an old playlist that reading must replace.
            CPlaylists playlists = new CPlaylists(1);
            playlists.Append(new CPlaylist("old"));
            XmlReader reader = XmlReader.Create(new StringReader(xml));
            // readXML is called with the reader on the playlists element.
            reader.ReadToFollowing("playlists");
            playlists.readXML(reader);

            // Both playlists are read, beyond the capacity of 1, with all 120 items in the order
            // written, and the old playlist is gone.
            Assert.Equal(2, playlists.Count());
            Assert.Equal(120, playlists.playlistAt(0).Count);
            Assert.Equal("T119", playlists.playlistAt(0).Items[119].Title);
            // Despite the date "x", the CreateDate falls within the last minute.
            Assert.True(playlists.playlistAt(0).CreateDate > DateTime.Now.AddMinutes(-1));
            Assert.Equal(0, playlists.playlistAt(1).Count);
            // readXML must leave the reader on the closing playlists tag, so a single Read reaches
            // the next element.
            reader.Read();
            Assert.Equal("after", reader.Name);
        }
    }
}
