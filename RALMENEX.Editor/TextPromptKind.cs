namespace RALMENEX.Editor
{
    /// <summary>What a text prompt's answer is for.</summary>
    internal enum TextPromptKind
    {
        Save,
        Open
    }
}
