namespace RALMENEX.Editor
{
    /// <summary>The names the editor shows for the switch types of a map.</summary>
    internal static class SwitchNames
    {
        /// <summary>
        /// Types 1 to 14 have fixed names; any other value, including 0 and negatives, shows as the
        /// word for button followed by its number.
        /// </summary>
        public static string NameOf(int type)
        {
            switch (type)
            {
                case 1: return "выход";
                case 2: return "закрыть дверь";
                case 3: return "дверь";
                case 4: return "дверь 5";
                case 5: return "нажать";
                case 6: return "телепорт";
                case 7: return "лифт";
                case 8: return "лифт вверх";
                case 9: return "лифт вниз";
                case 10: return "ловушка";
                case 11: return "закрыть ловушку";
                case 12: return "открыть дверь";
                case 13: return "секретный выход";
                case 14: return "тайник";
                default: return "кнопка " + type.ToString();
            }
        }
    }
}
