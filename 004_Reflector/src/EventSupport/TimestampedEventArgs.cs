/*
 * Event arguments that record the local clock time at the moment they are constructed.
 */
using System;

namespace Reflector.EventSupport
{
    internal sealed class TimestampedEventArgs : EventArgs
    {
        private readonly DateTime timeStamp = DateTime.Now;

        public TimestampedEventArgs()
        {
        }
    }
}
