namespace RenlaVia.Model
{
    /// <summary>
    /// Editing mode of the ink windows: Ink draws strokes, Rubber erases the strokes under the
    /// pointer.
    /// </summary>
    internal enum EditMode
    {
        Ink,
        Rubber,
    }
}
