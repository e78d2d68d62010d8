/*
 * Shows a popup for viewing and editing discovered UPnP devices: display name, room name and
 * visibility. loadXmlData reads each widget's layout into static data once. run builds the widgets
 * that data exists for, and show filters devices by type and selects the first one. Previous and
 * next step through the filtered list and commit the current edits before moving, and OK commits
 * as well. myDeviceList and mySelectedRenderer hold indexes into UPnPDeviceList.Items, so deleting
 * a device has to shift them. The calls go in order: loadXmlData, then run, then show; Localize
 * also needs every widget created.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using hs_client_framework;

namespace hs_client_quad_upnp
{
        public class CConfigMediaRenderer : CAlphaPopupBase
        {
                /// <summary>
                /// Must be set before show; edits are written straight into its Items.
                /// </summary>
                public CUPnPDeviceList UPnPDeviceList;
		/// <summary>
		/// An index into UPnPDeviceList.Items, not a position in myDeviceList; -1 means no device
		/// is selected.
		/// </summary>
		private int mySelectedRenderer = 0;
                /// <summary>
                /// Ascending indexes of the Items that match myConfigType.
                /// </summary>
                List<int> myDeviceList = new List<int>();
                /// <summary>
                /// dtAudio is neither dtRenderer nor dtServer, so until show sets a type,
                /// UpdateDeviceList would take every device.
                /// </summary>
                DEVICE_TYPE myConfigType = DEVICE_TYPE.dtAudio;

		/// <summary>
		/// The data fields are static and shared by all instances. loadXmlData fills them, and a
		/// null one means that element was missing, so its widget is never built.
		/// </summary>
		private static CAlphaPopupHeaderData popupMainHeaderData;
		private CAlphaPopupHeader popupMainHeader;
		private static CAlphaPopupFieldData fldSelectRendererData;
		internal CAlphaPopupField fldSelectRenderer;
		private static CPopupClickAreaData clickPrevRendererData;
		private CPopupClickArea clickPrevRenderer;
		private static CPopupClickAreaData clickNextRendererData;
		private CPopupClickArea clickNextRenderer;
		private static CAlphaPopupHeaderData txtDescriptionData;
		private CAlphaPopupHeader txtDescription;
		private static CAlphaPopupHeaderData txtManufactorData;
		private CAlphaPopupHeader txtManufactor;
		private static CAlphaPopupHeaderData txtModellNameData;
		private CAlphaPopupHeader txtModellName;
		private static CAlphaPopupHeaderData txtURLData;
		private CAlphaPopupHeader txtURL;
                private static CPopupClickAreaData clickDeviceVisibleData;
                private CPopupClickArea clickDeviceVisible;
                private static CPopupClickAreaData clickDeleteDeviceData;
                private CPopupClickArea clickDeleteDevice;
		private static CAlphaPopupFieldData fldDisplayNameData;
		internal CAlphaPopupField fldDisplayName;
		private static CAlphaPopupFieldData fldRoomNameData;
		internal CAlphaPopupField fldRoomName;
		private static CPopupClickAreaData clickOkData;
		private CPopupClickArea clickOk;
		private static CPopupClickAreaData clickEscData;
		private CPopupClickArea clickEsc;

		private dlgOnAction myOnOk;
		private dlgOnAction myOnAbort;

                internal dlgOnAction _onOk
                 { set {
                        myOnOk = value;
                } } 
                internal dlgOnAction _onAbort
                 { set {
                        myOnAbort = value;
                } }

		/// <summary>
		/// Reads the children up to the end tag of the current element. Each known name builds its
		/// data from the reader, and unknown names are skipped. An empty element leaves everything
		/// unchanged, and a repeated name overwrites the earlier data. On an exception the fields
		/// parsed so far are kept.
		/// </summary>
		public static void loadXmlData( XmlReader _xml )
		{
			try
			{
				if ( !_xml.IsEmptyElement ) 
				{
					string endName = _xml.Name;
					while ( _xml.Read() ) 
					{
						if ( _xml.NodeType == XmlNodeType.EndElement && _xml.Name == endName) 
						{
	       	               				break;
	                			}

						if ( _xml.NodeType == XmlNodeType.Element ) 
						{
							switch ( _xml.Name ) 
							{
							case "config_header":
								popupMainHeaderData = new CAlphaPopupHeaderData( _xml );
								break;

							case "select_renderer":
								fldSelectRendererData = new CAlphaPopupFieldData( _xml );
								break;

							case "click_prev_renderer":
								clickPrevRendererData = new CPopupClickAreaData( _xml );
								break;

							case "click_next_renderer":
								clickNextRendererData = new CPopupClickAreaData( _xml );
								break;

							case "txt_description":
								txtDescriptionData = new CAlphaPopupHeaderData( _xml );
								break;

							case "txt_manufactor":
								txtManufactorData = new CAlphaPopupHeaderData( _xml );
								break;
							case "txt_modellname":
								txtModellNameData = new CAlphaPopupHeaderData( _xml );
								break;

							case "txt_url":
								txtURLData = new CAlphaPopupHeaderData( _xml );
								break;

                                                        case "click_delete_device":
                                                                clickDeleteDeviceData = new CPopupClickAreaData( _xml );
                                                                break;

                                                        case "click_device_visible":
                                                                clickDeviceVisibleData = new CPopupClickAreaData( _xml );
                                                                break;

							case "renderer_name":
								fldDisplayNameData = new CAlphaPopupFieldData( _xml );
								break;

							case "room_name":
								fldRoomNameData = new CAlphaPopupFieldData( _xml );
								break;

							case "click_ok":
								clickOkData = new CPopupClickAreaData( _xml );
								break;

							case "click_esc":
								clickEscData = new CPopupClickAreaData( _xml );
								break;


							};
						}
					}
				};
			} catch ( Exception e ) {
				CLog.logError(e.ToString());
			};
		}

                private void run_main()
                {
			if ( popupMainHeaderData != null )
			{
				popupMainHeader = new CAlphaPopupHeader( popupMainHeaderData );
				popupMainHeader.run( this );
			}

			if ( fldSelectRendererData != null )
			{
				fldSelectRenderer = myInputList.createInputField( fldSelectRendererData );
				// The selector cannot be typed into and shows "?" until UpdateSelectRenderer fills
				// it.
				fldSelectRenderer._value = "?";
				fldSelectRenderer._isDisabled = true;
			}
			if ( clickPrevRendererData != null )
			{
				clickPrevRenderer = new CPopupClickArea( this, clickPrevRendererData );
				clickPrevRenderer.run( this );
				// Both arrows start with _secState true, the same value UpdateSelectRenderer gives
				// them at either end of the list.
				clickPrevRenderer._secState = true;
			}
			if ( clickNextRendererData != null )
			{
				clickNextRenderer = new CPopupClickArea( this, clickNextRendererData );
				clickNextRenderer.run( this );
				clickNextRenderer._secState = true;
			}
			if ( txtDescriptionData != null )
			{
				txtDescription = new CAlphaPopupHeader( txtDescriptionData );
				txtDescription.run( this );
			}
			if ( txtManufactorData != null )
			{
				txtManufactor = new CAlphaPopupHeader( txtManufactorData );
				txtManufactor.run( this );
			}
			if ( txtModellNameData != null )
			{
				txtModellName = new CAlphaPopupHeader( txtModellNameData );
				txtModellName.run( this );
			}
			if ( txtURLData != null )
			{
				txtURL = new CAlphaPopupHeader( txtURLData );
				txtURL.run( this );
			}
			if ( clickDeviceVisibleData != null )
			{
                            clickDeviceVisible = new CPopupClickArea( this, clickDeviceVisibleData );
                            clickDeviceVisible.run( this );
			}
			if ( clickDeleteDeviceData != null )
			{
                            clickDeleteDevice = new CPopupClickArea( this, clickDeleteDeviceData );
                            clickDeleteDevice.run( this );
			}
			if ( fldDisplayNameData != null )
			{
				fldDisplayName = myInputList.createInputField( fldDisplayNameData );
				fldDisplayName._isDisabled = false;
			}
			if ( fldRoomNameData != null )
			{
				fldRoomName = myInputList.createInputField( fldRoomNameData );
				fldRoomName._isDisabled = false;
			}
                }

		public void run()
		{
			try
			{
				// The popup base has to be running on the main canvas before the widgets are run
				// against it.
				base.run( CQuadEnvironment._item.mainCanvas );

				run_main();

				if ( clickOkData != null )
				{
					clickOk = new CPopupClickArea( this, clickOkData );
					clickOk.run( this );
				}

				if ( clickEscData != null )
				{
					clickEsc = new CPopupClickArea( this, clickEscData );
					clickEsc.run( this );
				}

			} catch ( Exception e ) {
				CLog.logError(e.ToString());
			}
		}

		private void UpdateDeviceList()
		{
                        // Each show starts the list afresh from UPnPDeviceList.
                        myDeviceList.Clear();
                        // Worked example: with Item types [renderer, server, renderer], dtRenderer
                        // gives [0, 2] and dtServer gives [1]; any other type gives [0, 1, 2].
                        for (int i = 0; i < UPnPDeviceList.Count(); i++)
                        {
                            if (myConfigType == DEVICE_TYPE.dtRenderer)
                            {
                                if (UPnPDeviceList.Items[i].Type == DEVICE_TYPE.dtRenderer)
                                    myDeviceList.Add(i);
                            }
                            else if (myConfigType == DEVICE_TYPE.dtServer)
                            {
                                if (UPnPDeviceList.Items[i].Type == DEVICE_TYPE.dtServer)
                                    myDeviceList.Add(i);
                            }
                            else
                                myDeviceList.Add(i);
                        }
		}

		public void show( DEVICE_TYPE _type )
		{
			try
			{
				base.show();

                                myConfigType = _type;
				UpdateDeviceList();
				// With no device of this type the selection is -1, which ConfirmChanges skips.
				UpdateSelectRenderer( myDeviceList.Count > 0 ? myDeviceList[0] : -1 );

				// Keyboard input goes to the display-name field first.
				CTastatur._item._focus = fldDisplayName;

			} catch ( Exception e ) {
				CLog.logError(e.ToString());
			}
		}

		delegate void dlgOnRefreshDisplay();
		/// <summary>
		/// Captions are translation keys. The select caption set here is overwritten by
		/// UpdateSelectRenderer whenever devices exist. Every widget referenced here must have been
		/// created by run, or this throws.
		/// </summary>
		internal void Localize()
		{
			if ( IsInitialized )
			{
                                if (myConfigType == DEVICE_TYPE.dtRenderer)
                                    fldSelectRenderer._caption = "#renderer_friendly_name";
                                else if (myConfigType == DEVICE_TYPE.dtServer)
                                    fldSelectRenderer._caption = "#MediaServer";

				popupMainHeader._title = "#renderer_config_header";
				popupMainHeader._hint = "#renderer_config_hint";

				txtDescription._title = "#renderer_description";
				txtManufactor._title = "#renderer_maufactor";
				txtModellName._title = "#renderer_modellname";
				txtURL._title = "#renderer_url";

				fldDisplayName._caption = "#renderer_name";
				fldRoomName._caption = "#room_name";

				clickDeleteDevice._text = "#delete_device";
				clickDeviceVisible._text = "#device_visible";

				clickOk._text = "#OK";
				clickEsc._text = "#ESC";

				UpdateSelectRenderer( mySelectedRenderer );
			}
		}

		/// <summary>
		/// _pos is an index into Items. The arrow states come from its position in myDeviceList:
		/// with the list [0, 2] and _pos 2, IndexOf gives 1, so previous gets false and next gets
		/// true. With an empty list every field is blanked and both arrows get true.
		/// </summary>
		private void UpdateSelectRenderer( int _pos )
		{
                    mySelectedRenderer = _pos;
                    if (myDeviceList.Count > 0)
                    {
                        if (UPnPDeviceList.Items[_pos].Type == DEVICE_TYPE.dtRenderer)
                            fldSelectRenderer._caption = CTranslate.translate("#upnp_renderer");
                        else
                            fldSelectRenderer._caption = CTranslate.translate("#upnp_server");

                        fldSelectRenderer._value = UPnPDeviceList.Items[_pos].DeviceName;
                        fldDisplayName._value = UPnPDeviceList.Items[_pos].DisplayName;
                        fldRoomName._value = UPnPDeviceList.Items[_pos].RoomName;

                        clickDeviceVisible._secState = UPnPDeviceList.Items[_pos].Enabled;
                        txtDescription._hint = UPnPDeviceList.Items[_pos].Description;
                        txtManufactor._hint = UPnPDeviceList.Items[_pos].Manufactor;
                        txtModellName._hint = UPnPDeviceList.Items[_pos].ModellName;
                        txtURL._hint = UPnPDeviceList.Items[_pos].URL;

                        CLog.logError("UPnP Config: 5");
                        clickPrevRenderer._secState = ( myDeviceList.IndexOf(_pos) <= 0 );
			clickNextRenderer._secState = ( myDeviceList.IndexOf(_pos) >= myDeviceList.Count-1 );
			CLog.logInfo("UPnP Config: indexof = " + myDeviceList.IndexOf(_pos).ToString() + " / pos = " + _pos.ToString());
			}
			else
			{
				fldSelectRenderer._value = "";
				fldDisplayName._value = "";
				fldRoomName._value = "";
				clickDeviceVisible._secState = false;
				txtDescription._hint = "";
				txtManufactor._hint = "";
				txtModellName._hint = "";
				txtURL._hint = "";
				clickPrevRenderer._secState = true;
				clickNextRenderer._secState = true;
			}
		}

		/// <summary>
		/// Writes the three edited values back to the selected Item; with -1 nothing is written.
		/// </summary>
		private void ConfirmChanges()
		{
                    if (mySelectedRenderer >= 0)
                    {
                        UPnPDeviceList.Items[mySelectedRenderer].DisplayName = fldDisplayName._value;
                        UPnPDeviceList.Items[mySelectedRenderer].RoomName = fldRoomName._value;
                        UPnPDeviceList.Items[mySelectedRenderer].Enabled = clickDeviceVisible._secState;
                    }
		}


                /// <summary>
                /// Each widget is nulled after clear, so a second call skips it.
                /// </summary>
                private void clear_main()
                {
			try 
			{
				if ( popupMainHeader != null )
				{
					popupMainHeader.clear();
					popupMainHeader = null;
				}
				if ( fldSelectRenderer != null )
				{
					fldSelectRenderer.clear();
					fldSelectRenderer = null;
				}
				if ( clickPrevRenderer != null )
				{
					clickPrevRenderer.clear();
					clickPrevRenderer = null;
				}
				if ( clickNextRenderer != null )
				{
					clickNextRenderer.clear();
					clickNextRenderer = null;
				}
				if ( txtDescription != null )
				{
					txtDescription.clear();
					txtDescription = null;
				}
				if ( txtManufactor != null )
				{
					txtManufactor.clear();
					txtManufactor = null;
				}
				if ( txtModellName != null )
				{
					txtModellName.clear();
					txtModellName = null;
				}
				if ( txtURL != null )
				{
					txtURL.clear();
					txtURL = null;
				}
                                if ( clickDeleteDevice != null )
				{
					clickDeleteDevice.clear();
					clickDeleteDevice = null;
				}
                                if ( clickDeviceVisible != null )
				{
					clickDeviceVisible.clear();
					clickDeviceVisible = null;
				}
				if ( fldDisplayName != null )
				{
					fldDisplayName.clear();
					fldDisplayName = null;
				}
				if ( fldRoomName != null )
				{
					fldRoomName.clear();
					fldRoomName = null;
				}
			} catch ( Exception e ) {
				CLog.logError(e.ToString());
			}

                }

		public void clear()
		{
			try 
			{
				clear_main();

				if ( clickOk != null )
				{
					clickOk.clear();
					clickOk = null;
				}
				if ( clickEsc != null )
				{
					clickEsc.clear();
					clickEsc = null;
				}
				// The popup base is cleared last, after the widgets that run on it.
				base.clear();
			} catch ( Exception e ) {
				CLog.logError(e.ToString());
			}
		}

		public delegate void dlgOnAction();

		private void onOk()
		{
			// Edits are committed before the caller is told.
			ConfirmChanges();
			if ( myOnOk != null )
				myOnOk.Invoke();
		}

		/// <summary>
		/// Nothing is committed here, but edits already committed by previous, next or delete are
		/// not undone.
		/// </summary>
		private void onAbort()
		{
			if ( myOnAbort != null )
				myOnAbort.Invoke();
		}

		private void onPreviousRendererClick()
		{
                    // pos is a position in myDeviceList. With the list [0, 2] and 2 selected, pos
                    // is 1, and the selection moves to Item 0 after committing.
                    int pos = myDeviceList.IndexOf(mySelectedRenderer);
                    if (pos > 0)
                    {
                        ConfirmChanges();
                        mySelectedRenderer = myDeviceList[pos - 1];
                        UpdateSelectRenderer(mySelectedRenderer);
                    }
		}

		private void onNextRendererClick()
		{
                    int pos = myDeviceList.IndexOf(mySelectedRenderer);
                    // At the last entry pos equals Count - 1 and nothing happens. If the selection
                    // is not in the list, IndexOf gives -1 and the selection moves to the first
                    // entry.
                    if (pos < myDeviceList.Count - 1)
                    {
                        ConfirmChanges();
                        mySelectedRenderer = myDeviceList[pos + 1];
                        UpdateSelectRenderer(mySelectedRenderer);
                    }
		}

		private void onDeleteDeviceClick()
		{
                    // Deletion removes the Item, drops its index from the list and lowers every
                    // larger index by one so the list still matches Items. Example: with Items 0
                    // to 3 and the list [0, 2, 3], deleting 2 leaves [0, 2]. The selection then
                    // moves to the first entry, or -1 if none is left.
                    int removed = mySelectedRenderer;
                    if (removed < 0)
                        return;
                    UPnPDeviceList.Items.RemoveAt(removed);
                    myDeviceList.RemoveAt(myDeviceList.IndexOf(removed));
                    for (int i = 0; i < myDeviceList.Count; i++)
                        if (myDeviceList[i] > removed)
                            myDeviceList[i]--;
                    if (myDeviceList.Count > 0)
                        mySelectedRenderer = myDeviceList[0];
                    else
                        mySelectedRenderer = -1;
                    UpdateSelectRenderer(mySelectedRenderer);
		}

		private void onDeviceVisibleClick()
		{
                    // Only the button state changes; Enabled is written when ConfirmChanges runs.
                    clickDeviceVisible._secState = !clickDeviceVisible._secState;
		}

		public override void onKeyUp( int _key, bool _isPrimary )
		{
			// Keys 1 to 4 act only when _isPrimary is set, while 5 (delete) and 6 (visibility) act
			// either way.
			if ( _isPrimary )
			{
				if ( _key == 1 )
				{
					onOk();
				}
				else if ( _key == 2 )
				{
					onAbort();
				}
				else if ( _key == 3 )
				{
					onPreviousRendererClick();
				}
				else if ( _key == 4 )
				{
					onNextRendererClick();
				}
			}
			if ( _key == 5 )
			{
                            onDeleteDeviceClick();
			}
			if ( _key == 6 )
			{
                            onDeviceVisibleClick();
			}
		}
	}
}
