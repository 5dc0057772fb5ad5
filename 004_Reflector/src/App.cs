namespace Reflector
{
    /// <summary>
    /// The WPF application object; ApplicationManager creates it so the WPF parts of the main
    /// window have an Application.Current.
    /// </summary>
    public class App : global::System.Windows.Application
    {
    }
}
