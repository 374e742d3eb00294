/*
 * Plays named storyboards around the window's life. On load it runs the opening one and then
 * reveals appsList. On the first close request it cancels the close, runs the closing one and
 * calls Close again when that ends. Play looks the storyboard up among the window's resources;
 * when the name is empty or no storyboard is found, it runs the follow-up at once, so a window
 * without storyboards still opens and closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace WpfAppsList
{
    /// <summary>
    /// The favorites window. It plays the storyboard named by OnLoadedStoryboard when it opens, then shows appsList,
    /// and the one named by OnUnloadedStoryboard before it closes.
    /// </summary>
    public partial class MyBoxWin : Window
    {
        /// <summary>
        /// Set on the first Closing so that the Close called when the closing storyboard ends goes
        /// through instead of being cancelled again.
        /// </summary>
        private bool unloadPlayed = false;

        public string OnLoadedStoryboard { get; set; }
        public string OnUnloadedStoryboard { get; set; }

        public MyBoxWin()
        {
            InitializeComponent();
        }

        private void Play(string storyboardName, Action completed)
        {
            Storyboard sb = String.IsNullOrEmpty(storyboardName) ? null : TryFindResource(storyboardName) as Storyboard;
            if (sb == null) {
                completed();
                return;
            }
            // The Completed handler goes on a copy, so handlers are not added to the resource
            // looked up by name each time Play runs.
            sb = sb.Clone();
            sb.Completed += (s, e) => completed();
            sb.Begin(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Play(OnLoadedStoryboard, () => appsList.Visibility = Visibility.Visible);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (unloadPlayed)
                return;
            e.Cancel = true;
            unloadPlayed = true;
            Play(OnUnloadedStoryboard, Close);
        }

        private void Caption_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
