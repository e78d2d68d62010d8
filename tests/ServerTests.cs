/*
 * Xunit tests that drive the UPnP media-server client against a shared device fixture. They cover
 * server discovery, folder browsing and navigation, search, writing a playlist to XML and reading
 * it back, keeping device settings across XML and a new discovery, and lookups of objects that do
 * not exist. Several tests change static settings (icon names, the pseudo-entry flag) that every
 * later test will see.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace hs_client_quad_upnp.Tests
{
    /// <summary>
    /// xUnit runs classes in the same collection one after another and gives them the same
    /// collection fixture, so the static flags set here cannot leak into a test running in
    /// parallel.
    /// </summary>
    [Collection("device")]
    public class ServerTests
    {
        /// <summary>
        /// Supplies the host, the server and the renderer that every test below works against.
        /// </summary>
        private DeviceFixture myDevice;

        public ServerTests(DeviceFixture _device)
        {
            myDevice = _device;
        }

        /// <summary>
        /// Projects each visible row to its myText2, which these tests compare as the row title.
        /// </summary>
        private static List<string> Rows(CAudioNavigation _nav)
        {
            return _nav.getArchivList().ConvertAll(row => row.myText2);
        }

        [Fact]
        public void ServerOverviewFindsTheServerBrowsedAndListsItWithTheBlankRoomLabel()
        {
            UPnPControlPoint cp = new UPnPControlPoint();
            // Discovery is asynchronous: the completion callback sets the event, and WaitOne fails
            // the assert after 10000 ms instead of hanging the run.
            ManualResetEvent done = new ManualResetEvent(false);
            cp.myOnSearchServerComplete = () => done.Set();
            cp.FindServerAsync();
            Assert.True(done.WaitOne(10000));

            UPnPMediaServer server = cp.GetServerByUDN(myDevice.Host.ServerUDN);
            Assert.NotNull(server);
            // mediaList holds the top-level entries of the discovered server.
            Assert.Equal(new[] { "Alpha Band", "Beta Trio" }, server.mediaList.ConvertAll(m => m.Title));

            // A device appended with no saved settings gets a default display name and the
            // "#upnp_server" room placeholder.
            CUPnPDeviceList devices = new CUPnPDeviceList();
            devices.Append(server, DEVICE_TYPE.dtServer);
            Assert.Equal("UPnPDevice media server", devices.DisplayName(server));
            Assert.Equal("#upnp_server", devices.RoomName(server));
        }

        [Fact]
        public void BrowseOpensAFolderGoesBackAndToTopAndShowsThePlayAllLine()
        {
            // Distinct icon names let the asserts tell container, album and track rows apart; they
            // stay set after the test.
            CAudioList.iconContainer = "folder.png";
            CAudioList.iconAlbum = "album.png";
            CAudioList.iconAudioItem = "track.png";
            CAudioNavigation nav = new CAudioNavigation();
            int changes = 0;
            nav.run(myDevice.Server);
            Assert.Equal(new List<string> { "Alpha Band", "Beta Trio" }, Rows(nav));

            // Entering row 0 moves one level down, and each list change invokes the callback.
            nav.selectPos(0, () => changes++);
            Assert.Equal(1, nav.getArchivLevel());
            Assert.Equal(new List<string> { "First Album" }, Rows(nav));
            Assert.Equal("album.png", nav.getArchivList()[0].myIcon);
            nav.selectPos(0, () => changes++);
            Assert.Equal(new List<string> { "Morning Song", "Evening Song" }, Rows(nav));
            Assert.Equal("track.png", nav.getArchivList()[0].myIcon);
            // A track row's first text combines artist and album, here "Alpha Band - First Album".
            Assert.Equal("Alpha Band - First Album", nav.getArchivList()[0].myText1);

            nav.goBack(() => changes++);
            Assert.Equal(new List<string> { "First Album" }, Rows(nav));
            // The counter is reset so the check below shows that goTop raises exactly one change,
            // even though it returns to level 0.
            changes = 0;
            nav.goTop(() => changes++);
            Assert.Equal(0, nav.getArchivLevel());
            Assert.Equal(1, changes);
            Assert.Equal(new List<string> { "Alpha Band", "Beta Trio" }, Rows(nav));

            // Running again restarts at the root, where containers carry the folder icon.
            nav.run(myDevice.Server);
            Assert.Equal("folder.png", nav.getArchivList()[0].myIcon);
            // With myUsePseudo on, browsing "Beta Trio" puts a "play all" line before the real
            // entries. The finally block turns the flag off even if selectPos throws, so other
            // tests get plain listings. The null callback shows that selectPos accepts no
            // callback.
            ContentDirectoryService.myUsePseudo = true;
            try
            {
                nav.selectPos(1, null);
            }
            finally
            {
                ContentDirectoryService.myUsePseudo = false;
            }
            Assert.Equal(new List<string> { "Alles von \"Beta Trio\" abspielen", "Second Album" }, Rows(nav));
        }

        [Fact]
        public void SearchBelowTheFolderShowsTheMatchingTracksOnly()
        {
            UPnPMediaServer server = myDevice.Server;
            CAudioNavigation nav = new CAudioNavigation();
            nav.run(server);
            nav.selectPos(0, null);

            // The search is limited to the folder that is open. Its results become the server's
            // mediaList, and loadSearchContent shows them as a new level, so goBack returns to the
            // album list rather than to the root.
            server.mediaList = server.myCDS.Search(nav.getParentObjectID(), "song", true, true, true, 100);
            nav.loadSearchContent(server);
            Assert.Equal(new List<string> { "Morning Song", "Evening Song" }, Rows(nav));

            nav.goBack(null);
            Assert.Equal(new List<string> { "First Album" }, Rows(nav));
        }

        [Fact]
        public void SearchLooksOnlyInTheFieldsAskedFor()
        {
            ContentDirectoryService cds = myDevice.Server.myCDS;
            // The three flags pick the fields that are searched. "Trio" matches only through the
            // second flag, "first" matches two items through the third, and no flag at all matches
            // nothing.
            Assert.Empty(cds.Search("0", "Trio", true, false, true, 100));
            Assert.Equal("Night Train", cds.Search("0", "Trio", false, true, false, 100)[0].Title);
            Assert.Equal(2, cds.Search("0", "first", false, false, true, 100).Count);
            // The last argument caps the result count, so two matching songs shrink to one.
            Assert.Single(cds.Search("0", "song", true, false, false, 1));
            Assert.Empty(cds.Search("0", "song", false, false, false, 100));
        }

        [Fact]
        public void SavedPlaylistIsWrittenReadBackAndFindsItsTracksAgain()
        {
            UPnPMediaServer server = myDevice.Server;
            CAudioList queue = new CAudioList(null);
            // A limit of 0 still returns results; the search for "n" gives three tracks, as the
            // count check below expects.
            foreach (MediaObject track in server.myCDS.Search("0", "n", true, false, false, 0))
                queue.appendMediaObject(track);
            CPlaylists playlists = new CPlaylists(20);
            playlists.Append(queue.createPlaylist("Abend"));

            MemoryStream mem = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(mem))
            {
                // The test writes the root element around writeXML's output, and MoveToContent
                // places the reader on that root before readXML.
                writer.WriteStartElement("playlists");
                playlists.writeXML(writer);
                writer.WriteEndElement();
            }
            CPlaylists read = new CPlaylists(20);
            XmlReader reader = XmlReader.Create(new MemoryStream(mem.ToArray()));
            reader.MoveToContent();
            read.readXML(reader);

            CPlaylist playlist = read.playlistAt(0);
            Assert.Equal("Abend", playlist.Name);
            Assert.Equal(3, playlist.Count);
            foreach (CPlaylistItem item in playlist.Items)
            {
                Assert.Equal(server.UDN, item.ServerUDN);
                // Each saved item keeps its server's UDN and is matched back to a live item on
                // that server, with the same title and album.
                MediaItem found = (MediaItem)item.findMediaObject(server);
                Assert.Equal(item.Title, found.Title);
                Assert.Equal(item.Album, found.Album);
            }
        }

        [Fact]
        public void DeviceSettingsSurviveWritingReadingAndANewDiscovery()
        {
            UPnPMediaServer server = myDevice.Server;
            CUPnPDeviceList devices = new CUPnPDeviceList();
            devices.Append(server, DEVICE_TYPE.dtServer);
            devices.Append(myDevice.Renderer, DEVICE_TYPE.dtRenderer);
            devices.Items[0].DisplayName = "Musik";
            devices.Items[0].RoomName = "Keller";
            devices.Items[0].Enabled = false;
            // The renderer entry is disabled too, so its later enabled state shows that its saved
            // settings were not read back.
            devices.Items[1].Enabled = false;

            MemoryStream mem = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(mem))
            {
                writer.WriteStartElement("devicelist");
                devices.WriteXML(writer);
                writer.WriteEndElement();
            }
            CUPnPDeviceList read = new CUPnPDeviceList();
            XmlReader reader = XmlReader.Create(new MemoryStream(mem.ToArray()));
            reader.MoveToContent();
            // The server quad's file holds the renderer too; only the server entry is taken.
            read.ReadXML(reader, DEVICE_TYPE.dtServer);
            read.Append(server, DEVICE_TYPE.dtServer);
            read.Append(myDevice.Renderer, DEVICE_TYPE.dtRenderer);

            Assert.Equal(2, read.Count());
            Assert.Equal("Musik", read.DisplayName(server));
            Assert.Equal("Keller", read.RoomName(server));
            Assert.False(read.IsEnabled(server));
            Assert.True(read.IsEnabled(myDevice.Renderer));
            Assert.Equal("#upnp_player", read.RoomName(myDevice.Renderer));
            Assert.Equal(DEVICE_TYPE.dtRenderer, read.Items[1].Type);
            Assert.Equal(server.Description, read.Items[0].Description);

            // An entry saved without a display name or room falls back like a new one.
            read = new CUPnPDeviceList();
            // The entry holds only name, udn and enabled, so the display name comes from name and
            // the room falls back to "#upnp_server".
            reader = XmlReader.Create(new StringReader("<devicelist><upnp_device type=\"server\" name=\"Alt\" udn=\"" + server.UDN + "\" enabled=\"True\"/></devicelist>"));
            reader.MoveToContent();
            read.ReadXML(reader, DEVICE_TYPE.dtServer);
            Assert.Equal("Alt", read.DisplayName(server));
            Assert.Equal("#upnp_server", read.RoomName(server));
        }

        [Fact]
        public void AnUnknownObjectGivesAnEmptyBrowseAndNoObject()
        {
            ContentDirectoryService cds = myDevice.Server.myCDS;
            // An unknown ID yields null, and browsing a container under an unknown ID yields an
            // empty list instead of an error.
            Assert.Null(cds.BrowseMediaObject("999"));
            MediaObject gone = cds.BrowseMediaObject("1");
            gone.ID = "999";
            Assert.Empty(cds.BrowseContainer(gone));
            // FindMediaObject needs artist, album and title to match, so a wrong album gives null.
            Assert.Null(cds.FindMediaObject("Alpha Band", "Other Album", "Morning Song"));
        }
    }
}
