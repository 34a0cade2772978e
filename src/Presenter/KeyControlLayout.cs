namespace Presenter
{
    /// <summary>
    /// How a control on the Key tab is placed: at fixed margins, or anchored with nested details.
    /// </summary>
    internal enum LayoutMode
    {
        Absolute,
        Anchor,
    }
}
