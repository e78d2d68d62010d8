/*
 * Keeps the playback state of one audio player: the playing object, play state, shuffle, repeat
 * and a local playlist. It reports changes to the UI through single-slot callbacks. Device work
 * lives in virtual hooks such as playSong, skipNext, synchronize and the Get* methods; here they
 * are empty or return fixed defaults, so subclasses supply the real behaviour. The static setBase,
 * addToPlayList and clearPlaylist forward to audioPlayerInstance and do nothing while it is null.
 * setBase puts the player in direct mode, where the device steps tracks itself. Adding the first
 * song with autoStart puts it in playlist mode, where playList is walked locally. DisplayMediaInfo
 * turns the current state into song text and a cover, and refresh and onUpdateMetaData run it on
 * the UI dispatcher.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Serialization;
using hs_client_framework;
using UPNPLib;

namespace hs_client_quad_upnp
{
    public class CAudioPlayer
    {
        public delegate void DelegateOnPlayStateChange(PLAY_STATE _playState);
        protected DelegateOnPlayStateChange myOnPlayStateChange = null;

        public delegate void DelegateOnShuffleChange(bool _isShuffle);
        protected DelegateOnShuffleChange myOnShuffleChange = null;

        public delegate void DelegateOnSongChange(string _artist, string _album, string _title, string _cover, int pos);
        protected DelegateOnSongChange myOnSongChange = null;

        public delegate void DelegateOnMuteChange(bool _isMute);
        protected DelegateOnMuteChange myOnMuteChange = null;

        public delegate void DelegateOnRepeatChange(int _repeat);
        protected DelegateOnRepeatChange myOnRepeatChange = null;

        public delegate void DelegateOnVolumeChange(int _volume);
        protected DelegateOnVolumeChange myOnVolumeChange = null;

        public delegate void DelegateOnPositionChange(TimeSpan _position, TimeSpan _length, bool _usePlaylist);
        protected DelegateOnPositionChange myOnPositionChange = null;

        public delegate void DelegateOnCoverChange(string cover);
        protected DelegateOnCoverChange myOnCoverChange = null;

        /// <summary>
        /// Holds either a MediaItem (one track) or a container passed in through callBase; null
        /// means nothing is selected, which DisplayMediaInfo shows as status text.
        /// </summary>
        public MediaObject myPlayingSong = null;

        /// <summary>
        /// Target of the static entry points below; every one of them checks it for null and then
        /// does nothing.
        /// </summary>
        public static CAudioPlayer audioPlayerInstance;

        /// <summary>
        /// Set by StopProcess; once true, refresh pushes no more updates.
        /// </summary>
        internal bool myStopped = false;
        /// <summary>
        /// Raised by the first play after a stop and by TriggerScanMetaData; nothing in this class
        /// clears it again.
        /// </summary>
        internal bool myRescanRequired = false;

        public PLAY_STATE playState = PLAY_STATE.psStopped;
        public bool isShuffle = false;
        /// <summary>
        /// True while playback follows playList; it decides whether a song position is reported.
        /// playNextSong clears it when the list is used up, and clearPlayList clears it too.
        /// </summary>
        internal bool myUsePlaylist = false;
        /// <summary>
        /// Reset by every callBase; while it is true and nothing is playing, DisplayMediaInfo shows
        /// the container-mode-not-supported text.
        /// </summary>
        public bool myContainerModeError = false;


        protected Thread mySyncThread = null;
        protected System.Timers.Timer audioTimer = null;

        public CAudioList playList;
        public bool autoStart = true;

        internal string myIPAddress = "";
        internal string myLastURI = "";
        /// <summary>
        /// Starts true and is set again by stop, so only the first play after construction or after
        /// a stop raises myRescanRequired.
        /// </summary>
        bool myRequestRescan = true;
        /// <summary>
        /// Cycles 1, 2, 0, 1 through toggleRepeat; it starts at 1.
        /// </summary>
        protected int repeatState = 1;

        /// <summary>
        /// setBase sets it to true and addToPlayList sets it to false; it routes next and previous
        /// either to the device or to playList.
        /// </summary>
        public bool directMode = true;
        /// <summary>
        /// Set by onUpdateMetaData. While it is true, DisplayMediaInfo shows myMetaData instead of
        /// myPlayingSong, and it is cleared once that data has been shown in the stopped state.
        /// </summary>
        public bool myInfoFromURL = false;
        public bool myScanningMetaData = false;
        /// <summary>
        /// The last cover sent out, replayed to a cover subscriber that registers later.
        /// </summary>
        internal string myLastCover = "";

        /// <summary>
        /// These properties go through the virtual Get* methods, so each read can reach the device
        /// in a subclass; the base returns "unknown", false, 0 or true.
        /// </summary>
        public string UDN { get {  return GetUDN();  } }
        public string Name { get { return GetName(); } }
        public string DisplayName(CUPnPDeviceList _rList) { return GetDisplayName(_rList); }
        public string RoomName(CUPnPDeviceList _rList) { return GetRoomName(_rList); }
        public bool Enabled(CUPnPDeviceList _rList) { return GetEnabled(_rList); }
        public bool isMuted { get { return GetMuteState(); } }
        public int Volume { get { return GetVolume(); } }
        public string IPAddress { get { return myIPAddress; } }

        internal MetaInformation myMetaData;
        internal MetaInformationReader myMetaInformationReader;

        public CAudioPlayer()
        {
            // The playlist exists from construction on, so the static helpers and the register
            // methods use it without a null check.
            playList = new CAudioList(null);
        }

        /// <summary>
        /// Each register method replaces the single stored delegate rather than adding to it, then
        /// calls it at once with the current value so a new subscriber starts in sync. Exceptions
        /// from that first call are logged, not thrown.
        /// </summary>
        public virtual void registerOnStateChange(DelegateOnPlayStateChange _onStateChange)
        {
            try
            {
                myOnPlayStateChange = _onStateChange;
                if (myOnPlayStateChange != null)
                    myOnPlayStateChange.Invoke(playState);
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        public void registerOnShuffleChange(DelegateOnShuffleChange _onShuffleChange)
        {
            try
            {
                myOnShuffleChange = _onShuffleChange;
                if (myOnShuffleChange != null)
                    myOnShuffleChange.Invoke(isShuffle);
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        public void registerOnMuteChange(DelegateOnMuteChange _onMuteChange)
        {
            try
            {
                myOnMuteChange = _onMuteChange;
                if (myOnMuteChange != null)
                    myOnMuteChange.Invoke(isMuted);
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        public void registerOnRepeatChange(DelegateOnRepeatChange _onRepeatChange)
        {
            try
            {
                myOnRepeatChange = _onRepeatChange;
                if (myOnRepeatChange != null)
                    myOnRepeatChange.Invoke(repeatState);
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        public void registerOnVolumeChange(DelegateOnVolumeChange _onVolumeChange)
        {
            try
            {
                myOnVolumeChange = _onVolumeChange;
                // Volume calls the virtual GetVolume, so this first call may query the device.
                if (myOnVolumeChange != null)
                    myOnVolumeChange.Invoke(Volume);
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        public void registerOnSongChange(DelegateOnSongChange _onSongChange)
        {
            try
            {
                myOnSongChange = _onSongChange;
                if (myOnSongChange != null)
                {
                    // A container set through callBase is sent as no song, like no object at all.
                    if (myPlayingSong is MediaItem)
                    {
                        // The position comes from the playlist only in playlist mode and is 0
                        // otherwise; the cover is always empty on this first call.
                        int pos = 0;
                        if (myUsePlaylist)
                            pos = playList.getAktPos();

                        myOnSongChange.Invoke(((MediaItem)myPlayingSong).Artist, ((MediaItem)myPlayingSong).Album, ((MediaItem)myPlayingSong).Title, "", pos);
                    }
                    else
                        myOnSongChange.Invoke("", "", "", "", -1);
                }

            }
            catch (Exception e)
            {
                CLog.logError("UPnP registerOnSongChange: " + e.ToString());
            }
        }

        public void registerOnCoverChange(DelegateOnCoverChange _onCoverChange)
        {
            try
            {
                myOnCoverChange = _onCoverChange;
                // The cover is replayed only when the metadata came from a URL; otherwise a new
                // subscriber gets nothing until the next DisplayMediaInfo.
                if (myOnCoverChange != null && myInfoFromURL)
                {
                    myOnCoverChange.Invoke(myLastCover);
                }

            }
            catch (Exception e)
            {
                CLog.logError("UPnP registerOnCoverChange: " + e.ToString());
            }
        }

        /// <summary>
        /// Does nothing in the base, so myOnPositionChange stays null unless a subclass sets it.
        /// </summary>
        public virtual void registerOnPositionChange(DelegateOnPositionChange _onPositionChange)
        {
        }

        public virtual void registerOnPlaylistUpdate(DelegateOnUpdateSongList _onPlaylistUpdate)
        {
            try
            {
                // The callback is stored on the playlist object itself, which raises it on later
                // changes; the call with 0 right after syncs the new subscriber.
                playList.onUpdateSongList = _onPlaylistUpdate;
                if (_onPlaylistUpdate != null)
                {
                    CLog.logInfo("UPnP SongListUpdate");
                    _onPlaylistUpdate.Invoke(0);
                }
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// Only creates the timer and does not start it. With AutoReset false, each Start gives a
        /// single tick after 1000 ms, and that tick calls synchronize.
        /// </summary>
        public virtual void run()
        {
            audioTimer = new System.Timers.Timer();
            audioTimer.Elapsed += new System.Timers.ElapsedEventHandler(onTimer);
            audioTimer.Interval = 1000;
            audioTimer.AutoReset = false;
        }

        public void StopProcess()
        {
            // The flag is set first so that refresh stops at once, even while the sync thread is
            // still being aborted and joined.
            myStopped = true;
            if (mySyncThread != null)
                if (mySyncThread.IsAlive)
                {
                    mySyncThread.Abort();
                    mySyncThread.Join();
                }
        }

        public virtual void abort()
        {
            if (mySyncThread != null)
                mySyncThread.Abort();
        }

        public static void setBase(MediaObject _mo, int _pos)
        {
            // The class type is the text after the last dot of ClassName: "object.item.videoItem"
            // gives "videoItem", which is rejected, and "object.container.album" gives "album",
            // which is accepted. A name without a dot is used whole.
            string classtype = _mo.ClassName.Substring(_mo.ClassName.LastIndexOf('.') + 1);
            if (classtype == "videoItem" || classtype == "photo")
            {
                CLog.logInfo("UPnP Medium not allowed / class = " + classtype);
                return;
            }
            CLog.logInfo("UPnP setBase / class = " + classtype);
            if (audioPlayerInstance != null)
            {
                // directMode is set before callBase so that next and previous go to the device for
                // this object.
                audioPlayerInstance.directMode = true;
                audioPlayerInstance.callBase(_mo, _pos);
            }
        }

        public static void addToPlayList(MediaObject _mo)
        {
            if (audioPlayerInstance != null)
            {
                audioPlayerInstance.appendSong(_mo);
                // Playback starts only when this append made the list hold exactly one song, that
                // is, the first song into an empty list; later appends only queue. The first entry
                // is cast to MediaItem.
                if (audioPlayerInstance.playList.getSize() == 1 && audioPlayerInstance.autoStart)
                {
                    audioPlayerInstance.directMode = false;
                    audioPlayerInstance.myUsePlaylist = true;
                    audioPlayerInstance.playSong((MediaItem)audioPlayerInstance.playList.getMediaObject(0));
                }
            }
        }

        public static void clearPlaylist()
        {
            if (audioPlayerInstance != null)
                audioPlayerInstance.clearPlayList();
        }


        public virtual void callBase(MediaObject _mo, int _pos)
        {
            // The error flag is reset for each new object; subclasses override this method to
            // start playback.
            myContainerModeError = false;
            myPlayingSong = _mo;
        }

        protected virtual string getTrackInfo()
        {
            return "";
        }

        public virtual void playSong(MediaItem _mi)
        {
            myPlayingSong = _mi;
        }

        public virtual void skipNext()
        {
        }

        public virtual void skipPrevious()
        {
        }

        public virtual void seek(int _pos)
        {
        }

        public void playNextSong()
        {
            try
            {
                // In direct mode the device picks the next track. Otherwise the list picks it,
                // honouring shuffle, and a null result ends playlist mode while directMode stays
                // false.
                if (directMode)
                {
                    skipNext();
                }
                else
                {
                    MediaItem _mi = (MediaItem)playList.getNextSong(isShuffle);
                    if (_mi != null)
                        playSong(_mi);
                    else
                        myUsePlaylist = false;
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        public void playPreviousSong()
        {
            try
            {
                if (directMode == true)
                {
                    skipPrevious();
                }
                else
                {
                    // The result of getPrevSong is passed straight to playSong.
                    MediaItem _mi = (MediaItem)playList.getPrevSong();
                    playSong(_mi);
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread here, since no
        /// SynchronizingObject is set, so synchronize does not run on the UI thread.
        /// </summary>
        private void onTimer(System.Object sender, System.EventArgs e)
        {
            synchronize();
        }

        public virtual void synchronize()
        {
        }


        /// <summary>
        /// Forwards the given state to the subscriber without storing it in playState.
        /// </summary>
        public void callSetUpdateState(PLAY_STATE ps)
        {
            if (myOnPlayStateChange != null)
                myOnPlayStateChange.Invoke(ps);
        }

        protected virtual bool GetMuteState()
        {
            return false;
        }

        protected virtual int GetVolume()
        {
            return 0;
        }

        protected virtual string GetDisplayName(CUPnPDeviceList _rList)
        {
            return "unknown";
        }

        protected virtual string GetRoomName(CUPnPDeviceList _rList)
        {
            return "unknown";
        }

        protected virtual bool GetEnabled(CUPnPDeviceList _rList)
        {
            return true;
        }

        protected virtual string GetName()
        {
            return "unknown";
        }

        protected virtual string GetUDN()
        {
            return "unknown";
        }

        public virtual void togglePause()
        {
        }

        public virtual void stop()
        {
            // The base stop only re-arms the rescan request used by the next play.
            myRequestRescan = true;
        }

        public virtual void play()
        {
            if (myRequestRescan == true)
            {
                myRescanRequired = true;
                myRequestRescan = false;
            }

            // Runs on the calling thread, unlike refresh and onUpdateMetaData, which go through
            // the dispatcher.
            DisplayMediaInfo();
        }

        public virtual void pause()
        {
        }

        public virtual void toggleMute()
        {
        }

        public virtual void setMute(bool _mute)
        {
        }

        public virtual void toggleRepeat()
        {
            // Worked example: 1 becomes 2, 2 becomes 3, which is above 2 and so wraps to 0, and 0
            // becomes 1.
            repeatState++;
            if (repeatState > 2)
                repeatState = 0;
        }

        public virtual void toggleShuffle()
        {
            isShuffle = !isShuffle;
        }

        public virtual void stepVolume(int _step)
        {
        }

        public virtual void setVolume(int _volume)
        {
        }

        public virtual void setPosition(double _position)
        {
        }

        public void appendSong(MediaObject _mo)
        {
            playList.appendMediaObject(_mo);
        }

        public void clearPlayList()
        {
            playList.clearSongList();
            myUsePlaylist = false;
        }


        public virtual void refresh()
        {
            if (myStopped == false)
            {
                {
                    // Dispatcher.Invoke blocks until DisplayMediaInfo has run on the UI thread.
                    // The three callbacks after it are then called on this caller's thread.
                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateDisplayMediaInfo(callDisplayMediaInfo));

                    if (myOnPlayStateChange != null)
                        myOnPlayStateChange.Invoke(playState);

                    if (myOnRepeatChange != null)
                        myOnRepeatChange.Invoke(repeatState);

                    if (myOnShuffleChange != null)
                        myOnShuffleChange.Invoke(isShuffle);
                }
            }
        }

        public void TriggerScanMetaData()
        {
            myRescanRequired = true;
        }

        public delegate void DelegateDisplayMediaInfo();
        /// <summary>
        /// Picks the text in this order: URL metadata first; then, with nothing playing, scanning
        /// or status text; then direct mode, with track fields for an item or container status for
        /// a container; then playlist mode, with track fields and the list position. Only the URL
        /// branch yields a cover. Exceptions are logged.
        /// </summary>
        protected virtual void DisplayMediaInfo()
        {
            string cover = "";
            try
            {
                if (myOnSongChange != null)
                {
                    if (myInfoFromURL)
                    {
                        if (playState == PLAY_STATE.psStopped)
                        {
                            myOnSongChange.Invoke("", "", "", "", -1);
                            myInfoFromURL = false;
                        }
                        else
                        {
                            myOnSongChange.Invoke(myMetaData.artist, myMetaData.album, myMetaData.title, myMetaData.cover, -1);
                            cover = myMetaData.cover;
                        }
                    }
                    else
                    {
                        if (myPlayingSong == null)
                        {
                            if (myScanningMetaData)
                                myOnSongChange.Invoke(CTranslate.translate("#scanning"), "", "", "", -1);
                            else
                            {
                                if (playState != PLAY_STATE.psStopped)
                                    myOnSongChange.Invoke("", "", "", "", -1);
                                // When not stopped and the error flag is set, the empty call is
                                // followed by the error text, so the subscriber ends up showing
                                // the error.
                                if (myContainerModeError == true)
                                    myOnSongChange.Invoke(CTranslate.translate("#containermode"), CTranslate.translate("#not_supported"), "", "", -1);
                            }
                        }
                        else
                        {
                            if (directMode)
                            {
                                if (myPlayingSong is MediaItem)
                                    myOnSongChange.Invoke(((MediaItem)myPlayingSong).Artist, ((MediaItem)myPlayingSong).Album, ((MediaItem)myPlayingSong).Title, "", -1);
                                else
                                {
                                    if (playState == PLAY_STATE.psStopped)
                                        myOnSongChange.Invoke(CTranslate.translate("#playing stopped"), "", myPlayingSong.Title, "", -1);
                                    else
                                        myOnSongChange.Invoke(CTranslate.translate("#playing container"), getTrackInfo(), myPlayingSong.Title, "", -1);
                                }
                            }
                            else
                            {
                                if (playState == PLAY_STATE.psStopped)
                                    myOnSongChange.Invoke(CTranslate.translate("#playlist stopped"), "", "", "", -1);
                                else
                                    myOnSongChange.Invoke(((MediaItem)myPlayingSong).Artist, ((MediaItem)myPlayingSong).Album, ((MediaItem)myPlayingSong).Title, "", playList.getAktPos());
                            }
                        }
                    }
                    // The cover callback sits inside the song-callback check, so it fires only
                    // when a song subscriber is registered too; it then gets an empty cover
                    // outside the URL branch.
                    if (myOnCoverChange != null)
                    {
                        myLastCover = cover;
                        myOnCoverChange.Invoke(cover);
                    }
                }
            }
            catch (Exception e)
            {
                CLog.logError("UPNP DisplayMediaInfo: " + e.ToString());
            }
        }

        public void callDisplayMediaInfo()
        {
            DisplayMediaInfo();
        }

        public void onUpdateMetaData(MetaInformation _mi)
        {
            // The flags are set before the blocking dispatch, so DisplayMediaInfo takes the URL
            // branch with this metadata.
            myInfoFromURL = true;
            myScanningMetaData = false;
            myMetaData = _mi;

            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateDisplayMediaInfo(callDisplayMediaInfo));

        }

    }
}
