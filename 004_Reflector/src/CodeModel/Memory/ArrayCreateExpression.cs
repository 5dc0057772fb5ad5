/*
 * Models an array creation expression from its element type, its dimension expressions and an
 * optional initializer block. Dimensions is created empty on first read, so callers may add to it
 * without setting it up, and equality and ToString use the dimensions in order.
 */
namespace Reflector.CodeModel.Memory
{
	using System;
	using System.IO;
	using System.Globalization;

	public class ArrayCreateExpression : Expression, IArrayCreateExpression
	{
		#region IHasIlOffset Members

		/// <summary>
		/// With dimensions present, the result is the smallest non-negative dimension offset. For
		/// example, dimensions at 12 and 7 give 7. With only an initializer, its offset is used;
		/// with neither, the expression's own offset is used.
		/// </summary>
		public override int StartIlOffset
		{
			get
			{
				IExpression offsetProvider = this.initializer;
				int offset = -1;
				// The first dimension is always taken because offset starts at -1. A later
				// dimension replaces it only with a smaller non-negative offset, or whenever the
				// kept offset is still negative, so dimensions at -1 and 5 give 5.
				foreach ( IExpression dimension in this.Dimensions )
				{
					int dimensionOffset = dimension.StartIlOffset;
					if ( offsetProvider == null || offset < 0 || ( dimensionOffset >= 0 && dimensionOffset < offset ) )
					{
						offsetProvider = dimension;
						offset = dimensionOffset;
					}
				}
				if ( offsetProvider != null && offsetProvider == this.initializer ) return this.initializer.StartIlOffset;
				// Reached once any dimension exists; if every dimension offset is negative, this
				// returns that negative value instead of the base offset.
				if ( offsetProvider != null ) return offset;
				return base.StartIlOffset;
			}
		}

		#endregion
		#region IArrayCreateExpression Members

		public IExpressionCollection Dimensions
		{
			get
			{
				if ( this.dimensions == null )
				{
					this.dimensions = new ExpressionCollection();
				}
				return this.dimensions;
			}
		}

		public IBlockExpression Initializer
		{
			get { return this.initializer; }
			set { this.initializer = value; }
		}

		public IType Type
		{
			get { return this.type; }
			set { this.type = value; }
		}

		#endregion

		#region Object Overrides

		public override bool Equals( object obj )
		{
			if ( ( object) this == obj )
			{
				return true;
			}

			IArrayCreateExpression rhs = obj as IArrayCreateExpression;
			if ( rhs != null )
			{
				// Type is dereferenced here and in GetHashCode and ToString, so it must be set
				// before any of these is used.
				if ( !this.Type.Equals( rhs.Type ) )
				{
					return false;
				}
				if ( this.Initializer != null )
				{
					if ( !this.Initializer.Equals( rhs.Initializer ) )
					{
						return false;
					}
				}
				else if ( rhs.Initializer != null )
				{
					return false;
				}
				if ( this.Dimensions.Count != rhs.Dimensions.Count )
				{
					return false;
				}
				for ( int i = 0 ; i < this.Dimensions.Count ; i++ )
				{
					if ( !this.Dimensions[i].Equals( rhs.Dimensions[i] ) )
					{
						return false;
					}
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Hashing only the type keeps equal expressions on equal hash codes, since Equals requires
		/// equal types.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Type.GetHashCode();
		}

		public override string ToString()
		{
			using ( StringWriter sw = new StringWriter( CultureInfo.InvariantCulture ) )
			{
				// For a type written as int, dimensions 3 and 4 and no initializer, the result is
				// "new int[3, 4]".
				sw.Write( "new " );
				sw.Write( this.Type.ToString() );
				sw.Write( "[" );
				for ( int i = 0 ; i < this.Dimensions.Count ; i++ )
				{
					if ( i != 0 )
					{
						sw.Write( ", " );
					}
					sw.Write( this.Dimensions[i].ToString() );
				}
				sw.Write( "]" );
				if ( this.Initializer != null )
				{
					sw.Write( " " );
					sw.Write( this.Initializer.ToString() );
				}

				return sw.ToString();
			}
		}

		#endregion
		#region Class Variables

		private IType type;
		private IBlockExpression initializer;
		private IExpressionCollection dimensions;

		#endregion
	}
}
