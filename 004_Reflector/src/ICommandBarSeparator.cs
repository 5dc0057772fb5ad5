namespace Reflector
{
    /// <summary>
    /// A dividing line between groups of items in a bar.
    /// </summary>
    public interface ICommandBarSeparator : ICommandBarItem, INotifyPropertyChanged
    {
    }
}
