/*
 * Describes one exception handling region in a method body. It holds integer offsets and lengths
 * for the try block and handler, a filter offset, a caught type and a handler kind.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IExceptionHandler
{
        IType CatchType { get; set; }

        int FilterOffset { get; set; }

        /// <summary>
        /// Each region is given as a start offset plus a length rather than as start and end
        /// offsets.
        /// </summary>
        int HandlerLength { get; set; }

        int HandlerOffset { get; set; }

        int TryLength { get; set; }

        int TryOffset { get; set; }

        ExceptionHandlerType Type { get; set; }
}
}
