/*
 * Lets the user pick an audio player, either the built-in internal player or a UPnP renderer found
 * on the network, and control it through three views drawn on a WPF canvas: a player overview, a
 * player view and a playlist view. Design XML supplies widget layout, project XML supplies an
 * optional tag id, and user-def XML supplies the device list that decides which renderers are
 * enabled. run stores the canvas and starts asynchronous renderer discovery; when the first search
 * completes, the players are built and a one-minute rescan timer starts. myAktAudioPlayer holds
 * the UDN of the selected player. setAktAudioPlayer reads it to choose a view and hands the
 * matching player to RegisterAudioPlayer, which moves the player callbacks that drive the widgets.
 * Button handlers send commands to the current player and, when a tag id is set, write a tag text
 * made of the player's IP address and a short suffix.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using dorberen;
using hs_client_framework;
using hs_client_framework.UI;
using Selsatia.Common.L10N;

using System.Threading;
using System.Timers;

namespace hs_client_quad_upnp
{
    /// <summary>
    /// Holds one panel's state: the known players, the selected player's UDN, the current view mode
    /// and the widgets of all three views. Most widget fields stay null until their view is built
    /// and are set back to null when it is cleared, and the view builders test for null before
    /// creating a widget.
    /// </summary>
    public class CQuadUPnPMediaRenderer : ILocalizableQuadContent
    {
        #region Properties

        // for qc-player
        public static DelegateOnRendererStateChange myOnRendererStateChange = null;
        /// <summary>
        /// Static hook shared by all instances. It receives the newly connected player and its
        /// display name whenever a player is connected or the player view is rebuilt, and receives
        /// null with an empty name when the overview opens. A null hook is skipped.
        /// </summary>
        public static DelegateOnAudioPlayerChange   myOnPlayerChange        = null;
        /// <summary>
        /// Static hook that receives the playlist built by createPlaylist when the save dialog is
        /// confirmed; while it is null, confirming only closes the dialog and keyboard.
        /// </summary>
        public static DelegateOnSavePlaylist        myOnSavePaylist         = null;

        // static (singleton), because only 1 internal player can be instantiated
        public static CInternalAudioPlayer internalPlayerInstance = null;
        /// <summary>
        /// Returns whatever was last assigned through InternalPlayer. With several instances, the
        /// most recently constructed one wins. The result is null until a constructor has run
        /// without failing before that assignment.
        /// </summary>
        public static CInternalAudioPlayer GetInternalAudioPlayer()
        {
            return internalPlayerInstance;
        }

        /// <summary>
        /// Write-only. SetInternalPlayer stores the value in the instance field and, with an
        /// explicit cast, in the static singleton, so the value must be a CInternalAudioPlayer or
        /// null. Any other CAudioPlayer subtype throws InvalidCastException.
        /// </summary>
        public CAudioPlayer InternalPlayer
        {
            set
            {
                SetInternalPlayer(value);
            }
        }

        private void SetInternalPlayer(CAudioPlayer _player)
        {
            myInternalPlayer = _player;
            internalPlayerInstance = (CInternalAudioPlayer)_player;
        }

        /// <summary>
        /// The currently connected player, whose callbacks drive the widgets. RegisterAudioPlayer
        /// sets it, and it is null while the overview is shown. onSearchRendererComplete also
        /// assigns each new renderer to it before the selection is applied again.
        /// </summary>
        private CAudioPlayer audioPlayer = null;
        /// <summary>
        /// The constructor adds it first to myAudioPlayerList, and sortAudioPlayerList leaves index
        /// 0 out of the sort so it keeps that place. Mute broadcasts act only on this player,
        /// whichever player is selected.
        /// </summary>
        private CAudioPlayer myInternalPlayer = null;

        private string myTitel;
        private int myId;
        private Canvas myDisplay;
        private Boolean myVisible = false;
        /// <summary>
        /// True while the host is in configuration mode. It decides whether the config button is
        /// shown, and it stops onUserDefData from applying the selection again.
        /// </summary>
        private bool myConfigState = false;
        /// <summary>
        /// Current view. setAktAudioPlayer reads it to reopen the playlist rather than the player
        /// view, UpdateHeaderDesign reads it to pick the header buttons, and OnCultureChanged reads
        /// it to choose the header text.
        /// </summary>
        private VIEW_MODE myViewMode;
        /// <summary>
        /// Tag id from project data. With a value of zero or less, no tag is registered in run and
        /// every button handler skips its tag write.
        /// </summary>
        private int myKOid;

        private UPnPControlPoint myControlPoint;

        /// <summary>
        /// Both popups are created in run, so onAbortAction, onBtnConfigClick and onPlaylistSave
        /// need run to have been called first.
        /// </summary>
        private CConfigMediaRenderer popupConfig = null;
        private CQuadTextEdit textEdit = null;

        // Resources
        public CIconVectorData dataIcoBg = null;

        public CIconVectorData dataIconHeader = null;
        public CIconVectorData dataIconHeaderLarge = null;
        private CIconVectorData dataIconBackButton = null;
        private CTextData dataHeaderText = null;

        private CButtonData myBtnConfigData = null;
        private CButton myBtnConfig = null;

        private CButtonData myBtnSelectListData = null;
        private CButton myBtnSelectList = null;

        private CButtonData myBtnPlaylistData = null;
        private CButton myBtnPlaylist = null;

        private CButtonData myBtnPlaylistActiveData = null;
        private CButton myBtnPlaylistActive = null;

        private CButtonData myBtnClosePlaylistData = null;
        private CButton myBtnClosePlaylist = null;

        private CButtonData myBtnClosePlaylistActiveData = null;
        private CButton myBtnClosePlaylistActive = null;

        private CButtonData myBtnPlaylistSaveData = null;
        private CButton myBtnPlaylistSave = null;

        private CButtonData myBtnPlaylistEmptyData = null;
        private CButton myBtnPlaylistEmpty = null;

        // Player
        private string myIconPlayer = "";
        /// <summary>
        /// Icon names read from the design's icons element. getPlayerList gives the internal player
        /// myIconQCPlayer and every other player myIconPlayer. If an attribute is absent,
        /// GetAttribute replaces the empty default with null.
        /// </summary>
        private string myIconQCPlayer = "";
        public CButtonData dataIcoPause = null;
        public CButtonData dataIcoPlayOn = null;
        public CButtonData dataIcoPlayOff = null;
        public CButtonData dataIcoStop = null;
        public CButtonData dataIcoSkipBack = null;
        public CButtonData dataIcoSkipForward = null;
        public CTextData dataTextTitle = null;
        public CTextData dataTextArtist = null;
        public CTextData dataTextAlbum = null;
        public CTextData dataTextPosition1 = null;
        public CTextData dataTextPosition2 = null;
        /// <summary>
        /// Cover geometry in canvas units. img_cover attributes override these defaults. run copies
        /// width and height into the Image once, so design data has to be read before run for a new
        /// size to take effect.
        /// </summary>
        private int myCoverHeight = 100;
        private int myCoverWidth = 100;
        private int myCoverTop = 40;
        public CButtonData dataIcoShuffleOn = null;
        public CButtonData dataIcoShuffleOff = null;
        public CButtonData dataIcoRepeatAll = null;
        public CButtonData dataIcoRepeatOff = null;
        public CButtonData dataIcoRepeatOne = null;
        public CButtonData dataIcoMuteOn = null;
        public CButtonData dataIcoMuteOff = null;
        public CButtonData dataIcoVolumeDown = null;
        public CButtonData dataIcoVolumeUp = null;
        public CIconVectorData dataIcoPositionSliderBg = null;
        public CIconVectorData dataIcoPositionSliderPos = null;
        public CClickAreaData dataPositionSliderArea = null;
        public CIconVectorData dataIcoVolumeSliderBg = null;
        public CIconVectorData dataIcoVolumeSliderPos = null;

        /// <summary>
        /// Layout data for six extra keys, whose handlers are in the Touch-Events region.
        /// showPlayer creates the keys and clearPlayer clears them together with the rest of the
        /// player view.
        /// </summary>
        private CButtonData myX1KeyData = null;
        private CButtonData myX2KeyData = null;
        private CButtonData myX3KeyData = null;
        private CButtonData myX4KeyData = null;
        private CButtonData myX5KeyData = null;
        private CButtonData myX6KeyData = null;

        private CButtonData myPlayListActionBtnData = null;

        public string dataIcoPause_pause;
        public string dataIcoPause_play;
        public string dataIcoPause_pause_down;
        public string dataIcoPause_play_down;
        /// <summary>
        /// Steps passed unchanged to stepVolume by the two volume buttons. Each stays 0 unless the
        /// design's step attribute sets it, and a non-numeric attribute makes int.Parse throw out
        /// of onDesignData.
        /// </summary>
        public int dataVolumeDownStep = 0;
        public int dataVolumeUpStep = 0;
        /// <summary>
        /// X range inside the position click area that onClickPositionSlider maps to 0 through 100
        /// percent. Both come from the from_pos and to_pos attributes.
        /// </summary>
        public int dataPositionSliderAreaFrom = 0;
        public int dataPositionSliderAreaTo = 0;

        private CIconVector myIcoBg = null;

        private CIconVector myIconHeader = null;
        private CIconVector myIconHeaderLarge = null;
        private CIconVector myIconBackButton = null;
        private CText myHeaderText = null;

        // Player
        private Image myCoverImage = null;
        /// <summary>
        /// Clipping container for the cover image, built by showPlayer and dropped by clearPlayer.
        /// The Image itself lives for the whole instance, so onCoverChange can set its source even
        /// while no container exists.
        /// </summary>
        private Canvas myCoverCanvas = null;
        private int myCoverLeft = 0;
        /// <summary>
        /// True only while the internal player was muted by an audio.mute broadcast. An off
        /// broadcast therefore unmutes only a mute that a broadcast set, and a user's mute click
        /// clears the flag.
        /// </summary>
        private bool myExternalMuted = false;

        private CButton myIcoPause;
        private CButton myIcoPlayOn;
        private CButton myIcoPlayOff;
        private CButton myIcoStop;
        private CButton myIcoSkipBack;
        private CButton myIcoSkipForward;
        private CText myTextArtist;
        private CText myTextAlbum;
        private CText myTextTitle;
        private CText myTextPosition1;
        private CText myTextPosition2;
        private CButton myIcoShuffleOn;
        private CButton myIcoShuffleOff;
        private CButton myIcoRepeatAll;
        private CButton myIcoRepeatOff;
        private CButton myIcoRepeatOne;
        private CButton myIcoMuteOn;
        private CButton myIcoMuteOff;
        private CButton myIcoVolumeDown;
        private CButton myIcoVolumeUp;
        private CIconVector myIcoPositionSliderBg;
        private CIconVector myIcoPositionSliderPos;
        private CClickArea myPositionSliderArea;
        private CIconVector myIcoVolumeSliderBg;
        private CIconVector myIcoVolumeSliderPos;

        private CButton myX1Key;
        private CButton myX2Key;
        private CButton myX3Key;
        private CButton myX4Key;
        private CButton myX5Key;
        private CButton myX6Key;

        // Playlist-Control
        private CQuadListe myPlayListControl = null;

        // PlayerOverview-Control
        private CQuadListe myPlayerOverviewControl = null;

        /// <summary>
        /// Every player the panel can switch to: the internal player first, then UPnP players
        /// ordered by AudioPlayerComparer. The overview lists only the entries whose Enabled
        /// returns true for the current device list.
        /// </summary>
        private List<CAudioPlayer> myAudioPlayerList = new List<CAudioPlayer>();
        /// <summary>
        /// UDN of the selected player. The empty string selects the overview; setAktAudioPlayer
        /// treats null the same way.
        /// </summary>
        private string myAktAudioPlayer = "";

        // UserDef Data
        public static CUPnPDeviceList myDeviceList = null;

        /// <summary>
        /// Last value given to onCoverChange, so repeating the same non-empty URI does not reload
        /// the bitmap.
        /// </summary>
        private string myLastCover = "";

        /// <summary>
        /// Top row of the playlist when the user last played a line from it, or -1 when nothing is
        /// remembered. showPlayList uses it to keep the scroll position, and a song change in the
        /// player view resets it.
        /// </summary>
        private int last_topLine = -1;

        #endregion

        /// <summary>
        /// Creates the control point, the internal player and the device list, then prepares the
        /// rescan timer, which onSearchRendererComplete first starts. Any exception is only logged
        /// and leaves the remaining fields unset.
        /// </summary>
        public CQuadUPnPMediaRenderer()
        {
            try
            {

                myControlPoint = new UPnPControlPoint();

                // Assigning through the property also fills the static internalPlayerInstance that
                // GetInternalAudioPlayer returns.
                InternalPlayer = CInternalAudioPlayer.create();

                myAudioPlayerList.Add(myInternalPlayer);

                myDeviceList = new CUPnPDeviceList();

                // AutoReset is off because onScanRenderer stops the timer and restarts it in its
                // finally block, so each scan is followed by a full minute before the next one.
                myScanRendererTimer = new System.Timers.Timer(1000 * 60); // 1 min
                myScanRendererTimer.AutoReset = false;
                myScanRendererTimer.Elapsed += new ElapsedEventHandler(onScanRenderer);
            }
            catch (Exception _e)
            {
                CLog.logInfo(_e.ToString());
            }
        }

        public int _id
        {
            get
            {
                return myId;
            }
            set
            {
                myId = value;
            }
        }

        public String _title
        {
            get
            {
                return myTitel;
            }
            set
            {
                myTitel = value;
            }
        }

#region QuadContent
/***********************************************************
 *                   QuadContent Implementation
 ***********************************************************/

        public void onBroadcast(String _msg, String _value)
        {
            // Only audio.mute is handled, and any value other than on counts as off.
            if(_msg == "audio.mute")
            {
                if(_value == "on")
                {
                    // Only a player that is not already muted is muted and flagged. A mute the
                    // user set beforehand keeps the flag false, so a later off broadcast leaves it
                    // in place.
                    if(myInternalPlayer.isMuted == false)
                    {
                        CLog.logInfo("UPnP", "Broadcast: SetMute(true)");
                        myExternalMuted = true;
                        myInternalPlayer.setMute(true);
                    }
                }
                else
                {
                    // Unmutes only if the flag shows that a broadcast caused the mute, and clears
                    // the flag first.
                    if(myExternalMuted)
                    {
                        CLog.logInfo("UPnP", "Broadcast: SetMute(false)");
                        myExternalMuted = false;
                        myInternalPlayer.setMute(false);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the config popup, the text editor and the on-screen keyboard. The popups are
        /// created in run, so this relies on run having been called.
        /// </summary>
        public void onAbortAction()
        {
            popupConfig.hide();
            textEdit.hide();
            CTastatur._item.hide();
        }

        /// <summary>
        /// The timer is stopped first so that no new scan thread starts during shutdown. Then every
        /// player is aborted, any scan or check thread is aborted, and renderer discovery stops.
        /// </summary>
        public void onHaltPlugin()
        {
            // kill Rendering-TimerThread
            myScanRendererTimer.Stop();
           
            foreach (var _audioPlayer in myAudioPlayerList)
            {
                _audioPlayer.abort();
            }

            if(myScanThread != null)
            {
                myScanThread.Abort();
            }

            if (myCheckThread != null)
            {
                myCheckThread.Abort();
            }

            myControlPoint.FindRendererStop();
        }

        /// <summary>
        /// The config button appears only when config mode and visibility are both true; every
        /// other combination removes it. If the panel is hidden now, show adds the button later
        /// when it becomes visible in config mode.
        /// </summary>
        public void onSetConfigState(Boolean _state)
        {
            myConfigState = _state;
            if (_state && myVisible)
            {
                ShowConfigTouch();
            }
            else
            {
                ClearConfigTouch();
            }
        }

        /// <summary>
        /// Reads the design XML. Each known child element of the root fills one layout field, and
        /// unknown tags are passed over. The loop ends at the root's end tag, and each data
        /// constructor receives the reader positioned on its own element.
        /// </summary>
        public void onDesignData(byte[] _data)
        {
            CLog.logInfo("UPNP MediaRenderer: onDesignData");

            XmlReader reader = XmlReader.Create(new MemoryStream(_data));
            reader.MoveToContent();
            
            // A root written as an empty element contains nothing, so every layout field keeps its
            // previous value.
            if (!reader.IsEmptyElement)
            {
                String root_name = reader.Name;

                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == root_name))
                    {
                        break;
                    }
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        String _tag = reader.Name;
                        switch (_tag)
                        {
                            case "ico_bg":
                                dataIcoBg = new CIconVectorData(reader);
                                break;
                            case "ico_header":
                                dataIconHeader = new CIconVectorData(reader);
                                break;
                            case "ico_header_large":
                                dataIconHeaderLarge = new CIconVectorData(reader);
                                break;
                            case "ico_back_button":
                                dataIconBackButton = new CIconVectorData(reader);
                                break;
                            case "icons":
                                myIconPlayer = reader.GetAttribute("player");
                                myIconQCPlayer = reader.GetAttribute("qcplayer");
                                break;
                            case "btn_config":
                                myBtnConfigData = new CButtonData(reader);
                                break;
                            case "btn_select_list":
                                myBtnSelectListData = new CButtonData(reader);
                                break;
                            case "btn_playlist_active":
                                myBtnPlaylistActiveData = new CButtonData(reader);
                                break;
                            case "btn_playlist":
                                myBtnPlaylistData = new CButtonData(reader);
                                break;
                            // btn_player and btn_player_list_active feed the close-playlist
                            // buttons. These buttons are shown in playlist view and, through
                            // onSelectPlaylistClick, return to the player view.
                            case "btn_player":
                                myBtnClosePlaylistData = new CButtonData(reader);
                                break;
                            case "btn_player_list_active":
                                myBtnClosePlaylistActiveData = new CButtonData(reader);
                                break;
                            case "txt_header":
                                dataHeaderText = new CTextData(reader);
                                break;
                            case "ico_pause":
                                dataIcoPause = new CButtonData(reader);
                                break;
                            case "ico_play_on":
                                dataIcoPlayOn = new CButtonData(reader);
                                break;
                            case "ico_play_off":
                                dataIcoPlayOff = new CButtonData(reader);
                                break;
                            case "ico_stop":
                                dataIcoStop = new CButtonData(reader);
                                break;
                            case "ico_skip_back":
                                dataIcoSkipBack = new CButtonData(reader);
                                break;
                            case "ico_skip_forward":
                                dataIcoSkipForward = new CButtonData(reader);
                                break;
                            case "img_cover":
                                int _tmp = 0;
                                // A missing or invalid attribute keeps the default.
                                if (int.TryParse(reader.GetAttribute("left"), out _tmp))
                                    myCoverLeft = _tmp;
                                if (int.TryParse(reader.GetAttribute("top"), out _tmp))
                                    myCoverTop = _tmp;
                                if (int.TryParse(reader.GetAttribute("height"), out _tmp))
                                    myCoverHeight = _tmp;
                                if (int.TryParse(reader.GetAttribute("width"), out _tmp))
                                    myCoverWidth = _tmp;
                                break;
                            case "txt_artist":
                                dataTextArtist = new CTextData(reader);
                                break;
                            case "txt_album":
                                dataTextAlbum = new CTextData(reader);
                                break;
                            case "txt_title":
                                dataTextTitle = new CTextData(reader);
                                break;
                            case "txt_pos_1":
                                dataTextPosition1 = new CTextData(reader);
                                break;
                            case "txt_pos_2":
                                dataTextPosition2 = new CTextData(reader);
                                break;
                            case "ico_shuffle_on":
                                dataIcoShuffleOn = new CButtonData(reader);
                                break;
                            case "ico_shuffle_off":
                                dataIcoShuffleOff = new CButtonData(reader);
                                break;
                            case "ico_repeat_all":
                                dataIcoRepeatAll = new CButtonData(reader);
                                break;
                            case "ico_repeat_off":
                                dataIcoRepeatOff = new CButtonData(reader);
                                break;
                            case "ico_repeat_one":
                                dataIcoRepeatOne = new CButtonData(reader);
                                break;
                            case "ico_volume_down":
                                dataIcoVolumeDown = new CButtonData(reader);
                                // Unlike the cover attributes, step is read with int.Parse, so a
                                // value that is present but not numeric throws and ends the whole
                                // design read.
                                String _tmpStep = reader.GetAttribute("step");
                                if (_tmpStep != null)
                                {
                                    dataVolumeDownStep = int.Parse(_tmpStep);
                                }
                                break;
                            case "ico_volume_up":
                                dataIcoVolumeUp = new CButtonData(reader);
                                _tmpStep = reader.GetAttribute("step");
                                if (_tmpStep != null)
                                {
                                    dataVolumeUpStep = int.Parse(_tmpStep);
                                }
                                break;
                            case "ico_mute_on":
                                dataIcoMuteOn = new CButtonData(reader);
                                break;
                            case "ico_mute_off":
                                dataIcoMuteOff = new CButtonData(reader);
                                break;
                            case "ico_pos_slider_bg":
                                dataIcoPositionSliderBg = new CIconVectorData(reader);
                                break;
                            case "ico_pos_slider_pos":
                                dataIcoPositionSliderPos = new CIconVectorData(reader);
                                break;
                            // from_pos and to_pos set the x range for onClickPositionSlider. If
                            // both stay 0, a click at any positive x maps to 100 percent, because
                            // it is at or beyond the end of the range.
                            case "ico_pos_slider_area":
                                dataPositionSliderArea = new CClickAreaData(reader);
                                _tmpStep = reader.GetAttribute("from_pos");
                                if (_tmpStep != null)
                                {
                                    dataPositionSliderAreaFrom = int.Parse(_tmpStep);
                                }
                                _tmpStep = reader.GetAttribute("to_pos");
                                if (_tmpStep != null)
                                {
                                    dataPositionSliderAreaTo = int.Parse(_tmpStep);
                                }
                                break;
                            case "ico_volume_slider_bg":
                                dataIcoVolumeSliderBg = new CIconVectorData(reader);
                                break;
                            case "ico_volume_slider_pos":
                                dataIcoVolumeSliderPos = new CIconVectorData(reader);
                                break;
                            case "btn_playlist_save":
                                myBtnPlaylistSaveData = new CButtonData(reader);
                                break;
                            case "btn_playlist_empty":
                                myBtnPlaylistEmptyData = new CButtonData(reader);
                                break;
                            case "btn_x1":
                                myX1KeyData = new CButtonData(reader);
                                break;
                            case "btn_x2":
                                myX2KeyData = new CButtonData(reader);
                                break;
                            case "btn_x3":
                                myX3KeyData = new CButtonData(reader);
                                break;
                            case "btn_x4":
                                myX4KeyData = new CButtonData(reader);
                                break;
                            case "btn_x5":
                                myX5KeyData = new CButtonData(reader);
                                break;
                            case "btn_x6":
                                myX6KeyData = new CButtonData(reader);
                                break;
                            case "playlist_action_btn":
                                myPlayListActionBtnData = new CButtonData(reader);
                                break;
                            // Popup and text-edit design data are passed to the static loadXmlData
                            // methods of those classes rather than stored in this instance.
                            case "popup_config":
                                CConfigMediaRenderer.loadXmlData(reader);
                                break;
                            case "textedit":
                                CQuadTextEdit.loadXmlData(reader);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the id attribute of ko elements, and a later ko element overwrites an earlier
        /// one.
        /// </summary>
        public void onProjectData(byte[] _data)
        {
            XmlReader reader = XmlReader.Create(new MemoryStream(_data));
            reader.MoveToContent();

            if (!reader.IsEmptyElement)
            {
                String root_name = reader.Name;

                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == root_name))
                    {
                        break;
                    }
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        String _tag = reader.Name;
                        if (_tag == "ko")
                        {
                            // TryParse sets its out value to 0 on failure, so a missing or invalid
                            // id turns tag writes off rather than keeping an earlier id.
                            int.TryParse(reader.GetAttribute("id"), out myKOid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the renderer device list from user-def XML, then reconciles the player list with
        /// it even when the data is null, empty or fails to parse. Outside config mode it also
        /// applies the selection again so the view reflects the new list.
        /// </summary>
        public void onUserDefData(byte[] _data)
        {
            try
            {
                if(_data != null && _data.Length != 0)
                {
                    XmlReader reader = XmlReader.Create(new MemoryStream(_data));
                    reader.MoveToContent();

                    if (!reader.IsEmptyElement)
                    {
                        String root_name = reader.Name;

                        while (reader.Read())
                        {
                            if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == root_name))
                            {
                                break;
                            }
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                String _tag = reader.Name;
                                if (_tag == "devicelist")
                                {
                                    try
                                    {
                                        // A failure in the device list is logged here, which lets
                                        // the outer loop continue with the rest of the document.
                                        myDeviceList.ReadXML(reader, DEVICE_TYPE.dtRenderer);
                                    }
                                    catch (Exception _e)
                                    {
                                        CLog.logInfo(_e.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
            // checkList, because we need updated UserDef-Data
            checkAudioPlayerList();

            // switch to aktplayer
            if (!myConfigState)
            {
                // In config mode the view is left as it is, so the config popup is not disturbed.
                setAktAudioPlayer();
            }
        }

        /// <summary>
        /// Writes the device list as userdef/devicelist, the same shape onUserDefData reads, and
        /// uploads it under this panel's id. Any failure is only logged.
        /// </summary>
        private void writeUserDefData()
        {
            try
            {
                MemoryStream _str = new MemoryStream();
                XmlWriter writer = XmlWriter.Create(_str);
                writer.WriteStartDocument();
                writer.WriteStartElement("userdef");
                    writer.WriteStartElement("devicelist");
                        myDeviceList.WriteXML(writer);
                    writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
                // The writer is closed before ToArray so its buffered output has reached the
                // memory stream.
                writer.Close();
                CQuadEnvironment._item.uploadUserDef(myId, _str.ToArray());
            }
            catch (Exception _ex)
            {
                CLog.logError(_ex.ToString());
            }
        }

        /// <summary>
        /// Stores the id and title. The id is also the key under which writeUserDefData uploads the
        /// device list.
        /// </summary>
        public void init(int _id, string _titel)
        {
            myId = _id;
            myTitel = _titel;
        }

        /// <summary>
        /// Stores the canvas that every view draws into, starts the internal player, builds the
        /// popups and the cover Image, then starts asynchronous renderer discovery. The cover size
        /// is taken from design data at this point and not updated later.
        /// </summary>
        public void run(Canvas _display)
        {
            myDisplay = _display;
            myInternalPlayer.run();

            // The tag is registered only for a positive id. Its change handler onKOChanged has an
            // empty body.
            if (myKOid > 0)
            {
                CQuadEnvironment._item.registerTag(myKOid, onKOChanged);
            }

            // init local (popup-)objects
            popupConfig = new CConfigMediaRenderer();
            popupConfig.run();

            myCoverImage = new Image();
            myCoverImage.Width  = myCoverWidth;
            myCoverImage.Height = myCoverHeight;
            myCoverImage.Stretch = Stretch.Fill;
            myCoverImage.StretchDirection = StretchDirection.Both;

            textEdit = new CQuadTextEdit();
            textEdit.run();

            // init 
            // Renderers found are added to the player list on the UI thread, where it is read.
            myControlPoint.myOnSearchRendererComplete = () => CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateOnDeviceUpdate(onSearchRendererComplete));
            // Removal is wired before discovery starts, while additions are wired only once the
            // first search completes.
            myControlPoint.myOnRendererRemove = onRemoveRenderer;
            myControlPoint.FindRendererAsync();

            // No player is selected yet, so this normally asks for the overview, which shows only
            // if show has already set myVisible.
            setAktAudioPlayer();
        }
#endregion          //QCContent Methods

#region PlayerView
/*********************************************************
 *                      PlayerView
 *********************************************************/
        private void showPlayer()
        {
            // Every view builder returns at once while the panel is hidden, so a selection applied
            // before show changes only the registered player, not the canvas.
            if (!myVisible)
            {
                return;
            }
            // The mode is set before the header is updated because UpdateHeaderDesign decides by
            // it.
            myViewMode = VIEW_MODE.vmPlayer;
            clearPlayList();
            clearPlayerOverview();
            UpdateHeaderDesign(false);
            // Clears the cover image; a new picture appears only when onCoverChange receives a
            // URI.
            onCoverChange("");

            try
            {
                if (audioPlayer != null)
                {
                    // The player view turns autoStart on, and showPlayList turns it off again.
                    audioPlayer.autoStart = true;
                }
                if (myIcoBg != null)
                {
                    myIcoBg._visible = true;
                }
                // Each widget is created only when its field is null, so calling showPlayer again
                // while the player view is up keeps the existing widgets and only resets
                // visibility.
                if(myCoverCanvas == null)
                {
                    myCoverCanvas = new Canvas();

                    myCoverCanvas.SetValue(Canvas.TopProperty, Convert.ToDouble(myCoverTop));
                    myCoverCanvas.SetValue(Canvas.LeftProperty, Convert.ToDouble(myCoverLeft));
                    myCoverCanvas.SetValue(Canvas.WidthProperty, Convert.ToDouble(myCoverWidth));
                    myCoverCanvas.SetValue(Canvas.HeightProperty, Convert.ToDouble(myCoverHeight));

                    myCoverCanvas.ClipToBounds = true;
                    myCoverCanvas.Children.Add(myCoverImage);
                    myDisplay.Children.Add(myCoverCanvas);
                }
                if (myIcoStop == null)
                {
                    myIcoStop = CButton.create(dataIcoStop, myDisplay, onClickStop);
                }

                if (myIcoPause == null)
                {
                    myIcoPause = CButton.create(dataIcoPause, myDisplay, onClickPlayPause);
                }
                // Pause and play-on start hidden and play-off stays visible until onStateChange
                // picks the icon for the real state.
                myIcoPause.Visibility = Visibility.Hidden;

                if (myIcoPlayOn == null)
                {
                    myIcoPlayOn = CButton.create(dataIcoPlayOn, myDisplay, onClickPlayPause);
                }
                myIcoPlayOn.Visibility = Visibility.Hidden;

                if (myIcoPlayOff == null)
                {
                    myIcoPlayOff = CButton.create(dataIcoPlayOff, myDisplay, onClickPlayPause);
                }

                if (myIcoSkipBack == null)
                {
                    myIcoSkipBack = CButton.create(dataIcoSkipBack, myDisplay, onClickSkipBack);
                }

                if (myIcoSkipForward == null)
                {
                    myIcoSkipForward = CButton.create(dataIcoSkipForward, myDisplay, onClickSkipForward);
                }

                if (myIcoShuffleOn == null)
                {
                    myIcoShuffleOn = CButton.create(dataIcoShuffleOn, myDisplay, onClickShuffle);
                }

                if (myIcoShuffleOff == null)
                {
                    myIcoShuffleOff = CButton.create(dataIcoShuffleOff, myDisplay, onClickShuffle);
                }

                if (myIcoRepeatAll == null)
                {
                    myIcoRepeatAll = CButton.create(dataIcoRepeatAll, myDisplay, onClickRepeat);
                }

                if (myIcoRepeatOff == null)
                {
                    myIcoRepeatOff = CButton.create(dataIcoRepeatOff, myDisplay, onClickRepeat);
                }

                if (myIcoRepeatOne == null)
                {
                    myIcoRepeatOne = CButton.create(dataIcoRepeatOne, myDisplay, onClickRepeat);
                }

                if (myIcoMuteOn == null)
                {
                    myIcoMuteOn = CButton.create(dataIcoMuteOn, myDisplay, onClickMute);
                }
                // Mute-on starts hidden, and onMuteChange further down sets the real state when a
                // player is connected.
                myIcoMuteOn.Visibility = Visibility.Hidden;

                if (myIcoMuteOff == null)
                {
                    myIcoMuteOff = CButton.create(dataIcoMuteOff, myDisplay, onClickMute);
                }

                if (myIcoVolumeDown == null)
                {
                    myIcoVolumeDown = CButton.create(dataIcoVolumeDown, myDisplay, onClickVolumeDown);
                }

                if (myIcoVolumeUp == null)
                {
                    myIcoVolumeUp = CButton.create(dataIcoVolumeUp, myDisplay, onClickVolumeUp);
                }

                if (myIcoVolumeSliderBg == null)
                {
                    myIcoVolumeSliderBg = CIconVector.create(dataIcoVolumeSliderBg, myDisplay);
                }
                if (myIcoVolumeSliderPos == null)
                {
                    myIcoVolumeSliderPos = CIconVector.create(dataIcoVolumeSliderPos, myDisplay);
                }
                if (myTextTitle == null)
                {
                    myTextTitle = CText.create(dataTextTitle, myDisplay);
                }

                if (myTextArtist == null)
                {
                    myTextArtist = CText.create(dataTextArtist, myDisplay);
                }

                if (myTextAlbum == null)
                {
                    myTextAlbum = CText.create(dataTextAlbum, myDisplay);
                }

                if (myTextPosition1 == null)
                {
                    myTextPosition1 = CText.create(dataTextPosition1, myDisplay);
                }

                if (myTextPosition2 == null)
                {
                    myTextPosition2 = CText.create(dataTextPosition2, myDisplay);
                }

                if (myIcoPositionSliderBg == null)
                {
                    myIcoPositionSliderBg = CIconVector.create(dataIcoPositionSliderBg, myDisplay);
                }

                if (myIcoPositionSliderPos == null)
                {
                    myIcoPositionSliderPos = CIconVector.create(dataIcoPositionSliderPos, myDisplay);
                }
                // The click area is built only when the design has ico_pos_slider_area; without
                // it, clicks on the slider do nothing.
                if((dataPositionSliderArea != null) && (myPositionSliderArea == null))
                {
                    myPositionSliderArea = new CClickArea(dataPositionSliderArea);
                    myDisplay.Children.Add(myPositionSliderArea);
                    myPositionSliderArea.run(onClickPositionSlider);
                }

                if (myX1Key == null)
                {
                    myX1Key = CButton.create(myX1KeyData, myDisplay, onX1KeyClick);
                }

                if (myX2Key == null)
                {
                    myX2Key = CButton.create(myX2KeyData, myDisplay, onX2KeyClick);
                }

                if (myX3Key == null)
                {
                    myX3Key = CButton.create(myX3KeyData, myDisplay, onX3KeyClick);
                }

                if (myX4Key == null)
                {
                    myX4Key = CButton.create(myX4KeyData, myDisplay, onX4KeyClick);
                }

                if (myX5Key == null)
                {
                    myX5Key = CButton.create(myX5KeyData, myDisplay, onX5KeyClick);
                }

                if (myX6Key == null)
                {
                    myX6Key = CButton.create(myX6KeyData, myDisplay, onX6KeyClick);
                }

                // connect
                if (audioPlayer != null)
                {
                    // This refreshes the player that is connected before the call.
                    // setAktAudioPlayer calls showPlayer before RegisterAudioPlayer, so on a
                    // switch this block still sees the previous player, and the new player's state
                    // arrives through its own callbacks.
                    myHeaderText._text = audioPlayer.DisplayName(myDeviceList);
                    audioPlayer.refresh();
                    onMuteChange(audioPlayer.isMuted);
                    if(myOnPlayerChange != null)
                    {
                        myOnPlayerChange(audioPlayer, audioPlayer.DisplayName(myDeviceList));
                    }
                }
                // The state hook fires even when no player is connected.
                if(myOnRendererStateChange != null)
                {
                    myOnRendererStateChange(RENDERER_STATE.rsPlayer);
                }
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

        /// <summary>
        /// Removes the player-view widgets and nulls their fields so that showPlayer rebuilds them.
        /// The whole body is one try, so an exception stops the remaining removals and is only
        /// logged.
        /// </summary>
        private void clearPlayer()
        {
            CLog.logInfo("UPnP ClearPlayer");
            try
            {
                if (myCoverCanvas != null)
                {
                    // The Image is detached before its container is dropped. A WPF element can
                    // have only one parent, so the next container built by showPlayer can then
                    // take it.
                    myCoverCanvas.Children.Remove(myCoverImage);
                    myDisplay.Children.Remove(myCoverCanvas);
                    myCoverCanvas = null;
                }
                // The background belongs to show and clear, so leaving the player view only hides
                // it, and showPlayer makes it visible again.
                if (myIcoBg != null)
                {
                    myIcoBg._visible = false;
                }
                if (myIcoStop != null)
                {
                    myIcoStop.clear();
                    myDisplay.Children.Remove(myIcoStop);
                    myIcoStop = null;
                }

                if (myIcoPause != null)
                {
                    myIcoPause.clear();
                    myDisplay.Children.Remove(myIcoPause);
                    myIcoPause = null;
                }

                if (myIcoPlayOn != null)
                {
                    myIcoPlayOn.clear();
                    myDisplay.Children.Remove(myIcoPlayOn);
                    myIcoPlayOn = null;
                }

                if (myIcoPlayOff != null)
                {
                    myIcoPlayOff.clear();
                    myDisplay.Children.Remove(myIcoPlayOff);
                    myIcoPlayOff = null;
                }

                if (myIcoSkipBack != null)
                {
                    myIcoSkipBack.clear();
                    myDisplay.Children.Remove(myIcoSkipBack);
                    myIcoSkipBack = null;
                }

                if (myIcoSkipForward != null)
                {
                    myIcoSkipForward.clear();
                    myDisplay.Children.Remove(myIcoSkipForward);
                    myIcoSkipForward = null;
                }

                if (myIcoShuffleOn != null)
                {
                    myIcoShuffleOn.clear();
                    myDisplay.Children.Remove(myIcoShuffleOn);
                    myIcoShuffleOn = null;
                }

                if (myIcoShuffleOff != null)
                {
                    myIcoShuffleOff.clear();
                    myDisplay.Children.Remove(myIcoShuffleOff);
                    myIcoShuffleOff = null;
                }

                if (myIcoRepeatAll != null)
                {
                    myIcoRepeatAll.clear();
                    myDisplay.Children.Remove(myIcoRepeatAll);
                    myIcoRepeatAll = null;
                }

                if (myIcoRepeatOff != null)
                {
                    myIcoRepeatOff.clear();
                    myDisplay.Children.Remove(myIcoRepeatOff);
                    myIcoRepeatOff = null;
                }

                if (myIcoRepeatOne != null)
                {
                    myIcoRepeatOne.clear();
                    myDisplay.Children.Remove(myIcoRepeatOne);
                    myIcoRepeatOne = null;
                }

                if (myTextTitle != null)
                {
                    myTextTitle.clear();
                    myDisplay.Children.Remove(myTextTitle);
                    myTextTitle = null;
                }
                if (myTextArtist != null)
                {
                    myTextArtist.clear();
                    myDisplay.Children.Remove(myTextArtist);
                    myTextArtist = null;
                }
                if (myTextAlbum != null)
                {
                    myTextAlbum.clear();
                    myDisplay.Children.Remove(myTextAlbum);
                    myTextAlbum = null;
                }

                if (myTextPosition1 != null)
                {
                    myTextPosition1.clear();
                    myDisplay.Children.Remove(myTextPosition1);
                    myTextPosition1 = null;
                }
                if (myTextPosition2 != null)
                {
                    myTextPosition2.clear();
                    myDisplay.Children.Remove(myTextPosition2);
                    myTextPosition2 = null;
                }

                if (myIcoMuteOn != null)
                {
                    myIcoMuteOn.clear();
                    myDisplay.Children.Remove(myIcoMuteOn);
                    myIcoMuteOn = null;
                }

                if (myIcoMuteOff != null)
                {
                    myIcoMuteOff.clear();
                    myDisplay.Children.Remove(myIcoMuteOff);
                    myIcoMuteOff = null;
                }

                if (myIcoVolumeDown != null)
                {
                    myIcoVolumeDown.clear();
                    myDisplay.Children.Remove(myIcoVolumeDown);
                    myIcoVolumeDown = null;
                }
                if (myIcoVolumeUp != null)
                {
                    myIcoVolumeUp.clear();
                    myDisplay.Children.Remove(myIcoVolumeUp);
                    myIcoVolumeUp = null;
                }

                //***********************************
                // PositionSlider
                //***********************************
                if (myIcoPositionSliderBg != null)
                {
                    myIcoPositionSliderBg.clear();
                    myDisplay.Children.Remove(myIcoPositionSliderBg);
                    myIcoPositionSliderBg = null;
                }

                if (myIcoPositionSliderPos != null)
                {
                    myIcoPositionSliderPos.clear();
                    myDisplay.Children.Remove(myIcoPositionSliderPos);
                    myIcoPositionSliderPos = null;
                }
 
                if (myPositionSliderArea != null)
                {
                    myPositionSliderArea.clear();
                    myDisplay.Children.Remove(myPositionSliderArea);
                    myPositionSliderArea = null;
                }

                if (myIcoVolumeSliderBg != null)
                {
                    myIcoVolumeSliderBg.clear();
                    myDisplay.Children.Remove(myIcoVolumeSliderBg);
                    myIcoVolumeSliderBg = null;
                }

                if (myIcoVolumeSliderPos != null)
                {
                    myIcoVolumeSliderPos.clear();
                    myDisplay.Children.Remove(myIcoVolumeSliderPos);
                    myIcoVolumeSliderPos = null;
                }

                if (myX1Key != null)
                {
                    myX1Key.clear();
                    myX1Key = null;
                }
                if (myX2Key != null)
                {
                    myX2Key.clear();
                    myX2Key = null;
                }
                if (myX3Key != null)
                {
                    myX3Key.clear();
                    myX3Key = null;
                }
                if (myX4Key != null)
                {
                    myX4Key.clear();
                    myX4Key = null;
                }
                if (myX5Key != null)
                {
                    myX5Key.clear();
                    myX5Key = null;
                }
                if (myX6Key != null)
                {
                    myX6Key.clear();
                    myX6Key = null;
                }
                CLog.logInfo("UPnP ClearPlayer END");
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

#endregion  // PlayerView

#region PlaylistView
/***************************************************************
 *                         PlaylistView
 ***************************************************************/
        private void showPlayList()
        {
            // Like the other builders, this returns at once while the panel is hidden.
            if (!myVisible)
            {
                return;
            }

            // Both other views are torn down first; showPlayer and showPlayerOverview do the same
            // for the views they replace.
            clearPlayer();
            clearPlayerOverview();

            myViewMode = VIEW_MODE.vmPlaylist;
            UpdateHeaderDesign(false);

            try
            {
                // The list view turns autoStart off, and showPlayer turns it back on.
                audioPlayer.autoStart = false;
                if (myPlayListControl == null)
                {
                    myPlayListControl = new CQuadListe();
                    myPlayListControl.show(myDisplay,
                                           false,
                                           myPlayListActionBtnData,
                                           false,
                                           true);
                }

                // Picks the first visible row, normally two rows above the current song. After a
                // line click it keeps last_topLine unless the current song has moved more than
                // four rows below it. Example: current position 10 with last_topLine 3 gives 3 <
                // 6, so the memory is dropped and the top becomes 8; with last_topLine 7 the top
                // stays 7. Results below 0 are clamped to 0.
                int _topLine = audioPlayer.playList.getAktPos();
                if (last_topLine >= 0)
                {
                    if (last_topLine < _topLine - 4)
                    {
                        last_topLine = -1;
                        _topLine -= 2;
                    }
                    else
                    {
                        _topLine = last_topLine;
                    }
                }
                else
                {
                    _topLine -= 2;
                }
                if (_topLine < 0)
                {
                    _topLine = 0;
                }
  
                // The rows are rebuilt on every call, and onSongChange calls this method in
                // playlist view, so the list is redrawn for each song change.
                myPlayListControl.setDataList(audioPlayer.playList.getCompleteList(true), _topLine, onPlayListLineClick, onPlaylistActionClick, true);
                myHeaderText._text = audioPlayer.DisplayName(myDeviceList) + ": " + CTranslate.translate("#playlist");

                if (myBtnPlaylistEmpty == null)
                {
                    myBtnPlaylistEmpty = CButton.create(myBtnPlaylistEmptyData, myDisplay, onPlaylistEmpty);
                }
                // Empty and save are enabled only while the playlist has at least one entry;
                // onPlayListUpdate keeps them in step afterwards.
                myBtnPlaylistEmpty._active = audioPlayer.playList.getSize() > 0;

                if (myBtnPlaylistSave == null)
                {
                    myBtnPlaylistSave = CButton.create(myBtnPlaylistSaveData, myDisplay, onPlaylistSave);
                }
                myBtnPlaylistSave._active = audioPlayer.playList.getSize() > 0;

                if (myOnRendererStateChange != null)
                {
                    myOnRendererStateChange(RENDERER_STATE.rsPlaylist);
                }
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

        /// <summary>
        /// Registered as the media server's playlist hook while the panel is shown. It updates only
        /// the enabled state of the two playlist buttons and skips any that are not built.
        /// </summary>
        private void onPlayListUpdate()
        {
            if (myBtnPlaylistEmpty != null)
            {
                myBtnPlaylistEmpty._active = audioPlayer.playList.getSize() > 0;
            }
            if (myBtnPlaylistSave != null)
            {
                myBtnPlaylistSave._active = audioPlayer.playList.getSize() > 0;
            }
        }

        private void clearPlayList()
        {
            if (myPlayListControl != null)
            {
                myPlayListControl.clear(myDisplay);
                myPlayListControl = null;
            }
            if (myBtnPlaylistSave != null)
            {
                myBtnPlaylistSave.clear();
                myBtnPlaylistSave = null;
            }
            if (myBtnPlaylistEmpty != null)
            {
                myBtnPlaylistEmpty.clear();
                myBtnPlaylistEmpty = null;
            }
        }

#endregion
/***************************************************************
 *                              Player-Overview
 ***************************************************************/
        private List<CListeDataItem> getPlayerList()
        {
            // Rows follow myAudioPlayerList order and include only enabled players, so row n is
            // the nth enabled player. onPlayerOverviewLineClick applies the same filter to turn a
            // row back into a player.
            List<CListeDataItem> _liste = new List<CListeDataItem>();
            foreach (var _ap in myAudioPlayerList)
            {
                if (_ap.Enabled(myDeviceList))
                {
                    CListeDataItem _item = new CListeDataItem();

                    _item.myText1 = _ap.RoomName(myDeviceList);
                    _item.myText2 = _ap.DisplayName(myDeviceList);
                    // The internal player is recognised by type, not by position in the list.
                    if (_ap is CInternalAudioPlayer)
                    {
                        _item.myIcon = myIconQCPlayer;
                    }
                    else
                    {
                        _item.myIcon = myIconPlayer;
                    }
                    _liste.Add(_item);
                }
            }
            return _liste;
        }

        private void showPlayerOverview()
        {
            if (!myVisible)
            {
                return;
            }

            // The mode is set before clearing, and UpdateHeaderDesign below then hides the header
            // icon and playlist buttons.
            myViewMode = VIEW_MODE.vmPlayerOverview;

            clearPlayer();
            clearPlayList();

            // The back icon is removed and created again on each call, so repeated calls do not
            // stack copies on the canvas.
            if (myIconBackButton != null)
            {
                myIconBackButton.clear();
                myDisplay.Children.Remove(myIconBackButton);
                myIconBackButton = null;
            }

            UpdateHeaderDesign(false);

            try
            {
                if(myOnPlayerChange != null)
                {
                    // Tells the listener that no player is selected.
                    myOnPlayerChange(null, "");
                }
                if (myPlayerOverviewControl == null)
                {
                    myPlayerOverviewControl = new CQuadListe();
                    myPlayerOverviewControl.show(myDisplay,
                                                    false,
                                                    null,
                                                    false,
                                                    true);
                }

                myIconBackButton = CIconVector.create(dataIconBackButton, myDisplay);

                // Gives a fixed top line of 1 and no action handler, so the overview rows have no
                // action button.
                myPlayerOverviewControl.setDataList(getPlayerList(), 1, onPlayerOverviewLineClick, null, false);
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

        private void clearPlayerOverview()
        {
            if (myPlayerOverviewControl != null)
            {
                myPlayerOverviewControl.clear(myDisplay);
                myPlayerOverviewControl = null;
            }
            if (myIconBackButton != null)
            {
                myIconBackButton.clear();
                myDisplay.Children.Remove(myIconBackButton);
                myIconBackButton = null;
            }
        }

        
        /*
         * onEvents
         * 
         */
        public void onPlayerOverviewLineClick(int _topLine, int _clickLine)
        {
            // A click line of -1 is ignored.
            if (_clickLine != -1)
            {
                try
                {
                    // The overview list is built by getPlayerList, which skips players that are
                    // not Enabled, so the clicked row indexes the enabled players. An index past
                    // the end throws, and the catch below only logs it.
                    myAktAudioPlayer = myAudioPlayerList.FindAll(_ap => _ap.Enabled(myDeviceList))[_clickLine].UDN;
                    setAktAudioPlayer();
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
        }
#region HeaderView
/*************************************************
 *                      HeaderView
 *************************************************/
        public void show(int _pos)
        {
            // Builds the header widgets without checking for existing ones, so each show expects a
            // clear before it. The player and the selected UDN survive clear, so show returns to
            // the same player.
            try
            {
                // Visibility is set first because every view builder that setAktAudioPlayer
                // reaches returns early while it is false.
                myVisible = true;

                // register playlist changes
                CQuadUPnPMediaServer.myOnPlayListUpdate = onPlayListUpdate;

                // building
                myIcoBg = CIconVector.create(dataIcoBg, myDisplay);

                myIconHeader = CIconVector.create(dataIconHeader, myDisplay);
                myIconHeader._visible = false; // initial to player-overview!!!
                myIconHeaderLarge = CIconVector.create(dataIconHeaderLarge, myDisplay);

                myHeaderText = CText.create(dataHeaderText, myDisplay);

                myBtnSelectList  = CButton.create(myBtnSelectListData, myDisplay, onSelectListClick);
                myBtnPlaylist = CButton.create(myBtnPlaylistData, myDisplay, onSelectPlaylistClick);
                myBtnPlaylistActive = CButton.create(myBtnPlaylistActiveData, myDisplay, onSelectPlaylistClick);
                // Of the four playlist header buttons, only the plain playlist button starts
                // visible; UpdateHeaderDesign switches them for each view.
                myBtnPlaylistActive._visible = false;

                myBtnClosePlaylist = CButton.create(myBtnClosePlaylistData, myDisplay, onSelectPlaylistClick);
                myBtnClosePlaylist._visible = false;
                myBtnClosePlaylistActive = CButton.create(myBtnClosePlaylistActiveData, myDisplay, onSelectPlaylistClick);
                myBtnClosePlaylistActive._visible = false;

                // Applies the stored selection, which shows the overview or the chosen player's
                // view.
                setAktAudioPlayer();

                if (myConfigState)
                {
                    ShowConfigTouch();
                }
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

        /// <summary>
        /// Marks the panel hidden, detaches the media-server hook and six of the player's
        /// callbacks, then removes the header widgets and every view. audioPlayer and
        /// myAktAudioPlayer are kept for the next show.
        /// </summary>
        public void clear()
        {
            try
            {
                myVisible = false;

                // deregister playlist changes
                CQuadUPnPMediaServer.myOnPlayListUpdate = null;

                // detach delegates
                if (audioPlayer != null)
                {
                    audioPlayer.registerOnStateChange(null);
                    audioPlayer.registerOnShuffleChange(null);
                    audioPlayer.registerOnSongChange(null);
                    audioPlayer.registerOnMuteChange(null);
                    audioPlayer.registerOnRepeatChange(null);
                    audioPlayer.registerOnPositionChange(null);
                }

                if(myIcoBg != null)
                {
                    myIcoBg.clear();
                    myDisplay.Children.Remove(myIcoBg);
                    myIcoBg = null;
                }

                if(myIconHeader != null)
                {
                    myIconHeader.clear();
                    myDisplay.Children.Remove(myIconHeader);
                    myIconHeader = null;
                }
                if (myIconHeaderLarge != null)
                {
                    myIconHeaderLarge.clear();
                    myDisplay.Children.Remove(myIconHeaderLarge);
                    myIconHeaderLarge = null;
                }
                if (myHeaderText != null)
                {
                    myHeaderText.clear();
                    myDisplay.Children.Remove(myHeaderText);
                    myHeaderText = null;
                }
                if (myBtnSelectList != null)
                {
                    myBtnSelectList.clear();
                    myBtnSelectList = null;
                }
                if (myBtnPlaylist != null)
                {
                    myBtnPlaylist.clear();
                    myBtnPlaylist = null;
                }
                if (myBtnPlaylistActive != null)
                {
                    myBtnPlaylistActive.clear();
                    myBtnPlaylistActive = null;
                }

                if (myBtnClosePlaylistActive != null)
                {
                    myBtnClosePlaylistActive.clear();
                    myBtnClosePlaylistActive = null;
                }

                if (myBtnClosePlaylist != null)
                {
                    myBtnClosePlaylist.clear();
                    myBtnClosePlaylist = null;
                }

                clearPlayer();
                clearPlayList();
                clearPlayerOverview();

                ClearConfigTouch();
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }
#endregion  //HeaderView

/***********************************************
 *                  AktPlayer select
 ***********************************************/
        private void setAktAudioPlayer()
        {
            // With no selected UDN, this disconnects the player and shows the overview. Otherwise
            // it reopens the playlist if that was the current view, or else the player view, and
            // then connects the first list entry whose UDN matches.
            try
            {
                if (string.IsNullOrEmpty(myAktAudioPlayer))
                {
                    // show player-overview
                    if (myBtnSelectList != null)
                    {
                        myBtnSelectList._active = false;
                    }
                    // Passing null removes the old player's callbacks and clears
                    // CAudioPlayer.audioPlayerInstance.
                    RegisterAudioPlayer(null);
                    if (myHeaderText != null)
                    {
                        myHeaderText._text = CTranslate.translate("#player_overview");
                    }
                    showPlayerOverview();
                }
                else
                {
                    if (myBtnSelectList != null)
                    {
                        myBtnSelectList._active = true;
                    }
                    if (myViewMode == VIEW_MODE.vmPlaylist)
                    {
                        showPlayList();
                    }
                    else
                    {
                        showPlayer();
                    }
                    // If no entry has the UDN, the previous player stays connected and the header
                    // below shows its name; if none was connected, the null access is caught and
                    // logged.
                    for (int i = 0; i < myAudioPlayerList.Count; i++)
                    {
                        if (myAudioPlayerList[i].UDN == myAktAudioPlayer)
                        {
                            RegisterAudioPlayer(myAudioPlayerList[i]);
                            break;
                        }
                    }
                    // The header is set after connecting, so it shows the new player's name rather
                    // than the one showPlayer used.
                    if (myHeaderText != null)
                    {
                        myHeaderText._text = audioPlayer.DisplayName(myDeviceList);
                    }
                }
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }


        // view-changes : SelectList
        private void onSelectListClick()
        {
            // Clearing the UDN makes setAktAudioPlayer return to the overview.
            myAktAudioPlayer = "";
            setAktAudioPlayer();
        }

/*************************************************************
 *                      UPNP Devices
 *************************************************************/
        private System.Timers.Timer myScanRendererTimer;

        /// <summary>
        /// Runs the control point's check for the selected renderer's UDN; it is the body given to
        /// myCheckThread.
        /// </summary>
        private void CheckRenderer()
        {
            myControlPoint.CheckRenderer(myAktAudioPlayer);
        }

        /// <summary>
        /// Worker threads for renderer checks. A running thread is aborted before it is replaced,
        /// and onHaltPlugin aborts both.
        /// </summary>
        Thread myScanThread     = null;
        Thread myCheckThread    = null;

        private void StartCheckRenderer(int _pl)
        {
            if (myCheckThread != null)
            {
                myCheckThread.Abort();
            }
            myCheckThread = new Thread(CheckRenderer);
        }

        /// <summary>
        /// Runs on a timer thread. It aborts a scan that is still running, starts a fresh thread on
        /// the control point's CheckRenderer, and restarts the timer in finally so that rescanning
        /// continues even if starting the thread throws.
        /// </summary>
        private void onScanRenderer(object source, ElapsedEventArgs e)
        {
            try
            {
                myScanRendererTimer.Stop();
                
                // kill Thread
                if (myScanThread != null)
                {
                    myScanThread.Abort();
                }
                // The scan itself runs on its own thread, so the timer callback returns at once.
                myScanThread = new Thread(myControlPoint.CheckRenderer);
                myScanThread.Start();
            }
            finally
            {
                myScanRendererTimer.Start();
            }
        }

        /// <summary>
        /// Sorts only from index 1, keeping the internal player first, and ends by applying the
        /// selection again, so every add, check or search completion refreshes the view.
        /// </summary>
        private void sortAudioPlayerList()
        {
            if (myAudioPlayerList.Count > 2)
            {
                AudioPlayerComparer _comp = new AudioPlayerComparer(myDeviceList);
                // Example: with 4 players, Sort(1, 3, comparer) orders entries 1 to 3 and leaves
                // entry 0 alone. With two players there is only one entry to order, so the sort is
                // skipped.
                myAudioPlayerList.Sort(1, myAudioPlayerList.Count - 1, _comp);
            }
            setAktAudioPlayer();
        }

        private void onSearchRendererComplete()
        {
            // Add and remove callbacks are attached only after the initial list is read, so
            // renderers found during the search are not added twice. A renderer found later is
            // added on the UI thread too.
            myControlPoint.myOnRendererAdd = _udn => CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal, new DelegateOnDeviceAdd(onAddRenderer), _udn);
            myControlPoint.myOnRendererRemove = onRemoveRenderer;

            foreach (var _renderer in myControlPoint.myRendererList)
            {
                CLog.logInfo("(!) UPnP ControlPoint Renderer: " + _renderer.Name);
                // Each renderer is assigned to audioPlayer while it is added. The
                // setAktAudioPlayer reached through sortAudioPlayerList then removes callbacks
                // from the last one assigned and connects the selected player.
                audioPlayer = new CUPnPAudioPlayer(_renderer);

                myAudioPlayerList.Add(audioPlayer);
                audioPlayer.run();

                // Every discovered renderer is appended to the device list, which later decides
                // through Enabled and UDNEnabled which renderers the panel uses.
                myDeviceList.Append(_renderer, DEVICE_TYPE.dtRenderer);
            }

            sortAudioPlayerList();
            // Passing true resets the selection to the overview once the first search has
            // completed.
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                                new dlgUpdatePlayerControl(callUpdatePlayerControl),
                                                                true);

            // The first one-minute rescan is scheduled only after the initial list is built.
            myScanRendererTimer.Start();
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not shift entries still to be checked, and
        /// handles every entry with the UDN. If the removed player was connected, true is sent,
        /// which resets to the overview; otherwise false applies the selection again only while the
        /// overview is current.
        /// </summary>
        private void onRemoveRenderer(string _udn)
        {
            try
            {
                for (int i = myAudioPlayerList.Count - 1; i >= 0; i--)
                {
                    if (myAudioPlayerList[i].UDN == _udn)
                    {
                        CLog.logInfo("UPNP: Remove Renderer: " + _udn);
                        // The player's processing is stopped before it leaves the list.
                        myAudioPlayerList[i].StopProcess();
                        // remember
                        bool _sendReset = false;
                        if (audioPlayer != null)
                        {
                            _sendReset = (audioPlayer.UDN == _udn);
                        }
                        myAudioPlayerList.RemoveAt(i);

                        // Invoked through the main canvas dispatcher because the update changes
                        // canvas widgets, which must be done on the UI thread.
                        CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                                            new dlgUpdatePlayerControl(callUpdatePlayerControl),
                                                                            _sendReset);
                    }
                }
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

        /// <summary>
        /// Reconciles players with the device list in two passes. First every player whose UDN the
        /// list does not enable, the internal player included, is removed through onRemoveRenderer.
        /// Then every discovered renderer that is enabled but has no player gets one, and the list
        /// is sorted again.
        /// </summary>
        private void checkAudioPlayerList()
        {
            // remove not available anymore
            List<string> _removeItems = new List<string>();
            foreach (var _ap in myAudioPlayerList)
            {
                if (!myDeviceList.UDNEnabled(_ap.UDN))
                {
                    _removeItems.Add(_ap.UDN);
                }
            }
            // UDNs are collected first because onRemoveRenderer changes myAudioPlayerList, which
            // cannot be modified while a foreach enumerates it.
            foreach (var _udn in _removeItems)
            {
                onRemoveRenderer(_udn);
            }

            // add missing
            foreach (var _renderer in myControlPoint.myRendererList)
            {
                if (myDeviceList.UDNEnabled(_renderer.UDN))
                {
                    // check availity
                    bool _isMissing = true;
                    foreach (var _ap in myAudioPlayerList)
                    {
                        if (_ap.UDN == _renderer.UDN)
                        {
                            _isMissing = false;
                            break;
                        }
                    }
                    if (_isMissing)
                    {
                        CAudioPlayer _player = new CUPnPAudioPlayer(_renderer);
                        myAudioPlayerList.Add(_player);
                        _player.run();
                    }
                }
            }

            // resort
            sortAudioPlayerList();
           
        }

        /// <summary>
        /// Reached on the UI thread through the wrapper set in onSearchRendererComplete. For each
        /// discovered renderer with the UDN, it adds a player, sorts before starting it, records
        /// the device, and sends false so the view changes only while the overview is current.
        /// </summary>
        private void onAddRenderer(string _udn)
        {
            CLog.logInfo("UPnP onAddRenderer: " + _udn);
            foreach (var _renderer in myControlPoint.myRendererList)
            {
                if (_renderer.UDN == _udn)
                {
                    CLog.logInfo("UPNP: Add Renderer: " + _udn);
                    CAudioPlayer _player = new CUPnPAudioPlayer(_renderer);
                    myAudioPlayerList.Add(_player);
                    sortAudioPlayerList();
                    _player.run();
                    myDeviceList.Append(_renderer, DEVICE_TYPE.dtRenderer);
                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                                        new dlgUpdatePlayerControl(callUpdatePlayerControl),
                                                                        false);
                }
            }
        }

        /// <summary>
        /// true always returns to the overview. false applies the selection again only while the
        /// overview is current, so a player view in use is not rebuilt when a renderer appears.
        /// </summary>
        private void callUpdatePlayerControl(Boolean _setInternal)
        {
            if (_setInternal)
            {
                myAktAudioPlayer = "";
                setAktAudioPlayer();
            }
            else
            {
                if (myAktAudioPlayer == "")
                {
                    setAktAudioPlayer();
                }
            }
        }


        /********************************************************
         *                      AudioPlayer
         ********************************************************/
        private void RegisterAudioPlayer(CAudioPlayer _ap)
        {
            // Moves nine callbacks from the old player to the new one, so only one player at a
            // time drives the widgets, and publishes the new player as
            // CAudioPlayer.audioPlayerInstance. With a new player, it clears the cover and
            // notifies myOnPlayerChange.
            try
            {
                // unregister old player
                if (audioPlayer != null)
                {
                    audioPlayer.registerOnStateChange(null);
                    audioPlayer.registerOnShuffleChange(null);
                    audioPlayer.registerOnRepeatChange(null);
                    audioPlayer.registerOnSongChange(null);
                    audioPlayer.registerOnMuteChange(null);
                    audioPlayer.registerOnVolumeChange(null);
                    audioPlayer.registerOnPositionChange(null);
                    audioPlayer.registerOnPlaylistUpdate(null);
                    audioPlayer.registerOnCoverChange(null);
                }

                // connect new player
                audioPlayer = _ap;
                // Set even when _ap is null, so the shared instance is cleared while the overview
                // is shown.
                CAudioPlayer.audioPlayerInstance = _ap;
                if (audioPlayer != null)
                {
                    onCoverChange("");

                    audioPlayer.registerOnStateChange(onStateChange);
                    audioPlayer.registerOnShuffleChange(onShuffleChange);
                    audioPlayer.registerOnRepeatChange(onRepeatChange);
                    audioPlayer.registerOnSongChange(onSongChange);
                    audioPlayer.registerOnMuteChange(onMuteChange);
                    audioPlayer.registerOnVolumeChange(onVolumeChange);
                    audioPlayer.registerOnPositionChange(onPositionChange);
                    audioPlayer.registerOnPlaylistUpdate(onPlaylistUpdate);
                    audioPlayer.registerOnCoverChange(onCoverChange);

                    if (myOnPlayerChange != null)
                    {
                        myOnPlayerChange(audioPlayer, audioPlayer.DisplayName(myDeviceList));
                    }
                    // Metadata and media info are requested only after the callbacks are attached,
                    // so anything these calls report reaches this panel.
                    audioPlayer.TriggerScanMetaData();
                    audioPlayer.callDisplayMediaInfo();
                }

            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

/***********************************************************************
 * Player-Events
 ***********************************************************************/
        public void onClickPlayPause()
        {
            // The old state is read before togglePause, and the icons switch at once from it
            // instead of waiting for the state callback: stopped or paused becomes playing with
            // suffix PL, and playing becomes paused with PA. Any other state leaves the icons
            // alone and writes the address with no suffix.
            PLAY_STATE _oldState = audioPlayer.playState;

            audioPlayer.togglePause();
            string _tmp = "";
            switch (_oldState)
            {
                case PLAY_STATE.psStopped:
                    onStateChange(PLAY_STATE.psPlaying);
                    _tmp = "PL";
                    break;
                case PLAY_STATE.psPaused:
                    onStateChange(PLAY_STATE.psPlaying);
                    _tmp = "PL";
                    break;
                case PLAY_STATE.psPlaying:
                    onStateChange(PLAY_STATE.psPaused);
                    _tmp = "PA";
                    break;
            }
            // With a tag id set, the tag gets the player's IP address followed by the suffix. A
            // write failure is logged and does not affect playback.
            if (myKOid > 0)
            {
                try
                {
                    CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + _tmp);
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
        }

        /// <summary>
        /// Stops the player and shows the stopped icons at once. With a tag id set, it then writes
        /// two tag values in turn: the IP address with ST, then with VD.
        /// </summary>
        public void onClickStop()
        {
            audioPlayer.stop();
            onStateChange(PLAY_STATE.psStopped);

            if (myKOid > 0)
            {
                try
                {
                    CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + "ST");
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
            if (myKOid > 0)
            {
                try
                {
                    CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + "VD");
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
        }

        public void onClickShuffle()
        {
            // Shuffle and repeat icons change only through onShuffleChange and onRepeatChange, not
            // here.
            audioPlayer.toggleShuffle();
        }

        public void onClickMute()
        {
            // A manual click on the internal player clears the broadcast flag, so a later
            // audio.mute off broadcast will not undo this user's choice.
            if (audioPlayer is CInternalAudioPlayer)
            {
                myExternalMuted = false;
            }

            audioPlayer.toggleMute();

            // The broadcast and the tag write happen only for players that report a non-empty
            // IPAddress.
            if (audioPlayer.IPAddress != "")
            {
                CQuadEnvironment._item.sendBroadcast("UPnP-CP", (audioPlayer.IPAddress + "|MUTE"));

                if (myKOid > 0)
                {
                    try
                    {
                        CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + "MU");
                    }
                    catch (Exception _e)
                    {
                        CLog.logError(_e.ToString());
                    }
                }
            }
        }

        public void onClickRepeat()
        {
            audioPlayer.toggleRepeat();
        }

        public void onClickSkipBack()
        {
            // Each skip handler only sends the command and an optional tag write; no widget is
            // changed here.
            audioPlayer.playPreviousSong();

            if (myKOid > 0)
            {
                try
                {
                    CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + "S-");
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
        }

        public void onClickSkipForward()
        {
            audioPlayer.playNextSong();

            if (myKOid > 0)
            {
                try
                {
                    CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + "S+");
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
        }

        public void onClickVolumeDown()
        {
            // The volume slider moves only when the player reports back through onVolumeChange.
            audioPlayer.stepVolume(dataVolumeDownStep);

            if (audioPlayer.IPAddress != "")
            {
                CQuadEnvironment._item.sendBroadcast("UPnP-CP", (audioPlayer.IPAddress + "|VOLUME_DOWN"));

                if (myKOid > 0)
                {
                    try
                    {
                        CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + "V-");
                    }
                    catch (Exception _e)
                    {
                        CLog.logError(_e.ToString());
                    }
                }
            }
        }

        public void onClickVolumeUp()
        {
            audioPlayer.stepVolume(dataVolumeUpStep);

            if (audioPlayer.IPAddress != "")
            {
                CQuadEnvironment._item.sendBroadcast("UPnP-CP", (audioPlayer.IPAddress + "|VOLUME_UP"));

                if (myKOid > 0)
                {
                    // With a tag id set, it writes two values in turn: first the IP address with
                    // every dot removed followed by VU, then the unchanged address followed by V+.
                    string _tmp = audioPlayer.IPAddress.Replace(".", "");
                    _tmp += "VU";
                    CQuadEnvironment._item.writeTagText(myKOid, _tmp);
                    if (myKOid > 0)
                    {
                        try
                        {
                            CQuadEnvironment._item.writeTagText(myKOid, audioPlayer.IPAddress + "V+");
                        }
                        catch (Exception _e)
                        {
                            CLog.logError(_e.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the click's x position to a percentage of the from/to range, clamped at both ends.
        /// Example: from 20, to 220, a click at x 70 gives (70 - 20) / 200 * 100 = 25 percent; x 10
        /// gives 0, and x 300 gives 100.
        /// </summary>
        public void onClickPositionSlider(Point _pos)
        {
            try
            {
                double _percent = 0.0;
                int _x = (int)_pos.X;
                if (_x <= dataPositionSliderAreaFrom)
                {
                    _percent = 0.0;
                }
                else if (_x >= dataPositionSliderAreaTo)
                {
                    _percent = 100.0;
                }
                else
                {
                    int _total = dataPositionSliderAreaTo - dataPositionSliderAreaFrom;
                    // The cast to double keeps the division from truncating. This branch is
                    // reached only when from < x < to, so _total is always positive here.
                    _percent = ((double)(_x - dataPositionSliderAreaFrom) / _total) * 100.0;
                }

                audioPlayer.setPosition(_percent);
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

        /// <summary>
        /// Does nothing until the player view has built all three play icons. For each known state
        /// exactly one icon is made visible, and any other state changes nothing.
        /// </summary>
        public void onStateChange(PLAY_STATE _playState)
        {
            if ((myIcoPlayOn == null) || (myIcoPlayOff == null) || (myIcoPause == null))
            {
                return;
            }
            switch (_playState)
            {
                case PLAY_STATE.psStopped:
                    myIcoPlayOn.Visibility = Visibility.Hidden;
                    myIcoPlayOff.Visibility = Visibility.Visible;
                    myIcoPause.Visibility = Visibility.Hidden;
                    break;
                case PLAY_STATE.psPlaying:
                    myIcoPlayOn.Visibility = Visibility.Visible;
                    myIcoPlayOff.Visibility = Visibility.Hidden;
                    myIcoPause.Visibility = Visibility.Hidden;
                    break;
                case PLAY_STATE.psPaused:
                    myIcoPlayOn.Visibility = Visibility.Hidden;
                    myIcoPlayOff.Visibility = Visibility.Hidden;
                    myIcoPause.Visibility = Visibility.Visible;
                    break;
            }
        }

        public void onShuffleChange(Boolean _isShuffle)
        {
            // Also returns early while the player view is not built.
            if ((myIcoShuffleOn == null) || (myIcoShuffleOff == null))
            {
                return;
            }
            if (_isShuffle)
            {
                myIcoShuffleOn.Visibility = Visibility.Visible;
                myIcoShuffleOff.Visibility = Visibility.Hidden;
            }
            else
            {
                myIcoShuffleOn.Visibility = Visibility.Hidden;
                myIcoShuffleOff.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A value of 1 shows repeat-all, 2 shows repeat-one, and any other value, including 0,
        /// shows repeat-off.
        /// </summary>
        public void onRepeatChange(int _repeat)
        {
            if ((myIcoRepeatOff == null) || (myIcoRepeatAll == null) || (myIcoRepeatOne == null))
            {
                return;
            }
            switch (_repeat)
            {
                case 1:
                    myIcoRepeatOff.Visibility = Visibility.Hidden;
                    myIcoRepeatAll.Visibility = Visibility.Visible;
                    myIcoRepeatOne.Visibility = Visibility.Hidden;
                    break;
                case 2:
                    myIcoRepeatOff.Visibility = Visibility.Hidden;
                    myIcoRepeatAll.Visibility = Visibility.Hidden;
                    myIcoRepeatOne.Visibility = Visibility.Visible;
                    break;
                default:
                    myIcoRepeatOff.Visibility = Visibility.Visible;
                    myIcoRepeatAll.Visibility = Visibility.Hidden;
                    myIcoRepeatOne.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// The volume goes unchanged into the slider's percent from the left; while the player view
        /// is not built, the value is dropped.
        /// </summary>
        public void onVolumeChange(int _volume)
        {
            if(myIcoVolumeSliderPos != null)
            {
                myIcoVolumeSliderPos._percentFromLeft = _volume;
            }
        }

        public void onMuteChange(Boolean _mute)
        {
            // showPlayer also calls this directly with the player's mute flag, because it rebuilds
            // both mute icons with mute-on hidden.
            if ((myIcoMuteOn == null) || (myIcoMuteOff == null))
            {
                return;
            }
            if (_mute)
            {
                myIcoMuteOn.Visibility = Visibility.Visible;
                myIcoMuteOff.Visibility = Visibility.Hidden;
            }
            else
            {
                myIcoMuteOn.Visibility = Visibility.Hidden;
                myIcoMuteOff.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sets header icon and button visibility for the current view. _usePL selects the active
        /// variant of the playlist button in player view or of the close button in playlist view.
        /// Nothing happens until show has built all header widgets, and the large header icon
        /// always takes the opposite visibility of the small one.
        /// </summary>
        private void UpdateHeaderDesign(bool _usePL)
        {
            if ((myIconHeader != null) && (myIconHeaderLarge != null) && (myBtnPlaylist != null) && (myBtnPlaylistActive != null) && 
                (myBtnClosePlaylist != null) && (myBtnClosePlaylistActive != null))
            {
                switch (myViewMode)
                {
                    case VIEW_MODE.vmPlayer:
                        myIconHeader._visible = true;
                        myBtnPlaylist._visible = !_usePL;
                        myBtnPlaylistActive._visible = _usePL;
                        myBtnClosePlaylist._visible = false;
                        myBtnClosePlaylistActive._visible = false;
                        myBtnSelectList._active = true;
                        break;
                    case VIEW_MODE.vmPlaylist:
                        myIconHeader._visible = true;
                        myBtnPlaylist._visible = false;
                        myBtnPlaylistActive._visible = false;
                        myBtnClosePlaylist._visible = !_usePL;
                        myBtnClosePlaylistActive._visible = _usePL;
                        myBtnSelectList._active = true;
                        break;
                    default:
                        myIconHeader._visible = false;
                        myBtnPlaylist._visible = false;
                        myBtnPlaylistActive._visible = false;
                        myBtnClosePlaylist._visible = false;
                        myBtnClosePlaylistActive._visible = false;
                        myBtnSelectList._active = false;
                        break;
                }
                myIconHeaderLarge._visible = !myIconHeader._visible;
            }
        }

        /// <summary>
        /// Runs on each position report and first refreshes the header from the usePlaylist flag.
        /// Elapsed time shows as m:ss, remaining time as - m:ss, and the slider as a percentage.
        /// Example: position 75 s and length 200 s give 1:15, - 2:05 and Math.Round(7500 / 200) =
        /// 38 percent.
        /// </summary>
        public void onPositionChange(TimeSpan _position, TimeSpan _length, Boolean _usePlaylist)
        {
            UpdateHeaderDesign(_usePlaylist);

            if ((myTextPosition1 != null) && (myTextPosition2 != null) && (myIcoPositionSliderPos != null))
            {
                try
                {
                    double _posSeconds = _position.TotalSeconds;
                    // A position of zero or less shows 0:00 and - 0:00 with the slider at the
                    // left. A length of zero or less shows - 0:00 and keeps the slider at 0 to
                    // avoid dividing by it.
                    if (_posSeconds > 0)
                    {
                        int _m = (int)(_posSeconds / 60);
                        int _s = (int)(_posSeconds % 60);
                        string _tmp = _m.ToString() + ":" + _s.ToString().PadLeft(2, '0');
                        myTextPosition1._text = _tmp;

                        if (_length.TotalSeconds > 0)
                        {
                            // The remaining seconds are truncated to a whole number before being
                            // split into minutes and seconds.
                            double _remain = (int)(_length.TotalSeconds - _position.TotalSeconds);
                            int _rm = (int)(_remain / 60);
                            int _rs = (int)(_remain % 60);
                           
                             _tmp = "- " + _rm.ToString() + ":" + _rs.ToString().PadLeft(2, '0');
                            myTextPosition2._text = _tmp;

                            // Math.Round rounds halves to even by default, so 37.5 becomes 38 and
                            // 36.5 becomes 36.
                            myIcoPositionSliderPos._percentFromLeft = (int)Math.Round((_position.TotalSeconds * 100) / _length.TotalSeconds);
                        }
                        else
                        {
                            myIcoPositionSliderPos._percentFromLeft = 0;
                            myTextPosition2._text = "- 0:00";
                        }
                    }
                    else
                    {
                        myIcoPositionSliderPos._percentFromLeft = 0;
                        myTextPosition1._text = "0:00";
                        myTextPosition2._text = "- 0:00";
                    }
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
        }

        /// <summary>
        /// In player view, it sets the three text fields and forgets the playlist scroll memory. In
        /// playlist view, it rebuilds the list so the current song moves. In the overview, nothing
        /// changes.
        /// </summary>
        public void onSongChange(String _artist, String _album, String _title, String _cover, int pos)
        {
            switch (myViewMode)
            {
                case VIEW_MODE.vmPlayer:
                    if ((myTextAlbum != null) && (myTextArtist != null) && (myTextTitle != null))
                    {
                        myTextArtist._text = _artist;
                        myTextAlbum._text = _album;
                        myTextTitle._text = _title;
                    }
                    last_topLine = -1;
                    break;
                case VIEW_MODE.vmPlaylist:
                    showPlayList();
                    break;
            }
            
        }

        /// <summary>
        /// An empty string clears the image. A new non-empty value is loaded as a BitmapImage from
        /// that URI, and repeating the last value does nothing. A value that fails to parse or load
        /// is logged and leaves myLastCover unchanged.
        /// </summary>
        private void onCoverChange(String _cover)
        {
            try
            {
                if (_cover == "")
                {
                    myCoverImage.Source = null;
                }
                else if (myLastCover != _cover)
                {
                    BitmapImage _bitmap = new BitmapImage(new Uri(_cover));

                    myCoverImage.Source = _bitmap;
                }
                myLastCover = _cover;
            }
            catch (Exception _e)
            {
                CLog.logError("UPnP: onCoverChange (" + _cover + "): " + _e.ToString());
            }
        }

        /// <summary>
        /// Refreshes the rows only while the playlist view exists, using the reported position as
        /// the top line.
        /// </summary>
        public void onPlaylistUpdate(int _pos)
        {
            try
            {
                if (myPlayListControl != null)
                {
                    myPlayListControl.setDataList(audioPlayer.playList.getCompleteList(true), _pos, onPlayListLineClick, onPlaylistActionClick, true);
                }
            }
            catch (Exception _e)
            {
                CLog.logError(_e.ToString());
            }
        }

#region popup-menu
/**********************************************************
 *
 *                      Popup-Menu-Config
 *
 **********************************************************/
        private void ShowConfigTouch()
        {
            // Requires both the design data and config mode. The button is built with its
            // constructor and run, not with CButton.create.
            if (myBtnConfigData != null && myConfigState)
            {
                // erzeuge Object
                myBtnConfig = new CButton(myBtnConfigData);

                // init Object
                myBtnConfig.run(myDisplay, onBtnConfigClick);
            }
        }


        /// <summary>
        /// Safe to call when no button exists; onSetConfigState and clear both call it.
        /// </summary>
        private void ClearConfigTouch()
        {
            if (null != myBtnConfig)
            {
                myBtnConfig.clear();
                myBtnConfig = null;
            }
        }

        /// <summary>
        /// Reassigns the popup's ok and abort handlers on every open, then shows it for renderers.
        /// </summary>
        private void onBtnConfigClick()
        {
            CTastatur._item.show();

            popupConfig._onOk       = new CConfigMediaRenderer.dlgOnAction(onSetupOk);
            popupConfig._onAbort    = new CConfigMediaRenderer.dlgOnAction(onSetupAbort);

            // The popup edits a copy, so aborting leaves myDeviceList as it was.
            popupConfig.UPnPDeviceList = CUPnPDeviceList.Copy(myDeviceList);

            popupConfig.show(DEVICE_TYPE.dtRenderer);
        }

        /// <summary>
        /// Takes over the edited list, resets the selection to the overview, closes the popup and
        /// keyboard, uploads the list, and applies the selection again.
        /// </summary>
        public void onSetupOk()
        {
            // myDeviceList is static, so the new list is also what every other instance reads.
            myDeviceList = CUPnPDeviceList.Copy(popupConfig.UPnPDeviceList);
            
            // select first player in list
            myAktAudioPlayer = "";
            setAktAudioPlayer();

            popupConfig.hide();
            CTastatur._item.hide();

            writeUserDefData();

            setAktAudioPlayer();
        }

        public void onSetupAbort()
        {
            popupConfig.hide();
            CTastatur._item.hide();
        }
#endregion

#region Touch-Events
/****************************************************************
 *                      Touch Button clicks
 ****************************************************************/
        //**************************************
        // Physical-Keys
        //**************************************
        public void onSelectPlaylistClick()
        {
            // Switches between player and playlist. From the overview, it opens the player view.
            switch (myViewMode)
            {
                case VIEW_MODE.vmPlayer:
                    showPlayList();
                    break;
                default:
                    showPlayer();
                    break;
            }
        }

        public void onX1KeyClick()
        {
            // The first extra key opens the playlist view directly.
            showPlayList();
        }

        public void onX2KeyClick()
        {
            audioPlayer.stop();
        }

        public void onX3KeyClick()
        {
            // Applies only to UPnP players. The current media URL is shown in the album field,
            // then looked up in the container; if found, artist and album are replaced with the
            // item's values.
            if (audioPlayer is CUPnPAudioPlayer)
            {
                string _mediaURL = ((CUPnPAudioPlayer)audioPlayer).getMediaURL();
                myTextAlbum._text = _mediaURL;
                CLog.logInfo("UPnP: " + _mediaURL);

                MediaItem _item = ((CUPnPAudioPlayer)audioPlayer).SearchInContainer(_mediaURL);
                if (null != _item)
                {
                    myTextArtist._text = _item.Artist;
                    myTextAlbum._text = _item.Album;
                }
            }
        }

        public void onX4KeyClick()
        {
            audioPlayer.toggleMute();
        }

        public void onX5KeyClick()
        {
            // Writes the playlist as XML under a playlist root element to a fixed file path,
            // replacing any earlier content of that file.
            XmlWriter _xmlWriter = XmlWriter.Create("c:\\playlist.txt");

            _xmlWriter.WriteStartElement("playlist");
            audioPlayer.playList.writeToXML(_xmlWriter);
            _xmlWriter.WriteEndElement();
           
            _xmlWriter.Flush();
            _xmlWriter.Close();
        }

        public void onX6KeyClick()
        {
            // Empties the playlist without redrawing; onPlaylistEmpty does the same and then
            // redraws the list.
            audioPlayer.clearPlayList();
        }

        //******************************
        // PlaylistEvents
        //******************************
        public void onPlayListLineClick(int _topLine, int _clickLine)
        {
            // A click line of -1 is ignored.
            if (_clickLine != -1)
            {
                try
                {
                    last_topLine = _topLine;
                    // The top row is remembered first so that showPlayList keeps the scroll
                    // position when the song change redraws the list. The entry is cast to
                    // MediaItem, and any other object throws and is only logged.
                    MediaItem _song = (MediaItem)audioPlayer.playList.getMediaObject(_clickLine);
                    CLog.logInfo("UPnPMediaRenderer: title = " + _song.Title);
                    audioPlayer.directMode = false;
                    audioPlayer.myUsePlaylist = true;
                    audioPlayer.playSong(_song);
                }
                catch (Exception _e)
                {
                    CLog.logError(_e.ToString());
                }
            }
        }

        public void onPlaylistActionClick(int _topLine, int _clickLine)
        {
            // Deletes the entry on the clicked row, refreshes the player, and redraws the list and
            // button states.
            audioPlayer.playList.removeAt(_clickLine);
            audioPlayer.refresh();
            showPlayList();
        }

        // Button: Playlist löschen
        private void onPlaylistEmpty()
        {
            audioPlayer.clearPlayList();
            showPlayList();
        }

        // Button: Playlist speichern
        private void onPlaylistSave()
        {
            // Opens the text editor with an empty starting name and reassigns its handlers on
            // every open.
            CTastatur._item.show();

            textEdit._onOk     = new CQuadTextEdit.dlgOnAction(onSavePlaylistOk);
            textEdit._onAbort  = new CQuadTextEdit.dlgOnAction(onSavePlaylistAbort);

            textEdit.edit(CTranslate.translate("#savePlaylistTitle"),
                          CTranslate.translate("#savePlaylistHint"), 
                          CTranslate.translate("#savePlaylistCaption"),
                          "");
        }

        public void onSavePlaylistOk(string _strg)
        {
            textEdit.hide();
            CTastatur._item.hide();
            // The playlist is built under the entered name and passed to the save hook; without a
            // hook, confirming only closes the editor.
            if (myOnSavePaylist != null)
            {
                myOnSavePaylist(audioPlayer.playList.createPlaylist(_strg));
            }
        }

        public void onSavePlaylistAbort(string _strg)
        {
            textEdit.hide();
            CTastatur._item.hide();
        }
#endregion

#region uservalues
/**************************************************
 * 
 *                  KOs
 * 
 **************************************************/
        public void onKOChanged(int _koId, double _numValue, String _textValue)
        {
        }
#endregion
#region ILocalizableQuadContent  Members
/**************************************************
 * 
 *                  ILocalizableQuadContent  Members
 * 
 **************************************************/
        public void OnCultureChanged(CultureEventArgs args)
        {
            // Translates the header again for the current view. In player view with no selection
            // it shows the overview title, and in playlist view it adds the translated playlist
            // suffix to the player name.
            switch (myViewMode)
            {
                case VIEW_MODE.vmPlayer:
                    if(string.IsNullOrEmpty(myAktAudioPlayer))
                    {
                        if (myHeaderText != null)
                        {
                            myHeaderText._text = CTranslate.translate("#player_overview");
                        }
                    }
                    else
                    {
                        if (myHeaderText != null)
                        {
                            myHeaderText._text = audioPlayer?.DisplayName(myDeviceList);
                        }
                    }
                    break;
                case VIEW_MODE.vmPlaylist:
                    if (myHeaderText != null)
                    {
                        myHeaderText._text = audioPlayer?.DisplayName(myDeviceList) + ": " + CTranslate.translate("#playlist");
                    }
                    break;
                case VIEW_MODE.vmPlayerOverview:
                    if (myHeaderText != null)
                    {
                        myHeaderText._text = CTranslate.translate("#player_overview");
                    }
                    // Null-conditional because the overview list exists only while that view is
                    // shown; the rows are rebuilt with the current names.
                    myPlayerOverviewControl?.setDataList(getPlayerList(), 1, onPlayerOverviewLineClick, null, false);
                    break;
            }
            // The popups are localized only if run has created them.
            popupConfig?.Localize();
            textEdit?.Localize();
        }
        #endregion

        /// <summary>
        /// Signature used to invoke callUpdatePlayerControl through the dispatcher; the flag says
        /// whether to force the overview.
        /// </summary>
        private delegate void dlgUpdatePlayerControl(Boolean _setInternal);
    }
}
