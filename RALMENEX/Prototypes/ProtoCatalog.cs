/*
 * Holds the fixed table of prototypes. Find looks up an entry by its id for the run option, and
 * List prints every entry for the list option. An entry with a Create factory opens a ProtoHost
 * prototype; one without it is printed as a console tool.
 */
using System;

namespace RALMENEX.Prototypes
{
    /// <summary>
    /// The prototypes `--proto` runs and `--proto-list` prints, with the ids and texts the
    /// launcher shows.
    /// </summary>
    internal static class ProtoCatalog
    {
        /// <summary>
        /// One entry: the id typed on the command line, the title and description shown to the
        /// user, and an optional factory.
        /// </summary>
        public sealed class Item
        {
            public string Id;
            public string Title;
            public string Description;
            /// <summary>Null for a console tool, which has no window.</summary>
            public Func<ProtoHost.Prototype> Create;
        }

        /// <summary>
        /// The order here is the order List prints.
        /// </summary>
        private static readonly Item[] items =
        {
            new Item
            {
                Id = "truba", Title = "TRUBA — дым в трубе",
                Description = "2000 частиц в туннеле, спрайты SMOKE.VGA.",
                Create = () => new TrubaDemo()
            },
            new Item
            {
                Id = "planet", Title = "PLANET — генератор мира",
                Description = "Континенты, климат, ветер и осадки на сетке 256x256 с замыканием краёв.",
                Create = () => new PlanetDemo()
            },
            new Item
            {
                Id = "landgen", Title = "LANDGEN — фрактальный ландшафт",
                Description = "256x256 высот из value-шума: холмы, скалы, лес и лёд отдельными слоями.",
                Create = () => new LandgenDemo()
            },
            new Item
            {
                Id = "escapade", Title = "ESCAPADE — платформер",
                Description = "Поле 64x64, герой с анимациями, спрайты HERO1.VGA.",
                Create = () => new EscapadeDemo()
            },
            new Item
            {
                Id = "vgamaze", Title = "VGA MAZE — лабиринт",
                Description = "Случайные тайлы 64x64 со скроллом.",
                Create = () => new VgaMazeDemo()
            },
            new Item
            {
                Id = "doomwad", Title = "DOOM WAD MAKER — сборщик WAD",
                Description = "Собирает WAD из списка файлов (MAKEWAD.C, 1995): --wadbuild <list.lst>"
            },
        };

        public static Item Find(string id)
        {
            foreach (Item item in items)
            {
                // Ids match regardless of case, and an unknown id returns null.
                if (string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return null;
        }

        public static int List()
        {
            Console.WriteLine("prototypes (run one with --proto <id>):");
            foreach (Item item in items)
            {
                // Each entry prints as two lines: the id padded to 10 columns before the title,
                // and the description indented under the title. List always returns 0.
                Console.WriteLine("  " + item.Id.PadRight(10) + item.Title + (item.Create == null ? " (console tool)" : ""));
                Console.WriteLine("  " + new string(' ', 10) + item.Description);
            }
            return 0;
        }
    }
}
