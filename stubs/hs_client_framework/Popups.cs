// Stand-in of the touch client's framework (hs_client_framework): the popup family, plain WPF.
// Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace hs_client_framework
{
    /// <summary>A full-size popup over the client's canvas. A click area sends its key to
    /// onKeyDown and then onKeyUp.</summary>
    public class CAlphaPopupBase : Canvas
    {
        public CAlphaPopupInputList myInputList;

        public CAlphaPopupBase()
        {
            myInputList = new CAlphaPopupInputList(this);
        }

        public void run(Canvas _parent)
        {
            Width = _parent.Width;
            Height = _parent.Height;
            Background = new SolidColorBrush(Color.FromArgb(0xC0, 0x20, 0x20, 0x20));
            Visibility = Visibility.Collapsed;
            _parent.Children.Add(this);
        }

        public void show()
        {
            Visibility = Visibility.Visible;
        }

        public void hide()
        {
            Visibility = Visibility.Collapsed;
        }

        public void clear()
        {
            Children.Clear();
            CElementData.remove(this);
        }

        public virtual void onKeyDown(int _key, bool _isPrimary)
        {
        }

        public virtual void onKeyUp(int _key, bool _isPrimary)
        {
        }
    }

    /// <summary>The popup's input fields.</summary>
    public class CAlphaPopupInputList
    {
        private CAlphaPopupBase myPopup;

        public CAlphaPopupInputList(CAlphaPopupBase _popup)
        {
            myPopup = _popup;
        }

        public CAlphaPopupField createInputField(CAlphaPopupFieldData _data)
        {
            CAlphaPopupField field = new CAlphaPopupField(_data);
            myPopup.Children.Add(field);
            return field;
        }
    }

    public class CAlphaPopupHeaderData : CElementData
    {
        public CAlphaPopupHeaderData(XmlReader _xml) : base(_xml)
        {
        }
    }

    /// <summary>A title line with a hint below it.</summary>
    public class CAlphaPopupHeader : StackPanel
    {
        private TextBlock myTitle = new TextBlock { FontSize = 20, Foreground = Brushes.White };
        private TextBlock myHint = new TextBlock { FontSize = 13, Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap };

        public CAlphaPopupHeader(CAlphaPopupHeaderData _data)
        {
            _data.place(this);
            Children.Add(myTitle);
            Children.Add(myHint);
            _title = _data.text;
        }

        public void run(CAlphaPopupBase _popup)
        {
            _popup.Children.Add(this);
        }

        public void clear()
        {
            CElementData.remove(this);
        }

        public string _title
        {
            set { myTitle.Text = CTranslate.translate(value ?? ""); }
        }

        public string _hint
        {
            set { myHint.Text = CTranslate.translate(value ?? ""); }
        }
    }

    public class CAlphaPopupFieldData : CElementData
    {
        public CAlphaPopupFieldData(XmlReader _xml) : base(_xml)
        {
        }
    }

    /// <summary>A caption and a text box.</summary>
    public class CAlphaPopupField : StackPanel
    {
        private TextBlock myCaption = new TextBlock { FontSize = 13, Foreground = Brushes.White };
        private TextBox myInput = new TextBox { FontSize = 18 };

        public CAlphaPopupField(CAlphaPopupFieldData _data)
        {
            _data.place(this);
            Children.Add(myCaption);
            Children.Add(myInput);
            _caption = _data.text;
        }

        public string _value
        {
            get { return myInput.Text; }
            set { myInput.Text = value ?? ""; }
        }

        public string _caption
        {
            set { myCaption.Text = CTranslate.translate(value ?? ""); }
        }

        public bool _isDisabled
        {
            set { myInput.IsReadOnly = value; }
        }

        internal void focusInput()
        {
            myInput.Focus();
        }

        public void clear()
        {
            CElementData.remove(this);
        }
    }

    public class CPopupClickAreaData : CElementData
    {
        public int key;

        public CPopupClickAreaData(XmlReader _xml) : base(_xml)
        {
            key = (int)number(_xml, "key", 0);
        }
    }

    /// <summary>A button of a popup; the secondary state shows it highlighted (a checked option, the
    /// end of a list).</summary>
    public class CPopupClickArea : Button
    {
        private CAlphaPopupBase myPopup;
        private int myKey;
        private bool mySecState;

        public CPopupClickArea(CAlphaPopupBase _popup, CPopupClickAreaData _data)
        {
            myPopup = _popup;
            myKey = _data.key;
            _data.place(this);
            _text = _data.text;
            Click += (s, e) =>
            {
                myPopup.onKeyDown(myKey, true);
                myPopup.onKeyUp(myKey, true);
            };
        }

        public void run(CAlphaPopupBase _popup)
        {
            _popup.Children.Add(this);
        }

        public void clear()
        {
            CElementData.remove(this);
        }

        public string _text
        {
            set { Content = CTranslate.translate(value ?? ""); }
        }

        public bool _secState
        {
            get { return mySecState; }
            set
            {
                mySecState = value;
                Background = value ? Brushes.SteelBlue : Brushes.LightGray;
            }
        }
    }
}
