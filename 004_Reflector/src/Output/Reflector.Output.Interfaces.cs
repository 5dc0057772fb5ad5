/*
 * An output writer with text, line and identifier writes, plus Clear, Flush, Finish and an output
 * check. It also has a delegate Invoke, and there is a one-method executable contract.
 */
using System;

namespace Reflector.Output
{
    internal interface IOutputWriter
    {
        void Clear();
        /// <summary>
        /// Invoke takes a delegate and an argument array, so writers can run a call on behalf of
        /// the caller.
        /// </summary>
        void Invoke(Delegate method, object[] args);
        void Flush();
        void Append(string text);
        void Finish();
        bool HasOutput();
        void Write(Reflector.Review.Data.CodeIdentifier identifier);
        void Write(string text);
        void WriteLine(string text);
    }

    internal interface IExecutable
    {
        void Execute();
    }
}
