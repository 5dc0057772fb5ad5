/*
 * Invokes an optional EventHandler with empty arguments; when it is null, nothing happens.
 */
using System;


namespace Reflector.EventSupport
{
    static class EventHelper
    {
        public static void Raise(object sender, EventHandler handler)
        {
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
        }		
    }
}
