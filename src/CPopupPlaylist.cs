/*
 * Shows a playlist's entries as a paged list of text rows in a popup panel, and reports whether
 * the user confirmed, cancelled or chose delete through a callback. onDesignData reads the layout
 * from the design XML, run builds the controls once and attaches them hidden to the main canvas,
 * and onStart fills and shows the popup each time it opens. Paging keeps viewPosition as the index
 * of the first shown item, and the number of body rows is the page size. Each button handler
 * collapses the popup before it calls the stored callback with the playlist that onStart received.
 */
using Selsatia.Common.L10N;
using hs_client_framework;
using hs_client_framework.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

///////////////////////////////////////////////////////////////////
/// 
///***********************
/// Definition in DesignXML
/// 
///   <popup_playlist>
///      <playlists x="0" y="0" width="960" height="580" ico="./Ressources/bg/PopUp_NeuePlaylist.png" />
///      <btn_ok x="535" y="500" state="48" />
///      <btn_esc x="710" y="500" state="53" />
///      <btn_del x="745" y="245" state="24" />
///      <btn_header x="640" y="245" />
///      <btn_up x="705" y="85" state="11" />
///      <btn_down x="705" y="220" state="10" />
///      <header x="270" y="172" size="24" color="FFFFFFFF" h_align="Center">
///        #playlist
///      </header>
///      <body x="270" y="242" width="360" height="50" size="18" color="FFFFFFFF" limit="1" />
///      <body x="270" y="292" width="360" height="50" size="18" color="FFFFFFFF" limit="1" />
///      <body x="270" y="342" width="360" height="50" size="18" color="FFFFFFFF" limit="1" />
///      <body x="270" y="392" width="360" height="50" size="18" color="FFFFFFFF" limit="1" />
///    </popup_playlist>
///    
///***********************
/// 
/// 
///////////////////////////////////////////////////////////////////

namespace hs_client_quad_upnp
{
    class CPopupPlaylist : System.Windows.Controls.Canvas, ILocalizable
    {
        /// <summary>
        /// Path of the background image from the ico attribute; GetAttribute gives null when the
        /// attribute is absent, and run then skips the background.
        /// </summary>
        string myBgIcon = "";

        // Display
        private Canvas baseCanvas;
        private CIconVector bgIcon;
        private CButtonData myBtnOKData;
        private CButtonData myBtnESCData;
        private CButtonData myBtnDownData;
        private CButtonData myBtnUpData;
        private CButtonData myBtnDelData;
        private CButtonData myBtnHeaderData;
        private CButton myBtnOK;
        private CButton myBtnESC;
        private CButton myBtnDown;
        private CButton myBtnUp;
        private CButton myBtnDel;
        private CTextData myHeaderData;
        private CText myHeader;
        private List<CTextData> myBodyListData;
        private List<CText> myBodyList;

        /// <summary>
        /// Panel size from the design XML; run sizes baseCanvas with it and onStart uses it to
        /// centre the panel.
        /// </summary>
        private int myWidth;
        private int myHeight;

        //Listenwerte:
        private CPlaylist myPlaylist;
        /// <summary>
        /// Index of the playlist item shown in the first body row; scrollTo shows item viewPosition
        /// + i in row i.
        /// </summary>
        private int viewPosition;


        /// <summary>
        /// Nothing is built here; onDesignData and then run must be called before onStart.
        /// </summary>
        public CPopupPlaylist()
        {
        }

        /// <summary>
        /// Initialisieren aus der Designxml-Datei
        /// </summary>
        public void onDesignData(XmlReader _xml)
        {
            // The lists are created here, so run's loop over myBodyListData depends on
            // onDesignData having run first.
            myBodyListData = new List<CTextData>();
            myBodyList = new List<CText>();
            // int.Parse throws if width or height is missing or not an integer, and nothing in
            // this method catches it.
            myWidth = int.Parse(_xml.GetAttribute("width"));
            myHeight = int.Parse(_xml.GetAttribute("height"));
            myBgIcon = _xml.GetAttribute("ico");

            if (!_xml.IsEmptyElement)
            {
                // Keeps the popup element's name so the loop ends at its own end tag and reads
                // only the child elements inside it.
                string _startName = _xml.Name;

                while (_xml.Read())
                {
                    if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == _startName)
                        break;
                    else
                    {
                        if (_xml.NodeType == XmlNodeType.Element)
                        {
                            switch (_xml.Name)
                            {
                                case "btn_ok":
                                    myBtnOKData = new CButtonData(_xml);
                                    break;

                                case "btn_esc":
                                    myBtnESCData = new CButtonData(_xml);
                                    break;

                                case "btn_del":
                                    myBtnDelData = new CButtonData(_xml);
                                    break;

                                case "_btn_header":
                                    myBtnHeaderData = new CButtonData(_xml);
                                    break;

                                case "btn_up":
                                    myBtnUpData = new CButtonData(_xml);
                                    break;

                                case "btn_down":
                                    myBtnDownData = new CButtonData(_xml);
                                    break;

                                case "header":
                                    myHeaderData = new CTextData(_xml);
                                    break;

                                // Each body element adds one text row, so the number of body
                                // elements sets the page size; with four rows, one page shows four
                                // items.
                                case "body":
                                    CTextData _listbox = new CTextData(_xml);
                                    myBodyListData.Add(_listbox);
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called on every opening; it replaces the playlist and the callback and resets the
        /// paging.
        /// </summary>
        public void onStart(Canvas _quad, CPlaylist _pl, DelegateOnClose onClosePopup)
        {
            try
            {
                myPlaylist = _pl;
                myOnClose = onClosePopup;

                // Centres the panel over the quad, offset by the quad parent's position; for
                // example, a quad width of 1000 and myWidth of 960 give a left offset of 20 plus
                // the parent's left. The cast requires the quad's parent to be a Canvas.
                double _x = Canvas.GetLeft((Canvas)_quad.Parent) + (_quad.Width - myWidth) / 2;
                double _y = Canvas.GetTop((Canvas)_quad.Parent) + (_quad.Height - myHeight) / 2;
                baseCanvas.SetValue(Canvas.TopProperty, _y);
                baseCanvas.SetValue(Canvas.LeftProperty, _x);

                SetHeader(_pl);

                // vertikal ScrollTop:
                myBtnUp._active = false;
                myBtnDown._active = false;
                viewPosition = 0;


                // Body Daten löschen
                for (int i = 0; i < myBodyList.Count; i++)
                {
                    myBodyList[i]._text = "";
                    myBodyList[i]._visible = false;
                }

                // OK stays disabled until showFirstPage has filled the rows.
                myBtnOK._active = false;
                this.Visibility = Visibility.Visible;

                showFirstPage();
            }
            catch (Exception _err)
            {
                CLog.logError(_err.ToString());
            }
        }

        /// <summary>
        /// Does nothing without a header; for a playlist named Rock, the text is the translation of
        /// #playlist followed by "Rock" in quotes.
        /// </summary>
        private void SetHeader(CPlaylist playlist)
        {
            if (myHeader != null)
            {
                myHeader._text = CTranslate.translate("#playlist") + " \"" + playlist.Name + "\" ";
            }
        }

        /// <summary>
        /// Refreshes only while visible, since myPlaylist is set by onStart and a hidden popup gets
        /// its header rebuilt on the next onStart.
        /// </summary>
        public void Localize()
        {
            if (this.IsVisible)
            {
                SetHeader(myPlaylist);
            }
        }

        private void showFirstPage()
        {
            viewPosition = 0;
            scrollTo();

            // Every row is made visible, including rows past the end of a short playlist, which
            // stay blank after the clearing in onStart.
            for (int i = 0; i < myBodyList.Count; i++)
            {
                myBodyList[i]._visible = true;
            }

            // Button OK freigeben
            myBtnOK._active = true;
        }

        /// <summary>
        /// Row i gets a 1-based number, so with viewPosition 4, row 0 reads "5 - " plus item 4's
        /// text. Up is enabled when the view is not at the start, and Down when items remain below
        /// the last row.
        /// </summary>
        private void scrollTo()
        {
            try
            {
                for (int i = 0; i < myBodyList.Count; i++)
                {
                    int _pos = viewPosition + i;
                    if (_pos < myPlaylist.Count)
                    {
                        myBodyList[i]._text = (_pos + 1).ToString() + " - " + myPlaylist.Items[_pos].ToString();
                    }
                }

                myBtnUp._active = (viewPosition > 0);
                myBtnDown._active = (viewPosition < myPlaylist.Count - myBodyList.Count);
            }
            catch (Exception _err)
            {
                CLog.logError(_err.ToString());
            }
        }


        private void callListUp()
        {
            try
            {
                // Moves back one full page and clamps at zero; with four rows, position 2 becomes
                // -2 and then 0.
                viewPosition -= myBodyList.Count;
                if (viewPosition < 0)
                    viewPosition = 0;

                scrollTo();
            }
            catch (Exception _err)
            {
                CLog.logError(_err.ToString());
            }
        }

        private void callListDown()
        {
            try
            {
                // Moves forward one page but stops at the last full page; with 10 items and 4
                // rows, the position goes 0, 4, then 8 is clamped to 6, which shows items 7 to 10.
                // With fewer items than rows the limit is negative, and the second clamp sets it
                // to 0.
                viewPosition += myBodyList.Count;
                if (viewPosition > myPlaylist.Count - myBodyList.Count)
                    viewPosition = myPlaylist.Count - myBodyList.Count;

                if (viewPosition < 0)
                    viewPosition = 0;

                scrollTo();
            }
            catch (Exception _err)
            {
                CLog.logError(_err.ToString());
            }
        }


        /// <summary>
        /// wird beim Start der Anwendung einmalig ausgeführt
        /// </summary>
        public void run()
        {
            try
            {
                // genaugleigen Dimensionierung wie Quad
                this.Width = CQuadEnvironment._item.mainCanvas.Width;
                this.Height = CQuadEnvironment._item.mainCanvas.Height;
                this.SetValue(Canvas.TopProperty, 0.0);
                this.SetValue(Canvas.LeftProperty, 0.0);
                this.Background = new SolidColorBrush(Color.FromArgb(0x00, 0x00, 0x00, 0x00));

                // Creating Canvas
                baseCanvas = new Canvas();
                baseCanvas.Width = myWidth;
                baseCanvas.Height = myHeight;
                baseCanvas.SetValue(Canvas.TopProperty, 0.0);
                baseCanvas.SetValue(Canvas.LeftProperty, 0.0);

                if (myBgIcon != null)
                {
                    bgIcon = new CIconVector(myBgIcon, 0, 0, myWidth, myHeight);
                    bgIcon.run(baseCanvas);
                }

                // Buttons initialisieren
                if (myBtnOKData != null)
                {
                    myBtnOK = new CButton(myBtnOKData);
                    myBtnOK.run(baseCanvas, new CButton.DelegateOnClick(callOkay));
                }

                if (myBtnESCData != null)
                {
                    myBtnESC = new CButton(myBtnESCData);
                    myBtnESC.run(baseCanvas, new CButton.DelegateOnClick(callClose));
                }

                if (myBtnDelData != null)
                {
                    myBtnDel = new CButton(myBtnDelData);
                    myBtnDel.run(baseCanvas, new CButton.DelegateOnClick(callDelete));
                }

                if (myBtnUpData != null)
                {
                    myBtnUp = new CButton(myBtnUpData);
                    myBtnUp.run(baseCanvas, new CButton.DelegateOnClick(callListUp));
                }

                if (myBtnDownData != null)
                {
                    myBtnDown = new CButton(myBtnDownData);
                    myBtnDown.run(baseCanvas, new CButton.DelegateOnClick(callListDown));
                }

                if (myHeaderData != null)
                {
                    myHeader = new CText(myHeaderData);
                    myHeader.run(baseCanvas);
                }


                // Body
                foreach (CTextData _data in myBodyListData)
                {
                    CText _newText = new CText(_data);
                    _newText.run(baseCanvas);
                    myBodyList.Add(_newText);
                }


                // Hidden until onStart; the close handlers use Collapsed instead.
                this.Visibility = Visibility.Hidden;

                // Add Base Canvas
                this.Children.Add(baseCanvas);

                // The popup is attached to the main canvas here, which is why run is meant to
                // execute once.
                CQuadEnvironment._item.mainCanvas.Children.Add(this);
            }
            catch (Exception _err)
            {
                CLog.logError(_err.ToString());
            }
        }

        /// <summary>
        /// Each close handler hides the popup first and then passes its close mode and the current
        /// playlist to the callback, which decides what to do with the playlist.
        /// </summary>
        private void callClose()
        {
            this.Visibility = Visibility.Collapsed;
            if (myOnClose != null)
                myOnClose(CLOSE_MODE.cm_Cancel, myPlaylist);
        }

        private void callOkay()
        {
            this.Visibility = Visibility.Collapsed;
            if (myOnClose != null)
                myOnClose(CLOSE_MODE.cm_OK, myPlaylist);
        }

        private void callDelete()
        {
            this.Visibility = Visibility.Collapsed;
            if (myOnClose != null)
                myOnClose(CLOSE_MODE.cm_Delete, myPlaylist);
        }


        /// <summary>
        /// Callback signature: the close mode chosen and the playlist the popup was opened with.
        /// </summary>
        internal delegate void DelegateOnClose(CLOSE_MODE _cm, CPlaylist _pl);
        private DelegateOnClose myOnClose;

    }
}
