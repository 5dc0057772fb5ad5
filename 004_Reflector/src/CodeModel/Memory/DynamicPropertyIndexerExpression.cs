/*
 * Models an indexer call on a dynamic property reference, keeping the target, an ordered list of
 * index expressions and any offsets recorded through IElidedOffsetInfo. Equality compares the
 * target and then every index pairwise in order, while the hash uses only the target, which equal
 * instances share. The start offset is the smallest non-negative one among the base value and the
 * indices. ToString prints the target's own target followed by the indices in brackets, for
 * example "obj[a, b]".
 */
namespace Reflector.CodeModel.Memory
{
    using Reflector.CodeModel;
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;

    public class DynamicPropertyIndexerExpression : Expression, IDynamicPropertyIndexerExpression, IElidedOffsetInfo, IExpression, IHasIlOffset
    {
        private IDynamicPropertyReferenceExpression target;
        private IExpressionCollection indices;
        private ArrayList elidedOffsets;

        /// <summary>
        /// The list is created on first use, so instances that never record an offset carry none;
        /// duplicates and order are kept.
        /// </summary>
        public void AddElidedOffset(int offset)
        {
            if (this.elidedOffsets == null)
            {
                this.elidedOffsets = new ArrayList();
            }
            this.elidedOffsets.Add(offset);
        }

        /// <summary>
        /// A null source is ignored, and its offsets are appended after any already held.
        /// </summary>
        public void CopyElidedOffsets(IElidedOffsetInfo from)
        {
            if (from != null)
            {
                foreach (int num in from.GetElidedOffsets())
                {
                    this.AddElidedOffset(num);
                }
            }
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            IDynamicPropertyIndexerExpression expression = obj as IDynamicPropertyIndexerExpression;
            if (expression == null)
            {
                return false;
            }
            if (!this.Target.Equals(expression.Target))
            {
                return false;
            }
            // Reading Indices creates an empty collection when none exists, so an instance without
            // indices compares as having zero of them.
            if (this.Indices.Count != expression.Indices.Count)
            {
                return false;
            }
            for (int i = 0; i < this.Indices.Count; i++)
            {
                if (!this.Indices[i].Equals(expression.Indices[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a new array on each call, empty rather than null when nothing was added.
        /// </summary>
        public int[] GetElidedOffsets()
        {
            if (this.elidedOffsets == null)
            {
                return new int[0];
            }
            return (int[]) this.elidedOffsets.ToArray(typeof(int));
        }

        public override int GetHashCode() =>
            this.Target.GetHashCode();

        public override string ToString()
        {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                writer.Write(this.Target.Target.ToString());
                writer.Write("[");
                for (int i = 0; i < this.Indices.Count; i++)
                {
                    if (i != 0)
                    {
                        writer.Write(", ");
                    }
                    // Write(object) writes each index through its ToString.
                    writer.Write(this.Indices[i]);
                }
                writer.Write("]");
                return writer.ToString();
            }
        }

        public IExpressionCollection Indices
        {
            get
            {
                if (this.indices == null)
                {
                    this.indices = new ExpressionCollection();
                }
                return this.indices;
            }
        }

        public override int StartIlOffset
        {
            get
            {
                // Example: base -1 with indices at 8 then 5 gives 8, then 5. An index at -1 never
                // replaces a known offset.
                int startIlOffset = base.StartIlOffset;
                // Reads the field, not the property, so asking for the offset does not allocate an
                // empty collection.
                if (this.indices != null)
                {
                    foreach (IExpression expression in this.indices)
                    {
                        int num2 = expression.StartIlOffset;
                        if ((startIlOffset < 0) || ((num2 >= 0) && (num2 < startIlOffset)))
                        {
                            startIlOffset = num2;
                        }
                    }
                }
                return startIlOffset;
            }
        }

        public IDynamicPropertyReferenceExpression Target
        {
            get => 
                this.target;
            set
            {
                if (this.target != value)
                {
                    this.target = value;
                }
            }
        }
    }
}
