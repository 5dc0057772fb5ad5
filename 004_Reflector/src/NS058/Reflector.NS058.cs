/*
 * An item that exposes a display caption and a separate identifier.
 */
namespace Reflector.NS058
{
    internal interface ICaptionedItem
    {
        string Caption { get; }

        string Identifier { get; }
    }
}
