/*
 * Plays UPnP media items and containers locally through a WPF MediaElement and reports playback
 * state to the callbacks held by the CAudioPlayer base. A single instance comes from create, and
 * run must be called before anything that touches the element, because the element is only created
 * there. callBase clears the player, then goes through playSong or playContainer to loadAudio,
 * which sets the source and starts playback on the element's dispatcher. After that, MediaEnded
 * and MediaFailed choose what plays next. Play state, volume, mute, shuffle, repeat and song
 * changes go to the listeners through the same dispatcher.
 */
using hs_client_framework;
using System;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using QC.Common;
using System.Windows.Threading;
using System.Threading;

namespace hs_client_quad_upnp
{
    public class CInternalAudioPlayer:CAudioPlayer
    {
        /// <summary>
        /// These delegate types wrap methods so they can be passed to Dispatcher.Invoke, which
        /// takes a Delegate rather than a method group.
        /// </summary>
        public delegate void dlgPositionChange();
        public delegate void dlgSendSongChange(MediaItem _song);
        public delegate void dlgSetPosition(double _pos);
        public delegate void dlgLoadAudio(string _uri);
        public delegate void dlgStatusAudio(bool _isPlaying);
        public delegate void dlgClearPlayer();
        private delegate void dlgPlay();

        /// <summary>
        /// Stays null until run creates it and adds it to the main canvas, so any member that reads
        /// it before run throws NullReferenceException.
        /// </summary>
        private MediaElement myMediaElement = null;
        private const int MAX_RETRY = 10;
        /// <summary>
        /// Counts how many more failed loads are allowed before onMediaFailed stops the player.
        /// Starting from MAX_RETRY = 10, ten failures in a row bring it to 0: nine of them skip to
        /// another track and the tenth stops.
        /// </summary>
        private int tryNext = MAX_RETRY;
        /// <summary>
        /// Tells onMediaFailed which way to skip, with true meaning the next song. doLoadAudio and
        /// onMediaOpened set it back to true.
        /// </summary>
        bool playDirNext = true;
        /// <summary>
        /// Lazily fills the base's shared audioPlayerInstance. The cast throws InvalidCastException
        /// if that field already holds a different CAudioPlayer subclass.
        /// </summary>
        public static CInternalAudioPlayer create()
        {
            if (audioPlayerInstance == null)
                audioPlayerInstance = new CInternalAudioPlayer();

            return (CInternalAudioPlayer)audioPlayerInstance;
        }

        /// <summary>
        /// onUpdateMetaData receives the results of the metadata reader. If building the reader
        /// throws, the error is only logged, and doLoadAudio then skips URL analysis whenever the
        /// field is null.
        /// </summary>
        public CInternalAudioPlayer()
        {
            try
            {
                base.myMetaInformationReader = new MetaInformationReader(onUpdateMetaData, "internal.mp3");
            }
            catch (Exception e)
            {
                CLog.logError("UPnP InternalAudioPlayer create MetaInformationReader: " + e.ToString());
            }
        }

        #region OnPositionChange
        /// <summary>
        /// The new callback gets the current position at once, and audioTimer is started so updates
        /// keep coming. Passing null stops the timer. Before the media has opened, NaturalDuration
        /// has no TimeSpan, so a zero duration is reported.
        /// </summary>
        public override void registerOnPositionChange(DelegateOnPositionChange _onPositionChange)
        {
            try
            {
                myOnPositionChange = _onPositionChange;
                if (null != myOnPositionChange)
                {
                    if (myMediaElement.NaturalDuration.HasTimeSpan)
                        myOnPositionChange(myMediaElement.Position, myMediaElement.NaturalDuration.TimeSpan, myUsePlaylist);
                    else
                        myOnPositionChange(myMediaElement.Position, new TimeSpan(0L), myUsePlaylist);

                    CLog.logInfo("InternalPlayer Timer Start");
                    audioTimer.Start();
                }
                else
                {
                    CLog.logInfo("InternalPlayer Timer Stop");
                    audioTimer.Stop();
                }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }
        #endregion OnPositionChange

        #region GetMuteState
        protected override bool GetMuteState()
        {
            return myMediaElement.IsMuted;
        }
        #endregion GetMuteState

        #region GetVolume
        protected override int GetVolume()
        {
            // Converts the element's 0.0–1.0 volume to a percentage; for example, 0.5 gives 50.
            return (int)Math.Round(myMediaElement.Volume * 100.0);
        }
        #endregion GetVolume

        #region GetDisplayName
        protected override string GetDisplayName(CUPnPDeviceList _rList)
        {
            return CTranslate.translate("#internal_player");
        }
        #endregion GetDisplayName

        #region GetRoomName
        protected override string GetRoomName(CUPnPDeviceList _rList)
        {
            return CTranslate.translate("#internal_room");
        }
        #endregion GetRoomName

        #region GetName
        protected override string GetName()
        {
            return CTranslate.translate("#internal_player");
        }
        #endregion GetName

        #region GetUDN
        /// <summary>
        /// A fixed UDN lets the rest of the client tell this local player apart from network
        /// renderers.
        /// </summary>
        protected override string GetUDN()
        {
            return "internal";
        }
        #endregion GetUDN

        #region Run
        /// <summary>
        /// base.run comes first. The handlers are attached before any Source is set, so the first
        /// open or failure is not missed. Manual LoadedBehavior means the element only plays,
        /// pauses or stops when Play, Pause or Stop are called explicitly.
        /// </summary>
        public override void run()
        {
            try
            {
                base.run();
                myMediaElement = new MediaElement();
                CQuadEnvironment._item.mainCanvas.Children.Add(myMediaElement);

                myMediaElement.MediaEnded += onMediaEnded;
                myMediaElement.MediaFailed += onMediaFailed;
                myMediaElement.MediaOpened += onMediaOpened;
                myMediaElement.LoadedBehavior = MediaState.Manual;
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }
        #endregion Run

        #region Position Refresh
        /// <summary>
        /// Reports the same data as registerOnPositionChange but leaves the timer alone.
        /// synchronize calls it on the dispatcher, and setPosition calls it right after a seek.
        /// </summary>
        public void callPositionChange()
        {
            try
            {
                if (null != myOnPositionChange)
                {
                    if (myMediaElement.NaturalDuration.HasTimeSpan)
                        myOnPositionChange(myMediaElement.Position, myMediaElement.NaturalDuration.TimeSpan, myUsePlaylist);
                    else
                        myOnPositionChange(myMediaElement.Position, new TimeSpan(0L), myUsePlaylist);
                }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }
        #endregion Position Refresh

        #region Synchronize
        /// <summary>
        /// The timer is stopped while one position update is sent synchronously on the UI thread.
        /// It is only restarted if a position callback is registered, so with no listener it stays
        /// stopped.
        /// </summary>
        public override void synchronize()
        {
            base.synchronize();
            try
            {
                audioTimer.Stop();
                if (null != myOnPositionChange)
                {
                    myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgPositionChange(callPositionChange));
                    audioTimer.Start();
                }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }
        #endregion synchronize

        #region Audio - Event - Handling
        private void onMediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Repeat-one rewinds and replays in place and never goes to the playlist. Every
                // other repeat mode hands over to playNextSong, and the player stops when nothing
                // further plays (direct mode, or the end of the queue).
                if (repeatState == REPEAT_STATE.REPEAT_ONE)
                {
                    myMediaElement.Position = new TimeSpan(0);
                    setPlayState(PLAY_STATE.psPlaying);
                    myMediaElement.Play();
                }
                else
                {
                    playNextSong();
                    if (directMode || !myUsePlaylist)
                        stop();
                }
            }
            catch (Exception er)
            {
                CLog.logError(er.ToString());
            }
        }

        /// <summary>
        /// A successful open restarts the failure budget and the skip direction for the next run of
        /// failures.
        /// </summary>
        private void onMediaOpened(object sender, RoutedEventArgs e)
        {
            tryNext = MAX_RETRY;
            playDirNext = true;
        }

        private void onMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                // The retry counter is reset by onMediaOpened and callBase. A failed track moves
                // on in the direction last used, so broken items are skipped, until the retries
                // are used up and the player stops.
                tryNext--;
                if (tryNext <= 0)
                    stop();
                else if(playDirNext)
                    playNextSong();
                else
                    playPreviousSong();
            }
            catch (Exception er)
            {
                CLog.logError(er.ToString());
            }
        }

        /// <summary>
        /// Besides stopping the element and dropping its source, this sends empty song fields with
        /// position -1 so listeners blank their display. callBase runs it on the dispatcher before
        /// loading new media.
        /// </summary>
        private void clearPlayer()
        {
            myMediaElement.Stop();
            myMediaElement.Source = null;
            myPlayingSong = null;
            if (null != myOnSongChange)
                myOnSongChange("", "", "", "", -1);
        }
        #endregion Audio - Event - Handling

        /// <summary>
        /// The order is base.callBase, reset the retry budget, clear synchronously, then load. A
        /// MediaItem goes through playSong with its tags. Any other MediaObject is treated as a
        /// container, and its own URI is loaded.
        /// </summary>
        public override void callBase(MediaObject _mo, int _pos)
        {
            base.callBase(_mo, _pos);

            try
            {
                tryNext = MAX_RETRY;
                myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgClearPlayer(clearPlayer));
                if (_mo is MediaItem)
                {
                    playSong((MediaItem)_mo);
                }
                else
                {
                    playContainer(_mo);
                }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// A callback fires only when the state really changes, so setting psPlaying twice notifies
        /// once. The callback is invoked on the element's dispatcher with the new state.
        /// </summary>
        private void setPlayState(PLAY_STATE _playState)
        {
            try
            {
                if (playState != _playState)
                {
                    playState = _playState;
                    if(null != myOnPlayStateChange)
                    {
                        myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, myOnPlayStateChange, playState);
                    }
                }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// The playlist position is reported only in playlist mode and is -1 otherwise. A null song
        /// stands for container playback, so a placeholder artist line is sent instead of tags.
        /// </summary>
        public void sendSongChange(MediaItem _song)
        {
            try
            {
                if (null != myOnSongChange)
                {
                    if (null != _song)
                    {
                        int pos = -1;
                        if (myUsePlaylist)
                            pos = playList.getAktPos();

                        myOnSongChange(_song.Artist, _song.Album, _song.Title, "", pos);
                    }
                    else
                        myOnSongChange("playing Container", "", "", "", -1);
                }
            }
            catch(Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// base.playSong runs first, and CAudioList.playingID is set before loading. Then the load,
        /// the song-change callback and DisplayMediaInfo follow in that order.
        /// </summary>
        public override void playSong(MediaItem _mi)
        {
            base.playSong(_mi);

            CAudioList.playingID = _mi.ID;
            try
            {
                string uri = _mi.URI();

                CLog.logInfo("UPnP (playSong) interner Player URL = " + uri);

                loadAudio(uri);

                if (null != myOnSongChange)
                {
                    myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgSendSongChange(sendSongChange), _mi);
                }
                DisplayMediaInfo();
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// Same sequence as playSong, but the song-change callback gets a null item and no playing
        /// ID is recorded.
        /// </summary>
        private void playContainer(MediaObject _mo)
        {
            CLog.logInfo("UPnP internal MediaPlayer PlayContainer");
            try
            {
                string uri = _mo.URI();

                CLog.logInfo("UPnP (playSong) interner Player URL = " + uri);
                loadAudio(uri);
                if (null != myOnSongChange)
                    myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgSendSongChange(sendSongChange), (MediaItem)null);
                DisplayMediaInfo();
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// MediaElement is a DispatcherObject, so its Source and playback calls are made on its
        /// owning thread. Invoke blocks the caller until doLoadAudio has finished there.
        /// </summary>
        private void loadAudio(string _uri)
        {
            CLog.logInfo("UPnP MediaRenderer loadAudio");
            myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgLoadAudio(doLoadAudio), _uri);
        }

        /// <summary>
        /// The play state is set to playing before the new Uri is built. If new Uri throws for a
        /// malformed string, only the message is logged and the state stays at playing. The
        /// metadata reader gets the same URL after playback has been started.
        /// </summary>
        private void doLoadAudio(string _uri)
        {
            CLog.logInfo("UPnP MediaRenderer doLoadAudio" + _uri);
            try
            {
                myMediaElement.Stop();
                playDirNext = true;
                setPlayState(PLAY_STATE.psPlaying);
                myMediaElement.Source = new Uri(_uri);

                myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgPlay(myMediaElement.Play));
                if (myMetaInformationReader != null)
                    myMetaInformationReader.AnalyseURL(_uri);
            }
            catch (Exception e)
            {
                hs_client_framework.CLog.logError(e.Message);
            }
        }

        /// <summary>
        /// The step is added to the current percentage. For example, volume 0.5 with a step of -10
        /// asks for 40, and any result past a bound is clamped by setVolume.
        /// </summary>
        public override void stepVolume(int _step)
        {
            int vol = (int)Math.Round(myMediaElement.Volume * 100.0) + _step;
            setVolume(vol);
        }

        /// <summary>
        /// The callback gets the volume read back from the element, not the requested value. For
        /// example, a request of 130 becomes 100.
        /// </summary>
        public override void setVolume(int _volume)
        {
            try
            {
                if (_volume < 0)
                    _volume = 0;
                else if (_volume > 100)
                    _volume = 100;

                myMediaElement.Volume = _volume / 100.0;
                if (null != myOnVolumeChange)
                {
                    int vol = (int)Math.Round(myMediaElement.Volume * 100.0);
                    myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, myOnVolumeChange, vol);
                }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// _position is a percentage of the track, clamped to 0–100 and turned into whole seconds.
        /// For example, 37.3% of 200 s gives 74.6, which rounds to 75 s. Nothing happens until the
        /// duration is known and greater than zero.
        /// </summary>
        public override void setPosition(double _position)
        {
            try
            {
                if (_position < 0.0)
                    _position = 0.0;
                else if (_position > 100.0)
                    _position = 100.0;
                if(myMediaElement.NaturalDuration.HasTimeSpan)
                    if (myMediaElement.NaturalDuration.TimeSpan.TotalSeconds > 0)
                    {
                        myMediaElement.Position = new TimeSpan(0, 0, (int)(Math.Round(myMediaElement.NaturalDuration.TimeSpan.TotalSeconds * _position / 100.0)));
                        callPositionChange();
                    }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        public override void toggleShuffle()
        {
            base.toggleShuffle();
            try
            {
                if (myOnShuffleChange != null)
                    myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, myOnShuffleChange, isShuffle);
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// The base class stops first, then the element. Because there is no try here, a null
        /// element throws to the caller.
        /// </summary>
        public override void stop()
        {
            base.stop();
            myMediaElement.Stop();
            setPlayState(PLAY_STATE.psStopped);
        }

        /// <summary>
        /// base.play is still called if the element throws, since the catch only logs.
        /// </summary>
        public override void play()
        {
            try
            {
                myMediaElement.Play();
                CAudioList.paused = false;
                setPlayState(PLAY_STATE.psPlaying);
            }
            catch (Exception er)
            { CLog.logError(er.ToString()); }
            base.play();
        }

        /// <summary>
        /// Unlike play, this does not call the base class. CAudioList.paused records the pause for
        /// other code that reads that flag.
        /// </summary>
        public override void pause()
        {
            try
            {
                myMediaElement.Pause();
                CAudioList.paused = true;
                setPlayState(PLAY_STATE.psPaused);
            }
            catch (Exception er)
            { CLog.logError(er.ToString()); }
        }

        /// <summary>
        /// Both the paused state and the stopped state lead to play.
        /// </summary>
        public override void togglePause()
        {
            if (playState == PLAY_STATE.psPlaying)
                pause();
            else
                play();
        }

        public override void toggleMute()
        {
            setMute(!myMediaElement.IsMuted);
        }

        /// <summary>
        /// The callback gets IsMuted read back after the assignment.
        /// </summary>
        public override void setMute(bool _mute)
        {
            CLog.logInfo("UPnP", "Internal-Player SetMute " + _mute.ToString());
            try
            {
                myMediaElement.IsMuted = _mute;
                if (null != myOnMuteChange)
                {
                    myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, myOnMuteChange, myMediaElement.IsMuted);
                }
            }
            catch (Exception e)
            {
                CLog.logError("UPNP InternalAudioPlayer: " + e.ToString());
            }
        }

        /// <summary>
        /// base.toggleRepeat changes repeatState first, and the new value is then sent to the
        /// listener on the dispatcher. onMediaEnded reads it when a track finishes.
        /// </summary>
        public override void toggleRepeat()
        {
            base.toggleRepeat();
            try
            {
                if (myOnRepeatChange != null)
                    myMediaElement.Dispatcher.Invoke(DispatcherPriority.Normal, myOnRepeatChange, repeatState);
            }
            catch (Exception er)
            { CLog.logError(er.ToString()); }
        }
    }
}
