/*
 * Declares a field with an initializer expression, literal, read-only, static and special-name
 * flags, and a visibility. It also holds a table of construction IL offsets.
 */
using System;
using System.Collections;


namespace Reflector.CodeModel
{
	public interface IFieldDeclaration : IFieldReference, IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IMemberReference, IComparable
	{

        /// <summary>
        /// ConstructionIlOffset is a non-generic Hashtable, so the interface fixes neither its key
        /// type nor its value type.
        /// </summary>
        Hashtable ConstructionIlOffset { get; set; }
        IExpression Initializer { get; set; }
        bool Literal { get; set; }
        bool ReadOnly { get; set; }
        bool RuntimeSpecialName { get; set; }
        bool SpecialName { get; set; }
        bool Static { get; set; }
        FieldVisibility Visibility { get; set; }



    }
}
