namespace RALMENEX.Editor
{
    /// <summary>The editor's tabs in the order of the tab bar, also the
    /// --shot tab numbers 0 to 4.</summary>
    internal enum EditorTool
    {
        Back,
        Wall,
        Front,
        Things,
        Switch
    }
}
