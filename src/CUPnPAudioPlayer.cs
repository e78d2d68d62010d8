/*
 * Drives a UPnP media renderer as a CAudioPlayer. User commands go out as transport calls on
 * myAVTS and as volume or mute calls on myRCS. The renderer's actual state is polled back and
 * pushed to the registered callbacks. synchronize stops the timer, then calls callUpdateInfo,
 * callUpdateState, callUpdateVolume and callUpdateMute in that order, each synchronously on the UI
 * dispatcher, and restarts the timer afterwards. The inherited fields playState, repeatState,
 * isShuffle, directMode and myUsePlaylist are shared by the command side and the polling side. For
 * example, a poll that finds a URI outside the playlist switches the player into direct mode.
 */
using System;
using hs_client_framework;
using System.Net;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using QC.Common;

namespace hs_client_quad_upnp
{
    public class CUPnPAudioPlayer :  CAudioPlayer
    {
        /// <summary>
        /// The renderer behind this player: every transport command goes through its myAVTS
        /// service, and volume and mute go through its myRCS service.
        /// </summary>
        private UPnPMediaRenderer myRenderer;
        /// <summary>
        /// The last snapshot fetched by callUpdateInfo. getTrackInfo and getMediaURL read it, so
        /// they show data only after at least one poll has run.
        /// </summary>
        private PositionInfo  myPositionInfo;
        /// <summary>
        /// These signatures let callUpdateInfo and the parameterless callUpdate methods be handed
        /// to Dispatcher.Invoke.
        /// </summary>
        public delegate void dlgUpdateInfo(bool _refresh);
        public delegate void dlgUpdateState();

        /// <summary>
        /// Searched by URI in SearchInContainer. This class itself never adds entries to it.
        /// </summary>
        public List<MediaObject> containerList = new List<MediaObject>();
        
        /// <summary>
        /// The renderer's IP address is copied into the inherited field. If creating the metadata
        /// reader throws, the error is only logged, which is why later code checks
        /// myMetaInformationReader for null before using it.
        /// </summary>
        public CUPnPAudioPlayer(UPnPMediaRenderer _mr)            
        {
            myRenderer = _mr;
            myIPAddress = _mr.IPAddress;
            try
            {
                myMetaInformationReader = new MetaInformationReader(new MetaInformationReader.UpdateMetaDataDelegate(onUpdateMetaData), _mr.UDN);               
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP CUPnPAudioPlayer create MetaInformationReader: "+ex.ToString());
            }
        }

        /// <summary>
        /// Starts the base player first and then the polling timer. A failure to start the timer is
        /// logged and otherwise ignored.
        /// </summary>
        public override void run()
        {
            base.run();
            try
            {               
                audioTimer.Start();
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// The stored callback serves two purposes in callUpdateInfo: it receives position updates,
        /// and whether it is set decides if a metadata scan is started for a new track.
        /// </summary>
        public override void registerOnPositionChange(DelegateOnPositionChange _onPositionChange)
        {
            try
            {
                myOnPositionChange = _onPositionChange;
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// Nothing happens when the requested state equals playState, so repeated calls never
        /// resend the same command. Otherwise the new state is recorded first, then the matching
        /// transport command is sent, then the callback is notified. Playing while not in direct
        /// mode also turns playlist use on, and that flag is what endOfSong needs to advance
        /// tracks.
        /// </summary>
        private void setPlayState(PLAY_STATE _playState)
        {
            try
            {
                if (playState != _playState)
                {
                    playState = _playState;
                    switch (_playState)
                    {
                        case PLAY_STATE.psStopped:
                            myRenderer.myAVTS.Stop();
                            break;
                        case PLAY_STATE.psPlaying:
                            if (directMode)
                            {
                                myRenderer.myAVTS.Play();
                            }
                            else
                            {
                                myUsePlaylist = true;
                                myRenderer.myAVTS.Play();
                            }
                            break;
                        case PLAY_STATE.psPaused:
                            myRenderer.myAVTS.Pause();
                            break;
                    }

                    if (myOnPlayStateChange != null)
                    {                      
                        myOnPlayStateChange(playState);
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }


        /// <summary>
        /// With track 3 of a 12-track queue this gives "[ 3 von 12 ]". Any exception while building
        /// the text yields an empty string instead.
        /// </summary>
        protected override string getTrackInfo()
        {            
            try
            {
                return "[ " + myPositionInfo.Track.ToString() + " von " + myRenderer.myAVTS.TrackCount().ToString() + " ]";
            }
            catch
            {
                return "";
            }                       
        }

        /// <summary>
        /// Acts only in playlist mode, meaning not direct mode and with myUsePlaylist set. It first
        /// clears the song display with empty strings and -1. Repeat values 0 and 1 both advance to
        /// the next song. REPEAT_ONE resends Play for the URI the renderer still holds. Any other
        /// value leaves playback stopped.
        /// </summary>
        private void endOfSong()
        {
            if (!directMode)
            {
                if (myUsePlaylist)
                {
                    try
                    {
                        if (myOnSongChange != null)
                        {
                            myOnSongChange("", "", "", "", -1);
                        }
                        switch (repeatState)
                        {
                            case 0:
                                playNextSong();
                                break;
                            case 1:
                                playNextSong();
                                break;
                            case REPEAT_STATE.REPEAT_ONE:
                                myRenderer.myAVTS.Play();
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        CLog.logError(ex.ToString());
                    }
                }
            }           
        }


        /// <summary>
        /// Maps the renderer's transport state onto the player: paused stays paused, playing or
        /// transitioning counts as playing, and every other state counts as stopped. If myAVTS is
        /// null, the state defaults to playing.
        /// </summary>
        public void callUpdateState()
        {
            PLAY_STATE localplayState = PLAY_STATE.psPlaying;
            try
            {
                if (myRenderer.myAVTS != null)
                {
                    switch (myRenderer.myAVTS.TransportState())
                    {
                        case TRANSPORT_STATE.tsPausedPlayback:
                            localplayState = PLAY_STATE.psPaused;
                            break;
                        case TRANSPORT_STATE.tsPlaying:
                        case TRANSPORT_STATE.tsTransitioning:
                            localplayState = PLAY_STATE.psPlaying;
                            break;
                        default:
                            localplayState = PLAY_STATE.psStopped;
                            break;
                    }
                }
                                
                // A change to stopped clears myLastURI, so the next callUpdateInfo treats the
                // current track URI as new, and it runs endOfSong. A change to playing or paused
                // instead asks the metadata reader to analyse the last known URI.
                if (localplayState != playState)
                {
                    playState = localplayState;
                    if (localplayState == PLAY_STATE.psStopped)
                    {
                        myLastURI = "";
                        endOfSong();                        
                    }
                    else
                    {
                        if (myMetaInformationReader != null)
                        {
                            myScanningMetaData = true;
                            myMetaInformationReader.AnalyseURL(myLastURI);                            
                        }
                    }
                    DisplayMediaInfo();
                    localplayState = playState;
                }

                // The callback fires on every poll, not only when the state changes, so the
                // display is refreshed on each cycle.
                if (myOnPlayStateChange != null)
                {
                    playState = localplayState; // only display change
                    myOnPlayStateChange(localplayState);
                }                
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP Renderer callUpdateState: ["+Name+"] "+ex.ToString());
            }
            
        }

        /// <summary>
        /// Translates the renderer's play mode into local flags: shuffle gives shuffle on with
        /// repeat 0; repeat-all gives repeat 1; repeat-one gives REPEAT_ONE; random gives shuffle
        /// on with repeat 1; anything else clears both. This is the inverse of setPlayMode. Both
        /// callbacks fire afterwards whether or not a value changed.
        /// </summary>
        public void callUpdatePlayMode()
        {
            try
            {
                switch (myRenderer.myAVTS.CurrentPlayMode())
                {
                    case PLAY_MODE.pmShuffle:
                        isShuffle = true;
                        repeatState = 0;
                        break;
                    case PLAY_MODE.pmRepeatAll:
                        isShuffle = false;
                        repeatState = 1;
                        break;
                    case PLAY_MODE.pmRepeatOne:
                        isShuffle = false;
                        repeatState = REPEAT_STATE.REPEAT_ONE;
                        break;
                    case PLAY_MODE.pmRandom:
                        isShuffle = true;
                        repeatState = 1;
                        break;
                    default:
                        isShuffle = false;
                        repeatState = 0;
                        break;
                }

                if (myOnShuffleChange != null)
                {
                    myOnShuffleChange(isShuffle);
                }
                if (myOnRepeatChange != null)
                {
                    myOnRepeatChange(repeatState);
                }
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP CUPnPAudioPlayer callUpdatePlayMode: " + ex.ToString());
            }
        }

        /// <summary>
        /// Only reports the inherited Volume value to the callback. Any failure, including one
        /// while reading Volume, is logged.
        /// </summary>
        public void callUpdateVolume()
        {
            try
            {               
                if (myOnVolumeChange != null)
                {               
                    myOnVolumeChange(Volume);
                }               
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP Renderer callUpdateVolume: "+ex.ToString());
            }
        }

        /// <summary>
        /// Reports the inherited isMuted value to the callback, and logs any failure.
        /// </summary>
        public void callUpdateMute()
        {
            try
            {                
                if (myOnMuteChange != null)
                {                
                    myOnMuteChange(isMuted);
                }               
            }
            catch (Exception ex)
            {
                
                CLog.logError("UPnP Renderer callUpdateMute: "+ex.ToString());
            }
        }

        /// <summary>
        /// Fetches fresh position info on each call. During a refresh (_refresh true), a track URI
        /// that is not in the playlist forces direct mode even when the URI has not changed since
        /// the last poll.
        /// </summary>
        public void callUpdateInfo(bool _refresh)
        {
            try
            {                
                myPositionInfo = myRenderer.myAVTS.GetPositionInfo();
                if (_refresh && !playList.hasURI(myPositionInfo.TrackURI))
                {
                    myUsePlaylist = false;
                    directMode = true;
                }

                // Metadata work runs only when the track URI differs from the last one seen or a
                // rescan is pending. When CheckURL returns metadata, that data is used directly
                // and the pending rescan is cleared. Otherwise the info is marked as not coming
                // from the URL.
                if ((myLastURI != myPositionInfo.TrackURI) || myRescanRequired)
                {
                    MetaInformation metaInfo = null;
                    if (myMetaInformationReader != null)
                    {
                        metaInfo = myMetaInformationReader.CheckURL(myPositionInfo.TrackURI);
                        if (metaInfo != null)
                        {
                            myMetaData = metaInfo;
                            myInfoFromURL = true;
                            myRescanRequired = false;                            
                        }
                        else
                        {
                            myInfoFromURL = false;                                                    
                        }
                    }
                    else myInfoFromURL = false;
                    // A track outside the playlist turns playlist mode off and switches to direct
                    // mode. A remembered song whose URI no longer matches is dropped so it is not
                    // shown as playing.
                    if (!playList.hasURI(myPositionInfo.TrackURI))
                    {
                        myUsePlaylist = false;
                        directMode = true;
                        if ((myPlayingSong != null) && (myPlayingSong.URI() != myPositionInfo.TrackURI))
                        {
                            myPlayingSong = null;
                        }
                    }
                    DisplayMediaInfo();
                    // Storing the URI makes the following polls skip this block until the renderer
                    // moves to another track.
                    myLastURI = myPositionInfo.TrackURI;
                    // Without metadata from the URL, a scan is started only when a position
                    // callback is registered. The pending rescan flag is cleared in that case even
                    // if no reader exists.
                    if (!myInfoFromURL)
                    {
                        if (myOnPositionChange != null)
                        {
                            if (myMetaInformationReader != null)
                            {
                                myScanningMetaData = true;
                                myMetaInformationReader.AnalyseURL(myLastURI);
                            }
                            myRescanRequired = false;                            
                        }
                    }
                }
                // Both values are parsed as TimeSpan text, so "00:03:25" becomes 3 minutes 25
                // seconds. If either value fails to parse, the exception is swallowed and the
                // position callback is skipped for this poll.
                TimeSpan duration = new TimeSpan();
                TimeSpan position = new TimeSpan();
                try
                {
                    duration = TimeSpan.Parse(myPositionInfo.TrackDuration);
                    position = TimeSpan.Parse(myPositionInfo.RelativeTime);                    
                    if (myOnPositionChange != null)
                    {                       
                        myOnPositionChange(position, duration, myUsePlaylist);
                    }                    
                }
                catch
                {  
                }
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP Renderer callUpdateInfo: " + ex.ToString());
            }
        }


        private void syncThread()
        {

        }

        /// <summary>
        /// Passes the position to the renderer unchanged. Failures are only logged.
        /// </summary>
        public override void seek(int _pos)
        {
            try
            {
                myRenderer.myAVTS.Seek(_pos);
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP seek: " + ex.ToString());
            }
        }

        /// <summary>
        /// The timer is stopped so further ticks cannot pile up while the synchronous dispatcher
        /// calls wait. If the player is stopped, the method returns with the timer left stopped.
        /// Otherwise the finally block restarts the timer even when one of the updates throws.
        /// </summary>
        public override void synchronize()
        {
            base.synchronize();
            try
            {                
                audioTimer.Stop(); // no flooding of requests
                if (myStopped)
                {
                    return;
                }
                try
                {                    
                    // Order matters here. callUpdateInfo runs first with _refresh false, so the
                    // position and myLastURI are current before callUpdateState may analyse
                    // myLastURI or run endOfSong.
                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateInfo(callUpdateInfo), false);
                        
                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateState(callUpdateState));

                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateState(callUpdateVolume));

                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateState(callUpdateMute));   
                }
                finally
                {
                    audioTimer.Start();
                }                
                
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// Unlike synchronize, this leaves the timer running. It first re-sends the current
        /// playState to callSetUpdateState, then re-reads the transport state, and finally fetches
        /// position with _refresh true so that playlist membership is checked again.
        /// </summary>
        public override void refresh()
        {
            base.refresh();
            if (myStopped)
            {
                return;
            }            
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateOnPlayStateChange(callSetUpdateState), playState);
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateState(callUpdateState));
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateInfo(callUpdateInfo), true);

        }

        /// <summary>
        /// Names, rooms and the enabled flag are looked up in the device list by this renderer, so
        /// the user's saved settings take effect there.
        /// </summary>
        protected override string GetDisplayName(CUPnPDeviceList _rList)
        {
            return _rList.DisplayName(myRenderer);
        }

        protected override string GetRoomName(CUPnPDeviceList _rList)
        {
            return _rList.RoomName(myRenderer);
        }
        protected override bool GetEnabled(CUPnPDeviceList _rList)
        {
            return _rList.IsEnabled(myRenderer);
        }

        protected override string GetName()
        {
            return myRenderer.Name;
        }

        protected override string GetUDN()
        {
            return myRenderer.UDN;
        }

        /// <summary>
        /// Mute and volume are queried live from the renderer on every call, not cached here.
        /// </summary>
        protected override bool GetMuteState()
        {
            return myRenderer.myRCS.GetMute();
        }

        protected override int GetVolume()
        {
            return myRenderer.myRCS.GetVolume();
        }



        // AudioPlayer Basics

        public override void callBase(MediaObject _mo, int _pos)
        {
            // A MediaItem is played as a single song. Anything else goes to playContainer with the
            // start position; that includes null, because "is" is false for null.
            base.callBase(_mo,_pos);
            CLog.logInfo("UPnP MediaRenderer CallBase");
            try
            {
                if (_mo is MediaItem)
                {
                    CLog.logInfo("UPnP: callBase "+_mo.Title);
                    playSong((MediaItem)_mo);
                }
                else
                {
                    CLog.logInfo("UPnP: callBase CONTAINER");
                    playContainer(_mo,_pos);
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// The timer is paused while the URI is set and Play is sent. A null item skips the
        /// transport calls and only refreshes the display. Playing is reported before the renderer
        /// confirms it, and the final synchronize restarts the timer and pulls the renderer's real
        /// state.
        /// </summary>
        public override void playSong(MediaItem _mi)
        {
            base.playSong(_mi);
            try
            {                
                audioTimer.Stop();
                if (_mi != null)
                {
                    string url = _mi.URI();
                    string xmlDump = _mi.XMLDump;

                    CLog.logInfo("UPnP (playSong)" + " MediaRenderer URL = [ "+url + " ]  |  [ "+xmlDump+" ]");


                    if (url != null)
                    {
                        // A single song is sent with empty metadata, whereas playContainer passes
                        // the object's XML dump alongside the URI.
                        myRenderer.myAVTS.SetAVTransportURI(url, "");
                        myRenderer.myAVTS.Play();
                    }

                    if (myOnPlayStateChange != null)
                    {                        
                        myOnPlayStateChange(PLAY_STATE.psPlaying);                       
                    }
                    playState = PLAY_STATE.psPlaying;
                    string artist = _mi.Artist;
                    string album = _mi.Album;
                    string title = _mi.Title;                    
                }
                DisplayMediaInfo();
                synchronize();
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// The transport is always stopped first, even for a null object. An empty URI clears the
        /// playing song and sets the container error flag without sending anything further.
        /// Otherwise the URI and its XML dump are set and Play is sent. A seek follows only for a
        /// position above 0, since 0 is already the start.
        /// </summary>
        private void playContainer(MediaObject _mo, int _pos)
        {
            try
            {
                myRenderer.myAVTS.Stop();


                if (_mo != null)
                {
                    string url = _mo.URI();
                    string xmlDump = _mo.XMLDump;

                    CLog.logInfo("UPnP (playContainer pos = "+_pos.ToString()+" ) MediaRenderer URL = [ " + url + " ]  |  [ " + xmlDump + " ]");

                    if (url == "")
                    {
                        myPlayingSong = null;
                        myContainerModeError = true;
                    }
                    else
                    {
                        myRenderer.myAVTS.SetAVTransportURI(url, xmlDump);
                        myRenderer.myAVTS.Play();
                        if (_pos > 0)
                        {
                            myRenderer.myAVTS.Seek(_pos);
                        }

                        if (myOnPlayStateChange != null)
                        {
                            myOnPlayStateChange(PLAY_STATE.psPlaying);                           
                        }
                        playState = PLAY_STATE.psPlaying;
                        string title = _mo.Title;
                    }
                }

                DisplayMediaInfo();
                synchronize();
            }
            catch (Exception ex)
            {
                CLog.logError("UPNP playContainer:"+ex.ToString());
            }
        }



        /// <summary>
        /// Skipping relies on the renderer's own queue. The new track reaches the player through
        /// the next callUpdateInfo poll.
        /// </summary>
        public override void skipNext()
        {
            try
            {
                myRenderer.myAVTS.Next();
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP skip next: " + ex.ToString());
            }
        }

        public override void skipPrevious()
        {
            try
            {
                myRenderer.myAVTS.Previous();
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP skip previous: " + ex.ToString());
            }
        }


        // container stuff
        

        private string extractID(string _uri)
        {
            return "";
        }

        /// <summary>
        /// Returns the first stored object whose URI matches, fetched again from its own server's
        /// content directory by ID and cast to MediaItem. Returns null when nothing matches.
        /// </summary>
        internal MediaItem SearchInContainer(string _uri)
        {            
            foreach(MediaObject mo in containerList)
            {
                CLog.logInfo("UPnP Compare: "+mo.ID +" == "+_uri);
                if (mo.URI() == _uri)
                {                    
                    return (MediaItem)mo.MediaServer.myCDS.BrowseMediaObject(mo.ID);                    
                }
            }
            return null;
        }
        

        //
        //  Transport
        //  

        public override void stop()
        {
            // Playlist use is turned off first. When the next poll sees the stopped state,
            // endOfSong then does nothing instead of advancing to the next song.
            base.stop();
            myUsePlaylist = false;
            setPlayState(PLAY_STATE.psStopped);
            // Both UI updates run synchronously on the dispatcher after the transport command has
            // been sent.
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateOnPlayStateChange(callSetUpdateState), PLAY_STATE.psStopped);
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateDisplayMediaInfo(callDisplayMediaInfo));            
        }

        public override void play()
        {
            try
            {
                // Since setPlayState ignores an unchanged state, play while already playing sends
                // nothing to the renderer.
                setPlayState(PLAY_STATE.psPlaying);                
                CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateOnPlayStateChange(callSetUpdateState), PLAY_STATE.psPlaying);                
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
            // The base call runs outside the try block, so exceptions from it are not caught here.
            base.play();
        }

        public override void pause()
        {
            try
            {
                setPlayState(PLAY_STATE.psPaused);
                CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateOnPlayStateChange(callSetUpdateState), PLAY_STATE.psPaused);                
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        public override void togglePause()
        {
            // Any state other than playing, including stopped, leads to play.
            if (playState == PLAY_STATE.psPlaying)
            {
                pause();
            }
            else
            {
                play();
            }
        }

        
        // Other
        //

        public override void setVolume(int _volume)
        {
            // Values are clamped to 0..100, so 120 is sent as 100 and -5 as 0. The callback is
            // notified only when one is registered; the value it reports is read by
            // callUpdateVolume.
            try
            {
                if (_volume < 0)
                {
                    _volume = 0;
                }
                else if (_volume > 100)
                {
                    _volume = 100;
                }

                myRenderer.myRCS.SetVolume(_volume);
                if (myOnVolumeChange != null)
                {
                    int localVolume = myRenderer.myRCS.GetVolume();
                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateState(callUpdateVolume));
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        public override void stepVolume(int _step)
        {
            // If Volume is 95, a step of +10 gives 105, which setVolume clamps to 100.
            setVolume(Volume + _step);
        }

        public override void toggleMute()
        {
            try
            {
                // The current mute state is read from the renderer itself, so the toggle follows
                // the device even when it was changed elsewhere.
                bool localMute = myRenderer.myRCS.GetMute();
                myRenderer.myRCS.SetMute(!localMute);
                if (myOnMuteChange != null)
                {
                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new dlgUpdateState(callUpdateMute));
                }
            }
            catch (Exception ex)
            {
                CLog.logError("UPnPAudioPlayer toggleMute: " + ex.ToString());
            }
        }

        public override void toggleRepeat()
        {
            // The base class computes the new repeat state. Only in direct mode is it sent to the
            // renderer as a play mode, because in playlist mode endOfSong applies repeat locally.
            base.toggleRepeat();
            if (directMode)
            {
                setPlayMode();
            }
            if (myOnRepeatChange != null)
            {
                CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, myOnRepeatChange, repeatState);
            }
        }

        public override void toggleShuffle()
        {
            // As with repeat, the base class flips the flag, and the renderer is told only in
            // direct mode.
            base.toggleShuffle();
            if (directMode)
            {
                setPlayMode();
            }
            if (myOnShuffleChange != null)
            {
                CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, myOnShuffleChange, isShuffle);
            }
        }

        /// <summary>
        /// Repeat 1 with shuffle maps to random, and without shuffle to repeat-all. REPEAT_ONE maps
        /// to repeat-one whatever the shuffle flag is. Any other repeat value maps to shuffle or
        /// normal, depending on isShuffle.
        /// </summary>
        private void setPlayMode()
        {
            PLAY_MODE mode = PLAY_MODE.pmNormal;            
            switch (repeatState)
            {
                case 1: // repeatAll
                    if (isShuffle)
                    {
                        mode = PLAY_MODE.pmRandom;
                    }
                    else
                    {
                        mode = PLAY_MODE.pmRepeatAll;
                    }
                    break;
                case REPEAT_STATE.REPEAT_ONE:
                    mode = PLAY_MODE.pmRepeatOne;
                    break;
                default:
                    if (isShuffle)
                    {
                        mode = PLAY_MODE.pmShuffle;
                    }
                    else
                    {
                        mode = PLAY_MODE.pmNormal;
                    }
                    break;
            }
            try
            {
                myRenderer.myAVTS.SetPlayMode(mode);
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP setPlayMode: " + ex.ToString());
            }
        }

        public string getMediaURL()
        {
            // Gives the track number in brackets followed by the URI from the last poll, such as
            // "[3] " and then the URI.
            return "["+myPositionInfo.Track.ToString()+"] "+myPositionInfo.TrackURI;
        }        
    }
}
