/*
 * Runs the SyncingStoryboard resource and shows syncArrow while Syncing is true, and stops it and
 * hides the arrow when Syncing is false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace WpfMyBox
{
    /// <summary>
    /// The favorites box; while Syncing, a turning arrow shows that favorites are downloading.
    /// </summary>
    public partial class MyBox : UserControl
    {
        private bool syncing = false;

        public MyBox()
        {
            InitializeComponent();
        }

        public bool Syncing
        {
            get { return syncing; }
            set {
                // An unchanged value returns early, so a second true does not restart the
                // animation from its start.
                if (syncing == value)
                    return;
                syncing = value;
                Storyboard sb = (Storyboard)FindResource("SyncingStoryboard");
                syncArrow.Visibility = syncing ? Visibility.Visible : Visibility.Hidden;
                if (syncing)
                    sb.Begin(this, true);
                else
                    sb.Stop(this);
            }
        }
    }
}
