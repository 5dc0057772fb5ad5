/*
 * Produces a deep copy of a Reflector code model by building fresh in-memory objects for
 * assemblies, modules, types, members, IL bodies, statements, expressions and type shapes,
 * overriding the visit methods of CodeModelRewriter. Cloning runs top-down from VisitAssembly or
 * from any lower visit method, and five flags set at construction decide how far the walk descends
 * below each level. Identity tables map source assemblies, modules, types, fields, methods and
 * variables to their clones, so back-pointers and repeated visits resolve to the same copy. The
 * currentType field carries the type being cloned down to its members and nested types, and it is
 * restored after each type.
 */
using System;
using System.Collections;
using Reflector.CodeModel;
using Reflector.Cloning;
using Reflector.Comparison;

namespace Reflector.Cloning
{
	/// <summary>
	/// Its visit methods return new objects rather than the visited ones. The tables live as long
	/// as the instance, so later calls on the same cloner reuse mappings recorded by earlier calls.
	/// </summary>
	internal class MemoryModelCloner : CodeModelRewriter
	{
		#region Fields

		/// <summary>
		/// Gates three steps in VisitAssembly: visiting an assembly's modules and resources, and
		/// resolving its entry point.
		/// </summary>
		private bool cloneModules;
		/// <summary>
		/// Gates cloning a module's types and unmanaged resources in VisitModule, and a type's
		/// nested types in VisitTypeDeclaration.
		/// </summary>
		private bool cloneTypes;
		/// <summary>
		/// Gates cloning the methods, fields, properties and events of each type declaration.
		/// </summary>
		private bool cloneMembers;
		/// <summary>
		/// Gates cloning the IL body of each method; when off, cloned methods carry no Body.
		/// </summary>
		private bool cloneMethodBodies;
		/// <summary>
		/// When set, Documentation is copied onto cloned types, methods, fields, properties and
		/// events; otherwise the clone keeps its own default.
		/// </summary>
		private bool cloneDocumentation;
		/// <summary>
		/// Maps a source assembly to its clone. VisitAssembly fills it before modules are visited,
		/// so VisitModule can point each cloned module at the cloned assembly.
		/// </summary>
		private IDictionary assemblyTable;
		/// <summary>
		/// Maps a source module to its clone. Assembly and module references and both resource
		/// kinds consult it to redirect their Context or Module to the cloned module when one
		/// exists.
		/// </summary>
		private IDictionary moduleTable;
		/// <summary>
		/// Maps a source type declaration to its clone. A hit makes VisitTypeDeclaration return the
		/// existing clone, so a type reached by two paths is copied once.
		/// </summary>
		private IDictionary typeTable;
		private IDictionary fieldTable;
		/// <summary>
		/// Maps a source method declaration to its clone. Property and event accessors use it for
		/// reuse, and VisitAssembly uses it to find the cloned entry point.
		/// </summary>
		private IDictionary methodTable;
		/// <summary>
		/// Maps a source variable declaration to its clone within one method. It is cleared on
		/// every VisitMethodDeclaration call, so VisitVariableReference only maps to variables
		/// declared since that call.
		/// </summary>
		private IDictionary variableTable;

		/// <summary>
		/// Clone of the type whose members or nested types are being visited, or null outside any
		/// type. Members take it as DeclaringType and nested types take it as Owner, in place of
		/// the source type.
		/// </summary>
		private object currentType = null;

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves every depth flag false. With these settings an assembly clone lacks modules, a
		/// module clone lacks types, a type clone lacks members and nested types, and documentation
		/// is not copied.
		/// </summary>
		public MemoryModelCloner()
		{
			this.cloneModules = true;
			this.cloneTypes = true;
			this.cloneMembers = true;
			this.cloneMethodBodies = true;
			this.assemblyTable = new Hashtable();
			this.moduleTable = new Hashtable();
			this.typeTable = new Hashtable();
			this.fieldTable = new Hashtable();
			this.methodTable = new Hashtable();
			this.variableTable = new Hashtable();
			// These assignments fix the final flag values for this constructor, so all five depth
			// options end up off.
			this.cloneModules = false;
			this.cloneTypes = false;
			this.cloneMembers = false;
			this.cloneMethodBodies = false;
			this.cloneDocumentation = false;
		}

		/// <summary>
		/// Takes each depth flag from the matching argument. Passing true for all five gives a full
		/// deep copy down to method bodies and documentation.
		/// </summary>
		public MemoryModelCloner(bool cloneModules, bool cloneTypes, bool cloneMembers, bool cloneMethodBodies, bool cloneDocumentation)
		{
			this.cloneModules = true;
			this.cloneTypes = true;
			this.cloneMembers = true;
			this.cloneMethodBodies = true;
			this.assemblyTable = new Hashtable();
			this.moduleTable = new Hashtable();
			this.typeTable = new Hashtable();
			this.fieldTable = new Hashtable();
			this.methodTable = new Hashtable();
			this.variableTable = new Hashtable();
			// The arguments replace the true values assigned just above. cloneDocumentation has no
			// earlier value and comes only from its argument.
			this.cloneModules = cloneModules;
			this.cloneTypes = cloneTypes;
			this.cloneMembers = cloneMembers;
			this.cloneMethodBodies = cloneMethodBodies;
			this.cloneDocumentation = cloneDocumentation;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Clones the assembly header and its attributes, registers the clone, and then, when
		/// cloneModules is set, descends into modules and resources and maps the entry point.
		/// </summary>
		public override IAssembly VisitAssembly( IAssembly p0)
		{
			if (p0 == null)
			{
				throw new ArgumentNullException("value");
			}
			// A Status that is null or empty lets cloning go ahead. Any other text throws before
			// any object is built.
			if ((p0.Status != null) && (p0.Status != ""))
			{
				throw new InvalidOperationException();
			}
			IAssembly assembly = new Reflector.CodeModel.Memory.Assembly();
			// Manager, location, identity and hash values are taken directly from the source
			// without being visited.
			assembly.AssemblyManager=p0.AssemblyManager;
			assembly.Location=p0.Location;
			assembly.Type=p0.Type;
			assembly.Name=p0.Name;
			assembly.Version=p0.Version;
			assembly.Culture=p0.Culture;
			assembly.PublicKey=p0.PublicKey;
			assembly.PublicKeyToken=p0.PublicKeyToken;
			assembly.HashValue=p0.HashValue;
			assembly.HashAlgorithm=p0.HashAlgorithm  ;
			assembly.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			// The clone is registered before modules are visited so VisitModule finds it for
			// module.Assembly. Hashtable.Add throws ArgumentException if one instance clones the
			// same source assembly twice.
			this.assemblyTable.Add(p0, assembly);
			if (this.cloneModules)
			{
				assembly.Modules.AddRange(VisitModuleCollection(p0.Modules));
				assembly.Resources.AddRange(VisitResourceCollection(p0.Resources));
				if (p0.EntryPoint != null)
				{
					// Hashtable returns null for an absent key. EntryPoint therefore ends null
					// unless the entry method was cloned during the module walk, which needs
					// cloneTypes and cloneMembers as well.
					assembly.EntryPoint = (IMethodDeclaration) this.methodTable[p0.EntryPoint];
				}
			}
			return assembly;
		}

		/// <summary>
		/// Copies the identity fields of an assembly reference. Context points at the cloned module
		/// when its source module is already in moduleTable, and otherwise at the source module
		/// itself.
		/// </summary>
		public override IAssemblyReference VisitAssemblyReference( IAssemblyReference p0)
		{
			IAssemblyReference reference = new Reflector.CodeModel.Memory.AssemblyReference();
			reference.Name=p0.Name;
			reference.Version=p0.Version;
			reference.Culture=p0.Culture;
			reference.PublicKeyToken=p0.PublicKeyToken;
			reference.HashValue=p0.HashValue;
			reference.Retargetable=p0.Retargetable;
			// Example: while VisitModule clones module M, M is not yet registered, so a reference
			// whose Context is M keeps the source M; a reference made after M is registered gets
			// the clone.
			reference.Context = (this.moduleTable.Contains(p0.Context)) ? (IModule) this.moduleTable[p0.Context] : p0.Context;
			return reference;
		}

		/// <summary>
		/// Clones a module's header, attributes and reference lists, and registers the clone. When
		/// cloneTypes is set it also clones the module's types and unmanaged resources.
		/// </summary>
		public override IModule VisitModule(IModule p0)
		{
			if (p0 == null)
			{
				throw new ArgumentNullException("value");
			}
			IModule module = new Reflector.CodeModel.Memory.Module();
			module.Name=p0.Name;
			module.Location=p0.Location;
			module.Version=p0.Version;
			module.TargetRuntimeVersion=p0.TargetRuntimeVersion;
			module.FileAlignment=p0.FileAlignment;
			module.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			module.Pe32Plus=p0.Pe32Plus;
			module.Required32Bit=p0.Required32Bit;
			// Reached from VisitAssembly, this finds the clone that VisitAssembly registered
			// first. A module cloned on its own keeps the source assembly.
			module.Assembly = (this.assemblyTable.Contains(p0.Assembly)) ? (IAssembly) this.assemblyTable[p0.Assembly] : p0.Assembly;
			module.AssemblyReferences.AddRange(VisitAssemblyReferenceCollection(p0.AssemblyReferences));
			module.ModuleReferences.AddRange(VisitModuleReferenceCollection(p0.ModuleReferences));
			
			// The module is registered after its reference lists but before its types, so the
			// types, and the resources that VisitAssembly clones afterwards, find the clone.
			this.moduleTable.Add(p0, module);
			if (this.cloneTypes)
			{
				module.Types.AddRange(VisitTypeDeclarationCollection(p0.Types));
				module.UnmanagedResources.AddRange(VisitUnmanagedResourceCollection(p0.UnmanagedResources));
			}
			return module;
		}

		/// <summary>
		/// Copies the name and redirects Context to a cloned module in the same way
		/// VisitAssemblyReference does.
		/// </summary>
		public override IModuleReference VisitModuleReference(IModuleReference p0)
		{
			IModuleReference reference = new Reflector.CodeModel.Memory.ModuleReference();
			reference.Name=p0.Name;
			reference.Context = (this.moduleTable.Contains(p0.Context)) ? (IModule) this.moduleTable[p0.Context] : p0.Context;
			return reference;
		}

		/// <summary>
		/// Namespaces are not cached, so each visit yields a new namespace object. The types inside
		/// come from typeTable when they were already cloned.
		/// </summary>
		public override INamespace VisitNamespace(INamespace p0)
		{
			INamespace clonedNamespace = new Reflector.CodeModel.Memory.Namespace();
			clonedNamespace.Name=p0.Name;
			clonedNamespace.Types.AddRange(VisitTypeDeclarationCollection(p0.Types));
			return clonedNamespace;
		}

		/// <summary>
		/// Clones a type declaration at most once per source type and recurses into its members and
		/// nested types according to the depth flags. Throws ArgumentNullException for null input.
		/// </summary>
		public override ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration p0)
		{
			if (p0 == null)
			{
				throw new ArgumentNullException("value");
			}
			// Returning the cached clone keeps every path that reaches this type, such as a nested
			// type list and a module type list, pointing at one copy.
			if (this.typeTable.Contains(p0))
			{
				return (ITypeDeclaration) this.typeTable[p0];
			}
			Reflector.CodeModel.Memory.TypeDeclaration declaration = new Reflector.CodeModel.Memory.TypeDeclaration();
			// currentType is non-null only while an enclosing type's members or nested types are
			// being visited. In that case the cloned outer type becomes Owner; a top-level type
			// keeps the source Owner.
			declaration.Owner = (this.currentType == null) ? p0.Owner : this.currentType;
			declaration.Name=p0.Name;
			declaration.Token=p0.Token;
			declaration.Namespace=p0.Namespace;
			if (p0.BaseType != null)
			{
				// The base type goes through VisitTypeReference. A type whose BaseType is null
				// leaves the clone's BaseType unset.
				declaration.BaseType = this.VisitTypeReference(p0.BaseType);
			}
			declaration.Visibility=p0.Visibility;
			declaration.Interface=p0.Interface;
			declaration.Abstract=p0.Abstract;
			declaration.Sealed=p0.Sealed  ;
			declaration.SpecialName=p0.SpecialName;
			declaration.RuntimeSpecialName=p0.RuntimeSpecialName;
			declaration.BeforeFieldInit=p0.BeforeFieldInit;
			declaration.GenericArguments.AddRange(VisitTypeCollection(p0.GenericArguments));
			// The clone is registered after its generic arguments but before its interfaces and
			// members. Anything reached from those that visits this same declaration gets this
			// clone instead of starting a second copy.
			this.typeTable.Add(p0, declaration);
			declaration.Interfaces.AddRange(VisitTypeReferenceCollection(p0.Interfaces));
			// The outer currentType is saved and put back after members and nested types, so when
			// a nested type finishes, its parent is again the current type.
			object previousType = this.currentType;
			this.currentType = declaration;
			if (this.cloneMembers)
			{
				// Methods are cloned before properties and events. When a resolved accessor is the
				// same object as an entry in Methods, VisitMethodDeclaration returns this clone
				// from methodTable rather than making a second copy.
				declaration.Methods.AddRange(VisitMethodDeclarationCollection(p0.Methods));
				declaration.Fields.AddRange(VisitFieldDeclarationCollection(p0.Fields));
				declaration.Properties.AddRange(VisitPropertyDeclarationCollection(p0.Properties));
				declaration.Events.AddRange(VisitEventDeclarationCollection(p0.Events));
			}
			if (this.cloneTypes)
			{
				declaration.NestedTypes.AddRange(VisitTypeDeclarationCollection(p0.NestedTypes));
			}
			// currentType is restored before attributes are cloned, so only members and nested
			// types see this clone as the current type.
			this.currentType = previousType;
			declaration.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			if (this.cloneDocumentation)
			{
				declaration.Documentation=p0.Documentation  ;
			}
			return declaration;
		}

		public override ITypeReference VisitTypeReference(ITypeReference p0)
		{
			return base.VisitTypeReference(p0);
		}

		/// <summary>
		/// Clones one method. It chooses ConstructorDeclaration for instance constructors, copies
		/// flags and signature parts, and clones the IL body when cloneMethodBodies is set.
		/// </summary>
		public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration p0)
		{
			// The table is cleared before the null check and the cache check, so even a call that
			// returns a cached clone starts a fresh variable scope for what is visited next.
			this.variableTable.Clear();
			if (p0 == null)
			{
				throw new ArgumentNullException("value");
			}
			if (this.methodTable.Contains(p0))
			{
				return (IMethodDeclaration) this.methodTable[p0];
			}
			// Example: SpecialName with Name ".ctor" gives a ConstructorDeclaration. A static
			// constructor named ".cctor", or an ordinary method, gives a plain MethodDeclaration.
			Reflector.CodeModel.Memory.MethodDeclaration declaration = ((p0.SpecialName && (p0.Name == ".ctor"))
				? new Reflector.CodeModel.Memory.ConstructorDeclaration()
				: new Reflector.CodeModel.Memory.MethodDeclaration());
			// Inside VisitTypeDeclaration the DeclaringType is the cloned type. A method cloned on
			// its own keeps the source DeclaringType.
			declaration.DeclaringType = (IType)((this.currentType != null) ? this.currentType : p0.DeclaringType);
			declaration.Name=p0.Name;
			declaration.CallingConvention=p0.CallingConvention;
			declaration.ExplicitThis=p0.ExplicitThis;
			declaration.HasThis=p0.HasThis;
			declaration.Visibility=p0.Visibility;
			declaration.Abstract=p0.Abstract;
			declaration.Final=p0.Final;
			declaration.HideBySignature=p0.HideBySignature;
			declaration.NewSlot=p0.NewSlot;
			declaration.RuntimeSpecialName=p0.RuntimeSpecialName;
			declaration.SpecialName=p0.SpecialName;
			declaration.Static=p0.Static;
			declaration.Virtual=p0.Virtual;
			declaration.Token=p0.Token  ;
			// The proxy target and the iterator flag are copied only from sources that implement
			// those interfaces. Other sources leave both at the clone's defaults.
			IProxyMethod method = p0 as IProxyMethod;
			if (method != null)
			{
				declaration.Target=method.Target;
			}
			IMethodIsIterator iterator = p0 as IMethodIsIterator;
			if (iterator != null)
			{
				declaration.MethodIsIterator=iterator.MethodIsIterator;
			}
			// The return type goes through VisitMethodReturnType, which builds a new return type
			// object on every call.
			declaration.ReturnType = this.VisitMethodReturnType(p0.ReturnType);
			declaration.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			declaration.GenericArguments.AddRange(VisitTypeCollection(p0.GenericArguments));
			declaration.Parameters.AddRange(VisitParameterDeclarationCollection(p0.Parameters));
			declaration.Overrides.AddRange(VisitMethodReferenceCollection(p0.Overrides));
			if (this.cloneMethodBodies)
			{
				// Only a body that is an IMethodBody is cloned. A null body, or one of another
				// kind, leaves the clone without a body.
				IMethodBody body = p0.Body as IMethodBody;
				if (body != null)
				{
					declaration.Body = this.VisitMethodBody(body);
				}
			}
			if (this.cloneDocumentation)
			{
				declaration.Documentation = p0.Documentation;
			}
			// The clone is registered once fully built. Later visits of this source method, for
			// example through a property accessor or the assembly entry point, return it.
			this.methodTable.Add(p0, declaration);
			return declaration;
		}

		public override IMethodReference VisitMethodReference(IMethodReference p0)
		{
			return base.VisitMethodReference(p0);
		}

		/// <summary>
		/// Clones a field at most once per source field. The field type and the initializer are
		/// assigned directly rather than visited.
		/// </summary>
		public override IFieldDeclaration VisitFieldDeclaration(IFieldDeclaration p0)
		{
			if (p0 == null)
			{
				throw new ArgumentNullException("value");
			}
			if (this.fieldTable.Contains(p0))
			{
				return (IFieldDeclaration) this.fieldTable[p0];
			}
			// A cached hit returns the first clone, whose DeclaringType came from the currentType
			// in effect during that first visit.
			IFieldDeclaration declaration = new Reflector.CodeModel.Memory.FieldDeclaration();
			declaration.DeclaringType = (IType)((this.currentType != null) ? this.currentType : p0.DeclaringType);
			declaration.Name=p0.Name;
			declaration.Initializer=p0.Initializer;
			declaration.FieldType=p0.FieldType;
			declaration.Literal=p0.Literal;
			declaration.ReadOnly=p0.ReadOnly;
			declaration.RuntimeSpecialName=p0.RuntimeSpecialName;
			declaration.SpecialName=p0.SpecialName;
			declaration.Static=p0.Static;
			declaration.Visibility=p0.Visibility;
			declaration.ConstructionIlOffset=p0.ConstructionIlOffset  ;
			declaration.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			if (this.cloneDocumentation)
			{
				declaration.Documentation=p0.Documentation  ;
			}
			this.fieldTable.Add(p0, declaration);
			return declaration;
		}

		public override IFieldReference VisitFieldReference(IFieldReference p0)
		{
			return base.VisitFieldReference(p0);
		}

		/// <summary>
		/// Clones a property on every visit, because no property table exists. Parameters and
		/// attributes are visited, while PropertyType is assigned unchanged.
		/// </summary>
		public override IPropertyDeclaration VisitPropertyDeclaration(IPropertyDeclaration p0)
		{
			IPropertyDeclaration declaration = new Reflector.CodeModel.Memory.PropertyDeclaration();
			declaration.DeclaringType = (IType)((this.currentType != null)
				? this.currentType
				: p0.DeclaringType);
			declaration.Name=p0.Name;
			declaration.SpecialName=p0.SpecialName;
			declaration.RuntimeSpecialName=p0.RuntimeSpecialName;
			declaration.HasThis=p0.HasThis;
			declaration.PropertyType=p0.PropertyType;
			declaration.Parameters.AddRange(VisitParameterDeclarationCollection(p0.Parameters));
			declaration.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			if (p0.SetMethod != null)
			{
				// Each accessor is resolved to its declaration and passed to
				// VisitMethodDeclaration, which reuses the clone already made from the type's
				// method list when the resolved object matches. The setter is visited before the
				// getter.
				declaration.SetMethod = this.VisitMethodDeclaration(p0.SetMethod.Resolve()  );
			}
			if (p0.GetMethod != null)
			{
				declaration.GetMethod = this.VisitMethodDeclaration (p0.GetMethod.Resolve());
			}
			if (this.cloneDocumentation)
			{
				declaration.Documentation=p0.Documentation  ;
			}
			return declaration;
		}

		/// <summary>
		/// Clones an event on every visit. EventType is assigned unchanged, and the add, remove and
		/// invoke accessors are resolved and reuse methodTable clones in the same way property
		/// accessors do.
		/// </summary>
		public override IEventDeclaration VisitEventDeclaration(IEventDeclaration p0)
		{
			IEventDeclaration declaration =
				new Reflector.CodeModel.Memory.EventDeclaration();
			declaration.DeclaringType = (IType)((this.currentType != null)
				? this.currentType
				: p0.DeclaringType );

			declaration.Name=p0.Name;
			declaration.EventType=p0.EventType;
			declaration.RuntimeSpecialName=p0.RuntimeSpecialName;
			declaration.SpecialName=p0.SpecialName;
			declaration.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			if (p0.AddMethod != null)
			{
				declaration.AddMethod = this.VisitMethodDeclaration (p0.AddMethod.Resolve());
			}
			if (p0.RemoveMethod != null)
			{
				declaration.RemoveMethod = this.VisitMethodDeclaration (p0.RemoveMethod.Resolve());
			}
			if (p0.InvokeMethod != null)
			{
				declaration.InvokeMethod = this.VisitMethodDeclaration (p0.InvokeMethod.Resolve());
			}
			if (this.cloneDocumentation)
			{
				declaration.Documentation=p0.Documentation ;
			}
			return declaration;
		}

		/// <summary>
		/// The type shape goes through VisitType, but the attributes are added without being
		/// visited, unlike the other attribute lists in this class.
		/// </summary>
		public override IMethodReturnType VisitMethodReturnType(IMethodReturnType p0)
		{
			IMethodReturnType type = new Reflector.CodeModel.Memory.MethodReturnType();
			type.Type = this.VisitType(p0.Type);
			type.Attributes.AddRange(p0.Attributes  );
			return type;
		}

		/// <summary>
		/// Parameter clones are not cached, so two visits of one source parameter give two separate
		/// objects.
		/// </summary>
		public override IParameterDeclaration VisitParameterDeclaration(IParameterDeclaration p0)
		{
			IParameterDeclaration declaration =
				new Reflector.CodeModel.Memory.ParameterDeclaration();
			declaration.Name=p0.Name;
			declaration.ParameterType = this.VisitType(p0.ParameterType);
			declaration.Attributes.AddRange(VisitCustomAttributeCollection(p0.Attributes));
			return declaration;
		}

		/// <summary>
		/// Copies the stack size and the locals-init flag, then instructions, exception handlers
		/// and locals. Each local variable clone is recorded in variableTable as it is visited.
		/// </summary>
		public override IMethodBody VisitMethodBody(IMethodBody p0)
		{
			IMethodBody body = new Reflector.CodeModel.Memory.MethodBody();
			body.MaxStack=p0.MaxStack;
			body.InitializeLocalVariables=p0.InitializeLocalVariables;
			body.Instructions.AddRange(VisitInstructionCollection(p0.Instructions));
			body.ExceptionHandlers.AddRange(VisitExceptionHandlerCollection(p0.ExceptionHandlers));
			body.LocalVariables.AddRange(VisitVariableDeclarationCollection(p0.LocalVariables));
			return body;
		}

		/// <summary>
		/// Copies the offset and the opcode, then clones the operand according to its runtime kind,
		/// tested in this order: field reference, method reference, string or boxed value type,
		/// IType, int array. Any other non-null operand throws NotSupportedException, and a null
		/// operand leaves Value unset.
		/// </summary>
		public override IInstruction VisitInstruction(IInstruction p0)
		{
			IInstruction instruction = new Reflector.CodeModel.Memory.Instruction();
			instruction.Offset=p0.Offset;
			instruction.Code=p0.Code;
			object value = p0.Value;
			if (value != null)
			{
				if (value is IFieldReference)
				{
					instruction.Value = this.VisitFieldReference(value as IFieldReference);
					return instruction;
				}
				if (value is IMethodReference)
				{
					instruction.Value = this.VisitMethodReference(value as IMethodReference);
					return instruction;
				}
				// Strings and boxed value types are assigned unchanged, not visited.
				if ((value is string) || (value is ValueType))
				{
					instruction.Value = value;
					return instruction;
				}
				if (value is IType)
				{
					instruction.Value = this.VisitType(value as IType);
					return instruction;
				}
				if (!(value is int[]))
				{
					throw new NotSupportedException("Invalid instruction type in cloner.");
				}
				// The int array is copied element by element into a new array, so later edits to
				// the clone's array do not touch the source instruction. Example: {4, 12, 30}
				// becomes a separate array holding 4, 12 and 30.
				int[] targets = (int[]) value;
				int[] targetsCopy = new int[targets.Length];
				targets.CopyTo(targetsCopy, 0);
				instruction.Value = targetsCopy;
			}
			return instruction;
		}

		/// <summary>
		/// Offsets and lengths are copied unchanged. Only CatchType is visited, because it is the
		/// one member here that holds a type.
		/// </summary>
		public override IExceptionHandler VisitExceptionHandler(IExceptionHandler p0)
		{
			IExceptionHandler handler = new Reflector.CodeModel.Memory.ExceptionHandler();
			handler.Type=p0.Type;
			handler.TryOffset=p0.TryOffset;
			handler.TryLength=p0.TryLength;
			handler.HandlerOffset=p0.HandlerOffset;
			handler.HandlerLength=p0.HandlerLength;
			handler.FilterOffset=p0.FilterOffset;
			handler.CatchType = this.VisitType(p0.CatchType);
			return handler;
		}

		/// <summary>
		/// Module points at the cloned module when VisitAssembly produced it, which it does because
		/// resources are visited after modules there. Otherwise the source module is kept.
		/// VisitFileResource follows the same rule.
		/// </summary>
		public override IResource VisitEmbeddedResource(IEmbeddedResource p0)
		{
			IEmbeddedResource resource = new Reflector.CodeModel.Memory.EmbeddedResource();
			resource.Visibility=p0.Visibility;
			resource.Name=p0.Name;
			resource.Value=p0.Value;
			resource.Module = this.moduleTable.Contains(p0.Module) ? (IModule) this.moduleTable[p0.Module] : (IModule) p0.Module;
			return resource;
		}

		public override IResource VisitFileResource(IFileResource p0)
		{
			IFileResource resource = new Reflector.CodeModel.Memory.FileResource();
			resource.Visibility=p0.Visibility;
			resource.Name=p0.Name;
			resource.Location=p0.Location;
			resource.Offset=p0.Offset;
			resource.HashValue=p0.HashValue;
			resource.Module = this.moduleTable.Contains(p0.Module) ? (IModule) this.moduleTable[p0.Module] : (IModule) p0.Module;
			return resource;
		}

		/// <summary>
		/// Unmanaged resources have no module link, so code page, language, name, type and value
		/// are all copied directly.
		/// </summary>
		public override IUnmanagedResource VisitUnmanagedResource(IUnmanagedResource p0)
		{
			IUnmanagedResource resource = new Reflector.CodeModel.Memory.UnmanagedResource();
			resource.CodePage=p0.CodePage;
			resource.Language=p0.Language;
			resource.Name=p0.Name;
			resource.Type=p0.Type;
			resource.Value=p0.Value  ;
			return resource;
		}

		/// <summary>
		/// The attribute constructor goes through VisitMethodReference, and the argument
		/// expressions are deep-cloned.
		/// </summary>
		public override ICustomAttribute VisitCustomAttribute(ICustomAttribute p0)
		{
			ICustomAttribute attribute = new Reflector.CodeModel.Memory.CustomAttribute();
			attribute.Constructor = this.VisitMethodReference(p0.Constructor);
			attribute.Arguments.AddRange(VisitExpressionCollection(p0.Arguments));
			return attribute;
		}

		/// <summary>
		/// Block clones recurse through VisitStatementCollection. Each statement clone in this
		/// class also copies IlOffset from its source.
		/// </summary>
		public override IStatement VisitBlockStatement(IBlockStatement p0)
		{
			IBlockStatement statement =new Reflector.CodeModel.Memory.BlockStatement();
			statement.Statements.AddRange(VisitStatementCollection(p0.Statements));
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitMethodReturnStatement(IMethodReturnStatement p0)
		{
			IMethodReturnStatement statement = new Reflector.CodeModel.Memory.MethodReturnStatement();
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		/// <summary>
		/// Yield return and yield break clones are built from the Reflector.Comparison statement
		/// types rather than the Reflector.CodeModel.Memory ones.
		/// </summary>
		public override IStatement VisitYieldReturnStatement(IMethodYieldReturnStatement p0)
		{
			IMethodYieldReturnStatement statement = new Reflector.Comparison.YieldReturnStatement();
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		/// <summary>
		/// Both branches are cast back to IBlockStatement because VisitBlockStatement is declared
		/// to return IStatement; the other statement cloners below do the same.
		/// </summary>
		public override IStatement VisitConditionStatement(IConditionStatement p0)
		{
			IConditionStatement statement = new Reflector.CodeModel.Memory.ConditionStatement();
			statement.Condition = this.VisitExpression(p0.Condition);
			statement.Then = (IBlockStatement) this.VisitBlockStatement(p0.Then);
			statement.Else = (IBlockStatement) this.VisitBlockStatement(p0.Else);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitTryCatchFinallyStatement(ITryCatchFinallyStatement p0)
		{
			ITryCatchFinallyStatement statement = new Reflector.CodeModel.Memory.TryCatchFinallyStatement();
			// The try, fault and finally blocks are visited in turn, then the catch clauses. Each
			// catch clause declares its variable before its body is visited.
			statement.Try = (IBlockStatement) this.VisitBlockStatement(p0.Try);
			statement.Fault = (IBlockStatement) this.VisitBlockStatement(p0.Fault);
			statement.Finally = (IBlockStatement) this.VisitBlockStatement(p0.Finally);
			statement.CatchClauses.AddRange(VisitCatchClauseCollection(p0.CatchClauses));
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IExpression VisitAssignExpression(IAssignExpression p0)
		{
			IAssignExpression expression = new Reflector.CodeModel.Memory.AssignExpression();
			expression.Target = this.VisitExpression(p0.Target);
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IStatement VisitExpressionStatement(IExpressionStatement p0)
		{
			IExpressionStatement statement = new Reflector.CodeModel.Memory.ExpressionStatement();
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		/// <summary>
		/// Body and Condition are visited in every case. Initializer and Increment are visited only
		/// when present, so a missing clause stays unset on the clone.
		/// </summary>
		public override IStatement VisitForStatement(IForStatement p0)
		{
			IForStatement statement = new Reflector.CodeModel.Memory.ForStatement();
			statement.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			statement.Condition = this.VisitExpression(p0.Condition);
			if (p0.Initializer != null)
			{
				statement.Initializer = this.VisitStatement(p0.Initializer);
			}
			if (p0.Increment != null)
			{
				statement.Increment = this.VisitStatement(p0.Increment);
			}
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		/// <summary>
		/// NextOffset can be read only from the Memory ForEachStatement type. A source of any other
		/// type passes -1 to the constructor.
		/// </summary>
		public override IStatement VisitForEachStatement(IForEachStatement p0)
		{
			Reflector.CodeModel.Memory.ForEachStatement statement = p0 as Reflector.CodeModel.Memory.ForEachStatement;
			IForEachStatement clonedStatement = new Reflector.CodeModel.Memory.ForEachStatement((statement != null) ? statement.NextOffset : -1);
			// The loop variable is cloned, and entered in variableTable, before Body is visited.
			// References to it inside the body therefore resolve to the cloned declaration.
			clonedStatement.Variable = this.VisitVariableDeclaration(p0.Variable);
			clonedStatement.Expression = this.VisitExpression(p0.Expression);
			clonedStatement.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			clonedStatement.IlOffset=p0.IlOffset;
			return clonedStatement;
		}

		public override IStatement VisitUsingStatement(IUsingStatement p0)
		{
			IUsingStatement statement = new Reflector.CodeModel.Memory.UsingStatement();
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitFixedStatement(IFixedStatement p0)
		{
			IFixedStatement statement = new Reflector.CodeModel.Memory.FixedStatement();
			// The variable is declared before the body is visited, as in foreach, so references to
			// it inside the body map to the clone.
			statement.Variable = this.VisitVariableDeclaration(p0.Variable);
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitLockStatement(ILockStatement p0)
		{
			ILockStatement statement = new Reflector.CodeModel.Memory.LockStatement();
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitWhileStatement(IWhileStatement p0)
		{
			 IWhileStatement statement = new Reflector.CodeModel.Memory.WhileStatement();
			statement.Condition = this.VisitExpression(p0.Condition);
			statement.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitDoStatement(IDoStatement p0)
		{
			IDoStatement statement = new Reflector.CodeModel.Memory.DoStatement();
			statement.Condition = this.VisitExpression(p0.Condition);
			statement.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitBreakStatement(IBreakStatement p0)
		{
			IStatement statement = new Reflector.CodeModel.Memory.BreakStatement();
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitYieldBreakStatement(IMethodYieldBreakStatement p0)
		{
			IStatement statement = new Reflector.Comparison.MethodYieldBreakStatement();
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitContinueStatement(IContinueStatement p0)
		{
			IStatement statement = new Reflector.CodeModel.Memory.ContinueStatement();
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitThrowExceptionStatement(IThrowExceptionStatement p0)
		{
			IThrowExceptionStatement statement = new Reflector.CodeModel.Memory.ThrowExceptionStatement();
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		/// <summary>
		/// Declaring through VisitVariableDeclaration records the clone, so later
		/// VisitVariableReference calls in the same method map to it.
		/// </summary>
		public override IExpression VisitVariableDeclarationExpression(IVariableDeclarationExpression p0)
		{
			IVariableDeclarationExpression expression = new Reflector.CodeModel.Memory.VariableDeclarationExpression();
			expression.Variable = this.VisitVariableDeclaration(p0.Variable);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		/// <summary>
		/// The event target is cast back because VisitEventReferenceExpression returns IExpression.
		/// VisitRemoveEventStatement does the same.
		/// </summary>
		public override IStatement VisitAttachEventStatement(IAttachEventStatement p0)
		{
			IAttachEventStatement statement = new Reflector.CodeModel.Memory.AttachEventStatement();
			statement.Event = (IEventReferenceExpression) this.VisitEventReferenceExpression(p0.Event);
			statement.Listener = this.VisitExpression(p0.Listener);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitRemoveEventStatement(IRemoveEventStatement p0)
		{
			IRemoveEventStatement statement = new Reflector.CodeModel.Memory.RemoveEventStatement();
			statement.Event = (IEventReferenceExpression) this.VisitEventReferenceExpression(p0.Event);
			statement.Listener = this.VisitExpression(p0.Listener);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitSwitchStatement(ISwitchStatement p0)
		{
			ISwitchStatement statement = new Reflector.CodeModel.Memory.SwitchStatement();
			statement.Expression = this.VisitExpression(p0.Expression);
			statement.Cases.AddRange(VisitSwitchCaseCollection(p0.Cases));
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitGotoStatement(IGotoStatement p0)
		{
			IGotoStatement statement = new Reflector.CodeModel.Memory.GotoStatement();
			statement.Name=p0.Name;
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitLabeledStatement(ILabeledStatement p0)
		{
			ILabeledStatement statement = new Reflector.CodeModel.Memory.LabeledStatement();
			statement.Name=p0.Name;
			statement.Statement = this.VisitStatement(p0.Statement);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitMemoryCopyStatement(IMemoryCopyStatement p0)
		{
			IMemoryCopyStatement statement = new Reflector.CodeModel.Memory.MemoryCopyStatement();
			statement.Destination = this.VisitExpression(p0.Destination);
			statement.Source = this.VisitExpression(p0.Source);
			statement.Length = this.VisitExpression(p0.Length);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitMemoryInitializeStatement(IMemoryInitializeStatement p0)
		{
			IMemoryInitializeStatement statement = new Reflector.CodeModel.Memory.MemoryInitializeStatement();
			statement.Offset = this.VisitExpression(p0.Offset);
			statement.Value = this.VisitExpression(p0.Value);
			statement.Length = this.VisitExpression(p0.Length);
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		public override IStatement VisitDebugBreakStatement(IDebugBreakStatement p0)
		{
			IStatement statement = new Reflector.CodeModel.Memory.DebugBreakStatement();
			statement.IlOffset=p0.IlOffset;
			return statement;
		}

		/// <summary>
		/// Member is tested first as a field reference and then as a property reference. A Member
		/// of any other kind leaves the clone's Member unset.
		/// </summary>
		public override IExpression VisitMemberInitializerExpression(IMemberInitializerExpression p0)
		{
			IMemberInitializerExpression expression = new Reflector.CodeModel.Memory.MemberInitializerExpression();
			IFieldReference reference = p0.Member as IFieldReference;
			if (reference != null)
			{
				expression.Member = this.VisitFieldReference(reference);
			}
			IPropertyReference propertyReference = p0.Member as IPropertyReference;
			if (propertyReference != null)
			{
				expression.Member = this.VisitPropertyReference(propertyReference);
			}
			expression.Value = this.VisitExpression(p0.Value);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitTypeOfExpression(ITypeOfExpression p0)
		{
			ITypeOfExpression expression = new Reflector.CodeModel.Memory.TypeOfExpression();
			expression.Type = this.VisitType(p0.Type);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		/// <summary>
		/// Field is assigned unchanged, and Type is visited only when present.
		/// VisitMethodOfExpression follows the same pattern for Method.
		/// </summary>
		public override IExpression VisitFieldOfExpression(IFieldOfExpression p0)
		{
			IFieldOfExpression expression = new Reflector.CodeModel.Memory.FieldOfExpression();
			expression.Field=p0.Field;
			if (p0.Type != null)
			{
				expression.Type = this.VisitTypeReference(p0.Type);
			}
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitMethodOfExpression(IMethodOfExpression p0)
		{
			IMethodOfExpression expression = new Reflector.CodeModel.Memory.MethodOfExpression();
			expression.Method=p0.Method;
			if (p0.Type != null)
			{
				expression.Type = this.VisitTypeReference(p0.Type);
			}
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		/// <summary>
		/// The initializer goes through VisitExpression and is cast back to IBlockExpression. The
		/// dimension expressions are deep-cloned.
		/// </summary>
		public override IExpression VisitArrayCreateExpression(IArrayCreateExpression p0)
		{
			IArrayCreateExpression expression = new Reflector.CodeModel.Memory.ArrayCreateExpression();
			expression.Type = this.VisitType(p0.Type);
			expression.Initializer = (IBlockExpression) this.VisitExpression(p0.Initializer);
			expression.Dimensions.AddRange(VisitExpressionCollection(p0.Dimensions));
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitBlockExpression(IBlockExpression p0)
		{
			IBlockExpression expression = new Reflector.CodeModel.Memory.BlockExpression();
			expression.Expressions.AddRange(VisitExpressionCollection(p0.Expressions));
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitBaseReferenceExpression(IBaseReferenceExpression p0)
		{
			IExpression expression = new Reflector.CodeModel.Memory.BaseReferenceExpression();
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitTryCastExpression(ITryCastExpression p0)
		{
			ITryCastExpression expression = new Reflector.CodeModel.Memory.TryCastExpression();
			expression.TargetType = this.VisitType(p0.TargetType);
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitCanCastExpression(ICanCastExpression p0)
		{
			ICanCastExpression expression = new Reflector.CodeModel.Memory.CanCastExpression();
			expression.TargetType = this.VisitType(p0.TargetType);
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitCastExpression(ICastExpression p0)
		{
			ICastExpression expression = new Reflector.CodeModel.Memory.CastExpression();
			expression.TargetType = this.VisitType(p0.TargetType);
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitConditionExpression(IConditionExpression p0)
		{
			IConditionExpression expression = new Reflector.CodeModel.Memory.ConditionExpression();
			expression.Condition = this.VisitExpression(p0.Condition);
			expression.Then = this.VisitExpression(p0.Then);
			expression.Else = this.VisitExpression(p0.Else);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitNullCoalescingExpression(INullCoalescingExpression p0)
		{
			INullCoalescingExpression expression = new Reflector.CodeModel.Memory.NullCoalescingExpression();
			expression.Condition = this.VisitExpression(p0.Condition);
			expression.Expression = this.VisitExpression(p0.Expression  );
			expression.IlOffset = p0.IlOffset;
			return expression;
		}

		public override IExpression VisitDelegateCreateExpression(IDelegateCreateExpression p0)
		{
			IDelegateCreateExpression expression = new Reflector.CodeModel.Memory.DelegateCreateExpression();
			expression.Target = this.VisitExpression(p0.Target);
			expression.Method = this.VisitMethodReference(p0.Method);
			expression.DelegateType = this.VisitTypeReference(p0.DelegateType);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		/// <summary>
		/// Body and parameters are cloned, while the captured method declaration, delegate type and
		/// return type are assigned unchanged.
		/// </summary>
		public override IExpression VisitAnonymousMethodExpression(IAnonymousMethodExpression p0)
		{
			IAnonymousMethodExpression expression = new Reflector.CodeModel.Memory.AnonymousMethodExpression();
			expression.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			expression.CapturedMethodDeclaration=p0.CapturedMethodDeclaration;
			expression.DelegateType=p0.DelegateType;
			expression.ReturnType=p0.ReturnType;
			expression.Parameters.AddRange(VisitParameterDeclarationCollection(p0.Parameters));
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitQueryExpression(IQueryExpression p0)
		{
			IQueryExpression expression = new Reflector.CodeModel.Memory.QueryExpression();
			expression.From = this.VisitFromClause(p0.From);
			expression.Body = this.VisitQueryBody(p0.Body);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		/// <summary>
		/// Clauses and Operation are visited in every case, and Continuation only when present.
		/// </summary>
		public override IQueryBody VisitQueryBody(IQueryBody p0)
		{
			IQueryBody body = new Reflector.CodeModel.Memory.QueryBody();
			body.Clauses.AddRange(this.VisitQueryClauseCollection(p0.Clauses));
			body.Operation = this.VisitQueryOperation(p0.Operation);
			if (p0.Continuation != null)
			{
				body.Continuation = this.VisitQueryContinuation(p0.Continuation);
			}
			return body;
		}

		public override ISelectOperation VisitSelectOperation(ISelectOperation p0)
		{
			ISelectOperation operation = new Reflector.CodeModel.Memory.SelectOperation();
			operation.Expression = this.VisitExpression(p0.Expression);
			return operation;
		}

		public override IGroupOperation VisitGroupOperation(IGroupOperation p0)
		{
			IGroupOperation operation = new Reflector.CodeModel.Memory.GroupOperation();
			operation.Item = this.VisitExpression(p0.Item);
			operation.Key = this.VisitExpression(p0.Key);
			return operation;
		}

		public override IWhereClause VisitWhereClause(IWhereClause p0)
		{
			IWhereClause clause = new Reflector.CodeModel.Memory.WhereClause();
			clause.Expression = this.VisitExpression(p0.Expression  );
			return clause;
		}

		public override ILetClause VisitLetClause(ILetClause p0)
		{
			ILetClause clause = new Reflector.CodeModel.Memory.LetClause();
			clause.Variable = this.VisitVariableDeclaration(p0.Variable);
			clause.Expression = this.VisitExpression(p0.Expression  );
			return clause;
		}

		public override IFromClause VisitFromClause(IFromClause p0)
		{
			IFromClause clause = new Reflector.CodeModel.Memory.FromClause();
			// VisitQueryExpression visits From before Body, so references to this range variable
			// inside the query body resolve to the cloned declaration.
			clause.Variable = this.VisitVariableDeclaration(p0.Variable);
			clause.Expression = this.VisitExpression(p0.Expression  );
			return clause;
		}

		public override IExpression VisitLambdaExpression(ILambdaExpression p0)
		{
			ILambdaExpression expression = new Reflector.CodeModel.Memory.LambdaExpression();
			expression.Body = this.VisitExpression(p0.Body);
			expression.Parameters.AddRange(this.VisitVariableDeclarationCollection(p0.Parameters));
			expression.IlOffset=p0.IlOffset;
			// The captured method declaration is assigned unchanged rather than looked up in
			// methodTable.
			expression.CapturedMethodDeclaration=p0.CapturedMethodDeclaration  ;
			return expression;
		}

		public override IExpression VisitTypeReferenceExpression(ITypeReferenceExpression p0)
		{
			ITypeReferenceExpression expression = new Reflector.CodeModel.Memory.TypeReferenceExpression();
			expression.Type = this.VisitTypeReference(p0.Type);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitFieldReferenceExpression(IFieldReferenceExpression p0)
		{
			IExpression expression = new Reflector.CodeModel.Memory.FieldReferenceExpression();
			((IFieldReferenceExpression) expression).Field = this.VisitFieldReference(p0.Field);
			((IFieldReferenceExpression) expression).Target = this.VisitExpression(p0.Target);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		/// <summary>
		/// Parameter is assigned unchanged, so the clone still points at the source parameter
		/// declaration.
		/// </summary>
		public override IExpression VisitArgumentReferenceExpression(IArgumentReferenceExpression p0)
		{
			IArgumentReferenceExpression expression = new Reflector.CodeModel.Memory.ArgumentReferenceExpression();
			expression.Parameter=p0.Parameter;
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitArgumentListExpression(IArgumentListExpression p0)
		{
			IExpression expression = new Reflector.CodeModel.Memory.ArgumentListExpression();
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitVariableReferenceExpression(IVariableReferenceExpression p0)
		{
			IVariableReferenceExpression expression = new Reflector.CodeModel.Memory.VariableReferenceExpression();
			// VisitVariableReference maps the variable to its clone when the declaration was
			// visited earlier in the same method scope.
			expression.Variable = this.VisitVariableReference(p0.Variable);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitPropertyIndexerExpression(IPropertyIndexerExpression p0)
		{
			IPropertyIndexerExpression expression = new Reflector.CodeModel.Memory.PropertyIndexerExpression();
			// Target is cast back to IPropertyReferenceExpression from the IExpression that
			// VisitPropertyReferenceExpression returns.
			expression.Target = (IPropertyReferenceExpression) this.VisitPropertyReferenceExpression(p0.Target);
			expression.Indices.AddRange(VisitExpressionCollection(p0.Indices));
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitDynamicPropertyIndexerExpression(IDynamicPropertyIndexerExpression p0)
		{
			// The concrete Memory type is used here so that CopyElidedOffsets can be called. The
			// source is passed as IElidedOffsetInfo, which is null when the source does not
			// implement that interface.
			Reflector.CodeModel.Memory.DynamicPropertyIndexerExpression expression = new Reflector.CodeModel.Memory.DynamicPropertyIndexerExpression();
			expression.Target = (IDynamicPropertyReferenceExpression) this.VisitDynamicPropertyReferenceExpression(p0.Target);
			expression.Indices.AddRange(VisitExpressionCollection(p0.Indices));
			expression.IlOffset=p0.IlOffset;
			expression.CopyElidedOffsets(p0 as IElidedOffsetInfo  );
			return expression;
		}

		public override IExpression VisitArrayIndexerExpression(IArrayIndexerExpression p0)
		{
			IArrayIndexerExpression expression = new Reflector.CodeModel.Memory.ArrayIndexerExpression();
			expression.Target = this.VisitExpression(p0.Target);
			expression.Indices.AddRange(VisitExpressionCollection(p0.Indices));
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression p0)
		{
			IMethodInvokeExpression expression = new Reflector.CodeModel.Memory.MethodInvokeExpression();
			expression.Method = this.VisitExpression(p0.Method);
			expression.Arguments.AddRange(VisitExpressionCollection(p0.Arguments));
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitMethodReferenceExpression(IMethodReferenceExpression p0)
		{
			// The concrete Memory type is kept for CopyElidedOffsets, while the methodRef
			// interface view sets the method, target and offset.
			Reflector.CodeModel.Memory.MethodReferenceExpression expression = new Reflector.CodeModel.Memory.MethodReferenceExpression();
			IMethodReferenceExpression methodRef = expression;
			methodRef.Method = this.VisitMethodReference(p0.Method);
			methodRef.Target = this.VisitExpression(p0.Target);
			methodRef.IlOffset=p0.IlOffset;
			expression.CopyElidedOffsets(p0 as IElidedOffsetInfo  );
			return methodRef;
		}

		public override IExpression VisitDynamicMethodReferenceExpression(IDynamicMethodReferenceExpression p0)
		{
			Reflector.CodeModel.Memory.DynamicMethodReferenceExpression expression = new Reflector.CodeModel.Memory.DynamicMethodReferenceExpression();
			expression.MethodName=p0.MethodName;
			expression.Target = this.VisitExpression(p0.Target);
			expression.IlOffset=p0.IlOffset;
			expression.CopyElidedOffsets(p0 as IElidedOffsetInfo);
			expression.CompileTimeTypePositions=p0.CompileTimeTypePositions  ;
			return expression;
		}

		public override IExpression VisitEventReferenceExpression(IEventReferenceExpression p0)
		{
			IEventReferenceExpression expression = new Reflector.CodeModel.Memory.EventReferenceExpression();
			expression.Event = this.VisitEventReference(p0.Event);
			expression.Target = this.VisitExpression(p0.Target);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitDelegateInvokeExpression(IDelegateInvokeExpression p0)
		{
			IDelegateInvokeExpression expression = new Reflector.CodeModel.Memory.DelegateInvokeExpression();
			expression.Target = this.VisitExpression(p0.Target);
			expression.Arguments.AddRange(VisitExpressionCollection(p0.Arguments));
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		/// <summary>
		/// Type and Arguments are visited in every case, while Constructor and Initializer are
		/// visited only when set.
		/// </summary>
		public override IExpression VisitObjectCreateExpression(IObjectCreateExpression p0)
		{
			IObjectCreateExpression expression = new Reflector.CodeModel.Memory.ObjectCreateExpression();
			expression.Type = this.VisitType(p0.Type);
			expression.Arguments.AddRange(VisitExpressionCollection(p0.Arguments));
			if (p0.Constructor != null)
			{
				expression.Constructor = this.VisitMethodReference(p0.Constructor);
			}
			if (p0.Initializer != null)
			{
				expression.Initializer = (IBlockExpression) this.VisitExpression(p0.Initializer);
			}
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitPropertyReferenceExpression(IPropertyReferenceExpression p0)
		{
			IPropertyReferenceExpression expression = new Reflector.CodeModel.Memory.PropertyReferenceExpression();
			expression.Target = this.VisitExpression(p0.Target);
			expression.Property = this.VisitPropertyReference(p0.Property);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitDynamicPropertyReferenceExpression(IDynamicPropertyReferenceExpression p0)
		{
			Reflector.CodeModel.Memory.DynamicPropertyReferenceExpression expression = new Reflector.CodeModel.Memory.DynamicPropertyReferenceExpression();
			expression.Target = this.VisitExpression(p0.Target);
			expression.PropertyName=p0.PropertyName;
			expression.IlOffset=p0.IlOffset;
			expression.CopyElidedOffsets(p0 as IElidedOffsetInfo);
			expression.CompileTimeTypePositions=p0.CompileTimeTypePositions  ;
			return expression;
		}

		public override IExpression VisitThisReferenceExpression(IThisReferenceExpression p0)
		{
			IExpression expression = new Reflector.CodeModel.Memory.ThisReferenceExpression();
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitAddressOfExpression(IAddressOfExpression p0)
		{
			IAddressOfExpression expression = new Reflector.CodeModel.Memory.AddressOfExpression();
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitAddressReferenceExpression(IAddressReferenceExpression p0)
		{
			IAddressReferenceExpression expression = new Reflector.CodeModel.Memory.AddressReferenceExpression();
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitAddressOutExpression(IAddressOutExpression p0)
		{
			IAddressOutExpression expression = new Reflector.CodeModel.Memory.AddressOutExpression();
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitAddressDereferenceExpression(IAddressDereferenceExpression p0)
		{
			IAddressDereferenceExpression expression = new Reflector.CodeModel.Memory.AddressDereferenceExpression();
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitSizeOfExpression(ISizeOfExpression p0)
		{
			ISizeOfExpression expression = new Reflector.CodeModel.Memory.SizeOfExpression();
			expression.Type = this.VisitType(p0.Type);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitStackAllocateExpression(IStackAllocateExpression p0)
		{
			IStackAllocateExpression expression = new Reflector.CodeModel.Memory.StackAllocateExpression();
			expression.Type = this.VisitType(p0.Type);
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitUnaryExpression(IUnaryExpression p0)
		{
			IUnaryExpression expression = new Reflector.CodeModel.Memory.UnaryExpression();
			expression.Operator=p0.Operator;
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitDynamicUnaryExpression(IDynamicUnaryExpression p0)
		{
			Reflector.CodeModel.Memory.DynamicUnaryExpression expression = new Reflector.CodeModel.Memory.DynamicUnaryExpression();
			expression.Operator=p0.Operator;
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			expression.CompileTimeTypePositions=p0.CompileTimeTypePositions;
			expression.CopyElidedOffsets(p0 as IElidedOffsetInfo);
			return expression;
		}

		public override IExpression VisitBinaryExpression(IBinaryExpression p0)
		{
			IBinaryExpression expression = new Reflector.CodeModel.Memory.BinaryExpression();
			expression.Operator=p0.Operator;
			expression.Left = this.VisitExpression(p0.Left);
			expression.Right = this.VisitExpression(p0.Right);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitDynamicBinaryExpression(IDynamicBinaryExpression p0)
		{
			Reflector.CodeModel.Memory.DynamicBinaryExpression expression = new Reflector.CodeModel.Memory.DynamicBinaryExpression();
			expression.Operator=p0.Operator;
			expression.Left = this.VisitExpression(p0.Left);
			expression.Right = this.VisitExpression(p0.Right);
			expression.IlOffset=p0.IlOffset;
			expression.CompileTimeTypePositions=p0.CompileTimeTypePositions;
			expression.CopyElidedOffsets(p0 as IElidedOffsetInfo);
			return expression;
		}

		/// <summary>
		/// The literal value is assigned unchanged, not cloned.
		/// </summary>
		public override IExpression VisitLiteralExpression(ILiteralExpression p0)
		{
			ILiteralExpression expression = new Reflector.CodeModel.Memory.LiteralExpression();
			expression.Value=p0.Value;
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitGenericDefaultExpression(IGenericDefaultExpression p0)
		{
			IGenericDefaultExpression expression = new Reflector.CodeModel.Memory.GenericDefaultExpression();
			// The result of VisitType is cast to IGenericArgument, so for a generic argument input
			// VisitType must return an object of that kind.
			expression.GenericArgument = (IGenericArgument) this.VisitType(p0.GenericArgument);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IExpression VisitTypeOfTypedReferenceExpression(ITypeOfTypedReferenceExpression p0)
		{
			ITypeOfTypedReferenceExpression expression = new Reflector.CodeModel.Memory.TypeOfTypedReferenceExpression();
			expression.Expression = this.VisitExpression(p0.Expression);
			expression.IlOffset=p0.IlOffset;
			return expression;
		}

		public override IConditionCase VisitConditionCase(IConditionCase p0)
		{
			IConditionCase conditionCase = new Reflector.CodeModel.Memory.ConditionCase();
			conditionCase.Condition = this.VisitExpression(p0.Condition);
			conditionCase.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			return conditionCase;
		}

		public override IDefaultCase VisitDefaultCase(IDefaultCase p0)
		{
			IDefaultCase defaultCase = new Reflector.CodeModel.Memory.DefaultCase();
			defaultCase.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			return defaultCase;
		}

		/// <summary>
		/// IlOffset is read only from a source that is a Memory CatchClause; other implementations
		/// leave the clone's default. The variable is declared before Body is visited, so the
		/// body's references to it map to this clone.
		/// </summary>
		public override ICatchClause VisitCatchClause(ICatchClause p0)
		{
			Reflector.CodeModel.Memory.CatchClause clause = new Reflector.CodeModel.Memory.CatchClause();
			clause.Condition = this.VisitExpression(p0.Condition);
			clause.Variable = this.VisitVariableDeclaration(p0.Variable);
			clause.Body = (IBlockStatement) this.VisitBlockStatement(p0.Body);
			Reflector.CodeModel.Memory.CatchClause sourceClause = p0 as Reflector.CodeModel.Memory.CatchClause;
			if (sourceClause != null)
			{
				clause.IlOffset=sourceClause.IlOffset;
			}
			return clause;
		}

		/// <summary>
		/// Records the clone in variableTable, keyed by the source declaration. Hashtable.Add
		/// throws ArgumentException if the same source declaration is visited twice before the
		/// table is next cleared.
		/// </summary>
		public override IVariableDeclaration VisitVariableDeclaration(IVariableDeclaration p0)
		{
			Reflector.CodeModel.Memory.VariableDeclaration declaration = new Reflector.CodeModel.Memory.VariableDeclaration();
			declaration.Name=p0.Name;
			declaration.Identifier=p0.Identifier;
			declaration.Pinned=p0.Pinned;
			declaration.VariableType = this.VisitType(p0.VariableType);
			declaration.Symbol=p0.Symbol;
			declaration.Token=p0.Token;
			declaration.IntroducedViaAnonymousMethod=p0.IntroducedViaAnonymousMethod;
			this.variableTable.Add(p0, declaration);
			IDynamicVariableDeclaration dynamicDeclaration = p0 as IDynamicVariableDeclaration;
			// Dynamic is true only for a source that implements IDynamicVariableDeclaration and
			// has Dynamic set. All other sources give false.
			declaration.Dynamic = (dynamicDeclaration != null) && dynamicDeclaration.Dynamic;
			return declaration;
		}

		public override IVariableReference VisitVariableReference(IVariableReference p0)
		{
			// Resolves the reference to its declaration and wraps that declaration's clone when
			// variableTable holds one, and the source declaration otherwise. Example: a local
			// declared earlier in this method maps to its clone, while a variable from outside the
			// current scope keeps the source declaration.
			return new Reflector.CodeModel.Memory.VariableReference((this.variableTable.Contains(p0.Resolve())) ? (IVariableDeclaration) this.variableTable[p0.Resolve()] : p0.Resolve());
		}

		/// <summary>
		/// For both optional and required modifiers, the element type goes through VisitType and
		/// the modifier through VisitTypeReference.
		/// </summary>
		public override IType VisitOptionalModifier(IOptionalModifier p0)
		{
			IOptionalModifier modifier = new Reflector.CodeModel.Memory.OptionalModifier();
			modifier.ElementType = this.VisitType(p0.ElementType);
			modifier.Modifier = this.VisitTypeReference(p0.Modifier);
			return modifier;
		}

		public override IType VisitRequiredModifier(IRequiredModifier p0)
		{
			IRequiredModifier modifier = new Reflector.CodeModel.Memory.RequiredModifier();
			modifier.ElementType = this.VisitType(p0.ElementType);
			modifier.Modifier = this.VisitTypeReference(p0.Modifier);
			return modifier;
		}

		/// <summary>
		/// Pointer and reference types rebuild only their element type, through VisitType.
		/// </summary>
		public override IType VisitPointerType(IPointerType p0)
		{
			IPointerType type = new Reflector.CodeModel.Memory.PointerType();
			type.ElementType = this.VisitType(p0.ElementType);
			return type;
		}

		public override IType VisitReferenceType(IReferenceType p0)
		{
			IReferenceType type = new Reflector.CodeModel.Memory.ReferenceType();
			type.ElementType = this.VisitType(p0.ElementType);
			return type;
		}

		/// <summary>
		/// The array shape clones its element type and, through VisitArrayDimension, each
		/// dimension.
		/// </summary>
		public override IType VisitArrayType(IArrayType p0)
		{
			IArrayType type = new Reflector.CodeModel.Memory.ArrayType();
			type.ElementType = this.VisitType(p0.ElementType);
			type.Dimensions.AddRange(this.VisitArrayDimensionCollection(p0.Dimensions));
			return type;
		}

		/// <summary>
		/// The lower and upper bounds are copied unchanged.
		/// </summary>
		public override IArrayDimension VisitArrayDimension(IArrayDimension p0)
		{
			IArrayDimension dimension = new Reflector.CodeModel.Memory.ArrayDimension();
			dimension.LowerBound=p0.LowerBound;
			dimension.UpperBound=p0.UpperBound;
			return dimension;
		}

		#endregion

	}
}
