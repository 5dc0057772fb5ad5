/*
 * Represents a lock statement: the locked expression, the block it guards, and the IL offset where
 * the lock is released. Equality requires both Expression and Body to be Equals. The hash adds
 * their two hash codes, so statements that are equal hash alike.
 */
using System;

namespace Reflector.CodeModel.Memory
{
    public class LockStatement : Statement, ILockStatement
    {
        private IExpression expression;
        private IBlockStatement body;

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            ILockStatement cs = obj as ILockStatement;
            if (cs != null)
            {
                if (!this.Expression.Equals(cs.Expression))
                    return false;
                if (!this.Body.Equals(cs.Body))
                    return false;
                return true;
            }
            else
                return false;
        }

        public override int GetHashCode()
        {
            return this.Expression.GetHashCode() + this.Body.GetHashCode();
        }

        public IBlockStatement Body
        {
            get { return this.body; }
            set { this.body = value; }
        }

        public IExpression Expression
        {
            get { return this.expression; }
            set { this.expression = value; }
        }

        public virtual int ReleaseIlOffset
        {
            get { return releaseIlOffset; }
            set { releaseIlOffset = value; }
        }
        /// <summary>
        /// Stays -1 until a release offset is assigned. The property is virtual, so subclasses can
        /// supply the value another way.
        /// </summary>
        private int releaseIlOffset = -1;

    }
}
