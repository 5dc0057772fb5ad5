using System;
using System.Collections;

namespace Reflector.CodeModel
{
    /// <summary>
    /// Every typed collection here repeats one shape: typed Add, Contains, IndexOf, Insert, Remove
    /// and RemoveAt, plus AddRange over a non-generic ICollection, so AddRange's argument type is
    /// not checked by the compiler.
    /// </summary>
    public interface IQueryClauseCollection : ICollection, IEnumerable
    {
        void Add(IQueryClause value);
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IQueryClause value);
        int IndexOf(IQueryClause value);
        void Insert(int index, IQueryClause value);
        void Remove(IQueryClause value);
        void RemoveAt(int index);

        /// <summary>
        /// The indexer has a setter, so a caller can replace an element in place as well as insert
        /// one.
        /// </summary>
        IQueryClause this[int index] { get; set; }
    }

    public interface IQueryContinuation
    {
        IQueryBody Body { get; set; }
        IVariableDeclaration Variable { get; set; }
    }

    /// <summary>
    /// A query expression holds From and Body as separate settable parts, so the first clause and
    /// the rest are replaced independently.
    /// </summary>
    public interface IQueryExpression : IExpression, IHasIlOffset
    {
        IQueryBody Body { get; set; }
        IFromClause From { get; set; }
    }

    /// <summary>
    /// Reference, required-modifier and similar type wrappers expose ElementType, the type they
    /// wrap, and implement IComparable.
    /// </summary>
    public interface IReferenceType : IType, IComparable
    {
        IType ElementType { get; set; }
    }

    public interface IRemoveEventStatement : IStatement, IHasIlOffset
    {
        IEventReferenceExpression Event { get; set; }
        IExpression Listener { get; set; }
    }

    /// <summary>
    /// Pairs the wrapped ElementType with the Modifier type reference.
    /// </summary>
    public interface IRequiredModifier : IType, IComparable
    {
        IType ElementType { get; set; }
        ITypeReference Modifier { get; set; }
    }

    public interface IResource : IComparable
    {
        IModule Module { get; set; }
        string Name { get; set; }
        ResourceVisibility Visibility { get; set; }
    }

    public interface IResourceCollection : ICollection, IEnumerable
    {
        void Add(IResource value);
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IResource value);
        int IndexOf(IResource value);
        void Insert(int index, IResource value);
        void Remove(IResource value);
        void RemoveAt(int index);

        IResource this[int index] { get; set; }
    }

    public interface ISelectOperation : IQueryOperation
    {
        IExpression Expression { get; set; }
    }

    public interface ISizeOfExpression : IExpression, IHasIlOffset
    {
        IType Type { get; set; }
    }

    /// <summary>
    /// Value holds expression text as a raw string instead of as child nodes.
    /// </summary>
    public interface ISnippetExpression : IExpression, IHasIlOffset
    {
        string Value { get; set; }
    }

    public interface IStackAllocateExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }
        IType Type { get; set; }
    }

    public interface IStatementCollection : ICollection, IEnumerable
    {
        void Add(IStatement value);
        void AddRange(ICollection statements);
        void Clear();
        bool Contains(IStatement value);
        int IndexOf(IStatement value);
        void Insert(int index, IStatement value);
        void Remove(IStatement value);
        void RemoveAt(int index);

        IStatement this[int index] { get; set; }
    }

    public interface ISwitchCase
    {
        IBlockStatement Body { get; set; }
    }

    public interface ISwitchCaseCollection : ICollection, IEnumerable
    {
        void Add(ISwitchCase value);
        void AddRange(ICollection value);
        void Clear();
        bool Contains(ISwitchCase value);
        int IndexOf(ISwitchCase value);
        void Insert(int index, ISwitchCase value);
        void Remove(ISwitchCase value);
        void RemoveAt(int index);

        ISwitchCase this[int index] { get; set; }
    }

    /// <summary>
    /// Cases has only a getter, so cases are changed through the collection's own methods while
    /// Expression can be replaced whole.
    /// </summary>
    public interface ISwitchStatement : IStatement, IHasIlOffset
    {
        ISwitchCaseCollection Cases { get; }
        IExpression Expression { get; set; }
    }

    public interface IThrowExceptionStatement : IStatement, IHasIlOffset
    {
        IExpression Expression { get; set; }
    }

    public interface ITryCastExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }
        IType TargetType { get; set; }
    }

    /// <summary>
    /// Try, Catch, Fault and Finally are separate parts; CatchClauses is get-only like other child
    /// collections, and Fault and Finally are settable blocks.
    /// </summary>
    public interface ITryCatchFinallyStatement : IStatement, IHasIlOffset
    {
        ICatchClauseCollection CatchClauses { get; }
        IBlockStatement Fault { get; set; }
        IBlockStatement Finally { get; set; }
        IBlockStatement Try { get; set; }
    }

    public interface ITypeCollection : ICollection, IEnumerable
    {
        void Add(IType value);
        void AddRange(ICollection types);
        void Clear();
        bool Contains(IType value);
        int IndexOf(IType value);
        void Insert(int index, IType value);
        void Remove(IType value);
        void RemoveAt(int index);

        IType this[int index] { get; set; }
    }

    /// <summary>
    /// A type declaration is also a type reference and a generic-argument provider, so it can
    /// appear anywhere a reference is expected. Member lists are get-only collections, while flags
    /// such as Abstract, Sealed and Interface are plain settable booleans.
    /// </summary>
    public interface ITypeDeclaration : ICustomAttributeProvider, IDocumentationProvider, ITypeReference, IGenericArgumentProvider, IMetadataItem, IType, IComparable
    {
        bool Abstract { get; set; }
        ITypeReference BaseType { get; set; }
        bool BeforeFieldInit { get; set; }
        IEventDeclarationCollection Events { get; }
        IFieldDeclarationCollection Fields { get; }
        bool Interface { get; set; }
        ITypeReferenceCollection Interfaces { get; }
        IMethodDeclarationCollection Methods { get; }
        ITypeDeclarationCollection NestedTypes { get; }
        IPropertyDeclarationCollection Properties { get; }
        bool RuntimeSpecialName { get; set; }
        bool Sealed { get; set; }
        bool SpecialName { get; set; }
        TypeVisibility Visibility { get; set; }
    }

    public interface ITypeDeclarationCollection : ICollection, IEnumerable
    {
        void Add(ITypeDeclaration value);
        void AddRange(ICollection value);
        void Clear();
        bool Contains(ITypeDeclaration value);
        int IndexOf(ITypeDeclaration value);
        void Insert(int index, ITypeDeclaration value);
        void Remove(ITypeDeclaration value);
        void RemoveAt(int index);

        ITypeDeclaration this[int index] { get; set; }
    }

    /// <summary>
    /// Adds a CollectionChanged event on top of ITypeDeclarationCollection, for code that must
    /// react when declarations are added or removed.
    /// </summary>
    public interface ITypeDeclarationCollection2 : ITypeDeclarationCollection, ICollection, IEnumerable
    {
        event EventHandler CollectionChanged;
    }

    public interface ITypeOfExpression : IExpression, IHasIlOffset
    {
        IType Type { get; set; }
    }

    public interface ITypeOfTypedReferenceExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }
    }

    public interface ITypeReferenceExpression : IExpression, IHasIlOffset
    {
        ITypeReference Type { get; set; }
    }

    public interface ITypedReferenceCreateExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }
    }

    public interface IUnaryExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }
        UnaryOperator Operator { get; set; }
    }

    public interface IUnmanagedResourceCollection : ICollection, IEnumerable
    {
        void Add(IUnmanagedResource value);
        void AddRange(ICollection values);
        void Clear();
        bool Contains(IUnmanagedResource value);
        int IndexOf(IUnmanagedResource value);
        void Insert(int index, IUnmanagedResource value);
        void Remove(IUnmanagedResource value);
        void RemoveAt(int index);

        IUnmanagedResource this[int index] { get; set; }
    }

    public interface IUsingStatement : IStatement, IHasIlOffset
    {
        IBlockStatement Body { get; set; }
        IExpression Expression { get; set; }
    }

    public interface IValueOfTypedReferenceExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }
        IType TargetType { get; set; }
    }

    /// <summary>
    /// A declaration is itself an IVariableReference, so the same object can fill any Variable
    /// property typed as a reference.
    /// </summary>
    public interface IVariableDeclaration : IMetadataItem, IVariableReference
    {
        int Identifier { get; set; }
        bool IntroducedViaAnonymousMethod { get; set; }
        string Name { get; set; }
        bool Pinned { get; set; }
        bool Symbol { get; set; }
        IType VariableType { get; set; }
    }

    public interface IVariableDeclarationCollection : ICollection, IEnumerable
    {
        void Add(IVariableDeclaration value);
        void AddRange(ICollection values);
        void Clear();
        bool Contains(IVariableDeclaration value);
        int IndexOf(IVariableDeclaration value);
        void Insert(int index, IVariableDeclaration value);
        void Remove(IVariableDeclaration value);
        void RemoveAt(int index);

        IVariableDeclaration this[int index] { get; set; }
    }

    public interface IVariableDeclarationExpression : IExpression, IHasIlOffset
    {
        IVariableDeclaration Variable { get; set; }
    }

    /// <summary>
    /// Resolve maps a variable reference to its declaration, which lets
    /// IVariableReferenceExpression hold either form.
    /// </summary>
    public interface IVariableReference
    {
        IVariableDeclaration Resolve();
    }

    public interface IVariableReferenceExpression : IExpression, IHasIlOffset
    {
        IVariableReference Variable { get; set; }
    }

    /// <summary>
    /// Read-only flags, one per member access level, with combined levels such as FamilyOrAssembly
    /// as separate booleans.
    /// </summary>
    public interface IVisibilityConfiguration
    {
        bool Assembly { get; }
        bool Family { get; }
        bool FamilyAndAssembly { get; }
        bool FamilyOrAssembly { get; }
        bool Private { get; }
        bool Public { get; }
    }

    public interface IWhereClause : IQueryClause
    {
        IExpression Expression { get; set; }
    }

    public interface IWhileStatement : IStatement, IHasIlOffset
    {
        IBlockStatement Body { get; set; }
        IExpression Condition { get; set; }
    }

    /// <summary>
    /// Members are declared out of numeric order: Cdecl is 1, StandardCall 2, ThisCall 3, FastCall
    /// 4 and VariableArguments 5. The values are explicit, so reordering the declarations changes
    /// nothing.
    /// </summary>
    public enum MethodCallingConvention
    {
        Default = 0,
        ThisCall = 3,
        StandardCall = 2,
        VariableArguments = 5,
        Cdecl = 1,
        FastCall = 4
    }

    public enum OrderDirection
    {
        Ascending = 0,
        Descending = 1
    }

    public enum ResourceVisibility
    {
        Public = 0,
        Private = 1
    }
}

namespace Reflector.CodeModel.Assembly
{
    /// <summary>
    /// Values are fixed codes written in mixed decimal and hex, not a sequence. A member added
    /// after Void without a value would get 2 and collide with Boolean, so every new member needs
    /// an explicit value.
    /// </summary>
    internal enum ElementType
    {
        Array = 20,
        Boolean = 2,
        ByReference = 0x10,
        Byte = 5,
        Char = 3,
        Class = 0x12,
        Double = 13,
        End = 0,
        Enumeration = 0x55,
        Field = 0x53,
        FunctionPointer = 0x1b,
        GenericTypeInstance = 0x15,
        Int16 = 6,
        Int32 = 8,
        Int64 = 10,
        Internal = 0x21,
        IntPtr = 0x18,
        MethodParameter = 30,
        Object = 0x1c,
        OptionalModifier = 0x20,
        Pinned = 0x45,
        Pointer = 15,
        Property = 0x54,
        RequiredModifier = 0x1f,
        SByte = 4,
        Sentinel = 0x41,
        Single = 12,
        String = 14,
        SzArray = 0x1d,
        TaggedObject = 0x51,
        Type = 80,
        TypedReference = 0x16,
        TypeParameter = 0x13,
        UInt16 = 7,
        UInt32 = 9,
        UInt64 = 11,
        UIntPtr = 0x19,
        ValueType = 0x11,
        Void = 1
    }
}

namespace Reflector.Languages
{
    /// <summary>
    /// Values rise as C# operator precedence falls, from multiplicative through shift, comparison,
    /// equality, the bitwise and logical operators, conditional and assignment. A lower number
    /// therefore marks a tighter-binding operator.
    /// </summary>
    public enum OperatorPriority
    {
        Normal = 1,
        Single = 2,
        MulDiv = 3,
        AddSub = 4,
        Shift = 5,
        Comp = 6,
        Equ = 7,
        BitwiseAnd = 8,
        BitwiseExclusiveOr = 9,
        BitwiseOr = 10,
        And = 11,
        Or = 12,
        Condition = 13,
        Assign = 14
    }
}
