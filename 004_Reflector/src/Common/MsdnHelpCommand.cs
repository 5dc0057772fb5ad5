/*
 * Maps a code-model item to a lowercase documentation identifier and opens the matching online
 * library page. GetHelpId builds the identifier recursively: a namespace by its name, a type from
 * its namespace or enclosing type, and a member from its declaring type's identifier. Enabled
 * offers the command only when IsVisible accepts the item and the identifier starts with "system."
 * or "microsoft.". OpenHelp then builds the URL in OpenMsdnPage and launches it through LaunchUrl,
 * which reports launch failures in a message box.
 */
namespace Reflector.Common
{
    using Reflector.CodeModel;
    using Reflector.NS013;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Windows.Forms;

    internal sealed class MsdnHelpCommand
    {
        /// <summary>
        /// The item whose documentation is requested. It is read by Enabled and by OpenHelp.
        /// </summary>
        private object target;

        public MsdnHelpCommand(object target)
        {
            this.target = target;
        }

        private void LaunchUrl(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Win32Exception)
            {
                MessageBox.Show(null, string.Format(CultureInfo.InvariantCulture, "Failed to launch '{0}'.", new object[] { url }), StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Returns null when a member's declaring type is not a type reference. Returns the empty
        /// string for any value that is not a namespace, type or member reference. Otherwise it
        /// returns a dotted lowercase path; for example, type String in namespace System gives
        /// "system.string", and its method Concat gives "system.string.concat".
        /// </summary>
        private string GetHelpId(object value)
        {
            INamespace namespaceItem = value as INamespace;
            if (namespaceItem != null)
            {
                return namespaceItem.Name.ToLower(CultureInfo.InvariantCulture);
            }
            ITypeReference typeReference = value as ITypeReference;
            string prefix;
            ITypeReference ownerType;
            if (typeReference != null)
            {
                prefix = string.Empty;
                ownerType = typeReference.Owner as ITypeReference;
                // A nested type takes its enclosing type's full identifier as its prefix, so Entry
                // nested in Dictionary in System.Collections gives
                // "system.collections.dictionary.entry". A top-level type with an empty namespace
                // gets no prefix at all.
                if (ownerType != null)
                {
                    prefix = this.GetHelpId(ownerType) + ".";
                }
                else if (typeReference.Namespace.Length > 0)
                {
                    prefix = typeReference.Namespace.ToLower(CultureInfo.InvariantCulture) + ".";
                }
                return (prefix + typeReference.Name.ToLower(CultureInfo.InvariantCulture));
            }
            IMemberReference memberReference = value as IMemberReference;
            if (memberReference != null)
            {
                ITypeReference declaringType = memberReference.DeclaringType as ITypeReference;
                if (declaringType == null)
                {
                    return null;
                }
                IMethodReference methodReference = memberReference as IMethodReference;
                if (methodReference != null)
                {
                    // An instance constructor maps to the type identifier followed by the type
                    // name again; for example, a constructor of String gives
                    // "system.string.string".
                    if (methodReference.Name == ".ctor")
                    {
                        return (this.GetHelpId(declaringType) + "." + declaringType.Name.ToLower(CultureInfo.InvariantCulture));
                    }
                    // A static constructor gets no member segment and maps to its type's
                    // identifier.
                    if (methodReference.Name == ".cctor")
                    {
                        return this.GetHelpId(declaringType);
                    }
                    return (this.GetHelpId(declaringType) + "." + methodReference.Name.ToLower(CultureInfo.InvariantCulture));
                }
                IFieldReference fieldReference = memberReference as IFieldReference;
                if (fieldReference != null)
                {
                    // A field whose type is its own declaring type maps to the type's page rather
                    // than to a member page.
                    if (fieldReference.FieldType.Equals(declaringType))
                    {
                        return this.GetHelpId(declaringType);
                    }
                    return (this.GetHelpId(declaringType) + "." + fieldReference.Name.ToLower(CultureInfo.InvariantCulture));
                }
                IPropertyReference propertyReference = memberReference as IPropertyReference;
                if (propertyReference != null)
                {
                    // Properties and events append their lowercase name in the same way as methods
                    // do.
                    return (this.GetHelpId(declaringType) + "." + propertyReference.Name.ToLower(CultureInfo.InvariantCulture));
                }
                IEventReference eventReference = memberReference as IEventReference;
                if (eventReference != null)
                {
                    return (this.GetHelpId(declaringType) + "." + eventReference.Name.ToLower(CultureInfo.InvariantCulture));
                }
            }
            // Member references of any other kind also end here with the empty string.
            return string.Empty;
        }

        /// <summary>
        /// Decides whether the item can have public documentation. A namespace always counts. A
        /// type counts when it is public, nested public or nested family. A member counts when it
        /// is public or family. In both cases every enclosing type must pass the same test, checked
        /// recursively.
        /// </summary>
        private bool IsVisible(object value)
        {
            if (value is INamespace)
            {
                return true;
            }
            ITypeReference typeReference = value as ITypeReference;
            ITypeReference owner;
            if (typeReference != null)
            {
                owner = typeReference.Owner as ITypeReference;
                if ((owner != null) && !this.IsVisible(owner))
                {
                    return false;
                }
                // A type that cannot be resolved to a declaration fails the check, because it
                // falls through to the final false.
                ITypeDeclaration typeDeclaration = typeReference.Resolve();
                if (typeDeclaration != null)
                {
                    switch (typeDeclaration.Visibility)
                    {
                        case TypeVisibility.Public:
                        case TypeVisibility.NestedPublic:
                        case TypeVisibility.NestedFamily:
                            return true;
                    }
                }
            }
            IMemberReference memberReference = value as IMemberReference;
            if (memberReference != null)
            {
                owner = memberReference.DeclaringType as ITypeReference;
                if ((owner != null) && !this.IsVisible(owner))
                {
                    return false;
                }
                IFieldReference fieldReference = value as IFieldReference;
                if (fieldReference != null)
                {
                    IFieldDeclaration fieldDeclaration = fieldReference.Resolve();
                    if (fieldDeclaration != null)
                    {
                        switch (fieldDeclaration.Visibility)
                        {
                            case FieldVisibility.Family:
                            case FieldVisibility.Public:
                                return true;
                        }
                    }
                }
                IMethodReference methodReference = value as IMethodReference;
                if (methodReference != null)
                {
                    // A member that cannot be resolved, or whose visibility is anything other than
                    // public or family, is treated as not visible.
                    IMethodDeclaration methodDeclaration = methodReference.Resolve();
                    if (methodDeclaration != null)
                    {
                        switch (methodDeclaration.Visibility)
                        {
                            case MethodVisibility.Family:
                            case MethodVisibility.Public:
                                return true;
                        }
                    }
                }
                IPropertyReference propertyReference = value as IPropertyReference;
                if (propertyReference != null)
                {
                    // For properties and events, the visibility is taken from their accessors as
                    // reported by NameFormatter.
                    switch (NameFormatter.GetAccessorVisibility(propertyReference))
                    {
                        case MethodVisibility.Family:
                        case MethodVisibility.Public:
                            return true;
                    }
                }
                IEventReference eventReference = value as IEventReference;
                if (eventReference != null)
                {
                    switch (NameFormatter.GetAccessorVisibility(eventReference))
                    {
                        case MethodVisibility.Family:
                        case MethodVisibility.Public:
                            return true;
                    }
                }
            }
            return false;
        }

        private void OpenMsdnPage(string helpId)
        {
            // The identifier is escaped and appended as the last path segment of the online
            // library URL.
            string url = string.Format(CultureInfo.InstalledUICulture, "http://msdn2.microsoft.com/en-us/library/{0}", new object[] { Uri.EscapeDataString(helpId) });
            this.LaunchUrl(url);
        }

        public void OpenHelp()
        {
            XTrace.WriteLog(316);
            string helpId = this.GetHelpId(this.target);
            // A null identifier, which comes from a member whose declaring type is not a type
            // reference, opens nothing.
            if (helpId != null)
            {
                this.OpenMsdnPage(helpId);
            }
        }

        /// <summary>
        /// True only when IsVisible accepts the target and its identifier is non-empty and starts
        /// with "system." or "microsoft.". Because identifiers are lowercased, a public type in
        /// System.IO passes, while one in any other root namespace does not.
        /// </summary>
        public bool Enabled
        {
            get
            {
                if (this.IsVisible(this.target))
                {
                    string str = this.GetHelpId(this.target);
                    if ((str != null) && (str.Length > 0))
                    {
                        if (str.StartsWith("system."))
                        {
                            return true;
                        }
                        if (str.StartsWith("microsoft."))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}
