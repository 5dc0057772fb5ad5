/*
 * Builds a WPF tooltip for a tab whose Tag holds a CodeIdentifier. It resolves the identifier
 * through the assembly manager and sorts the result into member, module, namespace, resource or
 * type. It then fills in the declaring type, namespace name, module and assembly where these can
 * be derived, and lays out one label/value row per known item in a two-column Grid. The AddRow
 * overloads skip null and pass text to the string overload, which appends a RowDefinition before
 * AddCell places cells in that last row, so rows appear in call order.
 */
namespace Reflector.Documentation {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using Reflector.Application.UserInterface.CustomControls;
    using Reflector.CodeModel;
    using Reflector.Images;
    using Reflector.Review.Data;

    internal class TabToolTipProvider : ITabToolTipProvider {
        /// <summary>
        /// Used by every GetToolTipFor call to resolve and locate the tab's identifier; the
        /// constructor rejects null, so it is never null here.
        /// </summary>
        private Reflector.CodeModel.IAssemblyManager assemblyManager;

        public TabToolTipProvider(Reflector.CodeModel.IAssemblyManager assemblyManager) {
            if (assemblyManager == null) {
                throw new System.ArgumentNullException("assemblyManager", "Cannot create new disassembler tab header tooltip provider with null assembly manager.");
            }
            this.assemblyManager = assemblyManager;
        }

        /// <summary>
        /// Returns null when tab is null or its Tag is not a CodeIdentifier; otherwise it returns a
        /// tooltip, whose grid may hold no rows if nothing resolves.
        /// </summary>
        public System.Windows.Controls.ToolTip GetToolTipFor(Reflector.Application.UserInterface.CustomControls.ITabModel tab) {
            if (tab == null) {
                return null;
            }
            Reflector.CodeModel.IModuleReference module = null;
            Reflector.CodeModel.INamespace namespaceItem = null;
            string namespaceName = null;
            Reflector.CodeModel.IResource resource = null;
            Reflector.CodeModel.ITypeReference type = null;
            Reflector.CodeModel.IMemberReference member = null;
            // Stays null for a member that is none of the four kinds tested below; the member row
            // is then added with no label cell, only its name.
            string memberKind = null;
            CodeIdentifier codeIdentifier = tab.Tag as CodeIdentifier;
            if (codeIdentifier == null) {
                return null;
            }
            // The identifier's own assembly is taken first; the fallback lookup further down runs
            // only when this is null.
            Reflector.CodeModel.IAssemblyReference assembly = codeIdentifier.GetAssemblyFor(this.assemblyManager, null);
            object target = codeIdentifier.Resolve(this.assemblyManager, null);
            // Members are tested before the other kinds, and the if/else chain assigns at most one
            // of member, module, namespaceItem, resource or type from target.
            if (target is Reflector.CodeModel.IMemberReference) {
                if (target is Reflector.CodeModel.IEventReference) {
                    memberKind = "Event";
                }
                else {
                    if (target is Reflector.CodeModel.IFieldReference) {
                        memberKind = "Field";
                    }
                    else {
                        if (target is Reflector.CodeModel.IMethodReference) {
                            memberKind = "Method";
                        }
                        else {
                            if (target is Reflector.CodeModel.IPropertyReference) {
                                memberKind = "Property";
                            }
                        }
                    }
                }
                member = (target as Reflector.CodeModel.IMemberReference);
            }
            else {
                if (target is Reflector.CodeModel.IModuleReference) {
                    module = (target as Reflector.CodeModel.IModuleReference);
                }
                else {
                    if (target is Reflector.CodeModel.INamespace) {
                        namespaceItem = (target as Reflector.CodeModel.INamespace);
                    }
                    else {
                        if (target is Reflector.CodeModel.IResource) {
                            resource = (target as Reflector.CodeModel.IResource);
                        }
                        else {
                            if (target is Reflector.CodeModel.ITypeReference) {
                                type = (target as Reflector.CodeModel.ITypeReference);
                            }
                        }
                    }
                }
            }
            // A member tab also gets a row for its declaring type; the 'as' cast leaves type null
            // when DeclaringType is not an ITypeReference.
            if (type == null && member != null) {
                type = (member.DeclaringType as Reflector.CodeModel.ITypeReference);
            }
            // Example: a method target gives member, then its declaring type, then that type's
            // Namespace string, so the tooltip shows method, type and namespace rows.
            if (namespaceItem == null && type != null) {
                namespaceName = type.Namespace;
            }
            // A resource tab also shows the module that contains it.
            if (module == null && resource != null) {
                module = resource.Module;
            }
            // Lookup order is namespace, then module, then type, then resource; the first non-null
            // source decides. A module that is not an IModule ends the search with no assembly.
            if (assembly == null) {
                if (namespaceItem != null) {
                    assembly = AssemblyLocator.GetAssembly(namespaceItem);
                }
                else {
                    if (module != null) {
                        Reflector.CodeModel.IModule iModule = module as Reflector.CodeModel.IModule;
                        if (iModule != null) {
                            assembly = iModule.Assembly;
                        }
                    }
                    else {
                        if (type != null) {
                            assembly = AssemblyLocator.GetAssembly(type);
                        }
                        else {
                            if (resource != null) {
                                Reflector.CodeModel.IModule resourceModule = resource.Module;
                                if (resourceModule != null) {
                                    assembly = resourceModule.Assembly;
                                }
                            }
                        }
                    }
                }
            }
            // Column 0 sizes to the widest label and column 1 takes the remaining width for
            // values.
            Grid grid = new Grid();
            ColumnDefinition columnDefinition = new ColumnDefinition();
            columnDefinition.Width = GridLength.Auto;
            grid.ColumnDefinitions.Add(columnDefinition);
            ColumnDefinition columnDefinition2 = new ColumnDefinition();
            columnDefinition2.Width = new GridLength(1d, GridUnitType.Star);
            grid.ColumnDefinitions.Add(columnDefinition2);
            // Rows go from the narrowest item to the broadest: member, type, resource, namespace,
            // module, assembly.
            if (member != null) {
                TabToolTipProvider.AddRow(grid, memberKind, member);
            }
            if (type != null) {
                TabToolTipProvider.AddRow(grid, type);
            }
            if (resource != null) {
                TabToolTipProvider.AddRow(grid, resource);
            }
            // namespaceName is set only when namespaceItem is null, so at most one namespace row
            // is added.
            if (namespaceName != null) {
                TabToolTipProvider.AddRow(grid, "Namespace", namespaceName);
            }
            else {
                if (namespaceItem != null) {
                    TabToolTipProvider.AddRow(grid, namespaceItem);
                }
            }
            if (module != null) {
                TabToolTipProvider.AddRow(grid, module);
            }
            if (assembly != null) {
                TabToolTipProvider.AddRow(grid, assembly);
            }
            ToolTip toolTip = new ToolTip();
            toolTip.Content = grid;
            return toolTip;
        }

        /// <summary>
        /// Places the cell in the last row, so the caller must add the RowDefinition first.
        /// </summary>
        private static void AddCell(Grid grid, TextBlock textBlock, int column) {
            textBlock.SetValue(Grid.ColumnProperty, column);
            textBlock.SetValue(Grid.RowProperty, grid.RowDefinitions.Count - 1);
            grid.Children.Add(textBlock);
        }

        private static void AddRow(Grid grid, Reflector.CodeModel.IAssemblyReference assembly) {
            if (assembly != null) {
                // The assembly's ToString() result is shown as the value text.
                TabToolTipProvider.AddRow(grid, "Assembly", assembly.ToString());
            }
        }

        private static void AddRow(Grid grid, Reflector.CodeModel.IModuleReference module) {
            if (module != null) {
                TabToolTipProvider.AddRow(grid, "Module", module.Name);
            }
        }

        private static void AddRow(Grid grid, Reflector.CodeModel.INamespace namespaceItem) {
            if (namespaceItem != null) {
                TabToolTipProvider.AddRow(grid, "Namespace", namespaceItem.Name);
            }
        }

        private static void AddRow(Grid grid, Reflector.CodeModel.IResource resource) {
            if (resource != null) {
                TabToolTipProvider.AddRow(grid, "Resource", resource.Name);
            }
        }

        private static void AddRow(Grid grid, Reflector.CodeModel.ITypeReference type) {
            if (type != null) {
                TabToolTipProvider.AddRow(grid, "Type", type.Name);
            }
        }

        private static void AddRow(Grid grid, string label, Reflector.CodeModel.IMemberReference member) {
            if (member != null) {
                TabToolTipProvider.AddRow(grid, label, member.Name);
            }
        }

        /// <summary>
        /// A row is added if either part is non-null. For example, label "Type" with value "Foo"
        /// gives a bold "Type:" cell in column 0 and "Foo" in column 1. The inner paddings of 4 on
        /// each side leave 8 units between the columns.
        /// </summary>
        private static void AddRow(Grid grid, string label, string value) {
            if (value != null || label != null) {
                grid.RowDefinitions.Add(new RowDefinition());
                if (label != null) {
                    Bold bold = new Bold(new Run(label + ":"));
                    TextBlock textBlock = new TextBlock(bold);
                    textBlock.Padding = new Thickness(2d, 2d, 4d, 2d);
                    TabToolTipProvider.AddCell(grid, textBlock, 0);
                }
                if (value != null) {
                    Run inline = new Run(value);
                    TextBlock textBlock2 = new TextBlock(inline);
                    textBlock2.Padding = new Thickness(4d, 2d, 2d, 2d);
                    TabToolTipProvider.AddCell(grid, textBlock2, 1);
                }
            }
        }
    }
}
