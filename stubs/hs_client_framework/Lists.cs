// Stand-in of the touch client's framework (hs_client_framework): the quads' scrolling list, plain
// WPF. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace hs_client_framework
{
    /// <summary>A page of lines with an optional back line (-1), top button (-2), one action button per
    /// line and page up/down buttons. Line numbers given to the callbacks index the data list.</summary>
    public class CQuadListe
    {
        public delegate void DelegateOnClickCallback(int _topLine, int _clickLine);

        private const double LIST_TOP = 90;
        private const double LINE_HEIGHT = 64;

        private Canvas myCanvas = new Canvas();
        private StackPanel myLines = new StackPanel();
        private bool myTopButton;
        private CButtonData myActionData;
        private bool myWrapText;
        private bool myScrollButtons;
        private List<CListeDataItem> myData = new List<CListeDataItem>();
        private DelegateOnClickCallback myOnLine;
        private DelegateOnClickCallback myOnAction;
        private bool myBackLine;
        private int myTopLine;

        public int _topLine
        {
            get { return myTopLine; }
        }

        public void show(Canvas _canvas, bool _topButton, CButtonData _actionButton, bool _wrapText, bool _scrollButtons)
        {
            myTopButton = _topButton;
            myActionData = _actionButton;
            myWrapText = _wrapText;
            myScrollButtons = _scrollButtons;
            Canvas.SetLeft(myCanvas, 0);
            Canvas.SetTop(myCanvas, LIST_TOP);
            myCanvas.Width = _canvas.Width;
            myCanvas.Height = _canvas.Height - LIST_TOP - 80;
            myLines.Width = myCanvas.Width;
            if (!myCanvas.Children.Contains(myLines))
                myCanvas.Children.Add(myLines);
            if (myCanvas.Parent == null)
                _canvas.Children.Add(myCanvas);
        }

        public void setDataList(List<CListeDataItem> _data, int _topLine, DelegateOnClickCallback _onLine, DelegateOnClickCallback _onAction, bool _backLine)
        {
            myData = _data ?? new List<CListeDataItem>();
            myOnLine = _onLine;
            myOnAction = _onAction;
            myBackLine = _backLine;
            myTopLine = 0;
            scroll(_topLine);
        }

        public void clear(Canvas _canvas)
        {
            myLines.Children.Clear();
            _canvas.Children.Remove(myCanvas);
        }

        private int pageSize()
        {
            int lines = (int)(myCanvas.Height / LINE_HEIGHT) - 1;
            return Math.Max(1, myBackLine ? lines - 1 : lines);
        }

        private void draw()
        {
            myLines.Children.Clear();
            WrapPanel bar = new WrapPanel();
            if (myBackLine)
                bar.Children.Add(button("..", () => call(myOnLine, -1)));
            if (myTopButton)
                bar.Children.Add(button("^^", () => call(myOnLine, -2)));
            if (myScrollButtons)
            {
                bar.Children.Add(button("<", () => scroll(-pageSize())));
                bar.Children.Add(button(">", () => scroll(pageSize())));
            }
            myLines.Children.Add(bar);

            int last = Math.Min(myData.Count, myTopLine + pageSize());
            for (int i = myTopLine; i < last; i++)
            {
                int line = i;
                DockPanel row = new DockPanel { Height = LINE_HEIGHT, Width = myLines.Width };
                Image icon = new Image { Width = LINE_HEIGHT - 8, Source = CElementData.image(myData[i].myIcon) };
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);
                if (myActionData != null && myOnAction != null)
                {
                    Button action = button(myActionData.text == "" ? "+" : CTranslate.translate(myActionData.text), () => call(myOnAction, line));
                    action.Width = myActionData.width;
                    DockPanel.SetDock(action, Dock.Right);
                    row.Children.Add(action);
                }
                StackPanel texts = new StackPanel();
                TextWrapping wrap = myWrapText ? TextWrapping.Wrap : TextWrapping.NoWrap;
                texts.Children.Add(new TextBlock { Text = myData[i].myText1, FontSize = 12, TextWrapping = wrap });
                texts.Children.Add(new TextBlock { Text = myData[i].myText2, FontSize = 18, TextWrapping = wrap });
                texts.Background = Brushes.Transparent;
                texts.MouseLeftButtonUp += (s, e) => call(myOnLine, line);
                row.Children.Add(texts);
                myLines.Children.Add(row);
            }
        }

        /// <summary>Moves the top line; it stops where the last page is full.</summary>
        private void scroll(int _lines)
        {
            myTopLine = Math.Max(0, Math.Min(myTopLine + _lines, Math.Max(0, myData.Count - pageSize())));
            draw();
        }

        private void call(DelegateOnClickCallback _callback, int _line)
        {
            if (_callback != null)
                _callback(myTopLine, _line);
        }

        private static Button button(string _text, Action _onClick)
        {
            Button b = new Button { Content = _text, MinWidth = 48, Height = 40, Margin = new Thickness(2) };
            b.Click += (s, e) => _onClick();
            return b;
        }
    }
}
