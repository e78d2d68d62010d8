/*
 * Shows a popup with a header, one text field and OK/ESC click areas, built from layout data
 * shared by every instance. loadXmlData fills that static data, run builds the child controls on
 * the main canvas from whichever parts were loaded, and edit fills the controls and shows the
 * popup. Primary key codes 1 and 2 pass text to the registered confirm or abort callback, and
 * clear disposes the children.
 */
namespace dorberen {
  using System.Xml;
  using hs_client_framework;
  using System;
  using System.Windows.Controls;
  using System.Windows.Threading;

  public class CQuadTextEdit : CAlphaPopupBase {
    public delegate void dlgOnAction(string _strg);

    private delegate void dlgOnRefreshDisplay();

    /// <summary>
    /// Layout data is static, so one loadXmlData call serves all instances; a part absent from the
    /// XML stays null and run creates no control for it.
    /// </summary>
    private static CAlphaPopupHeaderData popupMainHeaderData;
    private CAlphaPopupHeader popupMainHeader;

    private static CAlphaPopupFieldData fldEditStringData;
    internal CAlphaPopupField fldEditString;

    private static CPopupClickAreaData clickOkData;
    CPopupClickArea clickOk;

    private static CPopupClickAreaData clickEscData;
    CPopupClickArea clickEsc;

    private dlgOnAction myOnOk;
    private dlgOnAction myOnAbort;
    /// <summary>
    /// Holds the value given to edit, which onAbort hands back instead of the field's current text;
    /// before any edit it is empty.
    /// </summary>
    private string myText = "";

    internal dlgOnAction _onOk {
      set {
        myOnOk = value;
      }
    }

    internal dlgOnAction _onAbort {
      set {
        myOnAbort = value;
      }
    }

    /// <summary>
    /// Reads child elements until the end tag whose name matches the element the reader is on at
    /// entry; an empty element is skipped. Unknown names are ignored, and a repeated name replaces
    /// earlier data. Errors are logged rather than thrown, so data parsed before the failure stays
    /// set.
    /// </summary>
    public static void loadXmlData(XmlReader _xml) {
      try {
        if (!_xml.IsEmptyElement) {
          string lastElement = _xml.Name;
          while (_xml.Read()) {
            if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == lastElement) {
              break;
            }
            if (_xml.NodeType == XmlNodeType.Element) {
              switch (_xml.Name) {
                case "popup_header":
                  popupMainHeaderData = new CAlphaPopupHeaderData(_xml);
                  break;

                case "edit_string":
                  fldEditStringData = new CAlphaPopupFieldData(_xml);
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
      } catch (Exception e) {
        CLog.logError(e.ToString());
      }
    }

    public CQuadTextEdit() {
    }

    public void run() {
      try {
        // The base run attaches the popup to the main canvas before the child controls are created
        // against it.
        run(CQuadEnvironment._item.mainCanvas);

        if (popupMainHeaderData != null) {
          popupMainHeader = new CAlphaPopupHeader(popupMainHeaderData);
          popupMainHeader.run(this);
        }

        if (fldEditStringData != null) {
          fldEditString = myInputList.createInputField(fldEditStringData);
          fldEditString._isDisabled = false;
        }

        if (clickOkData != null) {
          clickOk = new CPopupClickArea(this, clickOkData);
          clickOk.run(this);
        }
        if (clickEscData != null) {
          clickEsc = new CPopupClickArea(this, clickEscData);
          clickEsc.run(this);
        }
      } catch (Exception e) {
        CLog.logError(e.ToString());
      }
    }

    /// <summary>
    /// Call only after run, because the header and field are dereferenced without null checks. The
    /// field starts with the value, which is also kept so cancel can return it unchanged.
    /// </summary>
    public void edit(string _title, string _hint, string _caption, string _edit) {
      myText = _edit;
      popupMainHeader._title = _title;
      popupMainHeader._hint = _hint;
      fldEditString._caption = _caption;
      fldEditString._value = _edit;
      show();
    }

    public void show() {
      try {
        // Focus moves to the field after the base show; if run created no field, the focus is set
        // to null.
        base.show();
        CTastatur._item._focus = fldEditString;
      } catch (Exception e) {
        CLog.logError(e.ToString());
      }
    }

    internal void Localize() {
      // Labels are assigned only once the WPF control reports itself initialized.
      if (this.IsInitialized) {
        clickOk._text = "#OK";
        clickEsc._text = "#ESC";
      }
    }

    /// <summary>
    /// Each child is cleared and dropped only if it exists, and the base is cleared last, so
    /// children already set to null are skipped on a later call.
    /// </summary>
    public void clear() {
      try {
        if (popupMainHeader != null) {
          popupMainHeader.clear();
          popupMainHeader = null;
        }

        if (fldEditString != null) {
          fldEditString.clear();
          fldEditString = null;
        }

        if (clickOk != null) {
          clickOk.clear();
          clickOk = null;
        }
        if (clickEsc != null) {
          clickEsc.clear();
          clickEsc = null;
        }

        base.clear();
      } catch (Exception e) {
        CLog.logError(e.ToString());
      }
    }

    /// <summary>
    /// Sends the field's current text; nothing happens when no callback was set.
    /// </summary>
    private void onOk() {
      if (myOnOk != null) {
        myOnOk(fldEditString._value);
      }
    }

    private void onAbort() {
      if (myOnAbort != null) {
        myOnAbort(myText);
      }
    }

    /// <summary>
    /// Only primary key events act: code 1 confirms, code 2 aborts, and any other code is ignored.
    /// </summary>
    public override void onKeyDown(int _key, bool _isPrimary) {
      if (_isPrimary) {
        switch (_key) {
          case 1:
            onOk();
            break;
          case 2:
            onAbort();
            break;
        }
      }
    }
  }
}
