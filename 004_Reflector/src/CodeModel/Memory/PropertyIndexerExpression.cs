/*
 * Models an indexed property access: a property reference as Target plus an ordered list of index
 * expressions. Equality requires equal targets and pairwise equal indices in the same order, while
 * the hash uses only the target. ToString writes the property reference's own Target followed by
 * the bracketed, comma-separated indices. StartIlOffset reports the smallest non-negative IL
 * offset among the base value, the target and the indices.
 */
using System;
using System.IO;
using System.Globalization;

namespace Reflector.CodeModel.Memory
{
	public class PropertyIndexerExpression : Expression, IPropertyIndexerExpression
	{
		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}

			IPropertyIndexerExpression target = obj as IPropertyIndexerExpression;
			if (target != null)
			{
				if (!this.Target.Equals(target.Target))
				{
					return false;
				}
			
                // Counts are compared first so that the pairwise loop never indexes past the
                // shorter list.
                if (this.Indices.Count != target.Indices.Count)
				{
					return false;
				}

                for (int index = 0; index < this.Indices.Count; index++)
				{
                    if (!this.Indices[index].Equals(target.Indices[index]))
					{
						return false;
					}
				}

                return true;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return this.Target.GetHashCode();
		}

		public override string ToString()
		{
			using(StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.Write(this.Target.Target.ToString());
                writer.Write("[");
                for (int index = 0; index < this.Indices.Count; index++) 
                { 
                    if (index != 0) 
                    { 
                        writer.Write(", "); 
                    } 
                    writer.Write(this.Indices[index]); 
                } 
                writer.Write("]");
				return writer.ToString();
			}
		}

        private IPropertyReferenceExpression property;
        private IExpressionCollection indices;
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
                int result = base.StartIlOffset;
                int test = this.property.StartIlOffset;
                // A negative offset means none is known. A candidate replaces the result when the
                // result is still unknown, or when the candidate is non-negative and smaller. For
                // example, base -1, property 12 and one index at 8 give 8.
                if (result < 0 || 0 <= test && test < result)
                {
                    result = test;
                }

                // Reading the field rather than Indices avoids creating an empty collection just
                // to scan it.
                if (this.indices != null)
                {
                    foreach (IExpression search in this.indices)
                    {
                        test = search.StartIlOffset;
                        if (result < 0 || 0 <= test && test < result)
                        {
                            result = test;
                        }
                    }
                }

                return result;
            }
        }

        public IPropertyReferenceExpression Target
        {
            get { return this.property; }
            set
            {
                if (this.property != value)
                {
                    this.property = value;
                }
            }
        }
    }
}
