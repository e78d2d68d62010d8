/*
 * Builds a search popup from layout data that loadXmlData parses into static fields shared by
 * every instance, so loadXmlData has to run before run(), which creates only the parts whose data
 * arrived and then sets their text keys through Localize. show() moves keyboard focus to the
 * search field. Primary key events either flip the title, artist and album toggles or close the
 * dialog. OK packs the field text and the three toggle states into a SearchInfo for the delegate
 * set through _onOk, and ESC calls the one set through _onAbort.
 */
using System;
using System.Xml;
using hs_client_framework;

namespace hs_client_quad_upnp
{
    /// <summary>
    /// What to search for on a media server, and in which fields.
    /// </summary>
    public class SearchInfo
    {
        /// <summary>
        /// The defaults are an empty text with all three fields searched; onOk overwrites all four
        /// from the popup.
        /// </summary>
        public string SearchString = "";
        public bool LookTitle = true;
        public bool LookArtist = true;
        public bool LookAlbum = true;
    }

    /// <summary>
    /// Popup asking for a search text and the fields to look in (title, artist, album). Layout
    /// parts come from static XML data shared by all instances. OK hands the SearchInfo on, ESC
    /// aborts.
    /// </summary>
    public class CPopupSearchFunction : CAlphaPopupBase
    {
        /// <summary>
        /// dlgOnSearch receives the filled SearchInfo on OK, and dlgOnAction takes nothing and
        /// serves the abort.
        /// </summary>
        public delegate void dlgOnSearch(SearchInfo _search);
        public delegate void dlgOnAction();

        /// <summary>
        /// Each part has a static data field, filled by loadXmlData and shared by all popups, and
        /// an instance field built from it in run; data left null means that part is never created.
        /// </summary>
        private static CAlphaPopupHeaderData popupMainHeaderData;
        private CAlphaPopupHeader popupMainHeader;

        private static CAlphaPopupFieldData fldSearchStringData;
        internal CAlphaPopupField fldSearchString;

        private static CPopupClickAreaData clickTitleData;
        private CPopupClickArea clickTitle;
        private static CPopupClickAreaData clickArtistData;
        private CPopupClickArea clickArtist;
        private static CPopupClickAreaData clickAlbumData;
        private CPopupClickArea clickAlbum;

        private static CPopupClickAreaData clickOkData;
        private CPopupClickArea clickOk;
        private static CPopupClickAreaData clickEscData;
        private CPopupClickArea clickEsc;

        /// <summary>
        /// Set only through the write-only _onOk and _onAbort; while one is unset, its key does
        /// nothing.
        /// </summary>
        private dlgOnSearch myOnOk;
        private dlgOnAction myOnAbort;

        internal dlgOnSearch _onOk
        {
            set { myOnOk = value; }
        }

        internal dlgOnAction _onAbort
        {
            set { myOnAbort = value; }
        }

        /// <summary>
        /// Reads child elements until the end tag of the element the reader is on; unknown elements
        /// are skipped.
        /// </summary>
        public static void loadXmlData(XmlReader _xml)
        {
            try
            {
                // An empty element such as <x/> has no end tag, so reading on would run past it
                // into the following siblings.
                if (!_xml.IsEmptyElement)
                {
                    // The opening element's name is kept so the loop stops at its end tag.
                    string lastElement = _xml.Name;
                    while (_xml.Read())
                    {
                        if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == lastElement)
                        {
                            break;
                        }
                        if (_xml.NodeType == XmlNodeType.Element)
                        {
                            // Each known child replaces the stored data, so when an element
                            // repeats, the last one wins; unknown names fall through untouched.
                            switch (_xml.Name)
                            {
                                case "popup_header":
                                    popupMainHeaderData = new CAlphaPopupHeaderData(_xml);
                                    break;
                                case "search_string":
                                    fldSearchStringData = new CAlphaPopupFieldData(_xml);
                                    break;
                                case "click_title":
                                    clickTitleData = new CPopupClickAreaData(_xml);
                                    break;
                                case "click_artist":
                                    clickArtistData = new CPopupClickAreaData(_xml);
                                    break;
                                case "click_album":
                                    clickAlbumData = new CPopupClickAreaData(_xml);
                                    break;
                                case "click_ok":
                                    clickOkData = new CPopupClickAreaData(_xml);
                                    break;
                                case "click_esc":
                                    clickEscData = new CPopupClickAreaData(_xml);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A parse error is logged and swallowed; data read before the error stays set, and
                // the rest keeps its earlier value.
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// A part whose XML data never arrived is not created. The three fields start selected.
        /// </summary>
        public void run()
        {
            try
            {
                // The base popup is set up on the shared main canvas first; the parts below are
                // then run with this popup as their parent.
                run(CQuadEnvironment._item.mainCanvas);

                if (popupMainHeaderData != null)
                {
                    popupMainHeader = new CAlphaPopupHeader(popupMainHeaderData);
                    popupMainHeader.run(this);
                }
                if (fldSearchStringData != null)
                {
                    fldSearchString = myInputList.createInputField(fldSearchStringData);
                    fldSearchString._isDisabled = false;
                }
                // The title, artist and album toggles start with _secState true, so a fresh popup
                // searches all three fields; OK and ESC are plain buttons with it false.
                clickTitle = createClickArea(clickTitleData, true);
                clickArtist = createClickArea(clickArtistData, true);
                clickAlbum = createClickArea(clickAlbumData, true);
                clickOk = createClickArea(clickOkData, false);
                clickEsc = createClickArea(clickEscData, false);
                Localize();
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// Returns null for missing data; otherwise the area is run inside this popup before its
        /// state is set.
        /// </summary>
        private CPopupClickArea createClickArea(CPopupClickAreaData _data, bool _secState)
        {
            if (_data == null)
                return null;
            CPopupClickArea area = new CPopupClickArea(this, _data);
            area.run(this);
            area._secState = _secState;
            return area;
        }

        public new void show()
        {
            try
            {
                base.show();
                // Focus is set after the base show; if the field was never created, this sets the
                // focus to null.
                CTastatur._item._focus = fldSearchString;
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        internal void Localize()
        {
            // The keys, each starting with #, are assigned only once the popup reports itself
            // initialized.
            if (IsInitialized)
            {
                popupMainHeader._title = "#search_header";
                popupMainHeader._hint = "#search_hint";
                fldSearchString._caption = "#search_string";
                clickTitle._text = "#search_title";
                clickArtist._text = "#search_artist";
                clickAlbum._text = "#search_album";
                clickOk._text = "#OK";
                clickEsc._text = "#ESC";
            }
        }

        private void onOk()
        {
            // The text and toggles are read at the moment of OK: for example, with artist and
            // album switched off by keys 4 and 5, the SearchInfo has LookTitle true and LookArtist
            // and LookAlbum false.
            if (myOnOk != null)
            {
                SearchInfo search = new SearchInfo();
                search.SearchString = fldSearchString._value;
                search.LookTitle = clickTitle._secState;
                search.LookArtist = clickArtist._secState;
                search.LookAlbum = clickAlbum._secState;
                myOnOk(search);
            }
        }

        private void onAbort()
        {
            if (myOnAbort != null)
            {
                myOnAbort();
            }
        }

        /// <summary>
        /// Primary key events only: 1 OK, 2 ESC, 3 to 5 toggle title, artist and album.
        /// </summary>
        public override void onKeyUp(int _key, bool _isPrimary)
        {
            // Non-primary events and any key outside 1 to 5 are ignored; keys 3 to 5 flip a toggle
            // in place, so pressing 3 twice restores it.
            if (_isPrimary)
            {
                switch (_key)
                {
                    case 1:
                        onOk();
                        break;
                    case 2:
                        onAbort();
                        break;
                    case 3:
                        clickTitle._secState = !clickTitle._secState;
                        break;
                    case 4:
                        clickArtist._secState = !clickArtist._secState;
                        break;
                    case 5:
                        clickAlbum._secState = !clickAlbum._secState;
                        break;
                }
            }
        }
    }
}
