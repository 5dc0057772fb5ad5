/*
 * Mutable, index-addressable list of expressions used for arguments, indices and blocks across the
 * code model.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IExpressionCollection : ICollection, IEnumerable
    {
        IExpression this[int index] { get; set; }

        void Add(IExpression value);
        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check whether each
        /// item is an IExpression.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IExpression value);
        int IndexOf(IExpression value);
        void Insert(int index, IExpression value);
        void Remove(IExpression value);
        void RemoveAt(int index);
    }
}
