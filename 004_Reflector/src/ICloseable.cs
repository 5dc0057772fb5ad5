/*
 * Anything that raises a Closed event.
 */
using System;

namespace Reflector
{
    public interface ICloseable
    {
        event EventHandler Closed;
    }
}
