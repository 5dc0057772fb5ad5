/*
 * A browser node that shows an error text. SetMessage stores the string as the node's Value and as
 * its label and sets a fixed image, and Write sends that same string to the formatter.
 */
namespace Reflector.Browser
{
    using Reflector;
    using Reflector.Application.Browser;
    using Reflector.CodeModel;

    internal class ErrorItem : AssemblyBrowserItem
    {
        public void SetMessage(string value)
        {
            this.Value = value;
            this.Text = value;
            this.ImageIndex = this.SelectedImageIndex = 0xa6;
        }

        public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
        {
            formatter.Write(this.Message);
        }

        public string Message
        {
            get
            {
                return (string) this.Value;
            }
        }
    }
}
