/*
 * Holds one custom attribute as its constructor reference plus an argument list that is decoded
 * lazily from metadata. The three constructors store either ready expressions, a blob heap offset,
 * or known leading expressions plus a byte snippet holding the rest, and the `Arguments` getter
 * turns whichever form is present into `exprCol` the first time it is read. Decoding goes through
 * the `ReadExpression` overloads, which dispatch on the parameter type: System primitives, String,
 * Object and Type by name, arrays by a length prefix, and enums by an underlying integer width
 * taken from a hard-coded table or from the enum's value field.
 */
namespace Reflector.Metadata {
	using Reflector.CodeModel;
	using Reflector.CodeModel.Assembly;
	using Reflector.CodeModel.Memory;

	/// <summary>
	/// Represents a custom attribute
	/// </summary>
	internal class CustomAttributeValue : ICustomAttribute {
		/// <summary>
		/// Initializes a new instance of Reflector.Metadata.CustomAttributeValue
		/// </summary>
		public CustomAttributeValue( IMethodReference ctor, IExpression [] exprs ) {
			// A null constructor is rejected at once because `ToString`, named-argument decoding
			// and the `Arguments` getter all dereference it.
			if ( ctor == null ) {
				throw new System.NullReferenceException( );
			}
			// With no module, `bytes` stays null, so `Arguments` never decodes and only returns
			// `exprs`.
			owner = null;
			ctorRef = ctor;			        
			bytes = null;         		
			exprCol = exprs;
		}

		/// <summary>
		/// Initializes a new instance of Reflector.Metadata.CustomAttributeValue
		/// </summary>
		/// <param name="context">The MetadataModule instance</param>
		/// <param name="ctor">IMethodReference instance</param>
		/// <param name="offset">The position of the attribute value in the blob heap</param>
		public CustomAttributeValue( MetadataModule context, IMethodReference ctor, int offset ) {
			if ( ctor == null ) {
				throw new System.NullReferenceException( );
			}
			owner = context;
			ctorRef = ctor;			        
			// Boxing the offset as an int is what tells `Arguments` to decode from the module's
			// blob heap rather than from a byte array.
			bytes = offset;
         exprCol = null;
		}

		/// <summary>
		/// Initializes a new instance of Reflector.Metadata.CustomAttributeValue
		/// </summary>
		/// <param name="context">The MetadataModule instance</param>
		/// <param name="ctor">IMethodReference instance</param>
		/// <param name="exprs">The arguments that are already known</param>
		/// <param name="snippet">The bytes holding the remaining arguments</param>
		public CustomAttributeValue( MetadataModule context, IMethodReference ctor, IExpression [] exprs, byte [  ] snippet ) {
			if ( ctor == null ) {
				throw new System.NullReferenceException( );
			}
			owner = context;
			ctorRef = ctor;			        
			// `exprs` must be non-null and no longer than the constructor's parameter count, since
			// `Arguments` copies it into an array of that size and then reads the remaining
			// parameters from this snippet.
			bytes = snippet;         		
			exprCol = exprs;
		}

		/// <summary>
		/// Reads a named field or property argument from the blob.
		/// </summary>
		private IExpression ReadExpression( BlobReader reader ) {
			// The leading byte says what kind of named argument follows, and the type signature is
			// read before the switch because it precedes the name for both fields and properties.
			byte etype = reader.ReadByte( );
		
			IType type = owner.ReadTypeSignature( reader, null, null );
		
			switch ( etype )	{
				// A 0x53 tag is decoded as a field: its name comes from a compressed length and
				// string, and its value is read with the signature type.
				case 0x53: {
					IFieldReference field = new CodeModel.Memory.FieldReference( );

					field.DeclaringType = Constructor.DeclaringType;
					field.FieldType = type;
					field.Name = reader.ReadString( reader.ReadCompressedInt( ) );

					MemberInitializerExpression minitializer = new MemberInitializerExpression( );

					minitializer.Member = field;
					minitializer.Value = ReadExpression( reader, type );

					return minitializer;
				}
				// A 0x54 tag is decoded the same way as a 0x53 tag, but builds a property
				// reference.
				case 0x54: {
					IPropertyReference property = new CodeModel.Memory.PropertyReference( );

					property.DeclaringType = Constructor.DeclaringType;
					property.PropertyType = type;
					property.Name = reader.ReadString( reader.ReadCompressedInt( ) );

					MemberInitializerExpression minitializer = new MemberInitializerExpression( );

					minitializer.Member = property;
					minitializer.Value = ReadExpression( reader, type );
					minitializer.IlOffset = -2;

					return minitializer;
				}
			}

			// For any other tag, the bytes after the type signature are read as a plain value of
			// that type.
			return ReadExpression( reader, type );			
		}

		/// <summary>
		/// Reads a value of the specified type from the blob.
		/// </summary>
		private IExpression ReadExpression( BlobReader reader, IType type ) {
			// Required and optional modifiers are peeled off first, so that a modified type is
			// decoded as its underlying type.
			ITypeReference typeRef = StripModifiers( type ) as ITypeReference;
		
			if ( typeRef != null ) {		
				// A null result means the type is not one of the System types handled by name, so
				// the value is treated as an enum.
				IExpression expr = ReadExpression( reader, typeRef.Namespace, typeRef.Name );
			
				if ( expr != null ) {
					return expr;
				}
				
				// `ResolveElementType` gives a fixed width for enums listed in its table and
				// `Enumeration` for all others.
				ElementType etype = ResolveElementType( typeRef );
				
				if ( etype == ElementType.Enumeration ) {
					// For an enum that is not in the table, the declaration is resolved and the
					// value is read as the type of its value field; for example, an enum backed by
					// Int16 reads two bytes.
					IType bounded = GetBasedType( typeRef );

					if ( bounded != null ) {
						return ReadExpression( reader, bounded );
					}

					// If the enum cannot be resolved, four bytes are read as an Int32.
					etype = ElementType.Int32;
				}

				return ReadExpression( reader, etype );
			}

			IArrayType arrayType = type as IArrayType;

			// Apart from type references, only array types can be decoded here.
			if ( arrayType == null ) {
				throw new System.NotSupportedException( );
			}

			// A length of -1 gives an array creation with no dimension and an empty initializer.
			// Any other negative length throws `IndexOutOfRangeException`, which `Arguments` turns
			// into a "?" snippet.
			int length = reader.ReadInt32( );

			IArrayCreateExpression arrayCreate = new ArrayCreateExpression( );

			arrayCreate.Type = arrayType.ElementType;
			arrayCreate.Initializer = new BlockExpression( );
		
			if ( length != -1 ) {
				if ( length < 0 ) {
					throw new System.IndexOutOfRangeException( );
				}

				// For example, a length of 2 for an Int32 array adds a dimension literal of 2 and
				// then reads two 4-byte elements.
				arrayCreate.Dimensions.Add( CreateLiteralExpression( length ) );

				System.Collections.Generic.List<IExpression> exprs = new System.Collections.Generic.List<IExpression>( );

				for ( int index = 0; index < length; index++ ) {
					exprs.Add( ReadExpression( reader, arrayType.ElementType ) );
				}

				arrayCreate.Initializer.Expressions.AddRange( exprs.ToArray( ) );
			}
			
			return arrayCreate;
		}

		/// <summary>
		/// Reads a value of a System primitive type, String, Object or Type from the blob; returns null for any other type.
		/// </summary>
		private IExpression ReadExpression( BlobReader reader, string namesp, string name ) {
			if ( namesp == "System" ) {
				switch ( name ) {
					case "String":         {
						// The compressed value is used as the string length; a negative value
						// yields a null literal, and nothing more is read.
						int location = reader.ReadCompressedInt( );
					
						if ( location >= 0 ) {
							return CreateLiteralExpression( reader.ReadString( location ) );
						} else {
							return CreateLiteralExpression( null );
						}
					}
					case "Boolean":       return CreateLiteralExpression( reader.ReadBoolean( ) );
					case "Char":          return CreateLiteralExpression( reader.ReadChar( ) );
					case "Byte":          return CreateLiteralExpression( reader.ReadByte( ) );
					case "SByte":         return CreateLiteralExpression( reader.ReadSByte( ) );
					case "Int16":         return CreateLiteralExpression( reader.ReadInt16( ) );
					case "UInt16":        return CreateLiteralExpression( reader.ReadUInt16( ) );
					case "Int32":         return CreateLiteralExpression( reader.ReadInt32( ) );
					case "UInt32":        return CreateLiteralExpression( reader.ReadUInt32( ) );
					case "Int64":         return CreateLiteralExpression( reader.ReadInt64( ) );
					case "UInt64":        return CreateLiteralExpression( reader.ReadUInt64( ) );
					case "Single":        return CreateLiteralExpression( reader.ReadSingle( ) );
					case "Double":        return CreateLiteralExpression( reader.ReadDouble( ) );
					// A boxed Object argument carries its own type signature ahead of the value,
					// so the value is read with that type through a recursive call.
					case "Object":        return ReadExpression( reader, owner.ReadTypeSignature( reader, null, null ) );
				
					// A Type argument is stored as a type name. When no type results from it, the
					// argument becomes a null literal cast to System.Type.
					case "Type":          {
						IType type = owner.ReadTypeName( reader );
					
						if ( type != null ) {						
							TypeOfExpression typeOf = new TypeOfExpression( );
						
							typeOf.Type = type;
						
							return typeOf;
						} else {
							CastExpression cast = new CastExpression( );
						
							cast.TargetType = owner.FindCoreType( "System", "Type" );
							cast.Expression = CreateLiteralExpression( null );

							return cast;
						}
					}
				}
			}

			// Returning null lets the caller fall back to enum handling.
			return null;
		}

		/// <summary>
		/// Reads an enumeration value with the specified underlying element type.
		/// </summary>
		private IExpression ReadExpression( BlobReader reader, ElementType etype ) {
			// Only integral widths are accepted; Boolean, Char, floating-point types and
			// `Enumeration` reach the default branch and throw.
			switch ( etype ) {	
				case ElementType.SByte:
					return CreateLiteralExpression( reader.ReadSByte( ) );
				case ElementType.Byte:
					return CreateLiteralExpression( reader.ReadByte( ) );
				case ElementType.Int16:
					return CreateLiteralExpression( reader.ReadInt16( ) );
				case ElementType.UInt16:
					return CreateLiteralExpression( reader.ReadUInt16( ) );
				case ElementType.UInt32:
					return CreateLiteralExpression( reader.ReadUInt32( ) );
				case ElementType.Int64:
					return CreateLiteralExpression( reader.ReadInt64( ) );
				case ElementType.UInt64:
					return CreateLiteralExpression( reader.ReadUInt64( ) );
				case ElementType.Int32:
					return CreateLiteralExpression( reader.ReadInt32( ) );
				
				default:
					throw new System.NotSupportedException( string.Format( "Unknown enumeration element type '{0}'.", etype.ToString( ) ) );
			}
		}

		/// <summary>
		/// Creates a literal expression.
		/// </summary>
		private static ILiteralExpression CreateLiteralExpression( object value ) {
			// Every literal built here has `IlOffset` set to -2.
			ILiteralExpression literal = new LiteralExpression( );
		
			literal.Value = value;
			literal.IlOffset = -2;

			return literal;
		}

		#region Element Type

		/// <summary>
		/// Gets the element type for the specified type reference.
		/// </summary>		
		internal static ElementType ResolveElementType( ITypeReference typeRef ) {
			// Picks an enum's underlying width by the name of its owner and the enum's full name,
			// so the value can be read without resolving the enum.
			IAssemblyReference assembly = typeRef.Owner as IAssemblyReference;
		
			// The core library is recognised either by an assembly reference named mscorlib or
			// sscorlib, or by a module reference named CommonLanguageRuntimeLibrary. Core-library
			// enums that are not listed here default to Int32; for example,
			// System.Globalization.CalendarId reads two bytes as UInt16.
			if ( assembly != null && ( assembly.Name == "mscorlib" || assembly.Name == "sscorlib" ) || typeRef.Owner is IModuleReference && ( ( IModuleReference ) typeRef.Owner ).Name == "CommonLanguageRuntimeLibrary" ) {
				switch ( typeRef.Namespace + "." + typeRef.Name ) {
					case "System.Reflection.CorCallingConvention":
						return ElementType.Byte;
					
					case "System.Reflection.CorElementType":
					case "System.Reflection.MdSigCallingConvention":
						return ElementType.Byte;
							
					case "System.Security.AccessControl.AceType":
					case "System.Security.AccessControl.AceFlags":
						return ElementType.Byte;
							
					case "System.Security.SecurityRuleSet":
						return ElementType.Byte;
						
					case "System.Globalization.CalendarId":
						return ElementType.UInt16;
					
					case "System.Runtime.InteropServices.TYPEFLAGS":
					case "System.Runtime.InteropServices.IDLFLAG":
					case "System.Runtime.InteropServices.PARAMFLAG":
					case "System.Runtime.InteropServices.FUNCFLAGS":
					case "System.Runtime.InteropServices.VARFLAGS":
					case "System.Runtime.InteropServices.LIBFLAGS":
						
					case "System.Runtime.InteropServices.ComTypes.TYPEFLAGS":
					case "System.Runtime.InteropServices.ComTypes.IDLFLAG":
					case "System.Runtime.InteropServices.ComTypes.PARAMFLAG":
					case "System.Runtime.InteropServices.ComTypes.FUNCFLAGS":
					case "System.Runtime.InteropServices.ComTypes.VARFLAGS":
					case "System.Runtime.InteropServices.ComTypes.LIBFLAGS":
						return ElementType.Int16;

					case "System.Security.Principal.IdentifierAuthority":
						return ElementType.Int64;

					default:
						return ElementType.Int32;
				}
			} else if ( assembly != null ) {
				// Each of these assemblies has its own exceptions and an Int32 default. Assemblies
				// that are not listed fall through to the enclosing-type check.
				switch ( assembly.Name ) {
					case "System": {
						switch ( typeRef.Namespace + "." + typeRef.Name ) {
							case "System.Net.HttpBehaviour":
							case "System.Net.FtpLoginState":
							case "System.Net.Mail.MBDataType":
							case "System.Net.Mail.MBUserType":
								return ElementType.Byte;
								
							case "System.Net.WebHeaderCollectionType":
								return ElementType.UInt16;
							
							case "System.Net.Sockets.IOControlCode":
								return ElementType.Int64;
							
							case "System.Net.Mail.MBKeyAccess":
								return ElementType.UInt32;								
								
							default:
								return ElementType.Int32;
						}
					}
					
					case "System.Core":
						switch ( typeRef.Namespace + "." + typeRef.Name ) {						
							case "System.AddIn.MiniReflection.MetadataReader.CorElementType":
							case "System.AddIn.MiniReflection.MetadataReader.MdSigCallingConvention":
								return ElementType.Byte;

							default:
								return ElementType.Int32;
						}

					case "System.IdentityModel":
						switch ( typeRef.Namespace + "." + typeRef.Name ) {
							case "System.IdentityModel.TokenInformationClass":
								return ElementType.UInt32;

							default:
								return ElementType.Int32;
						}
					
					case "System.IdentityModel.Selectors":
						switch ( typeRef.Namespace + "." + typeRef.Name ) {						
							case "Microsoft.InfoCards.Diagnostics.InfoCardEventCategory":
								return ElementType.Int16;
							
							default:
								return ElementType.Int32;
						}
						
					case "System.Runtime.Serialization":
						switch ( typeRef.Namespace + "." + typeRef.Name ) {						
							case "System.Runtime.Serialization.CollectionKind":
							case "System.Runtime.Serialization.SerializationPermissions":
								return ElementType.Byte;

							default:
								return ElementType.Int32;
						}
											
					case "System.Xml":
						switch ( typeRef.Namespace + "." + typeRef.Name ) {
							case "System.Xml.ElementProperties":
							case "System.Xml.AttributeProperties":
								return ElementType.UInt32;

							default:
								return ElementType.Int32;
						}
					
					case "System.Configuration":
					case "System.Data":					
					case "System.Design":
					case "System.Drawing":					
					case "System.EnterpriseServices":					
					case "System.Printing":					
					case "System.Runtime.Remoting":					
					case "System.ServiceProcess":					
					case "System.Transactions":					
					case "System.Web":					
					case "System.Web.RegularExpressions":					
					case "System.Web.Services":					
					case "System.Windows.Forms":					
					case "Microsoft.Build.Utilities":					
					case "Microsoft.Build.Framework":					
					case "UIAutomationProvider":					
					case "UIAutomationTypes":					
						return ElementType.Int32;
				}
			}
			
			// A nested type's owner is a type reference, not an assembly, so both branches above
			// are skipped and the result for its enclosing type is used instead.
			ITypeReference parent = typeRef.Owner as ITypeReference;

			if ( parent != null ) {
				return ResolveElementType( parent );
			}

			// `Enumeration` tells the caller that the width is unknown and that the declaration
			// must be resolved.
			return ElementType.Enumeration;
		}

		/// <summary>
		/// Removes required and optional modifiers from the specified type.
		/// </summary>
		private static IType StripModifiers( IType type ) {
			// Recursion handles stacked modifiers, such as a required modifier wrapping an
			// optional one.
			IRequiredModifier required = type as IRequiredModifier;

			if ( required != null ) {
				return StripModifiers( required.ElementType );
			}

			IOptionalModifier optional = type as IOptionalModifier;

			if ( optional != null ) {
				return StripModifiers( optional.ElementType );
			}

			return type;
		}

		/// <summary>
		/// Gets the underlaying type for the specified enumeration type.
		/// </summary>
		private static IType GetBasedType( IType type ) {
			// Returns null unless the reference resolves to a declaration whose base type is
			// System.Enum.
			ITypeReference typeRef = type as ITypeReference;

			if ( typeRef != null ) {
				ITypeDeclaration typeDecl = typeRef.Resolve( );

				if ( typeDecl != null ) {
					ITypeReference baseType = typeDecl.BaseType;

					if ( baseType.Namespace == "System" && baseType.Name == "Enum" ) {
						IFieldDeclarationCollection fields = typeDecl.Fields;
					
						for ( int index = 0; index < fields.Count; index++ ) {
							// The value field is taken to be the field marked both special-name
							// and runtime-special-name whose type is not the enum itself; its type
							// is the underlying integer type.
							if ( fields [ index ].SpecialName && fields [ index ].RuntimeSpecialName ) {
								if ( !fields [ index ].FieldType.Equals( typeDecl ) ) {
									return fields [ index ].FieldType;
								}
							}
						}
					}
				}
			}

			return null;
		}

		#endregion Element Type

		/// <summary>
		/// Returns the fully qualified type name of this instance.
		/// </summary>
		/// <returns>A System.String containing the fully qualified type name.</returns>		
		public override string ToString( ) {
			// Shows the constructor's declaring type in brackets, for example
			// "[ObsoleteAttribute]".
			return "["+Constructor.DeclaringType.ToString( )+"]";
		}

		/// <summary>
		/// Gets the arguments used to initialized the constructor.
		/// </summary>
		public IExpressionCollection Arguments {
			get {
				// `bytes` is non-null only until the first successful decode; it is then cleared,
				// so later reads reuse `exprCol`.
				if ( bytes != null ) {
					if ( bytes is int ) {
						int index = ( int ) bytes;
						// `end` records where this blob stops in the buffer, because the reader's
						// position does not start at zero.
						BlobReader reader = owner.AcquireBuffer( index );
						int end = reader.Position + reader.Length;
						IExpression [] args = null, fargs = null;

						try {
							// A blob shorter than two bytes gives an empty argument list.
							// Otherwise the first UInt16 must equal 1, and any other value throws
							// `InvalidOperationException`, which is not caught here.
							if ( reader.Length >= 2 ) {
								if ( reader.ReadUInt16( ) != 1 ) {
									throw new System.InvalidOperationException( );
								}

								IParameterDeclarationCollection pdeclCol = ctorRef.Parameters;

								// Fixed arguments are read in order, one for each constructor
								// parameter, each using that parameter's type.
								if ( pdeclCol.Count > 0 ) {
									args = new IExpression [ pdeclCol.Count ];

									for ( int i = 0; i < args.Length; i++ ) {
										args [ i ] = ReadExpression( reader, pdeclCol [ i ].ParameterType );
									}
								}

								// Named arguments are present only if at least two bytes remain
								// for their UInt16 count.
								if ( reader.Position + 1 < end ) {
									fargs = new IExpression [ reader.ReadUInt16( ) ];

									for ( int i = 0; i < fargs.Length; i++ ) {
										fargs [ i ] = ReadExpression( reader );
									}
								}
							}
						} catch ( System.IndexOutOfRangeException ) {
							ISnippetExpression snippet = new SnippetExpression( );

							snippet.Value = "?";              
							args = new IExpression [ ] { snippet };
							fargs = null;
						}

						int argCount = ( args == null ) ? 0 : args.Length;
						int fargCount = ( fargs == null ) ? 0 : fargs.Length;
						
						// The fixed arguments come first and the named ones after; for example, 2
						// fixed plus 1 named gives three entries, with the named one at index 2.
						exprCol = new IExpression [ argCount + fargCount ];

						if ( args != null ) {
							args.CopyTo( exprCol, 0 );
						}

						if ( fargs != null ) {
							fargs.CopyTo( exprCol, argCount );
						}

						// The buffer is handed back to the module before `bytes` is cleared, so it
						// is released only once.
						owner.ReleaseBuffer( reader );
						bytes = null;
					}
					
					if ( bytes is byte [] ) {
						byte [ ] buffer = ( byte [ ] ) bytes;
						BlobReader reader = new BlobReader( buffer );
						IParameterDeclarationCollection pdeclCol = ctorRef.Parameters;
						// The array is sized to the parameter count and starts with the known
						// expressions; only the parameters after them are read from the snippet.
						// For example, with 3 parameters and 1 known expression, parameters 1 and
						// 2 are decoded.
						IExpression [ ] args = new IExpression [ pdeclCol.Count ];
								
						exprCol.CopyTo( args, 0 );
					
						IExpression [ ] fargs = null;

						try {
							for ( int i = exprCol.Length; i < args.Length; i++ ) {
								args [ i ] = ReadExpression( reader, pdeclCol [ i ].ParameterType );
							}

							// In a snippet the named-argument count is a compressed integer, not
							// the UInt16 used for blobs, and a negative count is treated like
							// truncation.
							if ( reader.Position + 1 < reader.Length ) {
								int namedCount = reader.ReadCompressedInt( );

								if ( namedCount < 0 ) {
									throw new System.IndexOutOfRangeException( );
								}

								System.Collections.Generic.List<IExpression> named = new System.Collections.Generic.List<IExpression>( );

								for ( int i = 0; i < namedCount; i++ ) {
									named.Add( ReadExpression( reader ) );
								}

								fargs = named.ToArray( );
							}
						} catch ( System.IndexOutOfRangeException ) {
							ISnippetExpression snippet = new SnippetExpression( );

							snippet.Value = "?";              
							args = new IExpression [ ] { snippet };
							fargs = null;
						}

						int argCount = ( args == null ) ? 0 : args.Length;
						int fargCount = ( fargs == null ) ? 0 : fargs.Length;

						exprCol = new IExpression [ argCount + fargCount ];

						if ( args != null ) {
							args.CopyTo( exprCol, 0 );
						}

						if ( fargs != null ) {
							fargs.CopyTo( exprCol, argCount );
						}

						bytes = null;
					}
				}

				// A new collection is built on every call, so changes to the returned collection
				// do not affect the stored arguments.
				IExpressionCollection temp = new ExpressionCollection( );

				if ( exprCol != null ) {
					temp.AddRange( exprCol );
				}

				return temp;
			}
		}

		/// <summary>
		/// Gets the method reference that represents the ctor; setting it is not supported.
		/// </summary>
		public IMethodReference Constructor {
			get {
				return ctorRef;
			}

			// The constructor is fixed when the object is created, so assigning it always throws.
			set {
				throw new System.NotSupportedException( );
			}
		}

		/// <summary>
		/// The module is null when the instance was created from ready expressions only.
		/// </summary>
		private MetadataModule owner;
		private IMethodReference ctorRef;		
		private IExpression [] exprCol;
		/// <summary>
		/// Holds an int blob offset, a byte array snippet, or null once the arguments have been
		/// decoded or when there is nothing to decode.
		/// </summary>
		private object bytes;
	}
}
