using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace hs_client_quad_upnp.Tests
{
    [Collection("device")]
    public class PlayerTests
    {
        private DeviceFixture myDevice;

        public PlayerTests(DeviceFixture _device)
        {
            myDevice = _device;
        }

        /// <summary>
        /// Each player is also stored as the static CAudioPlayer.audioPlayerInstance. The
        /// navigation tests start one before calling playDirect or addToPlayList, and then read the
        /// result from the renderer's transport.
        /// </summary>
        private CUPnPAudioPlayer StartPlayer()
        {
            CUPnPAudioPlayer player = new CUPnPAudioPlayer(myDevice.Renderer);
            player.run();
            CAudioPlayer.audioPlayerInstance = player;
            return player;
        }

        /// <summary>
        /// Root, then "Alpha Band", then "First Album", which stands at _albumRow.
        /// </summary>
        private CAudioNavigation OpenFirstAlbum(int _albumRow)
        {
            CAudioNavigation nav = new CAudioNavigation();
            nav.run(myDevice.Server);
            // Row 0 of the root is Alpha Band. Callers pass _albumRow as 1 while myUsePseudo is on
            // and as 0 otherwise.
            nav.selectPos(0, null);
            nav.selectPos(_albumRow, null);
            return nav;
        }

        [Fact]
        public void PlayDirectPlaysTheTrackAndOnThePseudoLineTheWholeFolder()
        {
            StartPlayer();
            AVTransportService avts = myDevice.Renderer.myAVTS;
            CAudioNavigation nav = OpenFirstAlbum(0);
            // Row 1 of First Album is Evening Song, and its URI is what the renderer must report
            // as the current track.
            MediaObject track = nav.getMediaObject(1);

            nav.playDirect(1);
            Assert.Equal(TRANSPORT_STATE.tsPlaying, avts.TransportState());
            Assert.Equal(track.URI(), avts.GetPositionInfo().TrackURI);

            // The static switch is set before the album is opened, so the listing has the pseudo
            // line. It is reset in finally so later tests see plain listings.
            ContentDirectoryService.myUsePseudo = true;
            try
            {
                nav = OpenFirstAlbum(1);
                Assert.True(nav.getMediaObject(0).isPseudo);
                // Playing the pseudo line sends the whole album as one .m3u: two tracks, the album
                // title in the metadata, and track 1 current.
                nav.playDirect(0);
            }
            finally
            {
                ContentDirectoryService.myUsePseudo = false;
            }
            MediaInfo media = avts.GetMediaInfo();
            Assert.Equal(TRANSPORT_STATE.tsPlaying, avts.TransportState());
            Assert.EndsWith(".m3u", media.CurrentURI);
            Assert.Equal("2", media.NrTracks);
            Assert.Contains("First Album", media.CurrentURIMetaData);
            Assert.Equal(1u, avts.GetPositionInfo().Track);

            // From a track row on, the folder of that track plays from that row.
            ContentDirectoryService.myUsePseudo = true;
            try
            {
                // With the pseudo line at row 0, row 2 is Evening Song, so the same two-track
                // folder plays starting from track 2.
                OpenFirstAlbum(1).playFromPosition(2);
            }
            finally
            {
                ContentDirectoryService.myUsePseudo = false;
            }
            Assert.Equal("2", avts.GetMediaInfo().NrTracks);
            Assert.Equal(2u, avts.GetPositionInfo().Track);
        }

        [Fact]
        public void QueueStartsTheFirstTrackQueuesAnAlbumAndMovesToTheNextTrack()
        {
            CUPnPAudioPlayer player = StartPlayer();
            AVTransportService avts = myDevice.Renderer.myAVTS;
            CAudioNavigation nav = new CAudioNavigation();
            nav.run(myDevice.Server);
            nav.selectPos(1, null);
            nav.selectPos(0, null);

            // The queue is empty and nothing is playing, so adding Night Train both queues it and
            // starts it on the renderer.
            nav.addToPlayList(0);
            Assert.Equal(1, player.playList.getSize());
            Assert.Equal(TRANSPORT_STATE.tsPlaying, avts.TransportState());
            Assert.Equal(nav.getMediaObject(0).URI(), avts.GetPositionInfo().TrackURI);

            nav = OpenFirstAlbum(0);
            MediaObject morning = nav.getMediaObject(0);
            // Back at the Alpha Band level, row 0 is the First Album folder, so adding it queues
            // both of its tracks after Night Train.
            nav.goBack(null);
            nav.addToPlayList(0);
            Assert.Equal(new[] { "Night Train", "Morning Song", "Evening Song" },
                new[] { player.playList.getMediaObject(0).Title, player.playList.getMediaObject(1).Title, player.playList.getMediaObject(2).Title });

            // The cursor is on Night Train, so the next song is Morning Song, and the player must
            // send it to the renderer.
            player.playList.setAktPos(0);
            player.playNextSong();
            Assert.Equal(morning.URI(), avts.GetPositionInfo().TrackURI);
            Assert.Equal(TRANSPORT_STATE.tsPlaying, avts.TransportState());
        }

        [Fact]
        public void PlayerOverviewFindsTheRendererChecksItAndSortsPlayersByDisplayName()
        {
            UPnPControlPoint cp = new UPnPControlPoint();
            ManualResetEvent done = new ManualResetEvent(false);
            // The async search reports that it has finished through this callback, and the test
            // waits up to ten seconds for it.
            cp.myOnSearchRendererComplete = () => done.Set();
            cp.FindRendererAsync();
            Assert.True(done.WaitOne(10000));
            UPnPMediaRenderer renderer = cp.myRendererList.Find(r => r.UDN == myDevice.Host.RendererUDN);
            Assert.NotNull(renderer);
            Assert.True(cp.CheckRenderer(renderer.UDN));
            // A UDN that isn't in the renderer list gives false.
            Assert.False(cp.CheckRenderer("uuid:00000000-0000-0000-0000-000000000000"));

            CAudioPlayer other = new CAudioPlayer();
            CUPnPAudioPlayer upnp = new CUPnPAudioPlayer(renderer);
            CUPnPDeviceList devices = new CUPnPDeviceList();
            devices.Append(renderer, DEVICE_TYPE.dtRenderer);
            // The null entry checks that the comparer handles a missing player; it sorts first in
            // both sorts.
            List<CAudioPlayer> players = new List<CAudioPlayer> { other, null, upnp };

            devices.Items[0].DisplayName = "Zimmer";
            // The UPnP player is ordered by the DisplayName of its entry in devices. The plain
            // player's name sorts between "Bad" and "Zimmer", so renaming the entry moves the UPnP
            // player from after it to before it.
            players.Sort(new AudioPlayerComparer(devices));
            Assert.Equal(new CAudioPlayer[] { null, other, upnp }, players);

            devices.Items[0].DisplayName = "Bad";
            players.Sort(new AudioPlayerComparer(devices));
            Assert.Equal(new CAudioPlayer[] { null, upnp, other }, players);
        }

        [Fact]
        public void TransportStateVolumeMuteAndPlayModeAreReadBackIntoTheCallbacks()
        {
            UPnPMediaRenderer renderer = myDevice.Renderer;
            CUPnPAudioPlayer player = new CUPnPAudioPlayer(renderer);
            List<PLAY_STATE> states = new List<PLAY_STATE>();
            int volume = -1;
            bool? mute = null;
            bool? shuffle = null;
            int repeat = -1;
            player.registerOnStateChange(s => states.Add(s));
            player.registerOnVolumeChange(v => volume = v);
            player.registerOnMuteChange(m => mute = m);
            player.registerOnShuffleChange(s => shuffle = s);
            player.registerOnRepeatChange(r => repeat = r);
            // Drops anything the registrations may already have reported, so only the three
            // updates below count.
            states.Clear();

            // Night Train becomes the renderer's media, so Play has something to play.
            renderer.myAVTS.SetAVTransportURI(myDevice.Server.myCDS.Search("0", "Night", true, false, false, 1)[0].URI(), "");
            renderer.myAVTS.Play();
            // Each callUpdateState reads the transport state and passes it to the state callback,
            // which gives the sequence asserted below.
            player.callUpdateState();
            renderer.myAVTS.Pause();
            player.callUpdateState();
            renderer.myAVTS.Stop();
            player.callUpdateState();
            Assert.Equal(new[] { PLAY_STATE.psPlaying, PLAY_STATE.psPaused, PLAY_STATE.psStopped }, states.ToArray());

            renderer.myRCS.SetVolume(37);
            renderer.myRCS.SetMute(true);
            player.callUpdateVolume();
            player.callUpdateMute();
            Assert.Equal(37, volume);
            Assert.True(mute);
            renderer.myRCS.SetMute(false);
            player.callUpdateMute();
            Assert.False(mute);

            renderer.myAVTS.SetPlayMode(PLAY_MODE.pmRepeatOne);
            player.callUpdatePlayMode();
            // 2 is the value of QC.Common.REPEAT_STATE.REPEAT_ONE, with shuffle off. Random mode
            // instead gives repeat 1 with shuffle on.
            Assert.Equal(2, repeat);
            Assert.False(shuffle);
            renderer.myAVTS.SetPlayMode(PLAY_MODE.pmRandom);
            player.callUpdatePlayMode();
            Assert.Equal(1, repeat);
            Assert.True(shuffle);
            // Back to normal, so later tests on the shared renderer don't start in random mode.
            renderer.myAVTS.SetPlayMode(PLAY_MODE.pmNormal);
        }

        [Fact]
        public void TrackTagsAndCoverAreReadFromTheStreamAndThenFromTheCache()
        {
            MediaObject track = myDevice.Server.myCDS.Search("0", "Morning", true, false, false, 1)[0];
            MetaInformation info = null;
            ManualResetEvent done = new ManualResetEvent(false);
            MetaInformationReader reader = new MetaInformationReader(mi => { info = mi; done.Set(); }, "uuid:tags-test");

            // The first read downloads the stream in the background, which is why the test waits.
            // The cover comes back as a file path, and that file's bytes must equal the fixture's
            // cover.
            reader.AnalyseURL(track.URI());
            Assert.True(done.WaitOne(10000));
            Assert.Equal(new[] { "Alpha Band", "First Album", "Morning Song", "1" }, new[] { info.artist, info.album, info.title, info.track });
            Assert.Equal(DeviceFixture.Cover, System.IO.File.ReadAllBytes(info.cover));

            // A URL that has been read is cached: CheckURL gives the same object, and the
            // assertion right after the second AnalyseURL expects the callback to have run without
            // any wait.
            Assert.Same(info, reader.CheckURL(track.URI()));
            info = null;
            reader.AnalyseURL(track.URI());
            Assert.Equal("Morning Song", info.title);

            // A track that can't be downloaded gets no tags of the track before it.
            done.Reset();
            reader.AnalyseURL(track.URI() + "0");
            // The failed download still calls back, so the wait ends rather than timing out.
            Assert.True(done.WaitOne(10000));
            Assert.Equal(new[] { "", "", "" }, new[] { info.artist, info.title, info.cover });
        }
    }
}
