/*
 * Builds tab models, each pairing an icon, a shortened title and a CodeIdentifier. The icon is
 * chosen by mapping the object's code-model type, or the identifier's kind when there is no
 * object, to an index into BrowserImages. Bitmaps are kept in a static cache keyed by that index,
 * so each non-null one is fetched once.
 */
using System;
using System.Windows.Media.Imaging;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;

using Reflector.Application.UserInterface.CustomControls;
using Reflector.Application.UserInterface.CustomControls.ViewModel;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.EventSupport;
using Reflector.Review.Data;

namespace Reflector.Documentation
{
    internal static class TabModelFactory
    {
        /// <summary>
        /// Shared by all calls for the lifetime of the process; entries are never removed.
        /// </summary>
        private static readonly IDictionary<int, BitmapSource> imageCache = new Dictionary<int, BitmapSource>();

        private static BitmapSource GetImageByIndex(int index) {
            BitmapSource image = null;

            // An index of -1 means no icon was chosen, so it yields null without touching the
            // cache.
            if (index != -1)
            {
                imageCache.TryGetValue(index, out image);

                // A cached null counts as a miss, so an index for which BrowserImages returns null
                // is looked up again on every call.
                if (image == null)
                {
                    image = BrowserImages.GetBitmapSource(index);
                    imageCache[index] = image;
                }
            }
            return image;
        }

        private static BitmapSource GetImage(CodeIdentifier identifier) {
            if (identifier == null)
                return null;
            int index = -1;
            // Used when there is no object. Each listed kind has a fixed index, and any other kind
            // falls back to 166, the same index used below for embedded resources without data and
            // for type references whose lookup throws.
            switch (identifier.GetKind())
            {
                case CodeIdentifier.IdentifierKind.None:
                    index = 0;
                    break;
                case CodeIdentifier.IdentifierKind.Assembly:
                    index = 151;
                    break;
                case CodeIdentifier.IdentifierKind.Module:
                    index = 153;
                    break;
                case CodeIdentifier.IdentifierKind.Resource:
                    index = 159;
                    break;
                case CodeIdentifier.IdentifierKind.Type:
                    index = 7;
                    break;
                case CodeIdentifier.IdentifierKind.Field:
                    index = 85;
                    break;
                case CodeIdentifier.IdentifierKind.Method:
                    index = 61;
                    break;
                case CodeIdentifier.IdentifierKind.Namespace:
                    index = 1;
                    break;
                case CodeIdentifier.IdentifierKind.Property:
                    index = 103;
                    break;
                case CodeIdentifier.IdentifierKind.Event:
                    index = 139;
                    break;
                default:
                    index = 166;
                    break;
            }
            return GetImageByIndex(index);
        }

        private static BitmapSource GetImage(object obj) {
            if (obj == null)
                return null;
            int index = -1;
            // Tests run in order and the first match wins, so each declaration interface is
            // checked before its reference interface. An object that matches none of them keeps -1
            // and gets no icon.
            if (obj is IAssembly)
            {
                index = 151;
            }
            else if (obj is IAssemblyReference)
            {
                index = 152;
            }
            else if (obj is IEventDeclaration)
            {
                // Member kinds take their index from ImageIndexResolver instead of a fixed value.
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IEventReference)
            {
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IFieldDeclaration)
            {
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IFieldReference)
            {
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IMethodDeclaration)
            {
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IMethodReference)
            {
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IModule)
            {
                index = 153;
            }
            else if (obj is IModuleReference)
            {
                index = 154;
            }
            else if (obj is INamespace)
            {
                index = 1;
            }
            else if (obj is IPropertyDeclaration)
            {
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IPropertyReference)
            {
                index = ImageIndexResolver.GetMemberImageIndex(obj as IMemberReference);
            }
            else if (obj is IResource)
            {
                index = ImageIndexResolver.GetResourceImageIndex(obj as IResource);

                // An embedded resource whose Value is null replaces the resolver's index with 166.
                IEmbeddedResource er = obj as IEmbeddedResource;
                if (er != null)
                {
                    if (er.Value == null)
                        index = 166;
                }
            }
            else if (obj is ITypeDeclaration)
            {
                index = ImageIndexResolver.GetTypeImageIndex(obj as ITypeReference);
            }
            else if (obj is ITypeReference)
            {
                // A NullReferenceException from the resolver is absorbed and mapped to 166, so the
                // tab is still built.
                try
                {
                    index = ImageIndexResolver.GetTypeImageIndex(obj as ITypeReference);
                }
                catch (NullReferenceException)
                {
                    index = 166;
                }
            }

            return GetImageByIndex(index);
        }

        public static ITabModel CreateTabModel(object obj) {
            // The identifier is derived from the object itself.
            return CreateTabModel(obj, new CodeIdentifier(obj));
        }

        public static ITabModel CreateTabModel(object obj, CodeIdentifier identifer) {
            // With a null object, both the icon and the title come from the identifier. Otherwise
            // both come from the object, and the identifier is only stored. The title is shortened
            // by TextTruncation.TruncateMiddle, which is given 40 and 0.7f.
            return new DefaultTabModel(obj == null ? GetImage(identifer) : GetImage(obj),
                TextTruncation.TruncateMiddle(obj == null ? identifer.Identifier : obj.ToString(),
                40, 0.7f), identifer);
        }
    }
}
