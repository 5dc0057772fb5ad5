// Stands in for Reflector.dll while the shipped query DLLs are built (Queries.targets): the
// code model types their source names, with the same full names and the members it calls, so
// at run time the DLLs bind to the real ones. Not part of the Reflector assembly.
using System;
using System.Collections;

namespace Reflector.CodeModel
{
    /// <summary>
    /// GeneratedQuery reads only Assemblies, in AllTypes and the JavaScript-resources query, to
    /// walk every loaded assembly.
    /// </summary>
    public interface IAssemblyManager
    {
        IAssemblyCollection Assemblies { get; }
    }

    /// <summary>
    /// These collections are non-generic, so the queries read them through Cast&lt;T&gt;() or typed
    /// from clauses; an element of another type throws InvalidCastException while the query runs.
    /// </summary>
    public interface IAssemblyCollection : ICollection, IEnumerable
    {
    }

    public interface IAssemblyReference : IComparable
    {
        string Name { get; set; }
    }

    public interface IAssembly : IAssemblyReference, IComparable, ICustomAttributeProvider
    {
        IModuleCollection Modules { get; }
        IResourceCollection Resources { get; }
    }

    public interface IModuleCollection : ICollection, IEnumerable
    {
    }

    public interface IResource : IComparable
    {
        string Name { get; set; }
    }

    public interface IResourceCollection : ICollection, IEnumerable
    {
    }

    public interface IModule : ICustomAttributeProvider, IComparable
    {
        IAssemblyReferenceCollection AssemblyReferences { get; }
        ITypeDeclarationCollection Types { get; }
    }

    public interface IAssemblyReferenceCollection : ICollection, IEnumerable
    {
    }

    public interface IType : IComparable
    {
    }

    public interface ITypeReference : IType, IComparable
    {
        string Name { get; set; }
        string Namespace { get; set; }
        /// <summary>
        /// CountByNamespace treats a type whose Owner is a type reference as nested and leaves it
        /// out of the counts.
        /// </summary>
        object Owner { get; set; }
        bool ValueType { get; set; }

        /// <summary>
        /// BaseTypes resolves each base type to reach the next one and stops where this returns
        /// null, so a chain through an assembly that does not resolve ends early.
        /// </summary>
        ITypeDeclaration Resolve();
    }

    public interface ITypeDeclaration : ICustomAttributeProvider, ITypeReference, IType, IComparable
    {
        /// <summary>
        /// Null for a type with no base, which ends BaseTypes; IsEnum checks only this direct base
        /// against System.Enum.
        /// </summary>
        ITypeReference BaseType { get; set; }
        IEventDeclarationCollection Events { get; }
        IFieldDeclarationCollection Fields { get; }
        bool Interface { get; set; }
        ITypeReferenceCollection Interfaces { get; }
        IMethodDeclarationCollection Methods { get; }
        ITypeDeclarationCollection NestedTypes { get; }
        IPropertyDeclarationCollection Properties { get; }
        bool Sealed { get; set; }
    }

    public interface ITypeDeclarationCollection : ICollection, IEnumerable
    {
    }

    public interface ITypeReferenceCollection : ICollection, IEnumerable
    {
    }

    public interface IEventDeclarationCollection : ICollection, IEnumerable
    {
    }

    public interface IFieldDeclarationCollection : ICollection, IEnumerable
    {
    }

    public interface IPropertyDeclarationCollection : ICollection, IEnumerable
    {
    }

    public interface IMethodDeclarationCollection : ICollection, IEnumerable
    {
    }

    public interface ICustomAttributeProvider
    {
        /// <summary>
        /// HasAttribute matches an attribute by the bare name of its constructor's declaring type,
        /// so a FlagsAttribute from any namespace counts.
        /// </summary>
        ICustomAttributeCollection Attributes { get; }
    }

    public interface ICustomAttributeCollection : ICollection, IEnumerable
    {
    }

    public interface ICustomAttribute
    {
        IMethodReference Constructor { get; set; }
    }

    public interface IMemberReference : IComparable
    {
        /// <summary>
        /// Typed as IType, so Find_Implementations and HasAttribute cast it to ITypeReference to
        /// read its namespace and name; Exceptions_Thrown prints it as text.
        /// </summary>
        IType DeclaringType { get; set; }
        string Name { get; set; }
    }

    public interface IFieldReference : IMemberReference, IComparable
    {
    }

    public interface IMethodSignature
    {
        IParameterDeclarationCollection Parameters { get; }
    }

    public interface IMethodReference : IMemberReference, IComparable, IMethodSignature
    {
    }

    public interface IMethodDeclaration : ICustomAttributeProvider, IMethodReference, IMemberReference, IComparable, IMethodSignature
    {
        /// <summary>
        /// Kept as object: Instructions treats anything that is not an IMethodBody, null included,
        /// as a method with no instructions.
        /// </summary>
        object Body { get; set; }
        bool NewSlot { get; set; }
        IMethodReferenceCollection Overrides { get; }
        bool Static { get; set; }
        bool Virtual { get; set; }
        MethodVisibility Visibility { get; set; }
    }

    public interface IMethodReferenceCollection : ICollection, IEnumerable
    {
    }

    public interface IParameterDeclarationCollection : ICollection, IEnumerable
    {
    }

    public interface IParameterDeclaration : ICustomAttributeProvider
    {
        /// <summary>
        /// Parameters joins the text of these types with commas, so two parameters shown as A and B
        /// give "A,B", and Find_Implementations needs equal strings to match a method.
        /// </summary>
        IType ParameterType { get; set; }
    }

    /// <summary>
    /// Query code compiles a comparison with Private as the constant 1, so these numbers decide
    /// which methods Private_Method_Overrides keeps.
    /// </summary>
    public enum MethodVisibility
    {
        PrivateScope = 0,
        Private = 1,
        FamilyAndAssembly = 2,
        Assembly = 3,
        Family = 4,
        FamilyOrAssembly = 5,
        Public = 6
    }

    public interface IMethodBody
    {
        IInstructionCollection Instructions { get; }
    }

    public interface IInstructionCollection : ICollection, IEnumerable
    {
    }

    public interface IInstruction
    {
        /// <summary>
        /// Method_IL_Instructions looks Code up among the OpCodes values taken as unsigned 16-bit
        /// numbers, so a code not among them throws KeyNotFoundException; Offset is printed as four
        /// hex digits.
        /// </summary>
        int Code { get; set; }
        int Offset { get; set; }
        /// <summary>
        /// The operand: Method_References_Used_By keeps values that are method or field references,
        /// and Exceptions_Thrown casts a newobj operand to IMethodReference.
        /// </summary>
        object Value { get; set; }
    }
}

namespace Reflector.Review.Data
{
    public class CodeIdentifier
    {
        /// <summary>
        /// ExecuteQueryForListView wraps each item that Items() yields in a new identifier, one per
        /// item.
        /// </summary>
        public CodeIdentifier(object value)
        {
        }
    }
}
