namespace Reflector.CodeModel
{
    /// <summary>
    /// A Win32 resource; Type and Name are either an integer id or a string.
    /// </summary>
    public interface IUnmanagedResource
    {
        int CodePage { get; set; }
        int Language { get; set; }
        object Name { get; set; }
        object Type { get; set; }
        byte[] Value { get; set; }
    }
}
