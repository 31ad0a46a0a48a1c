namespace RALMENEX.Editor
{
    /// <summary>A row of the "create a thing" list: a thing type and its
    /// name.</summary>
    internal sealed class ThingChoice
    {
        public readonly short Type;
        public readonly string Name;

        /// <summary>
        /// Both values are stored as given; a null name stays null.
        /// </summary>
        public ThingChoice(short type, string name)
        {
            Type = type;
            Name = name;
        }
    }
}
