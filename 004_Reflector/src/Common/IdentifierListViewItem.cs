/*
 * List row for a bookmark identifier string. The string is kept in Tag and resolved through
 * CodeIdentifier against the owning BookmarkListView's assembly manager. The resolved item then
 * sets the row's text and icon, and for types and members its colour as well. Setting Identifier
 * resolves at once, so the row must already belong to a BookmarkListView when it is set.
 */
namespace Reflector.Common
{
    using System.Drawing;
    using System.Windows.Forms;
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.Review.Data;

    class IdentifierListViewItem : ListViewItem
    {
        public object Resolve(IAssemblyCache assemblyCache)
        {
            // The owning list is cast directly, so a row in another kind of ListView throws here;
            // a row not yet added has no ListView, and reading AssemblyManager then fails.
            BookmarkListView listView = (BookmarkListView)this.ListView;
            IAssemblyManager assemblyManager = listView.AssemblyManager;
            // Tag must hold the identifier string written by the Identifier setter.
            string identifier = (string)this.Tag;
            CodeIdentifier codeIdentifier = new CodeIdentifier(identifier);
            return codeIdentifier.Resolve(assemblyManager, assemblyCache);
        }

        /// <summary>
        /// Gives the displayed text rather than the identifier kept in Tag.
        /// </summary>
        public override string ToString()
        {
            return this.Text;
        }

        public string Identifier
        {
            set
            {
                this.Tag = value;
                // Resolves with a null assembly cache.
                object target = this.Resolve(null);

                // The checks run in this order, and the first kind that matches sets the row.
                // Types and the four member kinds also get a colour from ImageIndexResolver, while
                // assemblies, modules and resources keep the default colour.
                ITypeReference typeReference = target as ITypeReference;
                if (typeReference != null)
                {
                    this.Text = NameFormatter.GetTypeName(typeReference);
                    this.ImageIndex = ImageIndexResolver.GetTypeImageIndex(typeReference);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveTypeColorIndex(typeReference));
                    return;
                }

                IMethodReference methodReference = target as IMethodReference;
                if (methodReference != null)
                {
                    this.Text = NameFormatter.GetMemberName(methodReference);
                    this.ImageIndex = ImageIndexResolver.GetMemberImageIndex(methodReference);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(methodReference));
                    return;
                }

                IFieldReference fieldReference = target as IFieldReference;
                if (fieldReference != null)
                {
                    this.Text = NameFormatter.GetMemberName(fieldReference);
                    this.ImageIndex = ImageIndexResolver.GetMemberImageIndex(fieldReference);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(fieldReference));
                    return;
                }

                IEventReference eventReference = target as IEventReference;
                if (eventReference != null)
                {
                    this.Text = NameFormatter.GetMemberName(eventReference);
                    this.ImageIndex = ImageIndexResolver.GetMemberImageIndex(eventReference);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(eventReference));
                    return;
                }

                IPropertyReference propertyReference = target as IPropertyReference;
                if (propertyReference != null)
                {
                    this.Text = NameFormatter.GetMemberName(propertyReference);
                    this.ImageIndex = ImageIndexResolver.GetMemberImageIndex(propertyReference);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(propertyReference));
                    return;
                }

                IAssembly assembly = target as IAssembly;
                if (assembly != null)
                {
                    this.Text = assembly.Name;
                    this.ImageIndex = 151;
                    return;
                }

                IModule module = target as IModule;
                if (module != null)
                {
                    this.Text = module.Name;
                    this.ImageIndex = 153;
                    return;
                }

                IResource resource = target as IResource;
                if (resource != null)
                {
                    this.Text = resource.Name;
                    this.ImageIndex = ImageIndexResolver.GetResourceImageIndex(resource);
                    return;
                }

                // When nothing matched, including when resolution gave null, the row falls back to
                // the text CodeIdentifier parses from the raw string.
                this.Text = new CodeIdentifier(value).Identifier;
                this.ImageIndex = 166;
            }
        }
    }
}
