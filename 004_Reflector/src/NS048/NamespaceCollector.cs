/*
 * Walks a code model and gathers the names of the namespaces that the visited code refers to
 * through types. Each visit override takes the types in one construct, such as base types,
 * signatures, casts, creations and variables, and passes them to AnalyzeType before calling the
 * base visitor. AnalyzeType unwraps composite types down to named type references and hands their
 * namespace to AddNamespace. AddNamespace skips duplicates and the namespace currently being
 * visited. Read Namespaces after the walk to get the sorted result.
 */
namespace Reflector.NS048
{
	using Reflector.Cloning;
	using System;
	using Reflector.CodeModel;
	using System.Collections;

	internal class NamespaceCollector : CodeModelVisitor
	{
		/// <summary>
		/// Namespace whose contents are being visited, or null outside any namespace; AddNamespace
		/// compares against its Name.
		/// </summary>
		private INamespace currentNamespace;
		/// <summary>
		/// Distinct namespace names found so far, kept in first-seen order until Namespaces sorts
		/// them.
		/// </summary>
		private ArrayList namespaceList = new ArrayList();

		public override void VisitNamespace(INamespace value)
		{
			// Saves and restores the enclosing value, so that after a nested namespace visit the
			// filter again uses the outer namespace.
			INamespace previousNamespace = this.currentNamespace;
			this.currentNamespace = value;
			base.VisitNamespace(value);
			this.currentNamespace = previousNamespace;
		}

		/// <summary>
		/// Covers the base type and each implemented interface; member types are picked up when the
		/// base visitor reaches the members.
		/// </summary>
		public override void VisitTypeDeclaration(ITypeDeclaration value)
		{
			this.AnalyzeType(value.BaseType);
			foreach (IType type in value.Interfaces)
			{
				this.AnalyzeType(type);
			}
			base.VisitTypeDeclaration(value);
		}

		public override void VisitMethodDeclaration(IMethodDeclaration value)
		{
			this.AnalyzeType(value.ReturnType.Type);
			foreach (IParameterDeclaration declaration in value.Parameters)
			{
				this.AnalyzeType(declaration.ParameterType);
			}
			base.VisitMethodDeclaration(value);
		}

		public override void VisitFieldDeclaration(IFieldDeclaration value)
		{
			this.AnalyzeType(value.FieldType);
			base.VisitFieldDeclaration(value);
		}

		public override void VisitPropertyDeclaration(IPropertyDeclaration value)
		{
			this.AnalyzeType(value.PropertyType);
			foreach (IParameterDeclaration declaration in value.Parameters)
			{
				this.AnalyzeType(declaration.ParameterType);
			}
			base.VisitPropertyDeclaration(value);
		}

		public override void VisitEventDeclaration(IEventDeclaration value)
		{
			this.AnalyzeType(value.EventType);
			base.VisitEventDeclaration(value);
		}

		/// <summary>
		/// Uses the declaring type of the attribute constructor, which is the attribute class
		/// itself.
		/// </summary>
		public override void VisitCustomAttribute(ICustomAttribute value)
		{
			this.AnalyzeType(value.Constructor.DeclaringType);
			base.VisitCustomAttribute(value);
		}

		public override void VisitTypeOfExpression(ITypeOfExpression value)
		{
			this.AnalyzeType(value.Type);
			base.VisitTypeOfExpression(value);
		}

		public override void VisitTryCastExpression(ITryCastExpression value)
		{
			this.AnalyzeType(value.TargetType);
			base.VisitTryCastExpression(value);
		}

		public override void VisitCanCastExpression(ICanCastExpression value)
		{
			this.AnalyzeType(value.TargetType);
			base.VisitCanCastExpression(value);
		}

		public override void VisitCastExpression(ICastExpression value)
		{
			this.AnalyzeType(value.TargetType);
			base.VisitCastExpression(value);
		}

		public override void VisitFieldReferenceExpression(IFieldReferenceExpression value)
		{
			// Only a target written as a type, as in a static member access, adds a namespace
			// here; other targets add nothing in this method.
			this.AnalyzeExpression(value.Target);
			base.VisitFieldReferenceExpression(value);
		}

		public override void VisitMethodReferenceExpression(IMethodReferenceExpression value)
		{
			this.AnalyzeExpression(value.Target);
			base.VisitMethodReferenceExpression(value);
		}

		public override void VisitEventReferenceExpression(IEventReferenceExpression value)
		{
			this.AnalyzeExpression(value.Target);
			base.VisitEventReferenceExpression(value);
		}

		public override void VisitObjectCreateExpression(IObjectCreateExpression value)
		{
			this.AnalyzeType(value.Type);
			base.VisitObjectCreateExpression(value);
		}

		public override void VisitPropertyReferenceExpression(IPropertyReferenceExpression value)
		{
			this.AnalyzeExpression(value.Target);
			base.VisitPropertyReferenceExpression(value);
		}

		public override void VisitSizeOfExpression(ISizeOfExpression value)
		{
			this.AnalyzeType(value.Type);
			base.VisitSizeOfExpression(value);
		}

		public override void VisitStackAllocateExpression(IStackAllocateExpression value)
		{
			this.AnalyzeType(value.Type);
			base.VisitStackAllocateExpression(value);
		}

		public override void VisitVariableDeclaration(IVariableDeclaration value)
		{
			this.AnalyzeType(value.VariableType);
			base.VisitVariableDeclaration(value);
		}

		private void AnalyzeExpression(IExpression value)
		{
			ITypeReferenceExpression expression = value as ITypeReferenceExpression;
			if (expression != null)
			{
				this.AnalyzeType(expression.Type);
			}
		}

		private void AnalyzeType(IType value)
		{
			// Unwraps composite types recursively until a named type reference is reached; types
			// matching none of the checked shapes add nothing.
			ITypeReference reference = value as ITypeReference;
			if (reference != null)
			{
				// For a nested type the owner is another type reference, so recursion climbs to
				// the outermost type and its namespace is used. For Outer.Inner in namespace N,
				// Inner recurses to Outer, whose owner is not a type reference, so N is added.
				ITypeReference ownerReference = reference.Owner as ITypeReference;
				if (ownerReference != null)
				{
					this.AnalyzeType(ownerReference);
				}
				else
				{
					this.AddNamespace(reference.Namespace);
				}
			}
			else
			{
				IArrayType arrayType = value as IArrayType;
				if (arrayType != null)
				{
					this.AnalyzeType(arrayType.ElementType);
				}
				else
				{
					IPointerType pointerType = value as IPointerType;
					if (pointerType != null)
					{
						this.AnalyzeType(pointerType.ElementType);
					}
					else
					{
						IReferenceType referenceType = value as IReferenceType;
						if (referenceType != null)
						{
							this.AnalyzeType(referenceType.ElementType);
						}
						else
						{
							// Optional and required modifiers contribute both the modified type
							// and the modifier type.
							IOptionalModifier optionalModifier = value as IOptionalModifier;
							if (optionalModifier != null)
							{
								this.AnalyzeType(optionalModifier.ElementType);
								this.AnalyzeType(optionalModifier.Modifier);
							}
							else
							{
								IRequiredModifier requiredModifier = value as IRequiredModifier;
								if (requiredModifier != null)
								{
									this.AnalyzeType(requiredModifier.ElementType);
									this.AnalyzeType(requiredModifier.Modifier);
								}
								else
								{
									IFunctionPointer functionPointer = value as IFunctionPointer;
									// Uses the pointer's return type and each parameter type.
									if (functionPointer != null)
									{
										this.AnalyzeType(functionPointer.ReturnType.Type);
										foreach (IParameterDeclaration declaration in functionPointer.Parameters)
										{
											this.AnalyzeType(declaration.ParameterType);
										}
									}
								}
							}
						}
					}
				}
			}
		}

		private void AddNamespace(string value)
		{
			// With currentNamespace set to System.Collections, a reference to System.Collections
			// gives no entry, while System.Text is added once. Outside any namespace, every name
			// not already listed is added.
			if (((this.currentNamespace == null) || (value != this.currentNamespace.Name)) && !this.namespaceList.Contains(value))
			{
				this.namespaceList.Add(value);
			}
		}

		public ICollection Namespaces
		{
			get
			{
				// Sorts the list in place and returns the same list object, not a copy, so later
				// visits change what callers already hold.
				this.namespaceList.Sort();
				return this.namespaceList;
			}
		}
	}
}
