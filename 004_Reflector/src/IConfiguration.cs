namespace Reflector
{
    /// <summary>
    /// One named section of settings: string values by key, with change notification.
    /// </summary>
    public interface IConfiguration : INotifyPropertyChanged
    {
        void Clear();
        void ClearProperty(string name);
        string GetProperty(string name);
        string GetProperty(string name, string defaultValue);
        bool HasProperty(string name);
        void SetProperty(string name, string value);
        void SetProperty(string name, string value, string defaultValue);
    }
}
