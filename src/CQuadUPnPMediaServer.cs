/*
 * Browses UPnP media servers in one list view: an overview of the enabled servers plus a playlists
 * line, a server's content tree walked through CAudioNavigation with search, play and prehear, and
 * the saved playlists. onDesignData supplies the layout data that show turns into widgets, while
 * run starts server discovery, creates the popups and hooks the renderer's static delegates.
 * showTreeList picks the view from myMediaServer, myShowPlaylists and myVisiblePlaylist; list,
 * popup, control point and renderer callbacks change that state and then redraw. Playlists and the
 * device list shared through CQuadUPnPMediaRenderer are loaded by onUserDefData and uploaded again
 * by writeUserDefData.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
using System.IO;
using hs_client_framework;
using hs_client_framework.UI;
using System.ComponentModel;

namespace hs_client_quad_upnp
{
    public class CQuadUPnPMediaServer : ILocalizableQuadContent
    {
        /// <summary>
        /// Static, so every instance shares one listener; it is called after entries go into the
        /// player's playlist, and null means no one is told.
        /// </summary>
        public static DelegateOnPlayListUpdate myOnPlayListUpdate = null;

        /// <summary>
        /// Signature used to hand doShowTreeList to the main canvas dispatcher from control point
        /// callbacks.
        /// </summary>
        private delegate void DelegateShowTreeList();

        public int _id {
            get { return myId; }
            set { myId = value; }
        }
        public string _title {
            get { return myTitel; }
            set { myTitel = value; }
        }

        private Canvas myDisplay = null;
        private CConfigMediaRenderer popupConfig = null;
        private CPopupSearchFunction popupSearchFunction = null;
        private CPopupPlaylist popupPlaylist = null;
        /// <summary>
        /// Titles of the containers entered while browsing; a title is added on a container click,
        /// the last one is removed on back and the list is emptied on home or list select.
        /// </summary>
        private List<string> myHeaderList = new List<string>();

        /// <summary>
        /// Layout data filled by onDesignData; each stays null when its element is absent from the
        /// design data.
        /// </summary>
        private CIconVectorData dataIconHeader = null;
        private CIconVectorData dataIconHeaderLarge = null;
        private CIconVectorData dataIconBackButton = null;
        private CButtonData dataBtnPlay = null;
        private CButtonData dataBtnAppend = null;
        private CButtonData dataBtnDelete = null;
        private CButtonData dataBtnSearch = null;
        private CButtonData dataBtnSelectList = null;
        private CButtonData dataBtnConfig = null;
        private CButtonData dataBtnPopupPlaylist = null;
        private CTextData dataHeaderText = null;

        /// <summary>
        /// Widgets exist only between show and clear and are null otherwise; myConfigBtn exists
        /// only while the config button is shown.
        /// </summary>
        private CButton mySearchBtn = null;
        private CButton mySelectListBtn = null;
        private CButton myConfigBtn = null;
        private CIconVector myIconHeader;
        private CIconVector myIconHeaderLarge;
        private CIconVector myIconBackButton;
        private CText myHeaderText;
        /// <summary>
        /// Icon names from the "item_type" element, used for server lines and the playlists line of
        /// the overview.
        /// </summary>
        private string myIconServer;
        private string myIconPlaylist;

        /// <summary>
        /// The single list widget; created in show and nulled in clear, so showTreeList may only
        /// touch it while myVisible is true.
        /// </summary>
        private CQuadListe listeFull = null;
        private String myTitel = null;
        private int myId;
        /// <summary>
        /// Source of the server list; getServerList, the click handlers and the playlist lookups by
        /// UDN all read it.
        /// </summary>
        private UPnPControlPoint myControlPoint = null;
        /// <summary>
        /// Null means the overview or the playlists view is active; any other value means that
        /// server's content is being browsed.
        /// </summary>
        private UPnPMediaServer myMediaServer = null;
        private CAudioNavigation audioNav = null;
        /// <summary>
        /// Set through onRendererStateChange; it chooses the action button and whether an action
        /// plays or appends.
        /// </summary>
        private RENDERER_STATE myRendererState = RENDERER_STATE.rsStandard;
        private CInternalAudioPlayer myInternalAudioPlayer = null;
        private bool myVisible = false;
        /// <summary>
        /// Set through onPlayerChange; while null, GetActionButtonData returns null, so the archive
        /// view has no action button.
        /// </summary>
        private CAudioPlayer myAudioPlayer = null;
        /// <summary>
        /// Read from the design data; when true, the action on a track line prehears it instead of
        /// going through PlayerFunction.
        /// </summary>
        private bool myUsePseudo = false;
        private bool myConfigState = false;
        private string myPlayerName = "";
        /// <summary>
        /// Number of enabled servers counted by getServerList; overview lines below it are servers
        /// and the line at this index is the playlists entry.
        /// </summary>
        private int myVisibleServerCount = 0;
        /// <summary>
        /// Top line to restore when the list is built again, saved on hide, on renderer state
        /// changes and on clicks.
        /// </summary>
        private int myNavPosition = 0;
        /// <summary>
        /// -1 shows the playlists overview; any other value is the index of the playlist whose
        /// items are shown.
        /// </summary>
        private int myVisiblePlaylist = -1;
        /// <summary>
        /// Starts with a limit of 20, which the "max_playlists" design setting can replace.
        /// </summary>
        public CPlaylists playlists = null;
        private bool myShowPlaylists = false;

        /**
         * Constructor
         */
        public CQuadUPnPMediaServer()
        {
            // An exception is logged and leaves every field after the failing step null.
            try
            {
                myControlPoint = new UPnPControlPoint();
                audioNav = CAudioNavigation.create();
                myInternalAudioPlayer = new CInternalAudioPlayer();
                playlists = new CPlaylists(20);
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /**
         * IPluginCommunication
         */
        public void onBroadcast(string _msg, string _value)
        {}
        /// <summary>
        /// popupSearchFunction is created in run, so this needs run to have been called first.
        /// </summary>
        public void onAbortAction()
        {
            popupSearchFunction.hide();
            CTastatur._item.hide();
        }
        public void onHaltPlugin()
        {}

        /// <summary>
        /// The config button appears only while the view is visible; otherwise ClearConfigTouch
        /// removes any shown button.
        /// </summary>
        public void onSetConfigState(bool _state) {
            myConfigState = _state;
            if (_state && myVisible)
                ShowConfigTouch();
            else
                ClearConfigTouch();
        }

        /**
         * IQuadContent
         */
        public void onDesignData(byte[] _data)
        {
            // Reads the children of the root element and builds a data object for each known name;
            // unknown element names are skipped.
            XmlReader reader = XmlReader.Create(new MemoryStream(_data));
            reader.MoveToContent();

            if (!reader.IsEmptyElement)
            {
                string parentName = reader.Name;
                while (reader.Read())
                { 
                    // Ends the loop at the root's end tag, so content after the root is never
                    // read.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == parentName)
                        break;

                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string element = reader.Name;

                        switch(element)
                        {
                            case "settings":
                                string tmp = reader.GetAttribute("use_pseudo_line");
                                if (tmp != null)
                                {
                                    // Boolean.Parse takes only "true" or "false" in any letter
                                    // case; other text throws, and onDesignData has no catch, so
                                    // the exception goes to the caller.
                                    myUsePseudo = Boolean.Parse(tmp);
                                    // Copied into the static on ContentDirectoryService so content
                                    // browsing sees the same setting.
                                    ContentDirectoryService.myUsePseudo = myUsePseudo;
                                }
                                // A missing or non-numeric attribute keeps the default of 20.
                                tmp = reader.GetAttribute("max_playlists");
                                int anzPlaylists = 20;
                                // TryParse writes 0 into anzPlaylists when it fails, which is why
                                // the default is put back; an explicit "0" parses and is kept.
                                if (!int.TryParse(tmp, out anzPlaylists))
                                    anzPlaylists = 20;
                                playlists.MaxPlaylists = anzPlaylists;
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
                            case "txt_header":
                                dataHeaderText = new CTextData(reader);
                                break;
                            case "btn_config":
                                dataBtnConfig = new CButtonData(reader);
                                break;
                            case "action_btn_append":
                                dataBtnAppend = new CButtonData(reader);
                                break;
                            case "action_btn_delete":
                                dataBtnDelete = new CButtonData(reader);
                                break;
                            case "action_btn_play":
                                dataBtnPlay = new CButtonData(reader);
                                break;
                            case "action_btn_popup_playlist":
                                dataBtnPopupPlaylist = new CButtonData(reader);
                                break;
                            case "search_btn":
                                dataBtnSearch = new CButtonData(reader);
                                break;
                            case "btn_select_list":
                                dataBtnSelectList = new CButtonData(reader);
                                break;
                            case "item_type":
                                // The same attributes are also pushed into statics of CPlaylist,
                                // CPlaylists and CAudioList, so those classes draw their lines
                                // with these icons.
                                myIconServer = reader.GetAttribute("icon_server");
                                myIconPlaylist = reader.GetAttribute("icon_playlist");

                                CPlaylist.iconAudioItem = reader.GetAttribute("icon_audioitem");
                                CPlaylists.iconPlaylist = reader.GetAttribute("icon_playlist");

                                CAudioList.iconContainer = reader.GetAttribute("icon_container");
                                CAudioList.iconAudioItem = reader.GetAttribute("icon_audioitem");
                                CAudioList.iconPlaylist = reader.GetAttribute("icon_playlist");
                                CAudioList.iconAlbum = reader.GetAttribute("icon_album");
                                CAudioList.iconArtist = reader.GetAttribute("icon_artist");
                                CAudioList.iconPlaying = reader.GetAttribute("icon_playing");
                                CAudioList.iconPaused = reader.GetAttribute("icon_paused");
                                CAudioList.iconDocument = reader.GetAttribute("icon_document");
                                break;
                            case "popup_searchfunction":
                                // The search popup layout is loaded statically here, before run
                                // creates the popup instance.
                                CPopupSearchFunction.loadXmlData(reader);
                                break;
                            // The popup is created only here; without "popup_playlist" in the
                            // design data there is no playlist popup.
                            case "popup_playlist":
                                // onDesignData must come before run, or this popup is created but
                                // run never starts it.
                                popupPlaylist = new CPopupPlaylist();
                                popupPlaylist.onDesignData(reader);
                                break;
                        }
                    }
                }
            }
        }
        public void onProjectData(byte[] _data)
        {}
        /// <summary>
        /// Loads saved playlists and device settings; null or empty data leaves them unchanged, and
        /// the list is redrawn afterwards in either case unless config mode is on.
        /// </summary>
        public void onUserDefData(byte[] _data)
        {
            try
            {
                if (_data != null && _data.Length > 0)
                {
                    XmlReader reader = XmlReader.Create(new MemoryStream(_data));
                    reader.MoveToContent();

                    if (!reader.IsEmptyElement)
                    {
                        string parentName = reader.Name;
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == parentName)
                                break;

                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                string element = reader.Name;
                                switch(element)
                                {
                                    case "playlists":
                                        // Hands the reader, positioned on "playlists", to the
                                        // collection to read the saved entries.
                                        playlists.readXML(reader);
                                        break;
                                    case "devicelist":
                                        CQuadUPnPMediaRenderer.myDeviceList.ReadXML(reader, DEVICE_TYPE.dtServer);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
            // showTreeList returns at once while hidden, so before show this call only updates
            // data.
            if (!myConfigState)
                showTreeList();
        }

        /// <summary>
        /// Writes a "userdef" root holding "devicelist" and "playlists", the element names
        /// onUserDefData reads, and uploads it under myId; any failure is logged and nothing is
        /// uploaded.
        /// </summary>
        private void writeUserDefData()
        {
            try
            {
                MemoryStream mem = new MemoryStream();
                XmlWriter writer = XmlWriter.Create(mem);
                writer.WriteStartDocument();
                writer.WriteStartElement("userdef");

                writer.WriteStartElement("devicelist");
                // The device list is a static shared with the renderer view, so this save also
                // holds the renderers; reading it back takes only the servers.
                CQuadUPnPMediaRenderer.myDeviceList.WriteXML(writer);
                writer.WriteEndElement();

                writer.WriteStartElement("playlists");
                playlists.writeXML(writer);
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndDocument();
                // Close flushes the writer's buffer into mem; without it ToArray could return
                // incomplete XML.
                writer.Close();

                CQuadEnvironment._item.uploadUserDef(myId, mem.ToArray());
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /*
         * IQuadContent
         */
        public void init(int _id, string _titel)
        {
            myId = _id;
            myTitel = _titel;
        }

        /// <summary>
        /// Matches DelegateShowTreeList so the redraw can be passed to Dispatcher.Invoke.
        /// </summary>
        private void doShowTreeList()
        {
            showTreeList();
        }

        /// <summary>
        /// Called by the control point once FindServerAsync finishes; every server found so far is
        /// added to the shared device list before the view is redrawn.
        /// </summary>
        private void onSearchServerComplete()
        {
            foreach (UPnPMediaServer server in myControlPoint.myServerList)
            {
                CLog.logInfo("(!) UPnP ControlPoint Server: " + server.Name);
                CQuadUPnPMediaRenderer.myDeviceList.Append(server, DEVICE_TYPE.dtServer);
            }

            // From here on, single additions and removals arrive through these delegates rather
            // than through this method.
            myControlPoint.myOnServerAdd = new DelegateOnDeviceAdd(onAddServer);
            myControlPoint.myOnServerRemove = new DelegateOnDeviceRemove(onRemoveServer);

            // Invoke runs the redraw on the canvas's dispatcher thread and waits for it to finish.
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal,
                new DelegateShowTreeList(doShowTreeList));
        }

        /// <summary>
        /// Like onAddServer, this redraws through the dispatcher, and the server stays in the
        /// device list.
        /// </summary>
        private void onRemoveServer(string _udn)
        {
            CLog.logInfo("UPnP onRemoveServer: " + _udn);
            CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal,
                new DelegateShowTreeList(doShowTreeList));
        }

        /// <summary>
        /// Appends and redraws once for each server whose UDN matches; when none matches, nothing
        /// happens.
        /// </summary>
        private void onAddServer(string _udn)
        {
            CLog.logInfo("UPnP onAddServer: " + _udn);
            foreach (UPnPMediaServer server in myControlPoint.myServerList)
            {
                if (server.UDN == _udn)
                {
                    CLog.logInfo("UPNP: Add Server: " + _udn);
                    CQuadUPnPMediaRenderer.myDeviceList.Append(server, DEVICE_TYPE.dtServer);
                    CQuadEnvironment._item.mainCanvas.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new DelegateShowTreeList(doShowTreeList));
                }
            }
        }

        /// <summary>
        /// Assignments to the static delegates on CQuadUPnPMediaRenderer replace earlier ones, so
        /// the instance that ran most recently receives them.
        /// </summary>
        public void run(Canvas _display)
        {
            myDisplay = _display;

            try
            {
                myControlPoint.myOnSearchServerComplete = new DelegateOnDeviceUpdate(onSearchServerComplete);
                myControlPoint.FindServerAsync();

                popupConfig = new CConfigMediaRenderer();
                popupConfig.run();
                popupSearchFunction = new CPopupSearchFunction();
                popupSearchFunction.run();
                if (popupPlaylist != null)
                    popupPlaylist.run();

                CQuadUPnPMediaRenderer.myOnSavePaylist = new DelegateOnSavePlaylist(onSavePlaylist);
                CQuadUPnPMediaRenderer.myOnRendererStateChange = new DelegateOnRendererStateChange(onRendererStateChange);
                CQuadUPnPMediaRenderer.myOnPlayerChange = new DelegateOnAudioPlayerChange(onPlayerChange);
            }
            catch (Exception ex)
            {
                CLog.logError("UPnP CQuadMediaServer.run " + ex.ToString());
            }
        }

        /// <summary>
        /// Chooses the archive's action button from the class of the object at index 0, comparing
        /// only the part of ClassName after its last dot.
        /// </summary>
        private CButtonData GetActionButtonData()
        {
            if (myAudioPlayer == null)
                return null;

            bool isRenderable = false;
            bool isPlayable = false;
            MediaObject mo = audioNav.getMediaObject(0);
            if (mo != null)
            {
                // For "object.item.audioItem.musicTrack" the last dot gives "musicTrack", so the
                // line is renderable and playable; with no dot, LastIndexOf returns -1 and
                // Substring(0) keeps the whole name.
                string cn = mo.ClassName.Substring(mo.ClassName.LastIndexOf('.') + 1);
                switch (cn)
                {
                    case "musicAlbum":
                        isRenderable = true;
                        break;
                    case "musicTrack":
                        isRenderable = true;
                        isPlayable = true;
                        break;
                }
                switch (myRendererState)
                {
                    // In standard mode (and with the player shown) a list of tracks gets no action
                    // button and any other list gets the play button.
                    case RENDERER_STATE.rsStandard:
                    case RENDERER_STATE.rsPlayer:
                        if (isPlayable)
                            return null;
                        else
                            return dataBtnPlay;
                    // In playlist mode, albums and tracks get the append button and every other
                    // class gets none.
                    case RENDERER_STATE.rsPlaylist:
                        if (isRenderable)
                            return dataBtnAppend;
                        else
                            return null;
                }
            }
            // Reached when there is no object at index 0 or the renderer state is none of the
            // handled ones.
            return null;
        }

        /// <summary>
        /// Inside a single playlist, only playlist mode offers an action, the append button.
        /// </summary>
        private CButtonData GetPlaylistItem_ActionButtonData()
        {
            switch (myRendererState)
            {
                case RENDERER_STATE.rsPlaylist:
                    return dataBtnAppend;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The top line is saved before the redraw so the list stays scrolled where it was; while
        /// hidden only the state is stored.
        /// </summary>
        private void onRendererStateChange(RENDERER_STATE _rs)
        {
            myRendererState = _rs;
            if (listeFull != null)
            {
                myNavPosition = listeFull._topLine;
                showTreeList();
            }
        }

        /// <summary>
        /// A playlist saved by the renderer is added, uploaded with the user data and shown at
        /// once.
        /// </summary>
        private void onSavePlaylist(CPlaylist _pl)
        {
            playlists.Append(_pl);
            writeUserDefData();
            showTreeList();
        }

        /// <summary>
        /// Header for the current view: playlists overview, one playlist's name, server overview,
        /// or the server's display name with the player's after "  &gt;  ". If the server shows as
        /// "A" and the player as "B", the header reads "A  &gt;  B".
        /// </summary>
        private void setHeaderText()
        {
            if (myVisible)
            {
                if (myMediaServer == null)
                    if (myShowPlaylists)
                        if (myVisiblePlaylist < 0)
                            myHeaderText._text = CTranslate.translate("#playlists");
                        else
                            myHeaderText._text = CTranslate.translate("#playlist") + " \"" + playlists.playlistAt(myVisiblePlaylist).Name + "\"";
                    else
                        myHeaderText._text = CTranslate.translate("#server_overview");
                else
                {
                    myHeaderText._text = CQuadUPnPMediaRenderer.myDeviceList.DisplayName(myMediaServer);
                    if (myAudioPlayer != null)
                        myHeaderText._text += "  >  " + myAudioPlayer.DisplayName(CQuadUPnPMediaRenderer.myDeviceList);
                }
            }
        }

        /// <summary>
        /// The list is rebuilt because the archive's action button depends on myAudioPlayer.
        /// </summary>
        private void onPlayerChange(CAudioPlayer _player, string _name)
        {
            myAudioPlayer = _player;
            myPlayerName = _name;
            setHeaderText();
            if (!myConfigState)
                showTreeList();
        }
        
        /// <summary>
        /// Creates the widgets from the design data with only the large header icon visible;
        /// showTreeList then sets the widgets for the active view. Exceptions are logged and may
        /// leave some widgets unbuilt.
        /// </summary>
        public void show(int _pos)
        {
            try
            {
                myVisible = true;

                myIconHeader = CIconVector.create(dataIconHeader, myDisplay);
                myIconHeader._visible = false;
                myIconHeaderLarge = CIconVector.create(dataIconHeaderLarge, myDisplay);

                myHeaderText = CText.create(dataHeaderText, myDisplay);

                // A new list each time, but myNavPosition is kept from clear, so the scroll
                // position survives hide and show.
                listeFull = new CQuadListe();

                mySelectListBtn = CButton.create(dataBtnSelectList, myDisplay, new CButton.DelegateOnClick(onSelectListClick));
                mySearchBtn = CButton.create(dataBtnSearch, myDisplay, new CButton.DelegateOnClick(onSearchClick));

                showTreeList();
                updateHeader();

                if (myConfigState)
                    ShowConfigTouch();
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// Removes and nulls each widget, keeping the list's top line in myNavPosition for the next
        /// show.
        /// </summary>
        public void clear()
        {
            if (myHeaderText != null)
            {
                myHeaderText.clear();
                myDisplay.Children.Remove(myHeaderText);
                myHeaderText = null;
            }
            if (myIconHeader != null)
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
            if (myIconBackButton != null)
            {
                myIconBackButton.clear();
                myDisplay.Children.Remove(myIconBackButton);
                myIconBackButton = null;
            }

            if (listeFull != null)
            {
                myNavPosition = listeFull._topLine;
                listeFull.clear(myDisplay);
                listeFull = null;
            }

            if (mySelectListBtn != null)
            {
                mySelectListBtn.clear();
                mySelectListBtn = null;
            }
            if (mySearchBtn != null)
            {
                mySearchBtn.clear();
                mySearchBtn = null;
            }

            // myVisible is cleared before ClearConfigTouch so the redraw it calls returns at once
            // instead of using the now null list.
            myVisible = false;

            ClearConfigTouch();
        }

        public void onDataChanged(int _type, int _key)
        {}

        /// <summary>
        /// _clickLine indexes the control point's full server list, not the filtered overview
        /// order; an index past its end does nothing.
        /// </summary>
        public void onSearchFunctionClick(int _topLine, int _clickLine)
        {
            if (myControlPoint.myServerList.Count > _clickLine)
            {
                myMediaServer = myControlPoint.myServerList[_clickLine];
                audioNav.run(myMediaServer);
                searchFunction();
            }
        }

        private void onSearchClick()
        {
            searchFunction();
        }

        /// <summary>
        /// The separator appears only when the first part is non-empty: ("", "X") gives "X" and
        /// ("A", "B") gives "A / B".
        /// </summary>
        private void setHeaderText(string _part1, string _part2)
        {
            try
            {
                string sep = "";
                if (_part1 != "")
                    sep = " / ";

                if (myHeaderText != null)
                    myHeaderText._text = _part1 + sep + _part2;
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// Builds CAudioList.path from every entry after the first, each followed by " / ":
        /// ["Music", "Rock", "Album"] gives "Rock / Album / ".
        /// </summary>
        private void updateHeader()
        {
            string path = "";
            for (int i = 1; i < myHeaderList.Count; i++)
            {
                path += myHeaderList[i] + " / ";
            }
            CAudioList.path = path;

            setHeaderText();
        }

        /// <summary>
        /// Resets everything to the server overview: no server, no playlist view, scroll at the top
        /// and an empty path.
        /// </summary>
        private void onSelectListClick()
        {
            myNavPosition = 0;
            myMediaServer = null;
            audioNav.goTop(new CAudioNavigation.DelegateOnArchivChanged(this.onArchivChanged));
            myShowPlaylists = false;
            myVisiblePlaylist = -1;
            showTreeList();
            myHeaderList.Clear();
            updateHeader();
        }

        /// <summary>
        /// Plays a track on the renderer's internal player, fetching a fresh copy of the object by
        /// ID from its server first.
        /// </summary>
        private void PrehearFunction(int _clickLine)
        {
            CInternalAudioPlayer player = CQuadUPnPMediaRenderer.GetInternalAudioPlayer();
            // Only track lines come here; song.MediaServer must be set.
            MediaItem song = (MediaItem)audioNav.getMediaObject(_clickLine);
            song = (MediaItem)song.MediaServer.myCDS.BrowseMediaObject(song.ID);
            // A click on the song already playing pauses or resumes it instead of starting it
            // again.
            if (player.myPlayingSong == null || (player.myPlayingSong.ID != song.ID))
                player.playSong(song);
            else
                player.togglePause();

            showTreeList();
        }

        /// <summary>
        /// Standard mode (and the player view) plays the line at once; playlist mode appends it and
        /// tells any listener the playlist changed.
        /// </summary>
        private void PlayerFunction(int _clickLine)
        {
            switch (myRendererState)
            {
                case RENDERER_STATE.rsStandard:
                case RENDERER_STATE.rsPlayer:
                    audioNav.playDirect(_clickLine);
                    break;
                case RENDERER_STATE.rsPlaylist:
                    audioNav.addToPlayList(_clickLine);
                    if (myOnPlayListUpdate != null)
                        myOnPlayListUpdate();
                    break;
            }
        }

        /// <summary>
        /// One line per enabled server in control point order, followed by a playlists line showing
        /// count and limit, for example "3 / 20"; an exception is logged and the lines built so far
        /// are returned.
        /// </summary>
        private List<CListeDataItem> getServerList()
        {
            CListeDataItem dataItem = null;
            List<CListeDataItem> dataList = new List<CListeDataItem>();
            try
            {
                myVisibleServerCount = 0;
                foreach (UPnPMediaServer server in myControlPoint.myServerList)
                {
                    if (CQuadUPnPMediaRenderer.myDeviceList.IsEnabled(server))
                    {
                        dataItem = new CListeDataItem();
                        dataItem.myText1 = CQuadUPnPMediaRenderer.myDeviceList.RoomName(server);
                        dataItem.myText2 = CQuadUPnPMediaRenderer.myDeviceList.DisplayName(server);
                        dataItem.myIcon = myIconServer;
                        dataList.Add(dataItem);
                        myVisibleServerCount++;
                    }
                }
                dataItem = new CListeDataItem();
                dataItem.myText1 = playlists.Count().ToString() + " / " + playlists.MaxPlaylists.ToString();
                dataItem.myText2 = CTranslate.translate("#playlists");
                dataItem.myIcon = myIconPlaylist;
                dataList.Add(dataItem);
 
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
            return dataList;
        }

        private void showServerList()
        {
            myIconHeader._visible = false;
            myIconHeaderLarge._visible = true;
            mySearchBtn._visible = false;
            mySelectListBtn._active = false;
            listeFull.show(myDisplay, false, null, false, true);
            listeFull.setDataList(getServerList(), 0,
                new CQuadListe.DelegateOnClickCallback(this.onServerLineClickCallback), null, false);

            if (myIconBackButton != null)
            {
                myIconBackButton.clear();
                myDisplay.Children.Remove(myIconBackButton);
                myIconBackButton = null;
            }
            // The back icon is created only here; showTreeList removes it before every redraw.
            myIconBackButton = CIconVector.create(dataIconBackButton, myDisplay);
        }

        /// <summary>
        /// Archive: search is shown, the scroll is restored from myNavPosition and back navigation
        /// is offered only below the top level.
        /// </summary>
        private void showServerArchive()
        {
            myIconHeader._visible = true;
            myIconHeaderLarge._visible = false;
            mySearchBtn._visible = true;
            mySelectListBtn._active = true;
            listeFull.show(myDisplay, true, GetActionButtonData(), false, true);
            listeFull.setDataList(audioNav.getArchivList(), myNavPosition,
                new CQuadListe.DelegateOnClickCallback(this.onLineClickCallback),
                new CQuadListe.DelegateOnClickCallback(this.onActionClickCallback),
                (audioNav.getArchivLevel()>0));
        }

        /// <summary>
        /// Playlist views always offer back navigation, which the playlist click handlers receive
        /// as line -1.
        /// </summary>
        private void showServerPlaylists()
        {
            myIconHeader._visible = false;
            myIconHeaderLarge._visible = true;
            mySearchBtn._visible = false;
            mySelectListBtn._active = true;
            if (myVisiblePlaylist >= 0)
            {
                listeFull.show(myDisplay, false, GetPlaylistItem_ActionButtonData(), false, true);
                listeFull.setDataList(playlists.playlistAt(myVisiblePlaylist).getDataList(), myNavPosition,
                    new CQuadListe.DelegateOnClickCallback(this.onPlaylistItem_LineClickCallback),
                    new CQuadListe.DelegateOnClickCallback(this.onPlaylistItem_ActionCallback),
                    true);
            }
            else
            {
                // The playlist popup button appears only while a static audio player instance
                // exists.
                if (CAudioPlayer.audioPlayerInstance != null)
                    listeFull.show(myDisplay, false, dataBtnPopupPlaylist, false, true);
                else
                    listeFull.show(myDisplay, false, null, false, true);
                listeFull.setDataList(playlists.getDataList(), myNavPosition,
                    new CQuadListe.DelegateOnClickCallback(this.onPlaylist_LineClickCallback),
                    new CQuadListe.DelegateOnClickCallback(this.onPlaylist_ActionCallback),
                    true);
            }
        }

        /// <summary>
        /// Central redraw: does nothing while hidden, otherwise clears the list and back icon and
        /// builds the playlists view, the overview or the archive, depending on state.
        /// </summary>
        private void showTreeList()
        {
            if (!myVisible)
                return;

            listeFull.clear(myDisplay);

            if (myIconBackButton != null)
            {
                myIconBackButton.clear();
                myDisplay.Children.Remove(myIconBackButton);
                myIconBackButton = null;
            }

            if (myMediaServer == null)
                if (myShowPlaylists)
                    showServerPlaylists();
                else
                    showServerList();
            else
                showServerArchive();
        }

        /**
         * cds navigation events
         */
        public void onArchivChanged()
        {
            myNavPosition = audioNav.getTopPos();
            showTreeList();
        }

        /*
         * viewport events
         */
        public void onLineClickCallback(int _topLine, int _clickLine)
        {
            if (_clickLine == -1)
            {
                try
                {
                    // A search adds a level without a header entry, so an entry is removed only
                    // when there is one.
                    if (myHeaderList.Count > 0)
                        myHeaderList.RemoveAt(myHeaderList.Count - 1);
                    updateHeader();
                }
                finally
                {
                    // In finally so the navigation steps back even if the header update throws;
                    // when no archive list is left afterwards, browsing restarts at the server's
                    // root.
                    audioNav.goBack(this.onArchivChanged);
                    if (audioNav.getArchivList() == null)
                        audioNav.run(myMediaServer);
                }
            }
            else if (_clickLine == -2)
            {
                myNavPosition = 0;
                myHeaderList.Clear();
                updateHeader();
                audioNav.run(myMediaServer);
                showTreeList();
            }
            else
            {
                // The top line is saved in the navigation before the click is handled.
                audioNav.setTopPos(_topLine);
                MediaObject item = (audioNav.getMediaObject(_clickLine));
                if (item is MediaContainer)
                {
                    if (item.isPseudo)
                    {
                        PlayerFunction(_clickLine);
                    }
                    else
                    {
                        myHeaderList.Add(item.Title);
                        updateHeader();
                        myNavPosition = 0;
                        audioNav.selectPos(_clickLine, new CAudioNavigation.DelegateOnArchivChanged(onArchivChanged));
                    }
                }
                else
                {
                    // Items are always played directly here, whatever the renderer state; only the
                    // action button depends on it.
                    audioNav.playDirect(_clickLine);
                }
            }
        }

        /// <summary>
        /// Negative lines are ignored; with pseudo mode on, items prehear and everything else goes
        /// through PlayerFunction.
        /// </summary>
        public void onActionClickCallback(int _topLine, int _clickLine)
        {
            if (_clickLine >= 0)
                if (myUsePseudo && audioNav.getMediaObject(_clickLine) is MediaItem)
                    PrehearFunction(_clickLine);
                else
                    PlayerFunction(_clickLine);
        }

        public void onServerLineClickCallback(int _topLine, int _clickLine)
        {
            if (_clickLine != -1 && _clickLine != -2)
            {
                if (myVisibleServerCount > _clickLine)
                {
                    myNavPosition = _topLine;
                    int serverIndex = -1;
                    int i = 0;
                    foreach (UPnPMediaServer server in myControlPoint.myServerList)
                    {
                        if (CQuadUPnPMediaRenderer.myDeviceList.IsEnabled(server))
                            serverIndex++;
                        if (serverIndex == _clickLine)
                        {
                            myMediaServer = myControlPoint.myServerList[i];
                            break;
                        }
                        i++;
                    }
                    myHeaderText._text = myMediaServer.Name;
                    setHeaderText();
                    try
                    {
                        audioNav.run(myMediaServer);
                    }
                    finally
                    {
                        // In finally so the view is rebuilt even when starting the navigation
                        // throws; the exception still reaches the caller.
                        showTreeList();
                    }
                }
                else
                {
                    myShowPlaylists = true;
                    showTreeList();
                    myHeaderList.Add(CTranslate.translate("#playlists"));
                }
            }
            // Runs for every click, including back and home lines.
            updateHeader();
        }
        
        /// <summary>
        /// Back (-1) leaves the playlists view for the overview, -2 only redraws, and any other
        /// line opens that playlist.
        /// </summary>
        public void onPlaylist_LineClickCallback(int _topLine, int _clickLine)
        {
            if (_clickLine == -1)
            {   //zurück
                myShowPlaylists = false;
                myNavPosition = 0;
            }
            else
                if (_clickLine != -2)
                {
                    //playlist anzeigen
                    myNavPosition = _topLine;
                    myVisiblePlaylist = _clickLine;
                }

            showTreeList();
            updateHeader();
        }

        /// <summary>
        /// Opens the edit popup for the clicked playlist; without a popup from the design data
        /// nothing happens.
        /// </summary>
        public void onPlaylist_ActionCallback(int _topLine, int _clickLine)
        {
            //playlist ändern
            if (popupPlaylist != null)
                popupPlaylist.onStart(myDisplay, playlists.playlistAt(_clickLine), new CPopupPlaylist.DelegateOnClose(this.onClosePopupPlaylist));
        }

        /// <summary>
        /// Back returns to the playlists overview and -2 does nothing; any other line looks up the
        /// item's server by its stored UDN and plays the object again freshly browsed.
        /// </summary>
        public void onPlaylistItem_LineClickCallback(int _topLine, int _clickLine)
        {
            if (_clickLine == -1)
            {   //zurück
                myNavPosition = 0;
                myVisiblePlaylist = -1;
                showTreeList();
                updateHeader();
            }
            else
                if (_clickLine != -2)
                {   //playlist abspielen
                    myNavPosition = _topLine;
                    CPlaylistItem item = playlists.playlistAt(myVisiblePlaylist).Items[_clickLine];
                    UPnPMediaServer server = myControlPoint.GetServerByUDN(item.ServerUDN);
                    // When the server is gone or the object can't be found, nothing is played.
                    if (server != null)
                    {
                        MediaObject mo = item.findMediaObject(server);
                        if (mo != null)
                            CAudioPlayer.setBase(mo.MediaServer.myCDS.BrowseMediaObject(mo.ID), 0);
                    }
                }
        }

        /// <summary>
        /// Appends the item to the player's playlist; the listener is told whenever the server is
        /// found, even if the object isn't.
        /// </summary>
        public void onPlaylistItem_ActionCallback(int _topLine, int _clickLine)
        {
            CPlaylistItem item = playlists.playlistAt(myVisiblePlaylist).Items[_clickLine];
            UPnPMediaServer server = myControlPoint.GetServerByUDN(item.ServerUDN);
            if (server != null)
            {
                MediaObject mo = item.findMediaObject(server);
                if (mo != null)
                    CAudioPlayer.addToPlayList(mo);
                if (myOnPlayListUpdate != null)
                    myOnPlayListUpdate();
            }
        }

        /// <summary>
        /// OK replaces the player's playlist with the items whose server is currently known; Delete
        /// removes the playlist, saves and redraws; other close modes are ignored.
        /// </summary>
        private void onClosePopupPlaylist(CLOSE_MODE _cm, CPlaylist _pl)
        {
            switch (_cm)
            {
                case CLOSE_MODE.cm_OK:
                    CAudioPlayer.clearPlaylist();
                    UPnPMediaServer server = null;
                    foreach (CPlaylistItem item in _pl.Items)
                    {
                        server = myControlPoint.GetServerByUDN(item.ServerUDN);
                        if (server != null)
                            CAudioPlayer.addToPlayList(item.findMediaObject(server));
                    }
                    if (myOnPlayListUpdate != null)
                        myOnPlayListUpdate();
                    break;
                case CLOSE_MODE.cm_Delete:
                    playlists.Remove(_pl);
                    writeUserDefData();
                    showTreeList();
                    break;
            }
        }

        /**
         * suche auf MediaServer
         */
        private void searchFunction()
        {
            CTastatur._item.show();
            popupSearchFunction._onOk = new CPopupSearchFunction.dlgOnSearch(this.onSearchFunctionOk);
            popupSearchFunction._onAbort = new CPopupSearchFunction.dlgOnAction(this.onSearchFunctionAbort);
            popupSearchFunction.show();
        }

        /// <summary>
        /// Searches below the current parent object of the chosen server and stores the result in
        /// the server's mediaList; myMediaServer must be set, either from the archive or from
        /// onSearchFunctionClick.
        /// </summary>
        public void onSearchFunctionOk(SearchInfo _search)
        {
            popupSearchFunction.hide();
            CTastatur._item.hide();
            myMediaServer.mediaList = myMediaServer.myCDS.Search(audioNav.getParentObjectID(), _search.SearchString, _search.LookTitle, _search.LookArtist, _search.LookAlbum, 100);

            myHeaderText._text = CTranslate.translate("#search_on") + " \"" + myMediaServer.Name + "\" " + 
                CTranslate.translate("#like") + " \"" +  _search.SearchString + "\": " + 
                myMediaServer.mediaList.Count.ToString() + 
                " " + CTranslate.translate("#score");
            // showTreeList leaves the header alone, so the search text stays until the next header
            // update.
            audioNav.loadSearchContent(myMediaServer);
            showTreeList();
        }

        public void onSearchFunctionAbort()
        {
            popupSearchFunction.hide();
            CTastatur._item.hide();
        }

        /// <summary>
        /// The button is created only when the design data defines one and config mode is on.
        /// </summary>
        private void ShowConfigTouch()
        {
            if (dataBtnConfig != null)
                if (myConfigState)
                {
                    myConfigBtn = new CButton(dataBtnConfig);
                    myConfigBtn.run(myDisplay, new CButton.DelegateOnClick(this.onBtnConfigClick));
                }
        }

        /// <summary>
        /// Does nothing when no config button exists; otherwise it removes it and redraws.
        /// </summary>
        private void ClearConfigTouch()
        {
            if (myConfigBtn != null)
            {
                myConfigBtn.clear();
                myConfigBtn = null;
                showTreeList();
            }
        }

        /// <summary>
        /// The popup edits a copy of the shared device list, so aborting leaves the shared list as
        /// it was.
        /// </summary>
        private void onBtnConfigClick()
        {
            CTastatur._item.show();
            popupConfig._onOk = new CConfigMediaRenderer.dlgOnAction(this.onSetupOk);
            popupConfig._onAbort = new CConfigMediaRenderer.dlgOnAction(this.onSetupAbort);
            popupConfig.UPnPDeviceList = CUPnPDeviceList.Copy(CQuadUPnPMediaRenderer.myDeviceList);
            popupConfig.show(DEVICE_TYPE.dtServer);
        }

        public void onSetupOk()
        {
            // On OK the edited copy replaces the shared list, then it is saved and sorted, and the
            // view goes back to the server overview.
            CQuadUPnPMediaRenderer.myDeviceList = CUPnPDeviceList.Copy(popupConfig.UPnPDeviceList);
            popupConfig.hide();
            CTastatur._item.hide();

            writeUserDefData();
            // Sorting comes after the upload, so the saved data keeps the edited order while the
            // display uses the sorted one.
            CQuadUPnPMediaRenderer.myDeviceList.Items.Sort();
            onSelectListClick();
        }

        public void onSetupAbort()
        {
            popupConfig.hide();
            CTastatur._item.hide();
        }

        /// <summary>
        /// Refills only the overview and playlists overview so translated texts update; the null
        /// checks cover a hidden view and popups not yet created.
        /// </summary>
        public void OnCultureChanged(Selsatia.Common.L10N.CultureEventArgs args)
        {
            setHeaderText();

            if (myMediaServer == null)
            {
                if (myShowPlaylists)
                {
                    if (myVisiblePlaylist < 0)
                    {
                        listeFull?.setDataList(playlists.getDataList(), myNavPosition,
                            new CQuadListe.DelegateOnClickCallback(this.onPlaylist_LineClickCallback),
                            new CQuadListe.DelegateOnClickCallback(this.onPlaylist_ActionCallback),
                            true);
                    }
                }
                else
                {
                    listeFull?.setDataList(getServerList(), 0,
                        new CQuadListe.DelegateOnClickCallback(this.onServerLineClickCallback), null, false);
                }
            }

            popupConfig?.Localize();
            popupSearchFunction?.Localize();
        }
    }
}
