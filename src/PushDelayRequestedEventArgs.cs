/*
 * Event data carrying a requested delay, set once at construction and read-only afterwards.
 */
using System;

namespace Torlalor.UpdateManager.PushLib
{
    public class PushDelayRequestedEventArgs : System.EventArgs
    {
        public TimeSpan Delay { get; private set; }

        public PushDelayRequestedEventArgs(TimeSpan delay)
        {
            this.Delay = delay;
        }
    }
}
