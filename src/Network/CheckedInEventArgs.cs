/*
 * Carries the outcome of a check-in to OnCheckedIn handlers: whether it failed and, when it did,
 * the exception that ended it.
 */
using System;

namespace OpenSplash.Network
{
    public class CheckedInEventArgs : EventArgs
    {
        public bool HasError { get; private set; }
        public Exception Error { get; private set; }

        internal CheckedInEventArgs(bool hasError) : this(hasError, null) { }

        internal CheckedInEventArgs(bool hasError, Exception error)
        {
            this.HasError = hasError;
            this.Error = error;
        }
    }
}
