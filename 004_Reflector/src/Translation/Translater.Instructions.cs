/*
 * Supports turning a method's instruction array into translated code. A cursor finds instructions
 * by byte offset, a counter records which offsets are jumped to, and a linked node chain lets
 * short unconditional branches be rewired or dropped. InstructionProcessor keeps a cached index
 * (_instIndex) and a current offset (_Offset), and Find advances both; setting Offset discards the
 * cache, so the next lookup searches again. LabelCollection is filled in its constructor from
 * branch, switch and exception-handler offsets, then queried or decremented by label name.
 * InstructionNode chains are built with Parse, reshaped by ParseGoto or RemoveGoto, and flattened
 * back with ToArray.
 */
using System;
using System.Collections.Generic;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using System.Collections;
using System.Globalization;
using System.Xml.Linq;

namespace Reflector.Translation
{
    internal sealed partial class Translater
    {
        private sealed partial class InstructionProcessor
        {
            /// <summary>
            /// Returns the instruction at the given offset, or null if none matches. When moveNext
            /// is set, it also moves the cursor to the following instruction, or to EndOffset after
            /// the last one, so repeated calls walk the array in order.
            /// </summary>
            private IInstruction Find(int offset, bool moveNext)
            {
                int index = -1;
                // Fast path: the cached index is reused only if it points at an instruction with
                // exactly this offset. Both -1 and an index past the end (set after the last
                // instruction) skip it.
                if ((_instIndex != -1) && (_instIndex < _insts.Length) && (offset == _insts[_instIndex].Offset))
                {
                    index = _instIndex;
                }
                if (index == -1)
                {
                    // Binary search assumes _insts is ordered by offset. A negative result means
                    // no exact match.
                    index = Array.BinarySearch(_insts, offset, _comparer);
                }
                if (index < 0)
                {
                    // The linear fallback still finds the offset if the array is not ordered the
                    // way the binary search expects.
                    for (int i = 0; i < _insts.Length; i++)
                    {
                        if (_insts[i].Offset == offset)
                        {
                            index = i;
                            break;
                        }
                    }
                }
                // An unmatched offset of zero or below maps to the first instruction, so a cursor
                // at the method start still yields an instruction.
                if ((index < 0) && (offset <= 0))
                {
                    index = 0;
                }
                if (index >= 0)
                {
                    IInstruction inst = _insts[index];
                    if (moveNext)
                    {
                        // With 5 instructions, finding index 4 sets _instIndex to 5 and _Offset to
                        // EndOffset. Current() then looks up EndOffset and returns null unless
                        // some instruction has that offset or EndOffset is zero or below.
                        if (index == (_insts.Length - 1))
                        {
                            _instIndex = _insts.Length;
                            _Offset = this.EndOffset;
                        }
                        else
                        {
                            _instIndex = index + 1;
                            _Offset = _insts[_instIndex].Offset;
                        }
                    }
                    return inst;
                }
                return null;
            }

            /// <summary>
            /// Reads the instruction at the cursor without moving it.
            /// </summary>
            public IInstruction Current()
            {
                return this.Find(this._Offset, false);
            }

            public int EndOffset
            {
                get
                {
                    return this._EndOffset;
                }
            }

            public int Offset
            {
                get
                {
                    return this._Offset;
                }
                set
                {
                    // Clearing the cached index makes the next Find search for the new offset
                    // instead of first testing the old index.
                    this._instIndex = -1;
                    this._Offset = value;
                }
            }

            /// <summary>
            /// Mixed-type comparer for Array.BinarySearch: the first argument is an array element
            /// and the second is the int offset being searched for. The result orders by
            /// instruction offset.
            /// </summary>
            private class Comparer : IComparer
            {
                public int Compare(object p0, object p1)
                {
                    IInstruction inst = (IInstruction)p0;
                    int offset = (int)p1;
                    return inst.Offset.CompareTo(offset);
                }
            }
        }

        /// <summary>
        /// Counts, for each target offset, how many branches, switch cases and exception-handler
        /// boundaries refer to it. An offset counts as a label while its count is non-zero.
        /// Switch-case targets are also counted in a separate table.
        /// </summary>
        private sealed class LabelCollection
        {
            private IDictionary table = new Hashtable();
            private IDictionary switchTargets = new Hashtable();

            public LabelCollection(IInstruction[] p0, IExceptionHandler[] p1)
            {
                for (int i = 0; i < p0.Length; i++)
                {
                    IInstruction inst = p0[i];
                    // Branch instructions carry their target offset as an int in Value, while
                    // Switch carries an int[] of case targets. Each case adds one label reference
                    // and one switch-target mark.
                    ushort code = (ushort)inst.Code;
                    if (TranslateHelper.IsBranchOpcode(code))
                    {
                        int num3 = (int)inst.Value;
                        this.Add(num3);
                    }
                    if (code == Code.Switch)
                    {
                        int[] numArray = (int[])inst.Value;
                        for (int j = 0; j < numArray.Length; j++)
                        {
                            this.Add(numArray[j]);
                            this.AddSwitchTarget(numArray[j]);
                        }
                    }
                }
                // Each handler marks four offsets: the start and end of the protected block and
                // the start and end of the handler. For example, TryOffset 0x10 with TryLength
                // 0x20 adds 0x10 and 0x30.
                for (int k = 0; k < p1.Length; k++)
                {
                    IExceptionHandler handler = p1[k];
                    this.Add(handler.TryOffset);
                    this.Add(handler.TryOffset + handler.TryLength);
                    this.Add(handler.HandlerOffset);
                    this.Add(handler.HandlerOffset + handler.HandlerLength);
                }
            }

            /// <summary>
            /// Increments the reference count for an offset, starting from zero when the offset is
            /// new, so a duplicate target raises the count rather than being ignored.
            /// </summary>
            public void Add(int p0)
            {
                int num = 0;
                if (this.table.Contains(p0))
                {
                    num = (int)this.table[p0];
                }
                num++;
                this.table[p0] = num;
            }

            public bool Contains(int p0)
            {
                return (this[p0] != 0);
            }

            /// <summary>
            /// Label names are "Label_" followed by the offset in hexadecimal, so "Label_001A"
            /// tests offset 26. A remainder that is not hex throws FormatException.
            /// </summary>
            public bool Contains(string p0)
            {
                return this.Contains(int.Parse(p0.Replace("Label_", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }

            private void AddSwitchTarget(int p0)
            {
                int num = 0;
                if (this.switchTargets.Contains(p0))
                {
                    num = (int)this.switchTargets[p0];
                }
                num++;
                this.switchTargets[p0] = num;
            }

            /// <summary>
            /// True once any switch case has targeted the offset; the count itself is not
            /// consulted.
            /// </summary>
            public bool IsSwitchTarget(int p0)
            {
                return this.switchTargets.Contains(p0);
            }

            /// <summary>
            /// Drops one reference. The offset must already be in the table, because the unboxing
            /// cast needs a stored value. Once the count reaches zero, Contains reports false.
            /// </summary>
            public void Remove(int p0)
            {
                int num = (int)this.table[p0];
                num--;
                this.table[p0] = num;
            }

            public void Remove(string p0)
            {
                this.Remove(int.Parse(p0.Replace("Label_", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Returns the reference count, or 0 for an offset never added.
            /// </summary>
            public int this[int p0]
            {
                get
                {
                    if (this.table.Contains(p0))
                    {
                        return (int)this.table[p0];
                    }
                    return 0;
                }
            }
        }

        /// <summary>
        /// Node of a forward chain of instructions that also records its predecessors, so rewiring
        /// Next keeps each node's incoming links current.
        /// </summary>
        private class InstructionNode
        {
            private IInstruction _Inst;
            /// <summary>
            /// Nodes whose Next points at this node; the Next setter maintains it.
            /// </summary>
            private List<InstructionNode> _Privs;
            private InstructionNode _Next;

            public IInstruction Inst
            {
                get
                {
                    return _Inst;
                }
                set
                {
                    _Inst = value;
                }
            }

            public List<InstructionNode> Privs
            {
                get
                {
                    // Created on first access, so callers never see null.
                    return _Privs ?? (_Privs = new List<InstructionNode>());
                }
            }

            public InstructionNode Next
            {
                get
                {
                    return _Next;
                }
                set
                {
                    // Leaves the predecessor lists untouched when the successor does not change.
                    if (object.ReferenceEquals(_Next, value))
                        return;

                    // Unlinks this node from the old successor's predecessors before linking it to
                    // the new one. Through this setter, a node therefore sits only in its current
                    // successor's list.
                    if (_Next != null && _Next.Privs != null && _Next.Privs.Contains(this))
                        _Next.Privs.Remove(this);

                    if (value != null && !value.Privs.Contains(this))
                        value.Privs.Add(this);

                    _Next = value;
                }
            }

            public InstructionNode(IInstruction inst)
            {
                Inst = inst;
            }

            /// <summary>
            /// Builds a chain in the collection's enumeration order and returns its head. Null or
            /// empty input gives null, and every element must be an IInstruction or the foreach
            /// cast throws.
            /// </summary>
            public static InstructionNode Parse(System.Collections.ICollection collection)
            {
                if (collection == null || collection.Count < 1)
                    return null;

                InstructionNode node = null;
                InstructionNode current = null;
                foreach (IInstruction inst in collection)
                {
                    if (node == null)
                    {
                        node = new InstructionNode(inst);
                        current = node;
                    }
                    else
                    {
                        current = current.Next = new InstructionNode(inst);
                    }
                }
                return node;
            }

            /// <summary>
            /// Points each Br_S whose target offset is in the chain at its target node. Nodes left
            /// with no predecessors are then appended after the last visited node so they stay
            /// reachable. Offsets must be unique or Dictionary.Add throws. Both return paths give
            /// this head.
            /// </summary>
            public InstructionNode ParseGoto()
            {
                Dictionary<int, InstructionNode> dictionary = new Dictionary<int, InstructionNode>();
                for (InstructionNode node = this; node != null; node = node.Next)
                {
                    dictionary.Add(node.Inst.Offset, node);
                }

                List<InstructionNode> list = new List<InstructionNode>();
                List<InstructionNode> list3 = new List<InstructionNode>();
                InstructionNode node2 = null;
                foreach (InstructionNode node3 in dictionary.Values)
                {
                    // list holds nodes kept where they are; list3 collects orphaned nodes to
                    // re-attach at the end.
                    if (!list.Contains(node3))
                    {
                        list.Add(node3);
                    }
                    if (node3.Inst.Code == Code.Br_S)
                    {
                        int key = (int)node3.Inst.Value;
                        if (dictionary.ContainsKey(key))
                        {
                            // The old fall-through node is orphaned if the branch was its only
                            // predecessor. For example, in "br.s L2; nop; L2", the nop loses its
                            // only link and is queued.
                            InstructionNode node4 = node3.Next;
                            node3.Next = dictionary[key];
                            if (node4 != null && node4.Privs.Count < 1)
                            {
                                list3.Add(node4);
                                if (list.Contains(node4))
                                {
                                    list.Remove(node4);
                                }
                            }
                        }
                    }

                    // Any node other than the head that has no predecessors at this point cannot
                    // be reached from the head, so it is queued as well.
                    if (node3 != null && !object.ReferenceEquals(node3, this) && node3.Privs.Count < 1)
                    {
                        list3.Add(node3);
                        if (list.Contains(node3))
                        {
                            list.Remove(node3);
                        }
                    }
                    // node2 ends as the last node visited, which is the tail that orphans are
                    // appended to.
                    node2 = node3;
                }

                if (list3.Count > 0)
                {
                    // Walks each orphan's chain, appending nodes not yet kept and skipping those
                    // already kept, without cutting the orphan's own links. The result can
                    // therefore loop: "br.s L2; nop; L2" becomes br, L2, nop, then back to L2.
                    // ToArray stops at such repeats.
                    foreach (InstructionNode node5 in list3)
                    {
                        if (!list.Contains(node5))
                        {
                            node2.Next = node5;
                            for (InstructionNode node6 = node5; node6 != null; node6 = node6.Next)
                            {
                                if (!list.Contains(node6))
                                {
                                    list.Add(node6);
                                    node2 = node2.Next = node6;
                                }
                            }
                        }
                    }
                }

                if (list.Count != dictionary.Count)
                {
                    return this;
                }
                return this;
            }

            /// <summary>
            /// Splices out each Br_S node by pointing all its predecessors at the node after it. A
            /// Br_S head with no predecessors is dropped by moving the returned head forward. The
            /// branch target is not consulted.
            /// </summary>
            public InstructionNode RemoveGoto()
            {
                InstructionNode node = this;
                for (InstructionNode node2 = node; node2 != null; node2 = node2.Next)
                {
                    if (node2.Inst.Code == Code.Br_S)
                    {
                        if (node2.Privs.Count > 0)
                        {
                            // Iterates over a copy because each Next assignment removes that
                            // predecessor from node2.Privs.
                            foreach (InstructionNode node3 in node2.Privs.ToArray())
                            {
                                node3.Next = node2.Next;
                            }
                        }
                        else if (object.ReferenceEquals(node2, node))
                        {
                            node = node2.Next;
                        }
                    }
                }
                return node;
            }

            /// <summary>
            /// Flattens the chain from this node in link order and stops at the first node seen
            /// twice, so a chain closed into a loop still ends. An instruction held by two nodes is
            /// listed once.
            /// </summary>
            public IInstruction[] ToArray()
            {
                List<IInstruction> list = new List<IInstruction>();
                List<InstructionNode> list2 = new List<InstructionNode>();
                for (InstructionNode node = this; node != null; node = node.Next)
                {
                    if (list2.Contains(node))
                    {
                        break;
                    }
                    list2.Add(node);
                    if (!list.Contains(node.Inst))
                    {
                        list.Add(node.Inst);
                    }
                }
                return list.ToArray();
            }

            public override string ToString()
            {
                return this.Inst.ToString();
            }
        }
    }
}
