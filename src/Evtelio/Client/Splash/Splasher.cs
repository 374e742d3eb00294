/*
 * Holds one process-wide splash window: the caller assigns Splash, then calls ShowSplash and later
 * CloseSplash. Both calls do nothing while no window is assigned.
 */
using System;
using System.Windows;

namespace Evtelio.Client.Splash
{
    public static class Splasher
    {
        private static Window mSplash;

        public static Window Splash
        {
            get { return mSplash; }
            set { mSplash = value; }
        }

        public static void ShowSplash()
        {

            if (mSplash != null)
            {
                mSplash.Show();
            }
        }

        public static void CloseSplash()
        {
            if (mSplash != null)
            {
                mSplash.Close();
                // A closed window is disposed as well, but only if its type implements
                // IDisposable.
                if (mSplash is IDisposable)
                {
                    (mSplash as IDisposable).Dispose();
                }
            }
        }
    }
}
