/*
 * Wraps an optional ILanguageWriterDelegate so that callers can report writer events without first
 * checking for null. Every member passes its call and arguments unchanged to the wrapped delegate
 * when one was given, and does nothing otherwise. The wrapped delegate is fixed at construction,
 * so a wrapper built with null stays a no-op for its whole life. No state is kept beyond that
 * reference and nothing is returned, so the order of the Start and End calls is whatever the
 * caller uses.
 */
namespace Reflector.Common
{
    using Reflector.CodeModel;
    
    internal class LanguageWriterDelegate : ILanguageWriterDelegate
    {
        /// <summary>
        /// Wrapped delegate, possibly null; it is readonly, so the null check in each method sees
        /// the same value for the wrapper's whole lifetime.
        /// </summary>
        private readonly ILanguageWriterDelegate inner;

        /// <summary>
        /// Accepts null, which yields a wrapper whose every call is silently dropped.
        /// </summary>
        public LanguageWriterDelegate(ILanguageWriterDelegate inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// The integer is not validated here; any value, negative ones included, reaches the
        /// wrapped delegate as given.
        /// </summary>
        public void AddConstituentExpressionStart(int value)
        {
            if (this.inner != null)
            {
                this.inner.AddConstituentExpressionStart(value);
            }
        }

        public void DefinitionEndEnd()
        {
            if (this.inner != null)
            {
                this.inner.DefinitionEndEnd();
            }
        }

        public void DefinitionEndStart()
        {
            if (this.inner != null)
            {
                this.inner.DefinitionEndStart();
            }
        }

        /// <summary>
        /// Start and End calls are forwarded independently; the wrapper keeps no nesting count, so
        /// an unmatched End is passed on just like a matched one.
        /// </summary>
        public void EndAnonymousMethod(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.EndAnonymousMethod(method);
            }
        }

        public void EndEvent(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.EndEvent(method);
            }
        }

        public void EndField(IFieldDeclaration field)
        {
            if (this.inner != null)
            {
                this.inner.EndField(field);
            }
        }

        public void EndInsideFault()
        {
            if (this.inner != null)
            {
                this.inner.EndInsideFault();
            }
        }

        public void EndMethod(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.EndMethod(method);
            }
        }

        public void EndProperty(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.EndProperty(method);
            }
        }

        public void EndType(ITypeDeclaration type)
        {
            if (this.inner != null)
            {
                this.inner.EndType(type);
            }
        }

        /// <summary>
        /// This offset and its Weak and End variants below are forwarded unchanged; what they mean
        /// is left to the wrapped delegate.
        /// </summary>
        public void IlOffset(int offset)
        {
            if (this.inner != null)
            {
                this.inner.IlOffset(offset);
            }
        }

        public void IlOffsetEnd(int offset)
        {
            if (this.inner != null)
            {
                this.inner.IlOffsetEnd(offset);
            }
        }

        public void IlOffsetWeak(int offset)
        {
            if (this.inner != null)
            {
                this.inner.IlOffsetWeak(offset);
            }
        }

        /// <summary>
        /// A null or empty alias is not filtered and reaches the wrapped delegate as is.
        /// </summary>
        public void LocalVariableAlias(int index, string alias)
        {
            if (this.inner != null)
            {
                this.inner.LocalVariableAlias(index, alias);
            }
        }

        public void StartAnonymousMethod(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.StartAnonymousMethod(method);
            }
        }

        public void StartEvent(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.StartEvent(method);
            }
        }

        public void StartField(IFieldDeclaration field)
        {
            if (this.inner != null)
            {
                this.inner.StartField(field);
            }
        }

        public void StartInsideFault()
        {
            if (this.inner != null)
            {
                this.inner.StartInsideFault();
            }
        }

        public void StartMethod(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.StartMethod(method);
            }
        }

        public void StartProperty(IMethodDeclaration method)
        {
            if (this.inner != null)
            {
                this.inner.StartProperty(method);
            }
        }

        /// <summary>
        /// As with the other members, a missing wrapped delegate makes this a no-op rather than an
        /// error.
        /// </summary>
        public void StartType(ITypeDeclaration type)
        {
            if (this.inner != null)
            {
                this.inner.StartType(type);
            }
        }
    }
}
