namespace Reflector.Branding
{
    /// <summary>
    /// How a display setting's text is placed: FormattableLabel aligns Size left, Date centred and
    /// Type right.
    /// </summary>
    internal enum FontRenderMode
    {
        Size,
        Date,
        Type
    }
}
