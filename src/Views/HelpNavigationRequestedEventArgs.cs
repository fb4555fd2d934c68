/*
 * Event data carrying a help destination string, stored as given and never changed afterward.
 */
using System;

namespace WinOneShot.Views
{
    public sealed class HelpNavigationRequestedEventArgs : EventArgs
    {
        public HelpNavigationRequestedEventArgs(string destination)
        {
            Destination = destination;
        }

        public string Destination { get; }
    }
}
