/*
 * Presents a constructed generic type, a generic type declaration plus a list of type arguments,
 * as a read-only type declaration. Scalar members such as Name, Visibility and Token are read
 * straight from the wrapped declaration, and every setter that exists throws
 * NotSupportedException. Member collections and BaseType are rebuilt on each read: each type
 * inside them is passed through TypeInstantiator.InstantiateType with this instance as the
 * type-argument provider and no method arguments. GenericType and GenericArguments must be filled
 * before those members are read, since every delegating member dereferences the wrapped
 * declaration.
 */
namespace Reflector.CodeModel.Memory {
	using System;
	using System.Globalization;
	using System.IO;
	using Reflector.Comparison;

	public class TypeInstanceDeclaration : ITypeDeclaration {
		/// <summary>
		/// The open declaration, stored already resolved by the GenericType setter; null until that
		/// setter runs.
		/// </summary>
		private ITypeDeclaration genericType;
		/// <summary>
		/// Created on first read of GenericArguments; the order of its entries is the order
		/// ToString prints them in.
		/// </summary>
		private ITypeCollection genericArguments;

		/// <summary>
		/// Ordering is left to TypeInstanceReference.CompareTo; any object that is not an
		/// ITypeReference yields -1.
		/// </summary>
		public int CompareTo(object obj) {
			ITypeReference type = obj as ITypeReference;
			if (type != null) {
				return TypeInstanceReference.CompareTo(this, type);
			}
			return -1;
		}
		
		/// <summary>
		/// Equality accepts any ITypeReference and leaves the comparison to
		/// TypeInstanceReference.Equals; other objects, including null, are unequal.
		/// </summary>
		public override bool Equals(object obj) {
			ITypeReference type = obj as ITypeReference;
			return ((type != null) && TypeInstanceReference.Equals(this, type));
		}

		/// <summary>
		/// The hash comes from the generic type's name alone, so instantiations of one generic type
		/// with different arguments share a hash code and are told apart only by Equals.
		/// </summary>
		public override int GetHashCode() {
			return Name.GetHashCode();
		}

		/// <summary>
		/// Already a declaration, so resolving needs no lookup and returns this instance.
		/// </summary>
		public ITypeDeclaration Resolve() {
			return this;
		}

		/// <summary>
		/// Writes the generic type's name, then the arguments in angle brackets separated by a
		/// comma and space. With a name of List and two arguments printing Int32 and String the
		/// result is List&lt;Int32, String&gt;; with no arguments only the name is written, without
		/// brackets.
		/// </summary>
		public override string ToString() {
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
				writer.Write(GenericType.Name.ToString());
				ITypeCollection typeArguments = GenericArguments;
				if (typeArguments.Count > 0) {
					writer.Write("<");
					for (int i = 0; i < typeArguments.Count; i++) {
						if (i != 0) {
							writer.Write(", ");
						}
						writer.Write(typeArguments[i].ToString());
					}
					writer.Write(">");
				}
				return writer.ToString();
			}
		}

		public bool Abstract {
			get {
				return genericType.Abstract;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public ICustomAttributeCollection Attributes {
			get {
				return genericType.Attributes;
			}
		}

		public ITypeReference BaseType {
			get {
				// A null base type is returned as null; otherwise a new reference is built by
				// InstantiateType against this instance.
				ITypeReference baseType = genericType.BaseType;
				if (baseType != null) {
					baseType = (ITypeReference) TypeInstantiator.InstantiateType(baseType, this, null);
				}
				return baseType;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public bool BeforeFieldInit {
			get {
				return genericType.BeforeFieldInit;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public string Documentation {
			get {
				return genericType.Documentation;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public IEventDeclarationCollection Events {
			get {
			// Builds a fresh collection on every read, so changes made to the returned events are
			// not kept. Each copy points back to this instance and to its source event through
			// GenericEvent; only EventType is instantiated, while the add, remove and invoke
			// method references are copied as they are.
			IEventDeclarationCollection collection = new EventDeclarationCollection();
			IEventDeclarationCollection events = genericType.Events;
			for (int i = 0; i < events.Count; i++) {
				IEventDeclaration declaration = new EventDeclaration();
				declaration.DeclaringType = this;
				declaration.GenericEvent = events[i];
				declaration.Name = events[i].Name;
				declaration.EventType = (ITypeReference) TypeInstantiator.InstantiateType(events[i].EventType, this, null);
				declaration.AddMethod = events[i].AddMethod;
				declaration.RemoveMethod = events[i].RemoveMethod;
				declaration.InvokeMethod = events[i].InvokeMethod;
				declaration.SpecialName = events[i].SpecialName;
				declaration.RuntimeSpecialName = events[i].RuntimeSpecialName;
				declaration.Attributes.AddRange(events[i].Attributes);
				collection.Add(declaration);
			}
			return collection;
			}
		}

		public IFieldDeclarationCollection Fields {
			get {
				// Fresh per read like Events: FieldType is instantiated, and the initializer,
				// flags, ConstructionIlOffset and attributes are copied from the source field
				// unchanged.
				IFieldDeclarationCollection collection = new FieldDeclarationCollection();
				IFieldDeclarationCollection fields = genericType.Fields;
				for (int i = 0; i < fields.Count; i++) {
					IFieldDeclaration declaration = new FieldDeclaration();
					declaration.DeclaringType = this;
					declaration.GenericField = fields[i];
					declaration.FieldType = TypeInstantiator.InstantiateType(fields[i].FieldType, this, null);
					declaration.Name = fields[i].Name;
					declaration.Initializer = fields[i].Initializer;
					declaration.Visibility = fields[i].Visibility;
					declaration.Static = fields[i].Static;
					declaration.ReadOnly = fields[i].ReadOnly;
					declaration.Literal = fields[i].Literal;
					declaration.SpecialName = fields[i].SpecialName;
					declaration.RuntimeSpecialName = fields[i].RuntimeSpecialName;
					declaration.ConstructionIlOffset = fields[i].ConstructionIlOffset;
					declaration.Attributes.AddRange(fields[i].Attributes);
					collection.Add(declaration);
				}
				return collection;
			}
		}

		public ITypeCollection GenericArguments {
			get {
				if (genericArguments == null) {
					genericArguments = new TypeCollection();
				}
				return genericArguments;
			}
		}

		public ITypeReference GenericType {
			get {
				return genericType;
			}
			set {
				// The reference is resolved before it is stored, so genericType holds a
				// declaration once set; a null value throws here before anything is stored.
				genericType = value.Resolve();
			}
		}

		public bool Interface {
			get {
				return genericType.Interface;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public ITypeReferenceCollection Interfaces {
			get {
				// Each interface of the generic type is instantiated against this instance, in the
				// same order, into a new collection.
				ITypeReferenceCollection baseInterfaces = genericType.Interfaces;
				ITypeReferenceCollection interfaces = new TypeReferenceCollection();
				for (int i = 0; i < baseInterfaces.Count; i++) {
					ITypeReference reference = (ITypeReference) TypeInstantiator.InstantiateType(baseInterfaces[i], this, null);
					interfaces.Add(reference);
				}
				return interfaces;
			}
		}

		public IMethodDeclarationCollection Methods {
			get {
				IMethodDeclarationCollection collection = new MethodDeclarationCollection();
				IMethodDeclarationCollection methods = genericType.Methods;
				for (int i = 0; i < methods.Count; i++) {
					// One MethodInstanceDeclaration per method of the generic type, linked through
					// GenericMethod. Only the method's own generic arguments are copied, each
					// instantiated against this instance; no other method details are copied here.
					IMethodDeclaration declaration = new MethodInstanceDeclaration();
					declaration.DeclaringType = this;
					declaration.GenericMethod = methods[i];
					for (int j = 0; j < methods[i].GenericArguments.Count; j++) {
						IType type = TypeInstantiator.InstantiateType(methods[i].GenericArguments[j], this, null);
						declaration.GenericArguments.Add(type);
					}
					collection.Add(declaration);
				}
				return collection;
			}
		}

		public string Name {
			get {
				return genericType.Name;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public string Namespace {
			get {
				return genericType.Namespace;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public ITypeDeclarationCollection NestedTypes {
			get {
				// Nested types are not offered for an instantiation, so reading this property
				// always throws.
				throw new NotSupportedException("Unable to get nested types of type instance declaration.");
			}
		}

		public object Owner {
			get {
				return genericType.Owner;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public IPropertyDeclarationCollection Properties {
			get {
				// Same rebuild as Fields; in addition every parameter is recreated with its name
				// and attributes, and its type instantiated against this instance.
				IPropertyDeclarationCollection collection = new PropertyDeclarationCollection();
				IPropertyDeclarationCollection properties = genericType.Properties;
				for (int i = 0; i < properties.Count; i++) {
					IPropertyDeclaration declaration = new PropertyDeclaration();
					declaration.GenericProperty = properties[i];
					declaration.DeclaringType = this;
					declaration.PropertyType = TypeInstantiator.InstantiateType(properties[i].PropertyType, this, null);
					declaration.Name = properties[i].Name;
					declaration.SetMethod = properties[i].SetMethod;
					declaration.GetMethod = properties[i].GetMethod;
					declaration.SpecialName = properties[i].SpecialName;
					declaration.RuntimeSpecialName = properties[i].RuntimeSpecialName;
					declaration.Attributes.AddRange(properties[i].Attributes);
					for (int j = 0; j < properties[i].Parameters.Count; j++) {
						IParameterDeclaration parameter = new ParameterDeclaration();
						parameter.Name = properties[i].Parameters[j].Name;
						parameter.ParameterType = TypeInstantiator.InstantiateType(properties[i].Parameters[j].ParameterType, this, null);
						parameter.Attributes.AddRange(properties[i].Parameters[j].Attributes);
						declaration.Parameters.Add(parameter);
					}
					collection.Add(declaration);
				}
				return collection;
			}
		}

		public bool RuntimeSpecialName {
			get {
				return genericType.RuntimeSpecialName;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public bool Sealed {
			get {
				return genericType.Sealed;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public bool SpecialName {
			get {
				return genericType.SpecialName;
			}
			set {
				throw new NotSupportedException();
			}
		}

		public int Token {
			get {
				// The generic type's own token, so it does not distinguish one instantiation from
				// another.
				return genericType.Token;
			}
		}

		public bool ValueType {
			get {
				return genericType.ValueType;
			}
			set {
				throw new NotSupportedException("Unable to set value type of type instance declaration.");
			}
		}

		public TypeVisibility Visibility {
			get {
				return genericType.Visibility;
			}
			set {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Method body view that rebuilds handlers, instructions and locals from a wrapped body on
		/// each read, substituting types through InstantiateType with both a type-argument and a
		/// method-argument provider. InitializeLocalVariables and MaxStack come straight from the
		/// wrapped body and cannot be set.
		/// </summary>
		private class GenericMethodBody : IMethodBody {
			private IMethodBody body;
			private IGenericArgumentProvider typeArguments;
			private IGenericArgumentProvider methodArguments;

			public IExceptionHandlerCollection ExceptionHandlers {
				get {
					IExceptionHandlerCollection collection = new ExceptionHandlerCollection();
					foreach (IExceptionHandler handler in body.ExceptionHandlers) {
						ExceptionHandler handler2 = new ExceptionHandler();
						handler2.Type = handler.Type;
						handler2.TryOffset = handler.TryOffset;
						handler2.TryLength = handler.TryLength;
						handler2.HandlerOffset = handler.HandlerOffset;
						handler2.HandlerLength = handler.HandlerLength;
						handler2.FilterOffset = handler.FilterOffset;
						// Only the catch type is instantiated; offsets and lengths are copied, so
						// handler ranges still line up with the copied instruction offsets.
						handler2.CatchType = TypeInstantiator.InstantiateType(handler.CatchType, typeArguments, methodArguments);
						collection.Add(handler2);
					}
					return collection;
				}
			}

			public bool InitializeLocalVariables {
				get {
					return body.InitializeLocalVariables;
				}
				set {
					throw new NotSupportedException();
				}
			}

			public IInstructionCollection Instructions {
				get {
					IInstructionCollection collection = new InstructionCollection();
					foreach (IInstruction instruction in body.Instructions) {
						Instruction instruction2 = new Instruction();
						instruction2.Offset = instruction.Offset;
						instruction2.Code = instruction.Code;
						object obj2 = instruction.Value;
						// Only operands that are types are instantiated; any other operand, such
						// as a number, string or member reference, is carried over as the same
						// object.
						if (obj2 is IType) {
							obj2 = TypeInstantiator.InstantiateType((IType) obj2, typeArguments, methodArguments);
						}
						instruction2.Value = obj2;
						collection.Add(instruction2);
					}
					return collection;
				}
			}

			public IVariableDeclarationCollection LocalVariables {
				get {
					IVariableDeclarationCollection collection = new VariableDeclarationCollection();
					foreach (IVariableDeclaration declaration in body.LocalVariables) {
						VariableDeclaration declaration2 = new VariableDeclaration();
						declaration2.Name = declaration.Name;
						declaration2.Identifier = declaration.Identifier;
						declaration2.Pinned = declaration.Pinned;
						declaration2.Token = declaration.Token;
						declaration2.VariableType = TypeInstantiator.InstantiateType(declaration.VariableType, typeArguments, methodArguments);
						// Dynamic is copied only from sources that implement
						// IDynamicVariableDeclaration; every other local gets false.
						IDynamicVariableDeclaration declaration3 = declaration as IDynamicVariableDeclaration;
						declaration2.Dynamic = (declaration3 != null) && declaration3.Dynamic;
						collection.Add(declaration2);
					}
					return collection;
				}
			}

			public int MaxStack {
				get {
					return body.MaxStack;
				}
				set {
					throw new NotSupportedException();
				}
			}
		}
	}
}
