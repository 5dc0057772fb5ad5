/*
 * Wraps a method body that is null, a raw byte array of IL, or a MethodBodyData, and decodes it on
 * demand. Nothing is cached: every property read builds a fresh result from m_Body. Instructions
 * walks the IL through ReadInstruction. ExceptionHandlers parses the extra data sections after the
 * code. LocalVariables reads the local signature through a borrowed module buffer and names each
 * local with VariableNameAllocator, seeded with the parameter names. When symbols are enabled,
 * program-database names replace those generated names the first time any local's Name is read.
 * The nested collection classes are read-only wrappers in which a null array behaves as empty.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Reflector;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Metadata
{
	class MethodBody2 : IMethodBody
	{
		/// <summary>
		/// For Instructions, ExceptionHandlers and LocalVariables, a body of any other type behaves
		/// like null and yields an empty collection.
		/// </summary>
		public MethodBody2(MethodReference2 method, object body)
		{
			m_Method = method;
			m_Body = body;
		}

		private MethodReference2 m_Method;
		private object m_Body;
	
		/// <summary>
		/// Reads one opcode and its operand, leaving the reader just past them. Branch and switch
		/// operands are turned into absolute positions within the code. It returns null when a user
		/// string cannot be found or a switch count cannot fit in the remaining bytes.
		/// </summary>
		private Instruction2 ReadInstruction(BlobReader reader)
		{
			int pos = reader.Position;
			object operand = null;
			ushort opcode = reader.ReadByte();
			// 0xFE starts a two-byte opcode, kept as 0xFE00 combined with the second byte; for
			// example, bytes FE 01 become 0xFE01.
			if (opcode == 0xFE)
			{
				opcode = (ushort) (reader.ReadByte() | 0xFE00);
			}
			// Any class that is not listed here, such as 8, falls to the default branch and
			// throws.
			switch ((OperandType) OperandClass.GetCharacterClass(opcode))
			{
				case OperandType.InlineBrTarget:
					int offset = reader.ReadInt32();
					// The target is relative to the end of the operand. For example, a 5-byte
					// branch at position 10 with offset 3 ends at 15, so the stored target is 18.
					operand = reader.Position + offset;
					break;
		
				case OperandType.InlineField:
				case OperandType.InlineI:
				case OperandType.InlineMethod:
				case OperandType.InlineSig:
				case OperandType.InlineTok:
				case OperandType.InlineType:
					operand = reader.ReadInt32();
					break;
		
				case OperandType.InlineI8:
					operand = reader.ReadInt64();
					break;
		
				case OperandType.InlineNone:
					break;
		
				case OperandType.InlinePhi:
					throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Unknown operand type '{0}'.", new object[] { "InlinePhi" }));
		
				case OperandType.InlineR:
					operand = reader.ReadDouble();
					break;
		
				case OperandType.InlineString:
					// Only the low 24 bits of the token are passed on as the user-string index.
					operand = m_Method.GetMetadata().GetUserString(reader.ReadInt32() & 0xFFFFFF);
					if (operand == null)
					{
						return null;
					}
					break;
		
				case OperandType.InlineSwitch:
					int count = reader.ReadInt32();
					// Each entry needs 4 bytes, so a negative count, or one larger than the
					// remaining bytes divided by 4, cannot be valid. Returning null here ends
					// decoding in Instructions.
					if (count < 0 || count > (reader.Length - reader.Position) / 4)
					{
						return null;
					}
					int[] offsets = new int[count];
					for (int i = 0; i < count; i++)
					{
						offsets[i] = reader.ReadInt32();
					}
					int[] targets = new int[count];
					// Targets are relative to the end of the whole table, which is only known once
					// every offset has been read; hence the second loop.
					for (int i = 0; i < count; i++)
					{
						targets[i] = reader.Position + offsets[i];
					}
					operand = targets;
					break;
		
				case OperandType.InlineVariable:
					// Widened to int, so both variable operand forms yield a boxed int.
					operand = (int) reader.ReadUInt16();
					break;
		
				case OperandType.ShortInlineBrTarget:
					sbyte offset2 = reader.ReadSByte();
					// For example, a 2-byte short branch at position 10 with offset -4 gives 12 -
					// 4 = 8.
					operand = reader.Position + offset2;
					break;
		
				case OperandType.ShortInlineI:
					// Boxed as sbyte, unlike the 4-byte InlineI form, which is boxed as int.
					operand = reader.ReadSByte();
					break;
		
				case OperandType.ShortInlineR:
					operand = reader.ReadSingle();
					break;
		
				case OperandType.ShortInlineVariable:
					operand = (int) reader.ReadByte();
					break;
		
				case OperandType.Invalid:
					// No operand bytes are consumed, and the instruction is built without a
					// method.
					return new Instruction2(null, pos, opcode, operand);
				default:
					throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Unknown operand type for code '{0}'.", new object[] { opcode.ToString("x4")}));
			}
			
			return new Instruction2(m_Method, pos, opcode, operand);
		}

		#region IMethodBody Members

		/// <summary>
		/// Parses the sections that follow the code. Each section starts with a head byte plus a
		/// length, and clauses from every clause-table section are collected into one array.
		/// </summary>
		public IExceptionHandlerCollection ExceptionHandlers
		{
			get 
			{
				byte head;
				MethodBodyData body = m_Body as MethodBodyData;
				// With no MethodBodyData or no data section, the shared empty collection is
				// returned.
				if (body == null || body.GetDataSection() == null)
				{
					return ExceptionHandlerCollection2.Empty();
				}
				IExceptionHandler[] handlers = null;
				BlobReader reader = new BlobReader(body.GetDataSection());
				int index = 0;
                // Repeats while bit 0x80 of the head byte is set, meaning another section follows.
                do
                {
                    head = reader.ReadByte();
					// Bit 0x40 clear selects the small layout, with a 1-byte length and 12-byte
					// clauses; set selects a 3-byte length and 24-byte clauses.
					bool small = ((head & 0x40) == 0);
					int length = 0;
					if (small)
					{
						length = reader.ReadByte();
						// The two bytes after the length are skipped, so both layouts consume a
						// 4-byte section header.
						reader.Skip(2);
					}
					else
					{
						byte[] buffer = reader.ReadBytes(3);
						// Little-endian 24-bit length; for example, bytes 34 00 00 give 52.
						length = (buffer[2] << 16) | (buffer[1] << 8) | buffer[0];
					}
                    // A small section is always read as clauses, while a fat section is read as
                    // clauses only when bit 1 is set; anything else is skipped whole.
                    if (small || ((head & 1) != 0))
                    {
                        // Integer division drops the 4-byte header. For example, small length 28
                        // gives 2 clauses, and fat length 52 gives 2.
                        int count = small ? length / 12 : length / 24;
                        if (handlers == null)
                        {
                            handlers = new IExceptionHandler[count];
                        }
                        else
                        {
                            // For a later section, the array is regrown to hold the first index
                            // handlers plus this section's clauses.
                            IExceptionHandler[] temp = new IExceptionHandler[index + count];
                            Array.Copy(handlers, temp, index);
                            handlers = temp;
                        }
                        for (int i = 0; i < count; ++i)
                        {
                            int flags;
                            int tryOffset;
                            int tryLength;
                            int handlerOffset;
                            int handlerLength;
                            int typeOrFilter;
                            if (small)
                            {
                                // Small clause fields take 2+2+1+2+1+4 = 12 bytes, matching the
                                // division above.
                                flags = reader.ReadInt16();
                                tryOffset = reader.ReadInt16();
                                tryLength = reader.ReadByte();
                                handlerOffset = reader.ReadInt16();
                                handlerLength = reader.ReadByte();
                                typeOrFilter = reader.ReadInt32();
                            }
                            else
                            {
                                flags = reader.ReadInt32();
                                tryOffset = reader.ReadInt32();
                                tryLength = reader.ReadInt32();
                                handlerOffset = reader.ReadInt32();
                                handlerLength = reader.ReadInt32();
                                typeOrFilter = reader.ReadInt32();
                            }
                            // Only the low three bits choose the kind; the values 3, 5, 6 and 7
                            // throw.
                            flags &= 7;
                            switch (flags)
                            {
								case 0: // Catch
									ITypeDeclaration type = m_Method.DeclaringType as ITypeDeclaration;
									// The catch type is resolved in the context of both the
									// declaring type and this method.
									IType catchType = m_Method.GetMetadata().ResolveTypeToken(typeOrFilter, type, m_Method);
									IExceptionHandler catchHandler = new ExceptionHandler();
									catchHandler.Type = ExceptionHandlerType.Catch;
									catchHandler.TryOffset = tryOffset;
									catchHandler.TryLength = tryLength;
									catchHandler.HandlerOffset = handlerOffset;
									catchHandler.HandlerLength = handlerLength;
									catchHandler.CatchType = catchType;
									handlers[index++] = catchHandler;
									break;
								case 1: // Filter
									IExceptionHandler filterHandler = new ExceptionHandler();
									filterHandler.Type = ExceptionHandlerType.Filter;
									filterHandler.TryOffset = tryOffset;
									filterHandler.TryLength = tryLength;
									filterHandler.HandlerOffset = handlerOffset;
									filterHandler.HandlerLength = handlerLength;
									// For a filter, the last field is stored as the offset of the
									// filter code rather than as a type token.
									filterHandler.FilterOffset = typeOrFilter;
									handlers[index++] = filterHandler;
									break;
								case 2: // Finally
									IExceptionHandler finallyHandler = new ExceptionHandler();
									finallyHandler.Type = ExceptionHandlerType.Finally;
									finallyHandler.TryOffset = tryOffset;
									finallyHandler.TryLength = tryLength;
									finallyHandler.HandlerOffset = handlerOffset;
									finallyHandler.HandlerLength = handlerLength;
									handlers[index++] = finallyHandler;
									break;
								case 4: // Fault
									IExceptionHandler faultHandler = new ExceptionHandler();
									faultHandler.Type = ExceptionHandlerType.Fault;
									faultHandler.TryOffset = tryOffset;
									faultHandler.TryLength = tryLength;
									faultHandler.HandlerOffset = handlerOffset;
									faultHandler.HandlerLength = handlerLength;
									handlers[index++] = faultHandler;
									break;
								default:
									throw new NotSupportedException("Unknown exception handler type.");
                            }
                        }
                    }
                    else
                    {
                        // The 4 header bytes are already consumed, so only the rest of the section
                        // is skipped.
                        reader.Position += length - 4;
                    }
				}
				while ((head & 0x80) != 0);
				// If no clause-table section was found, handlers is still null, and the collection
				// then reports a count of 0.
				return new ExceptionHandlerCollection2(handlers);
			}
		}

		#endregion

		#region IMethodBody Members

		public bool InitializeLocalVariables
		{
			get
			{
				// With no body or a raw byte array, the property reports true; otherwise it uses
				// the flag stored in the MethodBodyData.
				return (m_Body == null) || (m_Body is byte[]) || (m_Body as MethodBodyData).InitializeLocalVariables;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion

		#region IMethodBody Members

		public IInstructionCollection Instructions
		{
			get 
			{
				BlobReader reader = null;
				MethodBodyData body = m_Body as MethodBodyData;
				if (body != null)
				{
					reader = new BlobReader(body.Code);
				}
				else if (m_Body is byte[])
				{
					reader = new BlobReader((byte []) m_Body);
				}
				if (reader == null)
				{
					return InstructionCollection2.Empty();
				}
				// Length / 5 is only a starting capacity; the list grows as needed.
				ArrayList instructions = new ArrayList(reader.Length / 5);
				Instruction2 temp;
				while (reader.Position < reader.Length)
				{
					temp = ReadInstruction(reader);
					// A null from ReadInstruction stops decoding without adding anything.
					if (temp == null) break;
					instructions.Add(temp);
					// An instruction that fails Validate is still kept, but decoding stops after
					// it.
					if (!temp.Validate()) break;
				}
				IInstruction[] results = new IInstruction[instructions.Count];
				instructions.CopyTo(results, 0);
				return new InstructionCollection2(results);
			}
		}

		#endregion

		#region IMethodBody Members

		public IVariableDeclarationCollection LocalVariables
		{
			get 
			{
				MethodBodyData body = m_Body as MethodBodyData;
				if (body != null)
				{
					int token = body.GetLocalSignatureToken();
					// A token of 0 means the method has no local signature.
					if (token != 0)
					{
						MetadataModule module = m_Method.GetMetadata();
						ITypeDeclaration type = m_Method.DeclaringType as ITypeDeclaration;
						int offset = module.GetStandAloneSignature(token);
						// Every path after AcquireBuffer calls ReleaseBuffer before returning,
						// except the throw for an unexpected signature head below.
						BlobReader reader = module.AcquireBuffer(offset);
						int hasThis = reader.ReadCompressedInt();
						// The first compressed value must be 7; any other value throws.
						if (hasThis != 7)
						{
							throw new NotSupportedException("Invalid local variable signature " + hasThis.ToString("X2", CultureInfo.InvariantCulture) + ".");
						}
						int count = reader.ReadCompressedInt();
						if (count != 0)
						{
							int variableCount = m_Method.Parameters.Count;
							// Parameter names are seeded into the allocator so that generated
							// local names do not reuse them.
							string[] variableNames = new string[variableCount + count];
							int index = 0;
							for (int i = 0; i < variableCount; i++)
							{
								variableNames[index++] = m_Method.Parameters[i].Name;
							}
							VariableNameAllocator names = new VariableNameAllocator(variableNames);
							
							LocalVariableDeclaration []variables = new LocalVariableDeclaration [count];
							string location = null;
							int data = -1;
							// Only when symbols are enabled are the module location and method
							// token kept; otherwise data stays -1 and LoadSymbols does nothing.
							if (m_Method.GetMetadata().Assembly.AssemblyManager.Symbols)
							{
								location = m_Method.GetMetadata().Location;
								data = m_Method.Token;
							}
							// The collection is created around the array before the array is
							// filled, so the slots filled below are the ones it exposes.
							LocalVariableCollection collection = new LocalVariableCollection(variables, location, data);
							for (int i = 0; i < variables.Length; i++)						
							{
								bool pinned = false;
								// Every local in the method stores the same value: the signature
								// token combined with 0x11000000.
								variables[i] = new LocalVariableDeclaration(collection, token | 0x11000000);
								// Reads the next type in the signature, advancing the reader, and
								// reports through pinned whether the type was marked pinned.
								variables[i].VariableType = module.ReadTypeSignatureWithPin(reader, type, m_Method, ref pinned);
								variables[i].Pinned = pinned;
								// These generated names are provisional; LoadSymbols may overwrite
								// them on the first read of any Name.
								variables[i].Name = names.AllocateName(variables[i].VariableType);
								variables[i].Identifier = i;
							}
							module.ReleaseBuffer(reader);
							return collection;
						}
						module.ReleaseBuffer(reader);
					}
				}
				return LocalVariableCollection.Empty();
			}
		}

		#endregion

		#region IMethodBody Members

		public int MaxStack
		{
			get 
			{
				if (m_Body == null)
				{
					return 0;
				}
				if (m_Body is byte[])
				{
					// A raw byte array body always reports 8.
					return 8;
				}
				return (m_Body as MethodBodyData).MaxStack;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion

		#region Nested Types

		/// <summary>
		/// Values match the operand classes returned by OperandClass. The value 8 is not
		/// present in this enum.
		/// </summary>
		private enum OperandType
		{
			InlineBrTarget = 0,
			InlineField = 1,
			InlineI = 2,
			InlineI8 = 3,
			InlineMethod = 4,
			InlineNone = 5,
			InlinePhi = 6,
			InlineR = 7,
			InlineSig = 9,
			InlineString = 10,
			InlineSwitch = 11,
			InlineTok = 12,
			InlineType = 13,
			InlineVariable = 14,
			ShortInlineBrTarget = 15,
			ShortInlineI = 16,
			ShortInlineR = 17,
			ShortInlineVariable = 18,
			Invalid = 19
		}
		
		/// <summary>
		/// One local slot. It keeps its collection only until the first Name read, which triggers
		/// the one-time symbol load for every local in the method.
		/// </summary>
		private class LocalVariableDeclaration : IVariableDeclaration, IDynamicVariableDeclaration
		{
			public LocalVariableDeclaration(LocalVariableCollection collection, int token)
			{
				m_Collection = collection;
				m_Token = token;
			}

			#region IVariableDeclaration Members

			public IVariableDeclaration Resolve()
			{
				return this;
			}

			#endregion

			#region IVariableReference Members

			public int Identifier
			{
				get { return m_Identifier; }
				set { m_Identifier = value; }
			}

			public string Name
			{
				get
				{
					if (m_Collection != null)
					{
						// The reference is dropped after loading, so later reads return m_Name
						// directly. LoadSymbols itself also guards against running twice for the
						// same collection.
						m_Collection.LoadSymbols();
						m_Collection = null;
					}
					return m_Name;
				}
				set { m_Name = value; }
			}
			public bool Pinned
			{
				get { return m_Pinned; }
				set { m_Pinned = value; }
			}

			public bool Symbol
			{
				get { return m_Symbol; }
				set { m_Symbol = value; }
			}

			public int Token
			{
				get { return m_Token; }
			}

			public IType VariableType
			{
				get { return m_Type; }
				set { m_Type = value; }
			}

			#endregion

			#region IVariableReference Members

			public bool IntroducedViaAnonymousMethod
			{
				get { return false; }
				// Locals built here can never be marked as introduced by an anonymous method.
				set { throw new Exception("Method variables cannot be introduced"); }
			}

			#endregion

			public override int GetHashCode()
			{
				// Reading Name here can trigger the symbol load.
				return Name.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (this == obj) return true;
				IVariableDeclaration var = obj as IVariableDeclaration;
				if (var != null)
				{
					if (this != var)
					{
						// Equality compares identifier, name, type and pinned state; reading Name
						// may load symbols for both sides.
						if (!Identifier.Equals(var.Identifier)) return false;
						if (!Name.Equals(var.Name)) return false;
						if (!VariableType.Equals(var.VariableType)) return false;
						if (!Pinned.Equals(var.Pinned)) return false;
					}
					return true;
				}
				return false;
			}

			public override string ToString()
			{
				string result;
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write(VariableType.ToString());
					writer.Write(" "); //$NON-NLS-1$
					// A local with identifier 0 and name num appears as the type text, a space,
					// then {0}num.
					writer.Write('{' + Identifier.ToString() + '}');
					writer.Write(this.Name);
					result = writer.ToString();
				}
				return result;
			}

			#region IDynamicVariableDeclaration Members

			public bool Dynamic
			{
				get
				{
					return m_Dynamic;
				}
				set
				{
					m_Dynamic = value;
				}
			}

			#endregion

			private LocalVariableCollection m_Collection;
			private string m_Name;
			private int m_Identifier;
			private IType m_Type;
			private bool m_Symbol;
			private bool m_Pinned;
			private int m_Token;
			private bool m_Dynamic;
		}

		private class LocalVariableCollection : IVariableDeclarationCollection
		{
			/// <summary>
			/// The shared empty instance has no variables and data -1, so LoadSymbols on it is a
			/// no-op.
			/// </summary>
			private static readonly IVariableDeclarationCollection EmptyCollection = new LocalVariableCollection(null, null, -1);

			public LocalVariableCollection(IVariableDeclaration[] variables, string location, int data)
			{
				m_Variables = variables;
				m_Data = data;
				m_Location = location;
			}

			public static IVariableDeclarationCollection Empty()
			{
				return EmptyCollection;
			}

			#region IVariableDeclarationCollection Members

			public void Add(IVariableDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(ICollection values)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IVariableDeclaration value)
			{
				if (m_Variables == null)
				{
					return false;
				}
				return Array.IndexOf(m_Variables, value, 0, m_Variables.Length) != -1;
			}

			public void CopyTo(Array array, int index)
			{
				if (m_Variables != null)
				{
					m_Variables.CopyTo(array, index);
				}
			}

			public IEnumerator GetEnumerator()
			{
				if (m_Variables == null)
				{
					return EmptyEnumerator.GetInstance();
				}
				return m_Variables.GetEnumerator();
			}

			public int IndexOf(IVariableDeclaration value)
			{
				if (m_Variables == null)
				{
					return -1;
				}
				return Array.IndexOf(m_Variables, value, 0, m_Variables.Length);
			}

			public void Insert(int index, IVariableDeclaration value)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Runs at most once per collection because m_Data is reset to -1 at the end. If the
			/// symbol lookup returns null, the provisional names are kept.
			/// </summary>
			public void LoadSymbols()
			{
				if ((this.m_Data != -1) && (this.m_Location != null))
				{
					VariableNameAllocator generator = null;
					// The dictionary maps a local slot index to its recorded name; slots without
					// an entry keep a generated name.
					IDictionary dictionary = PdbReader.GetMethodNamespaces(this.m_Location, this.m_Data);
					if (dictionary != null)
					{
						for (int i = 0; i < m_Variables.Length; i++)
						{
							IVariableDeclaration variable = m_Variables[i];
							if (dictionary.Contains(i))
							{
								variable.Name = (String) dictionary[i];
								variable.Identifier = i;
								variable.Symbol = true;
							}
							else
							{
								if (generator == null)
								{
									String[] names = new String[dictionary.Values.Count];
									dictionary.Values.CopyTo(names, 0);
									// The new allocator is seeded with every recorded name, so
									// generated names avoid them. It replaces the earlier
									// provisional naming instead of continuing it.
									generator = new VariableNameAllocator(names);
								}
								variable.Name = generator.AllocateName(variable.VariableType);
								variable.Identifier = i;
								variable.Symbol = false;
							}
						}
					}
					this.m_Data = -1;
				}
			}

			public void Remove(IVariableDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get
				{
					if (m_Variables == null)
					{
						return 0;
					}
					return m_Variables.Length;
				}
			}

			public bool IsSynchronized
			{
				get { return (m_Variables != null) && m_Variables.IsSynchronized; }
			}

			public IVariableDeclaration this[int index]
			{
				get
				{
					return m_Variables[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public object SyncRoot
			{
				get
				{
					if (m_Variables != null)
					{
						return m_Variables.SyncRoot;
					}
					return null;
				}
			}

			#endregion

			private IVariableDeclaration[] m_Variables;
			private int m_Data;
			private string m_Location;
		}

		/// <summary>
		/// Generates readable local names from types, keeping one counter per base name. Only the
		/// seed names are checked for clashes; names it hands out are never added to that list.
		/// </summary>
		private sealed class VariableNameAllocator
		{
			public VariableNameAllocator(String[] variableNames)
			{
				m_VariableNames.AddRange(variableNames);
			}

			/// <summary>
			/// A base name in this list is numbered even on its first use.
			/// </summary>
			static readonly String[] keywordsPlus = new String[]
                {
                    "delegate", "enum", "namespace", "base", "switch", "char", "string", "event", "class", "struct", "ref", "default", "value", "checked", "new", "object", "obj", "double", "continue", "internal", "interface", "return", "is", "as",
                };

			private static bool Match(IType type, String ns, String name)
			{
				ITypeReference reference = type as ITypeReference;
				return (reference != null) && (reference.Namespace == ns) && (reference.Name == name);
			}

			public String AllocateName(IType type)
			{
				String typeName = VariableNameAllocator.GetTypeName(type);

				// For example, the first int local becomes num and the second num2. If a parameter
				// is already named num, the first becomes num2. Because obj is listed in
				// keywordsPlus, the first object local becomes obj2.
				int current = 1;
				if (m_VariableTypes.Contains(typeName))
				{
					current = (int)m_VariableTypes[typeName];
					current++;
				}
				if (current == 1 && Array.IndexOf(keywordsPlus, typeName) != -1)
				{
					current++;
				}
				if (current == 1 && m_VariableNames.Contains(typeName))
				{
					current++;
				}
				if (current > 1)
				{
					// Skips numbered names already taken by seed names; for example, with seeds
					// num and num2, the first int local becomes num3.
					while (m_VariableNames.Contains(typeName + current.ToString(CultureInfo.InvariantCulture)))
					{
						current++;
					}
				}
				if (m_VariableTypes.Contains(typeName))
				{
					m_VariableTypes[typeName] = current;
				}
				else
				{
					m_VariableTypes.Add(typeName, current);
				}
				if (current == 1)
				{
					return typeName;
				}
				return typeName + current.ToString(CultureInfo.InvariantCulture);
			}

			/// <summary>
			/// Builds a base name from the type. Modifiers are unwrapped, arrays gain Array (or
			/// become buffer for byte arrays), references gain Ref, pointers gain Ptr, and named
			/// types use their shortened name. The default is local.
			/// </summary>
			private static String GetTypeName(IType type)
			{
				IOptionalModifier optional = type as IOptionalModifier;
				if (optional != null)
				{
					return VariableNameAllocator.GetTypeName(optional.ElementType);
				}
				IRequiredModifier required = type as IRequiredModifier;
				if (required != null)
				{
					return VariableNameAllocator.GetTypeName(required.ElementType);
				}
				String prefix = "local";
				IArrayType array = type as IArrayType;
				if (array != null)
				{
					if (Match(array.ElementType, "System", "Byte"))
					{
						prefix = "buffer";
					}
					else
					{
						prefix = VariableNameAllocator.GetTypeName(array.ElementType);
						// Nested arrays do not repeat the suffix: int[][] gives num, then
						// numArray, and stays numArray.
						if (!prefix.EndsWith("Array"))
						{
							prefix += "Array";
						}
					}
				}
				IReferenceType reference = type as IReferenceType;
				if (reference != null)
				{
					prefix = VariableNameAllocator.GetTypeName(reference.ElementType);
					if (!prefix.EndsWith("Ref"))
					{
						prefix += "Ref";
					}
				}
				IPointerType pointer = type as IPointerType;
				if (pointer != null)
				{
					prefix = VariableNameAllocator.GetTypeName(pointer.ElementType);
					if (!prefix.EndsWith("Ptr"))
					{
						prefix += "Ptr";
					}
				}
				ITypeReference name = type as ITypeReference;
				if (name != null)
				{
					String text = name.Name;
					String result = VariableNameAllocator.GetShortName(text);
					if ((result != null) && (result.Length > 0))
					{
						prefix = result;
						// For example, StringCollection shortens to collection; the remaining
						// String shortens to string, and the result is strings.
						if (prefix == "collection" && text.Length > prefix.Length)
						{
							result = VariableNameAllocator.GetShortName(text.Substring(0, text.Length - prefix.Length));
							if ((result != null) && (result.Length > 0))
							{
								prefix = result + "s";
							}
						}
					}
				}
				String typeName = prefix;
				if (typeName != null)
				{
					// Only exact lowercase results are mapped; for example, Int32 shortens to int
					// and then becomes num.
					switch (typeName)
					{
						case "int":
						case "uint":
						case "byte":
						case "float":
						case "single":
						case "double":
						case "decimal":
							return "num";

						case "boolean":
							return "flag";

						case "char":
							return "ch";

						case "string":
							return "str";

						case "object":
							return "obj";
					}
				}
				return prefix;
			}

			/// <summary>
			/// Walks backwards from the end, skipping digits and lowercasing, and stops at the
			/// first change of case between adjacent letters. For example, Int32 yields int, and
			/// StringCollection yields collection.
			/// </summary>
			private static String GetShortName(String name)
			{
				String results = String.Empty;
				for (int i = name.Length - 1; i >= 0; i--)
				{
					char character = name[i];
					if (!Char.IsDigit(character))
					{
						Char lower = Char.ToLower(character, CultureInfo.InvariantCulture);
						results = lower + results;
						switch (lower)
						{
							case ' ':
							case '<':
							case '>':
								// A space or angle bracket anywhere in the scanned part gives an
								// empty result, so the caller keeps its earlier prefix.
								return String.Empty;
						}
						// A following digit never counts as a case change, so digits do not cut a
						// name short.
						if (name.Length > 1 && (i + 1) < name.Length && !Char.IsDigit(name[i + 1]) && Char.IsLower(name[i]) != Char.IsLower(name[i + 1]))
						{
							return results;
						}
					}
				}
				return results;
			}

			/// <summary>
			/// m_VariableNames holds only the seed names; m_VariableTypes maps each base name to
			/// the last number handed out for it.
			/// </summary>
			List<String> m_VariableNames = new List<String>();
			Hashtable m_VariableTypes = new Hashtable();
		}

		/// <summary>
		/// A read-only view over decoded instructions; every mutating member throws
		/// NotSupportedException.
		/// </summary>
		private class InstructionCollection2 : IInstructionCollection
		{

			public InstructionCollection2(IInstruction[] instructions)
			{
				m_Instructions = instructions;
			}

			/// <summary>
			/// The shared empty instance wraps null, which gives a count of 0 and an empty
			/// enumerator.
			/// </summary>
			private static readonly IInstructionCollection EmptyCollection = new InstructionCollection2(null);

			public static IInstructionCollection Empty()
			{
				return EmptyCollection;
			}

			#region IInstructionCollection Members

			public void Add(IInstruction value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(System.Collections.ICollection values)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IInstruction value)
			{
				if (m_Instructions == null)
				{
					return false;
				}
				return Array.IndexOf(m_Instructions, value, 0, m_Instructions.Length) != -1;
			}

			public void CopyTo(Array array, int index)
			{
				if (m_Instructions != null)
				{
					m_Instructions.CopyTo(array, index);
				}
			}

			public IEnumerator GetEnumerator()
			{
				if (m_Instructions == null)
				{
					return EmptyEnumerator.GetInstance();
				}
				return m_Instructions.GetEnumerator();
			}

			public int IndexOf(IInstruction value)
			{
				if (m_Instructions == null)
				{
					return -1;
				}
				return Array.IndexOf(m_Instructions, value, 0, m_Instructions.Length);
			}

			public void Insert(int index, IInstruction value)
			{
				throw new NotSupportedException();
			}

			public void Remove(IInstruction value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get
				{
					if (m_Instructions == null)
					{
						return 0;
					}
					return m_Instructions.Length;
				}
			}

			public bool IsSynchronized
			{
				get { return ((m_Instructions != null) && m_Instructions.IsSynchronized); }
			}

			public IInstruction this[int index]
			{
				get
				{
					return m_Instructions[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public object SyncRoot
			{
				get
				{
					if (m_Instructions != null)
					{
						return m_Instructions.SyncRoot;
					}
					return null;
				}
			}

			#endregion

			private IInstruction[] m_Instructions;
		}

		/// <summary>
		/// A read-only view over parsed exception handlers, built the same way as the instruction
		/// collection, with null behaving as empty.
		/// </summary>
		private class ExceptionHandlerCollection2 : IExceptionHandlerCollection
		{
			public ExceptionHandlerCollection2(IExceptionHandler[] handlers)
			{
				m_Handlers = handlers;
			}
			private static readonly IExceptionHandlerCollection EmptyCollection = new ExceptionHandlerCollection2(null);

			public static IExceptionHandlerCollection Empty()
			{
				return EmptyCollection;
			}

			#region IExceptionHandlerCollection Members

			public void Add(IExceptionHandler value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(ICollection values)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IExceptionHandler value)
			{
				if (m_Handlers == null)
				{
					return false;
				}
				return Array.IndexOf(m_Handlers, value, 0, m_Handlers.Length) != -1;
			}

			public void CopyTo(Array array, int index)
			{
				if (m_Handlers != null)
				{
					m_Handlers.CopyTo(array, index);
				}
			}

			public IEnumerator GetEnumerator()
			{
				if (m_Handlers == null)
				{
					return EmptyEnumerator.GetInstance();
				}
				return m_Handlers.GetEnumerator();
			}

			public int IndexOf(IExceptionHandler value)
			{
				if (m_Handlers == null)
				{
					return -1;
				}
				return Array.IndexOf(m_Handlers, value, 0, m_Handlers.Length);
			}

			public void Insert(int index, IExceptionHandler value)
			{
				throw new NotSupportedException();
			}

			public void Remove(IExceptionHandler value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get
				{
					if (m_Handlers == null)
					{
						return 0;
					}
					return m_Handlers.Length;
				}
			}

			public bool IsSynchronized
			{
				get { return ((m_Handlers != null) && m_Handlers.IsSynchronized); }
			}

			public IExceptionHandler this[int index]
			{
				get
				{
					return m_Handlers[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public object SyncRoot
			{
				get
				{
					if (m_Handlers != null)
					{
						return m_Handlers.SyncRoot;
					}
					return null;
				}
			}

			#endregion

			private IExceptionHandler[] m_Handlers;
		}
		#endregion
	}
};
