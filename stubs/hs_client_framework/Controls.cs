// Stand-in of the touch client's framework (hs_client_framework): plain WPF controls built from
// the quads' design data. Only the members the plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace hs_client_framework
{
    /// <summary>Position and size of a design element, read from its attributes. The reader stays on
    /// the element, as the callers' loops go on reading from there.</summary>
    public class CElementData
    {
        public double x, y, width, height;
        public string text;

        public CElementData(XmlReader _xml)
        {
            x = number(_xml, "x", 0);
            y = number(_xml, "y", 0);
            width = number(_xml, "width", 100);
            height = number(_xml, "height", 40);
            text = _xml.GetAttribute("text") ?? "";
        }

        protected static double number(XmlReader _xml, string _name, double _default)
        {
            double result;
            if (double.TryParse(_xml.GetAttribute(_name), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;
            return _default;
        }

        internal void place(FrameworkElement _element)
        {
            Canvas.SetLeft(_element, x);
            Canvas.SetTop(_element, y);
            _element.Width = width;
            _element.Height = height;
        }

        /// <summary>A missing or unreadable image file shows blank.</summary>
        internal static ImageSource image(string _path)
        {
            try
            {
                if (!string.IsNullOrEmpty(_path) && File.Exists(_path))
                    return new BitmapImage(new Uri(Path.GetFullPath(_path)));
            }
            catch (Exception e)
            {
                CLog.logError("image " + _path + ": " + e.Message);
            }
            return null;
        }

        internal static void remove(FrameworkElement _element)
        {
            Panel parent = _element.Parent as Panel;
            if (parent != null)
                parent.Children.Remove(_element);
        }
    }

    public class CButtonData : CElementData
    {
        public string icon;

        public CButtonData(XmlReader _xml) : base(_xml)
        {
            icon = _xml.GetAttribute("ico");
        }
    }

    public class CButton : Button
    {
        public delegate void DelegateOnClick();

        private DelegateOnClick myOnClick;

        public CButton(CButtonData _data)
        {
            _data.place(this);
            ImageSource img = CElementData.image(_data.icon);
            if (img != null)
                Content = new Image { Source = img };
            else
                Content = CTranslate.translate(_data.text);
            Click += (s, e) => { if (myOnClick != null) myOnClick(); };
        }

        /// <summary>Gives null when the design data has no such element.</summary>
        public static CButton create(CButtonData _data, Canvas _canvas, DelegateOnClick _onClick)
        {
            if (_data == null)
                return null;
            CButton btn = new CButton(_data);
            btn.run(_canvas, _onClick);
            return btn;
        }

        public void run(Canvas _canvas, DelegateOnClick _onClick)
        {
            myOnClick = _onClick;
            _canvas.Children.Add(this);
        }

        public void clear()
        {
            myOnClick = null;
            CElementData.remove(this);
        }

        public bool _active
        {
            get { return IsEnabled; }
            set { IsEnabled = value; }
        }

        public bool _visible
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }
    }

    public class CTextData : CElementData
    {
        public double size;
        public string color;

        public CTextData(XmlReader _xml) : base(_xml)
        {
            size = number(_xml, "size", 18);
            color = _xml.GetAttribute("color");
        }
    }

    public class CText : TextBlock
    {
        public CText(CTextData _data)
        {
            _data.place(this);
            FontSize = _data.size;
            TextTrimming = TextTrimming.CharacterEllipsis;
            if (!string.IsNullOrEmpty(_data.color))
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + _data.color));
            _text = _data.text;
        }

        public static CText create(CTextData _data, Canvas _canvas)
        {
            if (_data == null)
                return null;
            CText txt = new CText(_data);
            txt.run(_canvas);
            return txt;
        }

        public void run(Canvas _canvas)
        {
            _canvas.Children.Add(this);
        }

        public void clear()
        {
            CElementData.remove(this);
        }

        public string _text
        {
            get { return Text; }
            set { Text = CTranslate.translate(value ?? ""); }
        }

        public bool _visible
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }
    }

    public class CIconVectorData : CElementData
    {
        public string icon;

        public CIconVectorData(XmlReader _xml) : base(_xml)
        {
            icon = _xml.GetAttribute("ico");
        }
    }

    /// <summary>An image; _percentFromLeft shows only that share of it from the left (sliders).</summary>
    public class CIconVector : Image
    {
        private double myWidth;
        private double myHeight;

        public CIconVector(string _path, double _x, double _y, double _width, double _height)
        {
            myWidth = _width;
            myHeight = _height;
            Canvas.SetLeft(this, _x);
            Canvas.SetTop(this, _y);
            Width = _width;
            Height = _height;
            Stretch = Stretch.Fill;
            Source = CElementData.image(_path);
        }

        public static CIconVector create(CIconVectorData _data, Canvas _canvas)
        {
            if (_data == null)
                return null;
            CIconVector icon = new CIconVector(_data.icon, _data.x, _data.y, _data.width, _data.height);
            icon.run(_canvas);
            return icon;
        }

        public void run(Canvas _canvas)
        {
            _canvas.Children.Add(this);
        }

        public void clear()
        {
            CElementData.remove(this);
        }

        public bool _visible
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public int _percentFromLeft
        {
            set
            {
                int p = Math.Max(0, Math.Min(100, value));
                Clip = new RectangleGeometry(new Rect(0, 0, myWidth * p / 100.0, myHeight));
            }
        }
    }

    public class CClickAreaData : CElementData
    {
        public CClickAreaData(XmlReader _xml) : base(_xml)
        {
        }
    }

    /// <summary>An invisible area that reports where it was clicked.</summary>
    public class CClickArea : Canvas
    {
        public delegate void DelegateOnClick(Point _pos);

        private DelegateOnClick myOnClick;

        public CClickArea(CClickAreaData _data)
        {
            _data.place(this);
            Background = Brushes.Transparent;
            MouseLeftButtonUp += (s, e) => { if (myOnClick != null) myOnClick(e.GetPosition(this)); };
        }

        public void run(DelegateOnClick _onClick)
        {
            myOnClick = _onClick;
        }

        public void clear()
        {
            myOnClick = null;
        }
    }
}
