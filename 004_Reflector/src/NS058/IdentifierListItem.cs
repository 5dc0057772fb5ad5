/*
 * List view row that stores a CodeIdentifier in Tag. When an identifier is assigned, the row
 * resolves it against the owning list view's assembly manager to choose its text, icon and colour.
 * Resolution checks type references first, then method, field, event and property references, then
 * assembly, module and resource. It falls back to the raw identifier string when nothing matches.
 */
using System.Drawing;
using System.Windows.Forms;
using Reflector;
using Reflector.CodeModel;
using Reflector.ImageIndexing;
using Reflector.Common;
using Reflector.Review.Data;

namespace Reflector.NS058
{
    internal class IdentifierListItem : ListViewItem
    {
        public IdentifierListItem(CodeIdentifier identifier)
        {
            this.Tag = identifier;
        }

        public object Resolve(IAssemblyCache assemblyCache)
        {
            // The item must belong to an AssemblyListView. A null ListView fails on the member
            // access, and a list view of another type fails the cast.
            AssemblyListView listView = (AssemblyListView)this.ListView;
            IAssemblyManager assemblyManager = listView.AssemblyManager;
            CodeIdentifier identifier = (CodeIdentifier)this.Tag;
            return identifier.Resolve(assemblyManager, assemblyCache);
        }

        /// <summary>
        /// Returning Text makes sorting and display use the resolved label.
        /// </summary>
        public override string ToString()
        {
            return this.Text;
        }

        public CodeIdentifier Identifier
        {
            get
            {
                return (CodeIdentifier)this.Tag;
            }
            set
            {
                // Tag is set before resolving because Resolve reads the identifier back from Tag,
                // so the item must already be in its list view when this setter runs.
                this.Tag = value;
                // Resolved without an assembly cache.
                object target = this.Resolve(null);

                // The first matching interface decides the display, so the order of these checks
                // matters for an object that implements more than one of them.
                ITypeReference typeReference = target as ITypeReference;
                if (typeReference != null)
                {
                    this.Text = MemberSignatureFormatter.FormatTypeFullName(typeReference);
                    this.ImageIndex = ImageIndexResolver.GetTypeImageIndex(typeReference);
                    // The colour index from the resolver is used directly as an ARGB value.
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveTypeColorIndex(typeReference));
                    return;
                }

                IMethodReference methodReference = target as IMethodReference;
                if (methodReference != null)
                {
                    this.ShowMember(MemberSignatureFormatter.FormatMemberReference(methodReference), methodReference);
                    return;
                }

                IFieldReference fieldReference = target as IFieldReference;
                if (fieldReference != null)
                {
                    this.ShowMember(MemberSignatureFormatter.FormatMemberReference(fieldReference), fieldReference);
                    return;
                }

                IEventReference eventReference = target as IEventReference;
                if (eventReference != null)
                {
                    this.ShowMember(MemberSignatureFormatter.FormatMemberReference(eventReference), eventReference);
                    return;
                }

                IPropertyReference propertyReference = target as IPropertyReference;
                if (propertyReference != null)
                {
                    this.ShowMember(MemberSignatureFormatter.FormatMemberReference(propertyReference), propertyReference);
                    return;
                }

                IAssembly assembly = target as IAssembly;
                if (assembly != null)
                {
                    // The assembly, module, resource and fallback branches leave ForeColor as it
                    // was before.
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

                // Fallback when nothing resolves or the result is none of the kinds above: the
                // identifier's own text is shown.
                this.Text = value.Identifier;
                this.ImageIndex = 166;
            }
        }

        /// <summary>
        /// Shared by the method, field, event and property branches: it sets the formatted text,
        /// the member icon and the member colour.
        /// </summary>
        private void ShowMember(string text, IMemberReference member)
        {
            this.Text = text;
            this.ImageIndex = ImageIndexResolver.GetMemberImageIndex(member);
            this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(member));
        }
    }
}
