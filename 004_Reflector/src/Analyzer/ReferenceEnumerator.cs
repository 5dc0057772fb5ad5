/*
 * Finds the items in a set of assemblies that refer to a given type, method or field. The
 * constructor builds a flat list of the assemblies and their modules. It also picks a
 * TypeMemberEnumerator whose scope depends on the target: for a private field or method, just the
 * declaring type and its nested types; otherwise, just the assemblies that are, or reference, the
 * target's assembly. MoveNext walks the assembly-and-module list first, then the member
 * enumerator, storing each item in Current. The caller then asks IsMatch, which tests Current with
 * a check chosen by the target's kind.
 */
using Reflector.CodeModel;
using Reflector.Common;
using System;
using System.Collections;
namespace Reflector.Analyzer
{
	internal class ReferenceEnumerator : IEnumerator
	{
		/// <summary>
		/// The type, method or field being searched for; every comparison below goes through its
		/// Equals.
		/// </summary>
		private object target;
		/// <summary>
		/// Source of the second phase of enumeration; the constructor assigns it on every path, so
		/// MoveNext and Reset use it without a null check.
		/// </summary>
		private TypeMemberEnumerator memberEnumerator;
		private IEnumerator assemblyEnumerator;
		/// <summary>
		/// Phase of MoveNext: 0 while walking assemblies and modules, 1 while walking the member
		/// enumerator, 2 once both are exhausted.
		/// </summary>
		private int state;
		/// <summary>
		/// Item last returned by MoveNext and tested by IsMatch; null before the first call and
		/// after enumeration ends.
		/// </summary>
		private object current;
		public ReferenceEnumerator(object target, IAssembly[] assemblies)
		{
			this.target = target;
			// Each assembly is followed directly by its own modules, e.g. [A1, A1.m1, A2, A2.m1],
			// and this whole list is yielded before any member.
			ArrayList items = new ArrayList();
			foreach (IAssembly assembly in assemblies)
			{
				items.Add(assembly);
				foreach (IModule module in assembly.Modules)
				{
					items.Add(module);
				}
			}
			this.assemblyEnumerator = items.GetEnumerator();
			{
				IFieldDeclaration field = target as IFieldDeclaration;
				{
					// A private member can only be used inside its declaring type, so the search
					// narrows to that type and everything nested in it.
					if ((field != null) && (field.Visibility == FieldVisibility.Private))
					{
						ITypeReference fieldDeclaringType = field.DeclaringType as ITypeReference;
						if (fieldDeclaringType != null)
						{
							this.memberEnumerator = new TypeMemberEnumerator(ReferenceEnumerator.GetTypeAndNestedTypes(fieldDeclaringType.Resolve()));
						}
					}
					{
						IMethodDeclaration method = target as IMethodDeclaration;
						{
							if ((method != null) && (method.Visibility == MethodVisibility.Private))
							{
								ITypeReference methodDeclaringType = method.DeclaringType as ITypeReference;
								if (methodDeclaringType != null)
								{
									this.memberEnumerator = new TypeMemberEnumerator(ReferenceEnumerator.GetTypeAndNestedTypes(methodDeclaringType.Resolve()));
								}
							}
							{
								// Reached for types, for non-private members, and for private
								// members whose declaring type is not an ITypeReference.
								if (this.memberEnumerator == null)
								{
									// Assemblies that neither are the target's assembly nor
									// reference it are dropped. Only the local parameter is
									// reassigned; the caller's array is untouched, and the
									// assembly-and-module list built above still covers every
									// assembly.
									ArrayList candidates = new ArrayList();
									IAssemblyReference assemblyReference = ReferenceEnumerator.GetAssemblyReference(target);
									foreach (IAssembly candidate in assemblies)
									{
										if (ReferenceEnumerator.ReferencesAssembly(candidate, assemblyReference))
										{
											candidates.Add(candidate);
										}
									}
									assemblies = new IAssembly[candidates.Count];
									candidates.CopyTo(assemblies, 0);
									this.memberEnumerator = new TypeMemberEnumerator(assemblies);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns 0 during the first phase, the member enumerator's count during the second, and
		/// 100 once enumeration has finished.
		/// </summary>
		public int GetCount()
		{
			if (this.state == 0)
			{
				return 0;
			}
			if (this.state == 1)
			{
				return this.memberEnumerator.GetCount();
			}
			return 100;
		}

		/// <summary>
		/// Assemblies and modules from the first phase go through the same test as members; a
		/// target of any other kind never matches.
		/// </summary>
		public bool IsMatch()
		{
			if (this.target is ITypeReference)
			{
				return this.IsTypeReferencedBy(this.current);
			}
			if (this.target is IMethodReference)
			{
				return this.IsMethodReferencedBy(this.current);
			}
			return ((this.target is IFieldReference) && this.IsFieldReferencedBy(this.current));
		}

		/// <summary>
		/// Checks in order: a method's return and parameter types, then attributes on its return
		/// value and parameters. Next come the types of a field, property or event, and a type's
		/// base type and interfaces. Then the instructions, locals and catch types of a method
		/// body, and finally the item's own attributes. The first hit returns true.
		/// </summary>
		private bool IsTypeReferencedBy(object item)
		{
			IMethodDeclaration method = item as IMethodDeclaration;
			if (method != null)
			{
				if (this.IsTargetType(method.ReturnType.Type))
				{
					return true;
				}
				foreach (IParameterDeclaration parameter in method.Parameters)
				{
					if (this.IsTargetType(parameter.ParameterType))
					{
						return true;
					}
				}
				if (this.HasAttributeOfTargetType(method.ReturnType))
				{
					return true;
				}
				foreach (IParameterDeclaration parameter in method.Parameters)
				{
					if (this.HasAttributeOfTargetType(parameter))
					{
						return true;
					}
				}
			}
			IFieldDeclaration field = item as IFieldDeclaration;
			if ((field != null) && this.IsTargetType(field.FieldType))
			{
				return true;
			}
			IPropertyDeclaration property = item as IPropertyDeclaration;
			if ((property != null) && this.IsTargetType(property.PropertyType))
			{
				return true;
			}
			IEventDeclaration eventDeclaration = item as IEventDeclaration;
			if ((eventDeclaration != null) && this.IsTargetType(eventDeclaration.EventType))
			{
				return true;
			}
			ITypeDeclaration type = item as ITypeDeclaration;
			if (type != null)
			{
				if (this.IsTargetType(type.BaseType))
				{
					return true;
				}
				foreach (IType interfaceType in type.Interfaces)
				{
					if (this.IsTargetType(interfaceType))
					{
						return true;
					}
				}
			}
			if (method != null)
			{
				// A body that is not an IMethodBody is skipped; an instruction operand can be a
				// type itself or a member whose declaring type or signature uses the target.
				IMethodBody body = method.Body as IMethodBody;
				if (body != null)
				{
					foreach (IInstruction instruction in body.Instructions)
					{
						IType operandType = instruction.Value as IType;
						if ((operandType != null) && this.IsTargetType(operandType))
						{
							return true;
						}
						IMemberReference memberReference = instruction.Value as IMemberReference;
						if (memberReference != null)
						{
							if (this.IsTargetType(memberReference.DeclaringType))
							{
								return true;
							}
							IMethodReference methodReference = memberReference as IMethodReference;
							if (methodReference != null)
							{
								if (this.IsTargetType(methodReference.ReturnType.Type))
								{
									return true;
								}
								foreach (IParameterDeclaration parameter in methodReference.Parameters)
								{
									if (this.IsTargetType(parameter.ParameterType))
									{
										return true;
									}
								}
							}
							IFieldReference fieldReference = memberReference as IFieldReference;
							if ((fieldReference != null) && this.IsTargetType(fieldReference.FieldType))
							{
								return true;
							}
						}
					}
					foreach (IVariableDeclaration variable in body.LocalVariables)
					{
						if (this.IsTargetType(variable.VariableType))
						{
							return true;
						}
					}
					foreach (IExceptionHandler handler in body.ExceptionHandlers)
					{
						if (this.IsTargetType(handler.CatchType))
						{
							return true;
						}
					}
				}
			}
			// Reached by every item not matched above, including assemblies and modules when they
			// provide attributes.
			ICustomAttributeProvider attributeProvider = item as ICustomAttributeProvider;
			if (attributeProvider != null)
			{
				return this.HasAttributeOfTargetType(attributeProvider);
			}
			return false;
		}

		/// <summary>
		/// A reference that has a GenericType is compared through that instead, so an instantiation
		/// matches its generic type. Arrays, pointers and by-ref types are unwrapped recursively. A
		/// null type fails every cast and returns false, which covers a type with no base type.
		/// </summary>
		private bool IsTargetType(IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				if (typeReference.GenericType != null)
				{
					typeReference = typeReference.GenericType;
				}
				if (this.target.Equals(typeReference))
				{
					return true;
				}
			}
			IArrayType arrayType = type as IArrayType;
			if (arrayType != null)
			{
				return this.IsTargetType(arrayType.ElementType);
			}
			IPointerType pointerType = type as IPointerType;
			if (pointerType != null)
			{
				return this.IsTargetType(pointerType.ElementType);
			}
			IReferenceType referenceType = type as IReferenceType;
			if (referenceType != null)
			{
				return this.IsTargetType(referenceType.ElementType);
			}
			IOptionalModifier optionalModifier = type as IOptionalModifier;
			if (optionalModifier != null)
			{
				// A modified type matches if either the underlying type or the modifier type is
				// the target.
				return (this.IsTargetType(optionalModifier.ElementType) || this.IsTargetType(optionalModifier.Modifier));
			}
			IRequiredModifier requiredModifier = type as IRequiredModifier;
			if (requiredModifier != null)
			{
				return (this.IsTargetType(requiredModifier.ElementType) || this.IsTargetType(requiredModifier.Modifier));
			}
			// A function pointer matches through its return type or any parameter type; any other
			// type kind falls through to false.
			IFunctionPointer functionPointer = type as IFunctionPointer;
			if (functionPointer != null)
			{
				if (this.IsTargetType(functionPointer.ReturnType.Type))
				{
					return true;
				}
				foreach (IParameterDeclaration parameter in functionPointer.Parameters)
				{
					if (this.IsTargetType(parameter.ParameterType))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Matches a body that calls or loads the target method. It also matches an item carrying
		/// an attribute whose constructor is the target, including attributes on a method's return
		/// value and parameters.
		/// </summary>
		private bool IsMethodReferencedBy(object item)
		{
			IMethodDeclaration method = item as IMethodDeclaration;
			if (method != null)
			{
				IMethodBody body = method.Body as IMethodBody;
				if (body != null)
				{
					foreach (IInstruction instruction in body.Instructions)
					{
						IMethodReference methodReference = instruction.Value as IMethodReference;
						if (methodReference != null)
						{
							// A generic method instance is compared through its GenericMethod,
							// then through NameFormatter.IsSameMethod when Equals fails.
							IMethodReference genericMethod = methodReference.GenericMethod;
							if (genericMethod != null)
							{
								methodReference = genericMethod;
							}
							if (this.target.Equals(methodReference))
							{
								return true;
							}
							if (NameFormatter.IsSameMethod((IMethodReference)this.target, methodReference))
							{
								return true;
							}
						}
					}
				}
			}
			ICustomAttributeProvider attributeProvider = item as ICustomAttributeProvider;
			if (attributeProvider != null)
			{
				if (this.HasAttributeWithTargetConstructor(attributeProvider))
				{
					return true;
				}
			}
			if (method != null)
			{
				if (this.HasAttributeWithTargetConstructor(method.ReturnType))
				{
					return true;
				}
				foreach (IParameterDeclaration parameter in method.Parameters)
				{
					if (this.HasAttributeWithTargetConstructor(parameter))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Matches a body that references the target field, or an attribute that sets the target
		/// through a named argument.
		/// </summary>
		private bool IsFieldReferencedBy(object item)
		{
			IMethodDeclaration method = item as IMethodDeclaration;
			if (method != null)
			{
				IMethodBody body = method.Body as IMethodBody;
				if (body != null)
				{
					foreach (IInstruction instruction in body.Instructions)
					{
						IFieldReference fieldReference = instruction.Value as IFieldReference;
						if (fieldReference != null)
						{
							if (fieldReference.GenericField != null)
							{
								fieldReference = fieldReference.GenericField;
							}
							if (this.target.Equals(fieldReference))
							{
								return true;
							}
						}
					}
				}
			}
			ICustomAttributeProvider attributeProvider = item as ICustomAttributeProvider;
			if ((attributeProvider != null) && this.HasAttributeInitializingTargetField(attributeProvider))
			{
				return true;
			}
			// These recursive calls pass a parameter or a return type rather than a method, so
			// inside them only the attribute check can succeed.
			if (method != null)
			{
				foreach (IParameterDeclaration parameter in method.Parameters)
				{
					if (this.IsFieldReferencedBy(parameter))
					{
						return true;
					}
				}
				if (this.IsFieldReferencedBy(method.ReturnType))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// An attribute is of the target type when its constructor's declaring type equals the
		/// target.
		/// </summary>
		private bool HasAttributeOfTargetType(ICustomAttributeProvider provider)
		{
			foreach (ICustomAttribute attribute in provider.Attributes)
			{
				if (this.target.Equals(attribute.Constructor.DeclaringType))
				{
					return true;
				}
			}
			return false;
		}

		private bool HasAttributeWithTargetConstructor(ICustomAttributeProvider provider)
		{
			foreach (ICustomAttribute attribute in provider.Attributes)
			{
				if (this.target.Equals(attribute.Constructor))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Named arguments appear as member initializer expressions; one whose member is the target
		/// field counts as a reference.
		/// </summary>
		private bool HasAttributeInitializingTargetField(ICustomAttributeProvider provider)
		{
			foreach (ICustomAttribute attribute in provider.Attributes)
			{
				foreach (IExpression argument in attribute.Arguments)
				{
					IMemberInitializerExpression initializer = argument as IMemberInitializerExpression;
					if (initializer != null)
					{
						IFieldReference fieldReference = initializer.Member as IFieldReference;
						if ((fieldReference != null) && this.target.Equals(fieldReference))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// True when the assembly is itself the target's assembly or any of its modules lists it
		/// among assembly references.
		/// </summary>
		private static bool ReferencesAssembly(IAssembly assembly, IAssemblyReference assemblyReference)
		{
			if (assembly.Equals(assemblyReference))
			{
				return true;
			}
			foreach (IModule module in assembly.Modules)
			{
				foreach (IAssemblyReference reference in module.AssemblyReferences)
				{
					if (reference.Equals(assemblyReference))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the type first, then each nested type in depth-first order; for A containing B
		/// which contains C, the result is [A, B, C].
		/// </summary>
		private static ITypeDeclaration[] GetTypeAndNestedTypes(ITypeDeclaration type)
		{
			ITypeDeclarationCollection nestedTypes = type.NestedTypes;
			if (nestedTypes.Count != 0)
			{
				// The list holds the type, then each nested type's own expansion.
				ArrayList list = new ArrayList(nestedTypes.Count + 1);
				list.Add(type);
				foreach (ITypeDeclaration nestedType in nestedTypes)
				{
					list.AddRange(ReferenceEnumerator.GetTypeAndNestedTypes(nestedType));
				}
				ITypeDeclaration[] result = new ITypeDeclaration[list.Count];
				list.CopyTo(result);
				return result;
			}
			ITypeDeclaration[] single = new ITypeDeclaration[1];
			single[0] = type;
			return single;
		}

		/// <summary>
		/// Methods and fields are traced to the assembly of their declaring type; anything else
		/// yields null.
		/// </summary>
		private static IAssemblyReference GetAssemblyReference(object item)
		{
			ITypeReference typeReference = item as ITypeReference;
			if (typeReference != null)
			{
				return NameFormatter.GetAssemblyReference(typeReference);
			}
			IMethodReference methodReference = item as IMethodReference;
			if (methodReference != null)
			{
				return ReferenceEnumerator.GetAssemblyReference(methodReference.DeclaringType);
			}
			IFieldReference fieldReference = item as IFieldReference;
			if (fieldReference != null)
			{
				return ReferenceEnumerator.GetAssemblyReference(fieldReference.DeclaringType);
			}
			return null;
		}

		/// <summary>
		/// When the first phase runs out, control falls into the second phase in the same call, so
		/// no false is returned at the boundary. Once state is 2, every later call returns false.
		/// </summary>
		public bool MoveNext()
		{
			if (this.state == 0)
			{
				if (this.assemblyEnumerator.MoveNext())
				{
					this.current = this.assemblyEnumerator.Current;
					return true;
				}
				this.state = 1;
			}
			if (this.state == 1)
			{
				if (this.memberEnumerator.MoveNext())
				{
					this.current = this.memberEnumerator.Current;
					return true;
				}
				this.state = 2;
			}
			this.current = null;
			return false;
		}

		/// <summary>
		/// Restarts from the first phase and resets both enumerators, so the assembly list and the
		/// members are walked again.
		/// </summary>
		public void Reset()
		{
			this.state = 0;
			this.memberEnumerator.Reset();
			this.assemblyEnumerator.Reset();
		}

		public object Current
		{
			get
			{
				return this.current;
			}
		}
	}
}
