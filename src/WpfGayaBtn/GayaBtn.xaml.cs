/*
 * Draws a tab-like button whose Pushed setter recolours it and, when it is pushed inside a Panel,
 * releases every other GayaBtn in that panel. Counter writes its number into counterTxt and shows
 * the badge only while the count is above zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfGayaBtn
{
    /// <summary>
    /// A tab button: a caption, a pushed look (pushing one releases its siblings) and a counter badge.
    /// </summary>
    public partial class GayaBtn : UserControl
    {
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register("Caption", typeof(string), typeof(GayaBtn));

        private bool pushed = false;
        private int counter = 0;

        public GayaBtn()
        {
            InitializeComponent();
        }

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public bool Pushed
        {
            get { return pushed; }
            set {
                pushed = value;
                face.Background = new SolidColorBrush(pushed ? Color.FromRgb(0xFF, 0xCC, 0x00) : Color.FromRgb(0x30, 0x30, 0x30));
                captionTxt.Foreground = pushed ? Brushes.Black : Brushes.White;
                Panel parent = Parent as Panel;
                // Only a push touches the siblings. Siblings are set to false, so their setters
                // never recurse further. Under a parent that is not a Panel, nothing is released.
                if (pushed && parent != null) {
                    foreach (UIElement sibling in parent.Children)
                        if (sibling is GayaBtn && sibling != this)
                            ((GayaBtn)sibling).Pushed = false;
                }
            }
        }

        /// <summary>
        /// Shown as a badge when above 0.
        /// </summary>
        public int Counter
        {
            get { return counter; }
            set {
                counter = value;
                counterTxt.Text = counter.ToString();
                // Zero and negative counts collapse the badge; for example, 0 hides it and 3 shows
                // "3".
                badge.Visibility = (counter > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
