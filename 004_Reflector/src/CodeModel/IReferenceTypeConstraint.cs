using System;

namespace Reflector.CodeModel
{
    /// <summary>
    /// Special generic constraint, held among a parameter's constraint types.
    /// </summary>
    public interface IReferenceTypeConstraint : IType, IComparable
    {
    }
}
