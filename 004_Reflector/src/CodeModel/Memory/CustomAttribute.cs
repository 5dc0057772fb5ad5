/*
 * Holds one attribute use: a constructor reference set by the caller, plus an argument list that
 * is created on demand.
 */
using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// An attribute application: the attribute constructor and its argument expressions.
    /// </summary>
    public class CustomAttribute : ICustomAttribute
    {
        private IMethodReference constructor;
        private IExpressionCollection arguments;

        public IExpressionCollection Arguments
        {
            get
            {
                // The list is created on first read, so Arguments never returns null; callers fill
                // it through this getter because there is no setter.
                if (this.arguments == null)
                {
                    this.arguments = new ExpressionCollection();
                }
                return this.arguments;
            }
        }

        public IMethodReference Constructor
        {
            get { return this.constructor; }
            set { this.constructor = value; }
        }
    }
}
