/*
 * Runs optimizing rewrite passes over code-model declarations, mutating them in place and
 * returning the rewritten node. Property and event visits chain several optimizers in a fixed
 * order, with each pass's output feeding the next. InlineProxyBody and CreateTranslatedMethod
 * clone, translate and re-optimize a method so an iterator's MoveNext logic can replace the body
 * of the method that builds it. The nested rewriters are separate passes. One attaches explicitly
 * implemented accessors to properties and events, one casts call targets to interfaces, one moves
 * leading constructor assignments into field initializers, and one turns dynamic call-site
 * plumbing into dynamic expressions. CodeRewriterBase supplies the current type and member to the
 * passes built on it.
 */
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Cloning;
using System;
using System.Collections.Generic;
using System.Collections;

namespace Reflector.Translation
{
    internal partial class OptimizerPipeline : CodeModelRewriter
    {
		/// <summary>
		/// Each optimizer is a fresh instance whose result replaces value, so the order matters: a
		/// later pass sees the output of the earlier ones. Each pass is bracketed by a LogInfo and
		/// a LogWarning call carrying the same name.
		/// </summary>
		public override IPropertyDeclaration VisitPropertyDeclaration(IPropertyDeclaration value)
		{
		    DebugOutput.LogInfo("Optimizer.LiteralExpressionOptimizer");
			value = new LiteralExpressionOptimizer().VisitPropertyDeclaration(value);
		    DebugOutput.LogWarning("Optimizer.LiteralExpressionOptimizer");

		    DebugOutput.LogInfo("Optimizer.ObjectCreateExpression");
			value = new ObjectCreateExpressionOptimizer().VisitPropertyDeclaration(value);
		    DebugOutput.LogWarning("Optimizer.ObjectCreateExpression");

		    DebugOutput.LogInfo("Optimizer.OverloadExpressionOptimizer");
			value = new OverloadExpressionOptimizer().VisitPropertyDeclaration(value);
		    DebugOutput.LogWarning("Optimizer.OverloadExpressionOptimizer");

		    // The automatic-property pass runs last and only when the configuration enables
		    // property backing fields; otherwise the property leaves after the overload pass.
		    if (config.UsePropertyBackingFields)
		    {
		        DebugOutput.LogInfo("Optimizer.OptimizeAutomaticPropertyDeclaration");
		        value = new AutomaticPropertyDeclarationOptimizer().VisitPropertyDeclaration(value);
		        DebugOutput.LogWarning("Optimizer.OptimizeAutomaticPropertyDeclaration");
		    }
			return value;
		}

		/// <summary>
		/// Same chain as for properties, but without the automatic-property pass, which has no
		/// event counterpart here.
		/// </summary>
		public override IEventDeclaration VisitEventDeclaration(IEventDeclaration value)
		{
		    DebugOutput.LogInfo("Optimizer.LiteralExpressionOptimizer");
			value = new LiteralExpressionOptimizer().VisitEventDeclaration(value);
		    DebugOutput.LogWarning("Optimizer.LiteralExpressionOptimizer");

		    DebugOutput.LogInfo("Optimizer.ObjectCreateExpression");
			value = new ObjectCreateExpressionOptimizer().VisitEventDeclaration(value);
		    DebugOutput.LogWarning("Optimizer.ObjectCreateExpression");

		    DebugOutput.LogInfo("Optimizer.OverloadExpressionOptimizer");
			value = new OverloadExpressionOptimizer().VisitEventDeclaration(value);
		    DebugOutput.LogWarning("Optimizer.OverloadExpressionOptimizer");
			return value;
		}

		/// <summary>
		/// Rewrites originalMethod only when every step succeeds: iterator info must be found,
		/// MoveNext must be rewritten, and a body must be built. If any step yields null, the
		/// method is left untouched.
		/// </summary>
		private void InlineProxyBody(IMethodDeclaration originalMethod)
		{
			// CopyTranslatedMethod is passed as the callback, so any method the helper needs comes
			// back as a translated, optimized copy rather than the raw declaration.
			IteratorRewriter.IteratorInfo redirect = IteratorRewriter.BuildIteratorInfo(originalMethod, this.CopyTranslatedMethod);
			if (redirect != null)
			{
				IMethodDeclaration redirectMethod = redirect.GetMoveNextMethod();
				
				// The MoveNext method is copied under originalMethod's name before rewriting, so
				// the rewritten body reads as if it were the original method's own code.
				IteratorRewriter.MoveNextBody assignment = IteratorRewriter.RewriteMoveNext(CreateTranslatedMethod(originalMethod, redirectMethod), redirect);
				if (assignment != null)
				{
					IBlockStatement blockStatement = redirect.GetOriginalBody();
					IBlockStatement block = IteratorRewriter.BuildMoveNextBody(assignment, redirect);
					if ( block !=null)
					{
						// The existing block object is emptied and refilled rather than replaced,
						// so anything already holding originalMethod's body sees the new
						// single-block content.
						blockStatement.Statements.Clear();
						blockStatement.Statements.Add(block);				

						// A proxy method is retargeted to MoveNext, and an iterator-capable method
						// is flagged. Either cast may fail, and then that step is skipped.
						IProxyMethod proxyMethod = originalMethod as IProxyMethod;
						if (proxyMethod != null)
                            proxyMethod.Target = redirect.GetMoveNextMethod();

						IMethodIsIterator iteratorMethod = originalMethod as IMethodIsIterator;
						if (iteratorMethod != null)
							iteratorMethod.MethodIsIterator = true;
					}										
				}
			}
		}

		/// <summary>
		/// Produces a separate, fully processed copy of memberToInline. It clones the method,
		/// translates the clone's body in place, optionally renames it, and then runs a new
		/// OptimizerPipeline over it with the same config. The original declaration is never
		/// modified.
		/// </summary>
		private IMethodDeclaration CreateTranslatedMethod(IMethodDeclaration originalMethod, IMethodDeclaration memberToInline)
		{
			IMethodDeclaration inlinedCopy = new MemoryModelCloner(false, false, false, true, false).VisitMethodDeclaration(memberToInline);
			
			Translater translater = new Translater(this.config);
			ITypeDeclaration declaringTypeCopyInlinedCopy = (ITypeDeclaration)inlinedCopy.DeclaringType;
			// When the declaring type has a GenericType, the copy is re-pointed at it, so
			// translation resolves members against that type rather than the instance it was
			// cloned from.
			if (declaringTypeCopyInlinedCopy.GenericType != null)
				inlinedCopy.DeclaringType = declaringTypeCopyInlinedCopy.GenericType;

			translater.TranslateMethodDeclaration(inlinedCopy, (IMethodBody)inlinedCopy.Body);

			// A null originalMethod, which is what CopyTranslatedMethod passes, keeps the cloned
			// method's own name.
			if (originalMethod != null)
				inlinedCopy.Name = originalMethod.Name;

			return new OptimizerPipeline(this.config).VisitMethodDeclaration(inlinedCopy);
		}

		/// <summary>
		/// Returns true only when both operands have the same type reference and that type declares
		/// a static special-name method taking exactly (left type, right type) and returning
		/// System.Boolean. The method must be named op_Equality for identity or value equality, or
		/// op_Inequality for the inequality forms. For example, a == b with both operands of type T
		/// and T declaring op_Equality(T, T) returns true. If one side's type differs, Equals fails
		/// and the result is false, even if T has the operator.
		/// </summary>
		private static bool IsUserEqualityOperator(IBinaryExpression binaryExpression, ITypeDeclaration declaringType)
		{
			ITypeReference leftTypeRef = TranslateHelper.GetExpressionType(binaryExpression.Left, declaringType) as ITypeReference;
			ITypeReference rightTypeRef = TranslateHelper.GetExpressionType(binaryExpression.Right, declaringType) as ITypeReference;

            if ((leftTypeRef != null) && (rightTypeRef != null) && (leftTypeRef.Equals(rightTypeRef)))
			{
				ITypeDeclaration leftTypeDeclaration = leftTypeRef.Resolve();
				// An unresolvable type gives false, because its methods cannot be inspected.
				if (leftTypeDeclaration != null)
				{
					foreach (IMethodDeclaration methodDeclaration in leftTypeDeclaration.Methods)
					{
						if ((methodDeclaration.SpecialName) 
							&& (methodDeclaration.Static) 
							&& (methodDeclaration.Parameters.Count==2)
							&& (TranslateHelper.IsType(methodDeclaration.ReturnType.Type, "System", "Boolean"))
							&& (leftTypeRef.Equals(methodDeclaration.Parameters[0].ParameterType))
							&& (rightTypeRef.Equals(methodDeclaration.Parameters[1].ParameterType)))
						{
							switch (binaryExpression.Operator)
							{
								case BinaryOperator.IdentityEquality:
								case BinaryOperator.ValueEquality:
									if (methodDeclaration.Name == "op_Equality")
									{
										return true;
									}
									break;
								case BinaryOperator.IdentityInequality:
								case BinaryOperator.ValueInequality:
									if (methodDeclaration.Name == "op_Inequality")
									{
										return true;
									}
									break;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Callback adapter for BuildIteratorInfo; it passes a null original so the copy keeps its
		/// own name.
		/// </summary>
		private IMethodDeclaration CopyTranslatedMethod(IMethodDeclaration memberToInline)
		{
			return CreateTranslatedMethod(null, memberToInline);
		}

		/// <summary>
		/// Binds explicitly implemented accessor methods to properties and events on the
		/// implementing type. Only the type's methods are visited; each one may add or update a
		/// property or event in the type's own collections. Nested declarations are not walked,
		/// because base.VisitTypeDeclaration is never called.
		/// </summary>
		private class ImplicitInterfaceOptimizer : CodeModelRewriter
		{
			public override ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration value)
			{
				foreach (IMethodDeclaration methodDeclaration in value.Methods)
				{
					TranslateMethodDeclaration(methodDeclaration);
				}
				return value;
			}

			/// <summary>
			/// Only the event type is compared; names and declaring types are not.
			/// </summary>
			internal static bool HaveSameEventType(IEventReference target, IEventReference source)
			{
				if (!target.EventType.Equals(source.EventType))
					return false;

				return true;
			}

			/// <summary>
			/// Properties match when their types match and their parameter types match position by
			/// position. Parameter names are ignored, and a count mismatch fails before the loop so
			/// indexing stays in range.
			/// </summary>
			internal static bool HaveSamePropertySignature(IPropertyReference target, IPropertyReference source)
			{
				if (!target.PropertyType.Equals(source.PropertyType))
					return false;
				IParameterDeclarationCollection targetParameters = target.Parameters;
				IParameterDeclarationCollection sourceParameters = source.Parameters;
				if (targetParameters.Count != sourceParameters.Count)
					return false;

				for (int i = 0; i < targetParameters.Count; i++)
				{
					if (!targetParameters[i].ParameterType.Equals(sourceParameters[i].ParameterType))
						return false;
				}
				return true;
			}

			/// <summary>
			/// Looks up or creates a property on the type that declares getMethod, named after the
			/// interface's full type name plus the property name. If the full type name is
			/// N.Outer+IFoo and the property is Bar, the name is N.Outer.IFoo.Bar. An existing
			/// property with that name and the same signature is reused. Otherwise a clone is added
			/// to the type's Properties. Returns null when the declaring type is not a type
			/// reference or does not resolve. Both getters and setters are passed in as getMethod.
			/// </summary>
			private static IPropertyDeclaration FindOrCreateProperty(IMethodDeclaration getMethod, IPropertyDeclaration originalProperty)
			{
				ITypeReference declaringType = getMethod.DeclaringType as ITypeReference;
				if (declaringType!=null)
				{
					ITypeDeclaration declaringTypeDeclaration = declaringType.Resolve();
					if (declaringTypeDeclaration != null)
					{
						string propertyName = TranslateHelper.GetFullTypeName((ITypeReference)originalProperty.DeclaringType).Replace('+', '.') + "." + originalProperty.Name;
						foreach (IPropertyDeclaration propertyDeclaration in declaringTypeDeclaration.Properties)
						{
							if (propertyName == propertyDeclaration.Name
								&& HaveSamePropertySignature(originalProperty, propertyDeclaration))
								return propertyDeclaration;
						}
						// The clone's accessors are cleared so it carries only the methods the
						// caller assigns. The other accessor is attached when its own implementing
						// method is visited.
						IPropertyDeclaration result = new MemoryModelCloner(false, false, false, false, false).VisitPropertyDeclaration(originalProperty);
						result.DeclaringType = declaringTypeDeclaration;
						result.Name = propertyName;
						result.SetMethod = null;
						result.GetMethod = null;
						declaringTypeDeclaration.Properties.Add(result);
						return result;
					}
				}
				return null;
			}

			/// <summary>
			/// Same find-or-create scheme as FindOrCreateProperty, for events. Here the full type
			/// name is used as returned, without replacing '+', and all three accessor slots of a
			/// newly created event start empty.
			/// </summary>
			private static IEventDeclaration FindOrCreateEvent(IMethodDeclaration getMethod, IEventDeclaration originalEvent)
			{
				ITypeReference declaringType = getMethod.DeclaringType as ITypeReference;
				if (declaringType != null)
				{
					ITypeDeclaration declaringTypeDeclaration = declaringType.Resolve();
				    if (declaringTypeDeclaration != null)
				    {
				        string eventName = TranslateHelper.GetFullTypeName((ITypeReference)originalEvent.DeclaringType) + "." + originalEvent.Name;
				        foreach (IEventDeclaration eventDeclaration in declaringTypeDeclaration.Events)
				        {
				            if (eventName == eventDeclaration.Name
				                && HaveSameEventType(originalEvent, eventDeclaration))
				                return eventDeclaration;
				        }
				        IEventDeclaration result = new MemoryModelCloner().VisitEventDeclaration(originalEvent);
				        result.DeclaringType = declaringTypeDeclaration;
				        result.Name = eventName;
				        result.AddMethod = null;
				        result.RemoveMethod = null;
				        result.InvokeMethod = null;
				        declaringTypeDeclaration.Events.Add(result);
				        return result;
				    }
				}
				return null;
			}

			/// <summary>
			/// Handles only special-name methods with exactly one entry in Overrides. It searches
			/// the overridden method's declaring type, properties before events, for the member
			/// whose accessor is that overridden method. It then binds methodDeclaration to the
			/// matching slot of the same-named member on the implementing type. The first match
			/// ends the search.
			/// </summary>
			private static void TranslateMethodDeclaration(IMethodDeclaration methodDeclaration)
			{
				if ((methodDeclaration.SpecialName) && (methodDeclaration.Overrides.Count==1))
				{
					IMethodReference overrideMethod = methodDeclaration.Overrides[0];
					ITypeReference declaringType = overrideMethod.DeclaringType as ITypeReference;
					if (declaringType != null)
					{
						ITypeDeclaration declaringTypeDeclaration = declaringType.Resolve();
						if (declaringTypeDeclaration != null)
						{
							foreach (IPropertyDeclaration propertyDeclaration in declaringTypeDeclaration.Properties)
							{
								if (overrideMethod.Equals(propertyDeclaration.GetMethod))
								{
									IPropertyDeclaration property = FindOrCreateProperty(methodDeclaration, propertyDeclaration);
									// Skips assignment when the found property already uses this
									// method, for example when it was found rather than created.
									if ((property != null) && (!methodDeclaration.Equals(property.GetMethod)))
									{
										property.GetMethod = methodDeclaration;
									}
									// Returns after a property match, so a method matched as a
									// property accessor is never also checked against events.
									return;
								}
								if (overrideMethod.Equals(propertyDeclaration.SetMethod))
								{
									IPropertyDeclaration property = FindOrCreateProperty(methodDeclaration, propertyDeclaration);
									if ((property != null) && (!methodDeclaration.Equals(property.SetMethod)))
									{
										property.SetMethod = methodDeclaration;
									}
									return;
								}
							}
							foreach (IEventDeclaration eventDeclaration in declaringTypeDeclaration.Events)
							{
								if (overrideMethod.Equals(eventDeclaration.AddMethod))
								{
									IEventDeclaration ev = FindOrCreateEvent(methodDeclaration, eventDeclaration);
									if ((ev != null) && (!methodDeclaration.Equals(ev.AddMethod)))
									{
										ev.AddMethod = methodDeclaration;
									}
									// Leaves the event loop after the first accessor match.
									// Nothing follows the loop, so this ends processing just as
									// the property returns do.
									break;
								}
								if (overrideMethod.Equals(eventDeclaration.RemoveMethod))
								{
									IEventDeclaration ev = FindOrCreateEvent(methodDeclaration, eventDeclaration);
									if ((ev != null) && (!methodDeclaration.Equals(ev.RemoveMethod)))
									{
										ev.RemoveMethod = methodDeclaration;
									}
									break;
								}
								if (overrideMethod.Equals(eventDeclaration.InvokeMethod))
								{
									IEventDeclaration ev = FindOrCreateEvent(methodDeclaration, eventDeclaration);
									if ((ev != null) && (!methodDeclaration.Equals(ev.InvokeMethod)))
									{
										ev.InvokeMethod = methodDeclaration;
									}
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Base for rewriters that need to know where they are. Each declaration visit saves the
		/// current type or member, sets the one being visited, delegates to the base rewriter, and
		/// restores the saved value in finally. Nested declarations therefore see the innermost
		/// one, and an exception still restores the outer one.
		/// </summary>
		private class CodeRewriterBase : CodeModelRewriter
		{
			private ITypeDeclaration currentType;
			private IMemberDeclaration currentMember;

			/// <summary>
			/// Prefers the type being visited. Failing that, it resolves the current member's
			/// declaring type. It returns null when neither is set, when the declaring type is not
			/// a type reference, or when resolution fails.
			/// </summary>
			protected ITypeDeclaration GetContainingType()
			{
				if (currentType != null)
				{
					return currentType;
				}
				if (currentMember != null)
				{
					ITypeReference declaringTypeReference = currentMember.DeclaringType as ITypeReference;
					if (declaringTypeReference != null)
					{
						return declaringTypeReference.Resolve();
					}
				}
				return null;
			}

			protected IMemberDeclaration GetCurrentMember()
			{
				return currentMember;
			}

			/// <summary>
			/// Nested type visits are safe because the previous type is restored in finally, not
			/// cleared.
			/// </summary>
			public override ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration value)
			{
				ITypeDeclaration pushTypeDeclaration = currentType;
				try
				{
					currentType = value;
					value = base.VisitTypeDeclaration(value);
				}
				finally
				{
					currentType = pushTypeDeclaration;
				}
				return value;
			}

			/// <summary>
			/// Saves the enclosing member, marks this method as current while its body is
			/// rewritten, and restores the saved member afterwards.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value)
			{
				IMethodDeclaration pushMember = (IMethodDeclaration) currentMember;
				try
				{
					currentMember = value;
					value = base.VisitMethodDeclaration(value);
				}
				finally
				{
					currentMember = pushMember;
				}
				return value;
			}

			public override IFieldDeclaration VisitFieldDeclaration(IFieldDeclaration value)
			{
				IMethodDeclaration pushMember = (IMethodDeclaration) currentMember;
				try
				{
					currentMember = value;
					value = base.VisitFieldDeclaration(value);
				}
				finally
				{
					currentMember = pushMember;
				}
				return value;
			}

			/// <summary>
			/// Same save, set and restore sequence as for methods, so expressions inside accessors
			/// report the property as the current member.
			/// </summary>
			public override IPropertyDeclaration VisitPropertyDeclaration(IPropertyDeclaration value)
			{
				IPropertyDeclaration pushMember = (IPropertyDeclaration) currentMember;
				try
				{
					currentMember = value;
					value = base.VisitPropertyDeclaration(value);
				}
				finally
				{
					currentMember = pushMember;
				}
				return value;
			}

			public override IEventDeclaration VisitEventDeclaration(IEventDeclaration value)
			{
				IEventDeclaration pushMember = (IEventDeclaration) currentMember;
				try
				{
					currentMember = value;
					value = base.VisitEventDeclaration(value);
				}
				finally
				{
					currentMember = pushMember;
				}
				return value;
			}
		}

		/// <summary>
		/// Inserts interface casts on calls to interface methods whose target is statically a class
		/// or struct type. The cast is added only when that type, or a base type, lists the
		/// interface and has a method whose Overrides contains the called method. For example,
		/// obj.Dispose() on a type that implements IDisposable.Dispose this way becomes
		/// ((IDisposable)obj).Dispose().
		/// </summary>
		private class ImplicitInterfaceInvokeOptimizer : CodeRewriterBase
		{
			public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression expression)
			{
				IMethodReferenceExpression methodReferenceExpression = expression.Method as IMethodReferenceExpression;
				if (methodReferenceExpression != null)
				{
					IMethodReference methodReference = methodReferenceExpression.Method;
					ITypeReference methodDeclaringType = methodReference.DeclaringType as ITypeReference;
					if (methodDeclaringType!=null)
					{
						// The target's type is computed relative to the containing type from
						// CodeRewriterBase, so it depends on this rewriter being entered through a
						// type or member visit.
						ITypeReference resolvedExpressionTypeReference = TranslateHelper.GetExpressionType(methodReferenceExpression.Target, this.GetContainingType()) as ITypeReference;
						if (resolvedExpressionTypeReference!=null)
						{
							ITypeDeclaration methodDeclaringTypeDeclaration = methodDeclaringType.Resolve();
							if (methodDeclaringTypeDeclaration != null)
							{
								if (methodDeclaringTypeDeclaration.Interface)
								{
									ITypeDeclaration resolvedExpressionTypeDeclaration = resolvedExpressionTypeReference.Resolve();
									if (resolvedExpressionTypeDeclaration != null)
									{
										if (!resolvedExpressionTypeDeclaration.Interface)
										{
											if (HasInterfaceImplementation(resolvedExpressionTypeDeclaration, methodReference, methodDeclaringType))
											{
												methodReferenceExpression.Target = TranslateHelper.CreateCastExp(methodDeclaringType, methodReferenceExpression.Target);
											}
										}
									}
								}
							}
						}
					}
				}
				// The target is rewritten before delegating, so the base visit also walks the new
				// cast and the call's arguments.
				return base.VisitMethodInvokeExpression(expression);
			}

			/// <summary>
			/// Checks the type itself and then each base type in turn. A level counts only if it
			/// both lists the interface and has a method overriding interfaceMethod. If a type
			/// lists the interface without such a method, the search continues upward. The search
			/// stops with false at a missing or unresolvable base type.
			/// </summary>
			private bool HasInterfaceImplementation(ITypeDeclaration toTypeDeclaration, IMethodReference interfaceMethod, ITypeReference interfaceTypeReference)
			{
				if (toTypeDeclaration.Interfaces.Contains(interfaceTypeReference))
				{
					foreach (IMethodDeclaration methodDeclaration in toTypeDeclaration.Methods)
					{
						if (methodDeclaration.Overrides.Contains(interfaceMethod))
							return true;
					}
				}
				ITypeReference type = toTypeDeclaration.BaseType;
				if (type != null)
				{
					ITypeDeclaration typeDeclaration = type.Resolve();
					if (typeDeclaration != null)
					{
						return HasInterfaceImplementation(typeDeclaration, interfaceMethod, interfaceTypeReference);
					}
				}
				return false;
			}
		}

		/// <summary>
		/// For reference types, moves leading field assignments out of the static constructor and
		/// the sole instance constructor into field initializers. It then drops constructors that
		/// become removable. Value types are returned untouched. Nested types and members are not
		/// visited, because the base visit is never called.
		/// </summary>
		private class ConstructorDeclarationOptimizer : CodeRewriterBase
		{
			public override ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration value)
			{
				if (!TranslateHelper.IsValueType(value))
				{
                    IMethodDeclaration code = GetStaticConstructor(value);
					if (code != null)
					{
						IBlockStatement block = code.Body as IBlockStatement;
						if (block != null)
						{
							// An emptied static constructor is removed. The removal happens before
							// GetSoleConstructor scans value.Methods, so that scan sees the
							// updated list.
							InlineFieldInitializers(value, block, code.Token);
							if (block.Statements.Count == 0)
							{
								value.Methods.Remove(code);
							}
						}
					}

					// The instance constructor is inlined only when it is the type's single
					// constructor, named .ctor, with an instance receiver and either no
					// initializer or a plain base() call.
					IConstructorDeclaration ctor = GetSoleConstructor(value);
					if ((ctor != null) && (ctor.Name == ".ctor") && (ctor.HasThis))
					{
						IBlockStatement block = ctor.Body as IBlockStatement;
						if (block != null)
						{
							InlineFieldInitializers(value, block, ctor.Token);
							// The emptied instance constructor is removed only if it is public and
							// takes no parameters. Anything else would change how the type can be
							// constructed.
							if ((block.Statements.Count == 0) && (ctor.Visibility == MethodVisibility.Public))
							{
								if (ctor.Parameters.Count == 0)
								{
									value.Methods.Remove(ctor);
								}
							}
						}
					}
				}
				return value;
			}

			/// <summary>
			/// Consumes statements from the front of block while each is an assignment to a field
			/// of declaringType that has no initializer yet. Instance fields qualify through
			/// this.f, static fields through TypeName.f when that type declares the field, and the
			/// field's staticness must match the form used. The assigned value must also not use
			/// this, base or an argument. Each accepted value becomes the field's initializer, and
			/// its statement is removed. The first statement that fails any check stops the scan,
			/// so later statements keep their order.
			/// </summary>
			private static void InlineFieldInitializers(ITypeDeclaration declaringType, IBlockStatement block, int token)
			{
				if (block.Statements.Count > 0)
				{
					// The i++ and i-- cancel out, so i stays 0. Each pass reads the current first
					// statement, RemoveAt(0) brings the next one to the front, and the loop ends
					// on an empty block or a break.
					for (int i = 0; i < block.Statements.Count; i++, i--)
					{
						IExpressionStatement assignement = block.Statements[i] as IExpressionStatement;
						if (assignement == null) 
							break;
						IAssignExpression expression = assignement.Expression as IAssignExpression;
						if (expression == null) 
							break;
						IFieldReferenceExpression target = expression.Target as IFieldReferenceExpression;
						if (target == null) 
							break;
						IFieldReference field = target.Field;
						bool isStaticField = false;
						bool isInstanceField = false;
						ITypeReferenceExpression fieldTarget = target.Target as ITypeReferenceExpression;
						// A static store qualifies only when written as a type reference equal to
						// the field's declaring type. A store through another type name is
						// rejected.
						if (fieldTarget != null && fieldTarget.Type.Equals(field.DeclaringType))
						{
							isStaticField = true;
						}
						if (target.Target is IThisReferenceExpression)
						{
							isInstanceField = true;
						}
						if (!isStaticField && !isInstanceField) 
							break;

						IFieldDeclaration originalField  = FindFieldDeclaration(field, declaringType);
						// A field that already has an initializer stops the scan. Otherwise one of
						// its two values would be lost.
						if ((originalField == null) || (originalField.Initializer != null))
							break;
						if (!(((originalField.Static == false) && (isInstanceField == true))
							 || ((originalField.Static == true) && (isStaticField == true))))
							break;

						// Values that read this, base or a constructor argument stay in the
						// constructor. Arguments do not exist outside the constructor body, so
						// such a value cannot become an initializer.
						if (ReferencesInstance(expression.Expression))
						{
							break;
						}
				
						originalField.Initializer = expression.Expression;
						int ilOffset = expression.Expression.IlOffset;
						if (ilOffset >= 0)
						{
							// The IL offset is stored under the constructor's token, so a type
							// with several constructors keeps one offset per constructor. A
							// negative offset is not stored.
							originalField.ConstructionIlOffset[token] = ilOffset;
						}
						block.Statements.RemoveAt(i);
					}
				}
			}

			/// <summary>
			/// Recognises only an argument-less instance .ctor call whose target is base, that is
			/// base(). For example, base(x) or this() returns false.
			/// </summary>
			private static bool IsBaseConstructorCall(IMethodInvokeExpression expression)
			{
				if (expression.Arguments.Count == 0)
				{
					IMethodReferenceExpression methodReferenceExpression = expression.Method as IMethodReferenceExpression;
					if ((methodReferenceExpression != null) && (methodReferenceExpression.Method.HasThis) && (methodReferenceExpression.Method.Name == ".ctor"))
					{
						if (methodReferenceExpression.Target is IBaseReferenceExpression)
							return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Returns the single constructor when there is exactly one and it chains to nothing or
			/// to base(). Returns null for two or more constructors, for none, or for chaining to
			/// this(...) or to base with arguments.
			/// </summary>
			private static IConstructorDeclaration GetSoleConstructor(ITypeDeclaration declaringType)
			{
				IConstructorDeclaration[] constructors = GetConstructors(declaringType);
				if (constructors == null || constructors.Length!=1)
					return null;
				IConstructorDeclaration constructor = constructors[0];
				IMethodInvokeExpression initializer = constructor.Initializer;
				if (initializer == null || IsBaseConstructorCall(initializer))
				{
					return constructor;
				}
				return null;
			}

			/// <summary>
			/// Returns the first static, parameterless method named .cctor, or null if there is
			/// none.
			/// </summary>
			private static IMethodDeclaration GetStaticConstructor(ITypeDeclaration declaringType)
			{
				foreach (IMethodDeclaration m in declaringType.Methods)
				{
					if (m.Static && m.Name == ".cctor" && m.Parameters.Count == 0)
					{
						return m;
					}
				}
				return null;
			}

			/// <summary>
			/// Collects every method that implements IConstructorDeclaration, whatever its name or
			/// staticness. It returns an empty array rather than null when there are none.
			/// </summary>
			private static IConstructorDeclaration[] GetConstructors(ITypeDeclaration declaringType)
			{
				System.Collections.ArrayList constructors = new System.Collections.ArrayList();
				foreach (IMethodDeclaration m in declaringType.Methods)
				{
					IConstructorDeclaration ctor = m as IConstructorDeclaration;
					if (ctor != null)
					{
						constructors.Add(ctor);
					}
				}
				IConstructorDeclaration[] result = new IConstructorDeclaration[constructors.Count];
				constructors.CopyTo(result, 0);
				return result;
			}

			/// <summary>
			/// Matches by Equals between the declaration and the reference, searching only the
			/// given type's own Fields.
			/// </summary>
			private static IFieldDeclaration FindFieldDeclaration(IFieldReference fieldReference, ITypeDeclaration declaringType)
			{
				foreach (IFieldDeclaration f in declaringType.Fields)
				{
					if (f.Equals(fieldReference))
					{
						return f;
					}
				}
				return null;
			}

			/// <summary>
			/// Uses a new detector per call, because a detector's flag is never reset.
			/// </summary>
			private static bool ReferencesInstance(IExpression expression)
			{
				InstanceUseDetector finder = new InstanceUseDetector();
				finder.VisitExpression(expression);
				return finder.UsesInstance();
			}

			/// <summary>
			/// Sets a single flag when the visited expression tree contains any base, this or
			/// argument reference, anywhere in the tree.
			/// </summary>
			private class InstanceUseDetector : CodeModelVisitor
			{
				private bool instanceUsed;

				public override void VisitBaseReferenceExpression(IBaseReferenceExpression expression)
				{
					this.instanceUsed = true;
					base.VisitBaseReferenceExpression(expression);
				}

				public override void VisitArgumentReferenceExpression(IArgumentReferenceExpression expression)
				{
					this.instanceUsed = true;
					base.VisitArgumentReferenceExpression(expression);
				}

				public override void VisitThisReferenceExpression(IThisReferenceExpression expression)
				{
					this.instanceUsed = true;
					base.VisitThisReferenceExpression(expression);
				}

				public bool UsesInstance()
				{
					return this.instanceUsed;
				}
			}
		}

	    private partial class DynamicOptimizer : CodeRewriterBase
	    {
            /// <summary>
            /// Removes call-site initializer statements from the block before its statements are
            /// visited. IsSiteInitializer records each site's kind as a side effect, so the Invoke
            /// calls visited later in the same block can already be rewritten.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                ArrayList removeStatement = new ArrayList();
                for (int i = 0; i < block.Statements.Count; i++)
                {
                    IConditionStatement cs = block.Statements[i] as IConditionStatement;
                    if (cs != null && IsSiteInitializer(cs))
                    { 
                        removeStatement.Add(i);
                    }
                }
                if (removeStatement.Count>0)
                {
                    // Indices are removed in descending order so earlier indices remain valid. For
                    // example, with [1, 3], index 3 is removed first and then index 1.
                    removeStatement.Reverse();
                    foreach (int removeIndex in removeStatement)
                    {
                        block.Statements.RemoveAt(removeIndex);
                    }
                }
                // The base visit runs only after the initializers are recorded and removed. Child
                // expressions, including Invoke calls on the same sites, are visited with the
                // tables already filled.
                return base.VisitBlockStatement(block);
            }

            /// <summary>
            /// Rewrites Invoke calls whose first argument is a field whose name starts with
            /// &lt;&gt;p__Site and that has been recorded as a site. The tables are checked in a
            /// fixed order: method call, property get, property set, indexer get, indexer set,
            /// conversion, unary operator, binary operator. The first table holding the field
            /// decides the expression built. Unrecorded sites and all other calls go to the base
            /// visitor.
            /// </summary>
            public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression expression)
            {
                if (expression.Method is IMethodReferenceExpression)
                {
                    var remove = expression.Method as IMethodReferenceExpression;

                    // At least two arguments are required; the conversion branch below reads
                    // Arguments[1] as the value to cast.
                    if (remove.Method.Name == "Invoke" && expression.Arguments.Count >= 2 && expression.Arguments[0] is IFieldReferenceExpression)
                    {
                        var aField = expression.Arguments[0] as IFieldReferenceExpression;
                        if (aField != null)
                        {
                            if (aField.Field.Name.StartsWith("<>p__Site"))
                            {
                                if (invokeSites.ContainsKey(aField))
                                {
                                    var newExpression = BuildDynamicMethodCall(expression, aField);
                                    // The built expression is visited again, so dynamic calls
                                    // nested in its parts are rewritten too.
                                    return VisitMethodInvokeExpression(newExpression);
                                }
                                if (getPropertyNames.ContainsKey(aField))
                                {
                                    var newExpression = BuildPropertyGet(expression, aField);
                                    return VisitDynamicPropertyReferenceExpression(newExpression);
                                }
                                if (setPropertyNames.ContainsKey(aField))
                                {
                                    var newExpression = BuildPropertySet(expression, aField);
                                    return VisitAssignExpression(newExpression);
                                }
                                if (getIndexerSites.ContainsKey(aField))
                                {
                                    var newExpression = BuildIndexerGet(expression, aField);
                                    return VisitDynamicPropertyIndexerExpression(newExpression);
                                }
                                if (indexerSetSites.ContainsKey(aField))
                                {
                                    var newExpression = BuildIndexerAssign(expression, aField);
                                    return VisitAssignExpression(newExpression);
                                }
                                if (convertSites.ContainsKey(aField))
                                {
                                    // A conversion site becomes a plain cast of the second Invoke
                                    // argument to the recorded type.
                                    var type = (IType)convertSites[aField];
                                    ICastExpression newExpression = new CastExpression();
                                    newExpression.TargetType = type;
                                    newExpression.Expression = expression.Arguments[1];

                                    // Offsets recorded as elided for this site are copied onto the
                                    // cast, but only if the cast supports IElidedOffsetInfo.
                                    // Otherwise they are dropped.
                                    if (elidedOffsets.Contains(aField))
                                    { 
                                        IElidedOffsetInfo elideInfo = newExpression as IElidedOffsetInfo;
                                        if (elideInfo != null)
                                        {
                                            foreach (int Ofst in (ArrayList)elidedOffsets[aField])
                                            {
                                                elideInfo.AddElidedOffset(Ofst);
                                            }
                                        }
                                    }

                                    return VisitCastExpression(newExpression);
                                }
                                if (unaryOperators.ContainsKey(aField))
                                {
                                    var newExpression = BuildDynamicUnary(expression, aField);
                                    return VisitDynamicUnaryExpression(newExpression);
                                }
                                if (binaryOperators.ContainsKey(aField))
                                {
                                    var newExpression = BuildDynamicBinary(expression, aField);
                                    return VisitDynamicBinaryExpression(newExpression);
                                }
                            }
                        }
                    }
                }
                return base.VisitMethodInvokeExpression(expression);
            }

            /// <summary>
            /// Matches the statement shape "if (siteField == ...) { siteField = M(N(a, b, ...));
            /// }". The site field's name must start with &lt;&gt;p__Site, the assignment must be
            /// the Then block's only statement, and N's name selects the site kind. On a match, the
            /// matching record helper stores the site. Returns true when the statement should be
            /// removed from its block.
            /// </summary>
            bool IsSiteInitializer(IConditionStatement cs)
            {
                var be = cs.Condition as IBinaryExpression;
                if (be != null)
                {
                    if (be.Operator == BinaryOperator.IdentityEquality)
                    {
                        var field = be.Left as IFieldReferenceExpression;
                        if (field != null && field.Field.Name.StartsWith("<>p__Site"))
                        {
                            // A Then block with more or fewer statements than one is not treated
                            // as an initializer, and the statement stays.
                            if (cs.Then.Statements.Count == 1)
                            {
                                IExpressionStatement exp = cs.Then.Statements[0] as IExpressionStatement;
                                if (exp != null)
                                {
                                    IAssignExpression ae = exp.Expression as IAssignExpression;
                                    if (ae != null)
                                    {
                                        // The assignment must store into the same field the
                                        // condition compares, or the statement is left alone.
                                        if (ae.Target.Equals(field))
                                        {
                                            IMethodInvokeExpression mie = ae.Expression as IMethodInvokeExpression;
                                            if (mie != null && mie.Arguments.Count >= 1)
                                            { 
                                                var NextExpression = mie.Arguments[0] as IMethodInvokeExpression;
                                                if (NextExpression != null)
                                                {
                                                    IMethodReferenceExpression mre = NextExpression.Method as IMethodReferenceExpression;
                                                    // N needs at least two arguments before its name is
                                                    // even considered.
                                                    if (mre!=null && NextExpression.Arguments.Count >= 2)
                                                    {
                                                        switch (mre.Method.Name)
                                                        { 
                                                            case "InvokeMember":
                                                                if (TryRecordMethodSite(cs, field, NextExpression))
                                                                {
                                                                    return true;
                                                                }
                                                                break;
                                                            case "GetMember":
                                                                if (TryRecordPropertyGetSite(cs, field, NextExpression))
                                                                {
                                                                    return true;
                                                                }
                                                                break;
                                                            case "SetMember":
                                                                if (TryRecordPropertySetSite(cs, field, NextExpression))
                                                                {
                                                                    return true;
                                                                }
                                                                break;
                                                            // Indexer sites are recorded unconditionally and
                                                            // always reported as initializers. The other kinds
                                                            // count only when their Try helper accepts them.
                                                            case "GetIndex":
                                                                RecordIndexerGetSite(cs, field, NextExpression);
                                                                return true;
                                                            case "SetIndex":
                                                                RecordIndexerSetSite(cs, field, NextExpression);
                                                                return true;
                                                            case "Convert":
                                                                if (TryRecordTypeOfSite(cs, field, NextExpression))
                                                                {
                                                                    return true;
                                                                }
                                                                break;
                                                            case "UnaryOperation":
                                                            case "BinaryOperation":
                                                                if (TryRecordOperatorSite(cs, field, NextExpression))
                                                                {
                                                                    return true;
                                                                }
                                                                break; 
                                                        }
                                                    }
                                                }
                                            }
                                        }  
                                    }
                                }
                            }
                        }
                    }
                }
                // Any shape mismatch or rejected site keeps the statement in its block unchanged.
                return false;
            }
        }
	}
}
