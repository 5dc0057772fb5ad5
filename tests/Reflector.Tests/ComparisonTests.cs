/*
 * Builds types and members by hand, each from fresh objects, and checks Equals, CompareTo and
 * GetHashCode between declarations and references. A reference names its assembly directly by name
 * and version, while a declaration reaches them through its module, and the tests show that these
 * two routes match. Members match by declaring type, name and parameter or field type; generic
 * instances, arrays and pointers match by their parts. Sorting runs through ArrayList.Sort, which
 * orders the items by their own CompareTo.
 */
using System;
using System.Collections;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Xunit;

namespace Reflector.Tests
{
    /// <summary>
    /// The browser finds a tree item for a reference by Equals against the declarations it shows,
    /// and keeps members in sorted lists; both rest on Comparison.TypeEquivalence.
    /// </summary>
    public class ComparisonTests
    {
        /// <summary>
        /// Makes a new reference on every call, so a match never comes from a shared object; only
        /// the version differs between calls.
        /// </summary>
        private static AssemblyReference Lib(string version)
        {
            AssemblyReference reference = new AssemblyReference();
            reference.Name = "Lib";
            reference.Version = new Version(version);
            return reference;
        }

        private static TypeReference Type(object owner, string ns, string name)
        {
            TypeReference type = new TypeReference();
            type.Owner = owner;
            type.Namespace = ns;
            type.Name = name;
            return type;
        }

        /// <summary>
        /// The declaration is owned by a module, and only module.Assembly ties it to the name Lib
        /// and version 1.0.
        /// </summary>
        private static TypeDeclaration DeclareInLib(string ns, string name)
        {
            Assembly assembly = new Assembly();
            assembly.Name = "Lib";
            assembly.Version = new Version("1.0");
            Module module = new Module();
            module.Assembly = assembly;
            TypeDeclaration declaration = new TypeDeclaration();
            declaration.Owner = module;
            declaration.Namespace = ns;
            declaration.Name = name;
            return declaration;
        }

        private static IMethodReturnType Returns(IType type)
        {
            MethodReturnType returnType = new MethodReturnType();
            returnType.Type = type;
            return returnType;
        }

        /// <summary>
        /// Serves both MethodDeclaration and MethodReference and returns the caller's concrete
        /// type; each method gets an instance flag, a void return and one unnamed parameter of the
        /// given type.
        /// </summary>
        private static T WithParameter<T>(T method, IType owner, string name, IType parameterType) where T : IMethodReference
        {
            method.DeclaringType = owner;
            method.Name = name;
            method.HasThis = true;
            method.ReturnType = Returns(Type(Lib("1.0"), "System", "Void"));
            ParameterDeclaration parameter = new ParameterDeclaration();
            parameter.ParameterType = parameterType;
            method.Parameters.Add(parameter);
            return method;
        }

        [Fact]
        public void TypeDeclarationMatchesReferencesToItAndSortsByFullName()
        {
            TypeDeclaration widget = DeclareInLib("Shapes", "Widget");

            // A reference through the assembly matches the declaration owned by its module.
            TypeReference reference = Type(Lib("1.0"), "Shapes", "Widget");
            Assert.True(widget.Equals(reference));
            Assert.True(reference.Equals(widget));
            // CompareTo and GetHashCode agree with Equals for this pair.
            Assert.Equal(0, reference.CompareTo(widget));
            Assert.Equal(widget.GetHashCode(), reference.GetHashCode());
            // Lib 2.0 against the declaration's 1.0 breaks the match, and so does a different
            // namespace.
            Assert.False(widget.Equals(Type(Lib("2.0"), "Shapes", "Widget")));
            Assert.False(widget.Equals(Type(Lib("1.0"), "Other", "Widget")));

            // Nested types are named Outer+Inner and compared through their declaring type.
            TypeReference inner = Type(reference, "", "Inner");
            TypeReference otherInner = Type(Type(Lib("1.0"), "Shapes", "Gadget"), "", "Inner");
            // Inner under the declaration equals Inner under a reference to it, but Inner under
            // Gadget does not.
            Assert.True(inner.Equals(Type(widget, "", "Inner")));
            Assert.False(inner.Equals(otherInner));

            ArrayList types = new ArrayList();
            types.Add(Type(Lib("1.0"), "Shapes", "Zone"));
            types.Add(inner);
            types.Add(Type(Lib("1.0"), "Area", "Zone"));
            types.Add(reference);
            // The nested Inner sorts right after Shapes.Widget and ahead of Shapes.Zone, and Area
            // sorts before Shapes.
            types.Sort();
            Assert.Equal(new string[] { "Area.Zone", "Shapes.Widget", "Shapes.Widget+Inner", "Shapes.Zone" },
                Array.ConvertAll(types.ToArray(), t => FullName((ITypeReference)t)));
        }

        /// <summary>
        /// Used only to read back the sorted result. It walks Owner while that is a type reference,
        /// so inner gives Shapes.Widget+Inner and a top-level type gives Namespace.Name.
        /// </summary>
        private static string FullName(ITypeReference type)
        {
            ITypeReference owner = type.Owner as ITypeReference;
            return (owner != null) ? FullName(owner) + "+" + type.Name : type.Namespace + "." + type.Name;
        }

        [Fact]
        public void MemberReferencesMatchDeclarationsBySignatureAndSortWithinTheirType()
        {
            TypeDeclaration widget = DeclareInLib("Shapes", "Widget");
            IType int32 = Type(Lib("1.0"), "System", "Int32");
            IType text = Type(Lib("1.0"), "System", "String");

            MethodDeclaration resize = WithParameter(new MethodDeclaration(), widget, "Resize", int32);
            // The call's declaring type is a separate reference to Widget in Lib 1.0, yet the call
            // matches the declaration attached to the module-owned Widget.
            MethodReference call = WithParameter(new MethodReference(), Type(Lib("1.0"), "Shapes", "Widget"), "Resize", int32);
            // Same name and one parameter, but of type String: an overload, so it neither equals
            // resize nor compares as 0.
            MethodReference overload = WithParameter(new MethodReference(), Type(Lib("1.0"), "Shapes", "Widget"), "Resize", text);
            Assert.True(resize.Equals(call));
            Assert.True(call.Equals(resize));
            Assert.Equal(0, call.CompareTo(resize));
            Assert.False(resize.Equals(overload));
            Assert.NotEqual(0, resize.CompareTo(overload));
            // The same signature on Gadget fails, so the declaring type takes part in the match.
            Assert.False(resize.Equals(WithParameter(new MethodReference(), Type(Lib("1.0"), "Shapes", "Gadget"), "Resize", int32)));

            FieldDeclaration size = new FieldDeclaration();
            size.DeclaringType = widget;
            size.Name = "size";
            size.FieldType = int32;
            FieldReference sizeReference = new FieldReference();
            sizeReference.DeclaringType = Type(Lib("1.0"), "Shapes", "Widget");
            sizeReference.Name = "size";
            sizeReference.FieldType = int32;
            Assert.True(sizeReference.Equals(size));
            // Changing only the field type, from Int32 to String, breaks the match.
            sizeReference.FieldType = text;
            Assert.False(sizeReference.Equals(size));

            // Within one declaring type members sort by name, then by parameter count.
            MethodDeclaration area = WithParameter(new MethodDeclaration(), widget, "Area", int32);
            MethodDeclaration resizeTwice = WithParameter(new MethodDeclaration(), widget, "Resize", int32);
            resizeTwice.Parameters.Add(new ParameterDeclaration { ParameterType = int32 });
            ArrayList methods = new ArrayList(new object[] { resizeTwice, resize, area });
            // Result: area, resize, resizeTwice. Area precedes Resize by name, and the two Resize
            // methods are ordered by parameter count, one before two.
            methods.Sort();
            Assert.Same(area, methods[0]);
            Assert.Same(resize, methods[1]);
            Assert.Same(resizeTwice, methods[2]);
        }

        [Fact]
        public void GenericInstancesAndArraysCompareByTheirParts()
        {
            TypeReference list = Type(Lib("1.0"), "System.Collections.Generic", "List");
            // The open definition carries its own T at position 0, owned by list, so it differs
            // from any instance of it.
            list.GenericArguments.Add(new GenericParameter { Name = "T", Position = 0, Owner = list });
            IType int32 = Type(Lib("1.0"), "System", "Int32");
            IType text = Type(Lib("1.0"), "System", "String");

            // Int32 arguments built from separate objects still match; a String argument does not,
            // and neither does the bare definition.
            Assert.True(Instance(list, int32).Equals(Instance(list, Type(Lib("1.0"), "System", "Int32"))));
            Assert.False(Instance(list, int32).Equals(Instance(list, text)));
            Assert.False(Instance(list, int32).Equals(list));
            // The generic type is the same on both sides, so the arguments set the order: the
            // Int32 instance sorts before the String one.
            Assert.True(Instance(list, int32).CompareTo(Instance(list, text)) < 0);

            // Type parameters of different owners differ: List's T is not Stack's T.
            TypeReference stack = Type(Lib("1.0"), "System.Collections.Generic", "Stack");
            stack.GenericArguments.Add(new GenericParameter { Name = "T", Position = 0, Owner = stack });
            // Same name and position but different owners, so the two T parameters are not equal.
            Assert.False(list.GenericArguments[0].Equals(stack.GenericArguments[0]));

            ArrayType ints = new ArrayType { ElementType = int32 };
            Assert.True(ints.Equals(new ArrayType { ElementType = Type(Lib("1.0"), "System", "Int32") }));
            Assert.False(ints.Equals(new ArrayType { ElementType = text }));
            // An array and a pointer with the same Int32 element type still differ.
            Assert.False(ints.Equals(new PointerType { ElementType = int32 }));
        }

        private static TypeInstanceReference Instance(ITypeReference generic, IType argument)
        {
            TypeInstanceReference instance = new TypeInstanceReference();
            instance.GenericType = generic;
            instance.GenericArguments.Add(argument);
            return instance;
        }
    }
}
