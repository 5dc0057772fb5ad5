/*
 * Filled only through setters, and this class checks nothing: it does not tie Code to the kind of
 * Value, which keeps whatever object the setter supplied.
 */
using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// One IL instruction: its offset, opcode value and operand.
    /// </summary>
    public class Instruction : IInstruction
    {
        private int offset;
        private int code;
        private object value;

        public int Code
        {
            get { return this.code; }
            set { this.code = value; }
        }

        public int Offset
        {
            get { return this.offset; }
            set { this.offset = value; }
        }

        public object Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
    }
}
