/*
 * A read-only rich text view that renders the enum selected in the assembly browser, in the active
 * language, as RTF. The constructor loads the add-in settings from the enum option page and
 * resolves its services. It then sets the font from the "AssemblyBrowser" configuration, builds a
 * Select All / Copy context menu and subscribes to selection and language changes. Each of those
 * events calls UpdateWindowContent. While the control is visible, that method writes an enum
 * through FillInfoForType and enables the control, or clears and disables it for anything else.
 * Any property change in the configuration section reapplies the font.
 */
using Reflector.CodeModel;
using Reflector.OpenWith;
using Reflector.Formatting;
using Reflector.AssemblyLoading;
using Reflector.PowerCommands.OptionPages;
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace Reflector.NS058
{
    internal class EnumViewerControl : RichTextBox, ICaptionedItem
    {
        private IAssemblyBrowser assemblyBrowser;
        private ILanguageManager languageManager;
        private ITranslatorManager translatorManager;
        private IVisibilityConfiguration visibilityConfiguration;
        private EnumAddinConfiguration config;
        private IConfiguration configuration;

        public EnumViewerControl(IServiceProvider serviceProvider)
        {
            // Runs before the services are resolved. It expects the options pages to contain an
            // EnumAddinPropertyPage, because its Config is read without a null check.
            this.CreateConfig(serviceProvider);            

            this.assemblyBrowser = ServiceLocator.GetService<IAssemblyBrowser>(serviceProvider);
            this.languageManager = ServiceLocator.GetService<ILanguageManager>(serviceProvider);
            this.translatorManager = ServiceLocator.GetService<ITranslatorManager>(serviceProvider);
            this.visibilityConfiguration = ServiceLocator.GetService<IVisibilityConfiguration>(serviceProvider);
            this.configuration = ServiceLocator.GetService<IConfigurationManager>(serviceProvider)["AssemblyBrowser"];
            // Fires for every property in this section, not only the font, and each one rebuilds
            // the font.
            this.configuration.PropertyChanged += configuration_PropertyChanged;

            // Must come after configuration is assigned; otherwise the default size 9 is used.
            this.UpdateFont();

            this.Dock = DockStyle.Fill;
            this.Multiline = true;
            this.WordWrap = false;
            this.ReadOnly = true;
            this.ScrollBars = RichTextBoxScrollBars.Both;
            this.BorderStyle = BorderStyle.None;
            this.ContextMenu = new ContextMenu();
            System.Windows.Forms.MenuItem menuItem = this.ContextMenu.MenuItems.Add("Select &All", new EventHandler(ContextMenuSelectAll));
            menuItem.Shortcut = Shortcut.CtrlA;
            this.ContextMenu.MenuItems.Add("-");
            menuItem = this.ContextMenu.MenuItems.Add("&Copy", new EventHandler(ContextMenuCopy));
            menuItem.Shortcut = Shortcut.CtrlC;

            this.assemblyBrowser.ActiveItemChanged += this.ActiveItemChanged;
            this.languageManager.ActiveLanguageChanged += this.ActiveLanguageChanged;
        }

        private void ContextMenuCopy(object sender, EventArgs e)
        {
            this.Copy();
        }

        void ActiveItemChanged(object sender, EventArgs e)
        {
            this.UpdateWindowContent();
        }

        void ActiveLanguageChanged(object sender, EventArgs e)
        {
            this.UpdateWindowContent();
        }

        private void SetEnabled(bool value)
        {
            this.Enabled = value;
        }

        /// <summary>
        /// The setting is read as "name,size" and only the text after the last comma is parsed. For
        /// example "Consolas,11" gives 11, and the default ",9" gives 9. Without a comma the whole
        /// string is parsed. Text that doesn't parse keeps 9. The family is always Courier New,
        /// whatever the name part says.
        /// </summary>
        private void UpdateFont()
        {
            float size = 9.0f;
            if (this.configuration != null && this.configuration != null)
            {
                string font = this.configuration.GetProperty("CodeFont", ",9");
                int index = font.LastIndexOf(',');
                float fontSize = size;
                if (float.TryParse(font.Substring(index + 1), out fontSize))
                {
                    size = fontSize;
                }
            }
            this.Font = new Font("Courier New", size);
        }

        private void ResetContent()
        {
            // Assigning an empty string to Rtf clears the displayed text.
            this.Rtf = string.Empty;
        }

        void configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateFont();
        }
               
        private void CreateConfig(IServiceProvider serviceProvider)
        {
            IPropertyPageManager propertyPageManager = ServiceLocator.GetService<IPropertyPageManager>(serviceProvider);
            IAddinPropertyPage propertyPage = OptionPageLocator.FindByType<EnumAddinPropertyPage>(propertyPageManager.OptionsPages) as IAddinPropertyPage;
            this.config = propertyPage.Config as EnumAddinConfiguration;
        }

        void ContextMenuSelectAll(object sender, EventArgs e)
        {
            this.SelectAll();
        }

        /// <summary>
        /// When the control is hidden, nothing changes, so the previous content stays until an
        /// event arrives while it is visible.
        /// </summary>
        void UpdateWindowContent()
        {
            if (this.Visible)
            {
                ITypeDeclaration typeDeclaration = this.assemblyBrowser.ActiveItem as ITypeDeclaration;
                if ((typeDeclaration != null) && TypeDeclarationFilter.IsEnum(typeDeclaration))
                {
                    this.FillInfoForType();
                    this.SetEnabled(true);
                    return;
                }

                this.ResetContent();
                this.SetEnabled(false);
            }
        }

        /// <summary>
        /// Writer settings turn on custom attributes and the type body. A language named exactly
        /// "Visual Basic" gets VisualBasicWriter; every other language gets EnumDeclarationWriter,
        /// and both receive the add-in Config. Languages with Translate set get the type run
        /// through the disassembler first. The formatter's text is assigned to Rtf, so it has to be
        /// RTF.
        /// </summary>
        private void FillInfoForType()
        {
            CodeWriterBase visitor;
            SourceFormatter textBuilder = new SourceFormatter();
            ILanguage language = this.languageManager.ActiveLanguage;
            WriterConfiguration languageWriterConfigurator = new WriterConfiguration();
            languageWriterConfigurator.Visibility = this.visibilityConfiguration;
            languageWriterConfigurator["ShowCustomAttributes"] = "true";
            languageWriterConfigurator["ShowTypeDeclarationBody"] = "true";
            ILanguageWriter languageWriter = language.GetWriter(textBuilder, languageWriterConfigurator);
            if (language.Name == "Visual Basic")
            {
                visitor = new VisualBasicWriter(languageWriter, textBuilder, this.Config);
            }

            else
            {
                visitor = new EnumDeclarationWriter(languageWriter, textBuilder, this.Config);
            }
            ITypeDeclaration typeDeclaration = this.assemblyBrowser.ActiveItem as ITypeDeclaration;
            if (language.Translate)
            {
                typeDeclaration = this.translatorManager.CreateDisassembler(null, null).TranslateTypeDeclaration(typeDeclaration, true, false);
            }
            visitor.WriteTypeDeclaration(typeDeclaration);            
            this.Rtf = textBuilder.ToString();
        }

        public string Caption
        {
            get { return "Enum Viewer"; }
        }
        internal EnumAddinConfiguration Config
        {
            get { return this.config; }
        }

        public string Identifier
        {
            get { return "EnumViewerWindow"; }
        }

        /// <summary>
        /// Writer settings stored by string key in a Hashtable; a key that was never set reads as
        /// null.
        /// </summary>
        private class WriterConfiguration : ILanguageWriterConfiguration
        {
            private IVisibilityConfiguration visibility;
            private IDictionary properties = new Hashtable();

            public string this[string name]
            {
                get { return (string)this.properties[name]; }
                set { this.properties[name] = value; }
            }

            public IVisibilityConfiguration Visibility
            {
                get { return this.visibility; }
                set { this.visibility = value; }
            }
        }
    }
}
