/*
 * Internal flag interface that marks whether a method is an iterator.
 */
namespace Reflector.CodeModel
{
    internal interface IMethodIsIterator
    {
        bool MethodIsIterator { get; set; }
    }
}
