/*
 * Wraps a TeldenexState in EventArgs so event handlers receive the state given to the constructor.
 */
using System;

namespace FenriRix
{
    public class TeldenexChangedEventArgs : EventArgs
    {
        public TeldenexChangedEventArgs(TeldenexState ws)
        {
            TeldenexState = ws;
        }

        public TeldenexState TeldenexState;
    }
}
