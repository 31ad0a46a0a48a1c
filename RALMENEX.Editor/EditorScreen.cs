/*
 * Runs a tile map editor on a 320x200 frame. Each Tick first gives input to an open message box or
 * text prompt, which blocks everything else, and otherwise handles keys, mouse strokes and the
 * wheel against the loaded MapFile. A mouse stroke runs from the frame the buttons go down
 * (Press), through Drag, to the frame they come up (Release). Paint tools push one undo snapshot
 * at press and fill the dragged rectangle at release, while the thing and switch tools act at
 * press. Every edit pushes the map onto the undo stack before changing it and sets Changed, which
 * decides whether quitting or starting a new map asks to save first. The input paths read Map
 * directly, so Load has to run before Tick, while Draw returns early as long as Map is null.
 */
using System;
using System.Collections.Generic;
using RALMENEX.Engine;
using RALMENEX.Game;
using RALMENEX.Prototypes;
using RALMENEX.Win32;

namespace RALMENEX.Editor
{
    // The map editor. Draws into the 320x200 VGA frame.
    internal sealed class EditorScreen
    {
        /// <summary>
        /// Frame size, used to centre popups and to bound the tab area at the bottom of the screen.
        /// </summary>
        public const int ScreenW = 320;
        public const int ScreenH = 200;

        // Layout.
        public const int ViewX = 0;
        /// <summary>
        /// The screen-to-map conversion (mx + CamX - 100) depends on the view's left edge being 0
        /// and its half-width being 100.
        /// </summary>
        public const int ViewY = 1;
        public const int ViewW = 200;
        public const int ViewH = 98;

        /// <summary>
        /// The two scroll bars sit along the view's bottom and right edges; they are drawn only and
        /// have no click handling here.
        /// </summary>
        public const int HScrollX = 0;
        public const int HScrollY = 100;
        public const int HScrollW = 200;
        public const int HScrollH = 10;
        public const int VScrollX = 200;
        public const int VScrollY = 0;
        public const int VScrollW = 10;
        public const int VScrollH = 100;

        /// <summary>
        /// Five visibility check boxes stacked CheckStep pixels apart; PressCheck and DrawView must
        /// list them in the same order.
        /// </summary>
        public const int CheckX = 215;
        public const int CheckY = 10;
        public const int CheckStep = 15;
        public const int CheckIconX = 240;
        public const int CheckIconY = 14;

        /// <summary>
        /// The minimap is a 2-pixel frame around a 100x100 area, one pixel per map cell.
        /// </summary>
        public const int MiniX = 213;
        public const int MiniY = 93;
        public const int MiniW = 104;
        public const int MiniH = 104;

        /// <summary>
        /// TabH works out to 90, so the panel runs to the bottom of the screen; the first TabBarW
        /// pixels hold the column of tool icons.
        /// </summary>
        public const int TabX = 0;
        public const int TabY = 110;
        public const int TabW = 210;
        public const int TabH = ScreenH - TabY;
        public const int TabBarW = 20;

        /// <summary>
        /// Right-column buttons, shared by the PressRight hit tests and DrawRightColumn.
        /// </summary>
        public const int SysX = 305, SysY = 2, SysW = 13, SysH = 10;
        public const int LoadX = 270, LoadY = 10, LoadW = 16, LoadH = 15;
        public const int SaveX = 270, SaveY = 40, SaveW = 16, SaveH = 15;
        public const int MusicX = 265, MusicY = 70, MusicW = 36, MusicH = 15;
        public const int HelpX = 308, HelpY = 15, HelpW = 6, HelpH = 7;
        public const int TitleX = 115, TitleY = 115;

        public MapFile Map;
        public EditorTool Tool;
        public string MapName = "";
        /// <summary>
        /// Brush is a wall index (1..255) into Map.WallName that FillRect writes; CellBrush is the
        /// cell type the Wall tool writes into Map.Type and also picks the layer in FieldOf;
        /// ThingBrush is the type given to new things, and 0 stops placing.
        /// </summary>
        public int Brush = 1;
        public byte CellBrush = 1;
        public short ThingBrush = 1;

        /// <summary>
        /// Visibility toggles, passed straight to MapCanvas.Draw.
        /// </summary>
        public bool ShowBack = true;
        public bool ShowFront = true;
        public bool ShowTypes;
        public bool ShowThings = true;
        public bool ShowSwitch = true;

        /// <summary>
        /// Indices into Map.Things and Map.Switches, -1 for no selection; undo and delete re-check
        /// them against the list lengths.
        /// </summary>
        public int CurThing = -1;
        public int CurSwitch = -1;

        /// <summary>
        /// The camera is the map pixel shown at the view's centre, kept in range by ClampCamera.
        /// </summary>
        public int CamX, CamY;
        public string Status = "";
        /// <summary>
        /// Changed is set by every edit and cleared only by Load and a successful Save.
        /// </summary>
        public bool Changed;
        public bool Help;
        public bool Quit;

        /// <summary>
        /// The file last saved to; empty after Open or a new map.
        /// </summary>
        private string path = "";
        private readonly UndoStack undo = new UndoStack();
        /// <summary>
        /// Cell under the cursor, -1 while the cursor is outside the view.
        /// </summary>
        private int hoverX = -1, hoverY = -1;

        // wall / texture list
        private readonly List<int> wallIndices = new List<int>();
        /// <summary>
        /// listScroll is the first visible row of the tab list, ListRow the selected row, and
        /// TypeRow the selected row of CellNames.
        /// </summary>
        private int listScroll;
        public int ListRow;
        public int TypeRow;

        // things
        private readonly List<ThingChoice> things = new List<ThingChoice>();

        // message box and text prompt
        private Message message;
        private TextPrompt prompt;

        public EditorScreen()
        {
            // The thing list depends on no map, so it is built once; the wall list is rebuilt for
            // each map.
            BuildThings();
        }

        public void Load(MapFile map, string name, string filePath)
        {
            Map = map;
            MapName = name;
            path = filePath ?? "";
            Changed = false;
            Help = false;
            ListRow = 0;
            TypeRow = 0;
            listScroll = 0;
            CurThing = -1;
            CurSwitch = -1;
            undo.Clear();
            // Drag state is reset so a stroke begun on the previous map does not carry into this
            // one.
            strokeRecorded = false;
            dragButton = 0;
            MapCanvas.Forget();
            BuildWalls();
            // A fixed starting camera, brought into range by the clamp that follows.
            CamX = 500;
            CamY = 449;
            ClampCamera();
            // The brush goes to the first named wall; a map with no named walls keeps the previous
            // Brush.
            if (wallIndices.Count > 0) Brush = wallIndices[0];
            Status = map.Summary();
        }

        private void BuildWalls()
        {
            wallIndices.Clear();
            // Slot 0 is skipped and only named slots are listed, so list rows are not wall
            // indices: for a map naming slots 3 and 7, row 0 gives Brush 3.
            for (int i = 1; i < 256; i++)
                if (!string.IsNullOrEmpty(Map.WallName[i])) wallIndices.Add(i);
        }

        private void BuildThings()
        {
            things.Clear();
            // Thing types 1 to 3 are the start points, then items from 100 and actors from 200.
            things.Add(new ThingChoice(1, "1ый игрок"));
            things.Add(new ThingChoice(2, "2ой игрок"));
            things.Add(new ThingChoice(3, "точка DM"));
            string[] itemNames = {"патроны", "4 гильзы", "1 ракета", "зарядка", "ящик патронов", "ящик патронов",
                "ящик ракет", "ящик зарядов", "аптечка", "медпак", "большой медпак",
                "пила", "дробовик", "дробовик 2", "пулемёт", "ракетница", "плазма", "BFG", "душа",
                "супердробовик", "пулемёт 2", "пулемёт 3",
                "мегасфера", "мегасфера", "мегасфера", "мегасфера",
                "невидимость", "невидимость", "невидимость", "невидимость",
                "акваланг", "красный ключ", "зелёный ключ", "синий ключ", "костюм", "гиблый"};
            // Item i gets type 100 + i, so the 36 names cover types 100 to 135; repeated names
            // still get separate types.
            for (int i = 0; i < itemNames.Length; i++)
                things.Add(new ThingChoice((short)(100 + i), itemNames[i]));
            // Actor i gets type 200 + i but takes its label from Actors.NameOf(i + 1), so type 200
            // is named by actor 1.
            for (int i = 0; i < Actors.TypeCount; i++)
                things.Add(new ThingChoice((short)(200 + i), Actors.NameOf(i + 1)));
        }

        // ---------- per-frame --------------------------------------------

        public void Tick(Win32Window window)
        {
            int mx, my;
            window.MouseToFrame(out mx, out my);

            // An open message box takes all input until it reports Done, and nothing else runs
            // that frame.
            if (message != null)
            {
                message.Tick(window);
                if (message.Done) message = null;
                return;
            }
            if (prompt != null)
            {
                prompt.Tick(window);
                if (prompt.Done)
                {
                    // Only an accepted prompt is applied; a cancelled one just closes.
                    if (prompt.Accepted) ApplyPrompt(prompt.Kind, prompt.Value);
                    prompt = null;
                }
                return;
            }

            // Keys are handled before the mouse so that a quit stops mouse handling in the same
            // frame.
            HandleKeys(window);
            if (Quit) return;
            HandleMouse(window, mx, my);
            HandleWheel(window, mx, my);
        }

        private void HandleKeys(Win32Window window)
        {
            foreach (int vk in window.TakePressed())
            {
                // While Help is set, a key only clears it and does nothing else.
                if (Help) { Help = false; continue; }
                switch (vk)
                {
                    case Vk.D1: SelectTool(EditorTool.Back); break;
                    case Vk.D2: SelectTool(EditorTool.Wall); break;
                    case Vk.D3: SelectTool(EditorTool.Front); break;
                    case Vk.D4: SelectTool(EditorTool.Things); break;
                    case Vk.D5: SelectTool(EditorTool.Switch); break;
                    // Cycles through the five tools and wraps from the fifth back to the first via
                    // % 5.
                    case Vk.Tab: SelectTool((EditorTool)(((int)Tool + 1) % 5)); break;

                    // Arrows move the camera 16 map pixels; the clamp after the loop keeps it in
                    // range.
                    case Vk.Left: CamX -= 16; break;
                    case Vk.Right: CamX += 16; break;
                    case Vk.Up: CamY -= 16; break;
                    case Vk.Down: CamY += 16; break;

                    case Vk.B: ShowBack = !ShowBack; break;
                    case Vk.F: ShowFront = !ShowFront; break;
                    case Vk.T: ShowTypes = !ShowTypes; break;

                    case Vk.F1: ShowHelp(); break;
                    case Vk.F2: AskSave(); break;
                    case Vk.F3: AskOpen(); break;
                    case Vk.F10:
                    case Vk.Escape:
                        // With unsaved changes, F10 or Escape asks to save instead of quitting.
                        // After a successful save clears Changed, a second press quits.
                        if (Changed) AskSave();
                        else Quit = true;
                        break;

                    // These four act only while Ctrl is held.
                    case Vk.S: if ((window.Modifiers & Vk.CtrlMask) != 0) AskSave(); break;
                    case Vk.O: if ((window.Modifiers & Vk.CtrlMask) != 0) AskOpen(); break;
                    case Vk.Z: if ((window.Modifiers & Vk.CtrlMask) != 0) Undo(); break;
                    case Vk.N: if ((window.Modifiers & Vk.CtrlMask) != 0) NewMap(); break;
                    case Vk.F5: Playtest(); break;
                }
            }
            // One clamp after all keys covers every arrow press of this frame.
            ClampCamera();
        }

        private void SelectTool(EditorTool tool)
        {
            // Each tool lists different things, so the list selection and scroll start over.
            Tool = tool;
            ListRow = 0;
            listScroll = 0;
        }

        /// <summary>
        /// Button mask captured at the press; 0 means no stroke is in progress.
        /// </summary>
        private int dragButton;
        /// <summary>
        /// For paint tools dragCellX/Y is the anchor cell and dragLastX/Y the opposite corner; the
        /// thing tool reuses dragLastX/Y for the map pixel of the press.
        /// </summary>
        private int dragCellX, dragCellY, dragLastX, dragLastY;
        /// <summary>
        /// Position of the dragged thing when it was picked up.
        /// </summary>
        private int dragThingX, dragThingY;
        /// <summary>
        /// True once this stroke has pushed its undo snapshot; Release and the thing drag both test
        /// it.
        /// </summary>
        private bool strokeRecorded;

        private void HandleMouse(Win32Window window, int mx, int my)
        {
            // Hover is recomputed every frame, so it stays -1 unless the cursor is in the view.
            hoverX = hoverY = -1;
            int buttons = window.MouseButtons;

            // Press fires once, when the buttons go from none to some. Release fires when all are
            // up, and every frame in between is a drag, so a button added mid-stroke does not
            // start a new Press.
            if (dragButton == 0 && buttons != 0)
            {
                dragButton = buttons;
                strokeRecorded = false;
                Press(mx, my, buttons);
            }
            else if (dragButton != 0 && buttons == 0)
            {
                // Release gets the mask captured at the press, because the current mask is already
                // 0.
                Release(mx, my, dragButton);
                dragButton = 0;
                strokeRecorded = false;
            }
            else if (dragButton != 0)
            {
                Drag(mx, my, buttons);
            }

            if (InView(mx, my))
            {
                // The view's centre column, mx = 100, maps to map pixel CamX; dividing by CellSize
                // gives the cell.
                hoverX = (mx + CamX - 100) / MapCanvas.CellSize;
                hoverY = (my + CamY - 50) / MapCanvas.CellSize;
                UpdateStatus();
            }
        }

        private void HandleWheel(Win32Window window, int mx, int my)
        {
            int steps = window.TakeWheel();
            if (steps == 0) return;
            // Over the tab area each wheel step scrolls the list by 3 rows; elsewhere it scrolls
            // the camera vertically by two cells.
            if (InTabArea(mx, my))
            {
                listScroll -= steps * 3;
                ClampList();
                return;
            }
            CamY -= steps * MapCanvas.CellSize * 2;
            ClampCamera();
        }

        private void Press(int mx, int my, int buttons)
        {
            // The regions are tested in this order and the first match takes the press; the map
            // view is tested last.
            if (InTabArea(mx, my)) { PressTab(mx, my); return; }
            if (InMini(mx, my)) { PressMini(mx, my); return; }
            if (InCheck(mx, my)) { PressCheck(mx, my); return; }
            if (PressRight(mx, my)) return;
            if (!InView(mx, my)) return;

            // The pressed cell becomes both corners of the rectangle.
            int cx = (mx + CamX - 100) / MapCanvas.CellSize;
            int cy = (my + CamY - 50) / MapCanvas.CellSize;
            dragCellX = dragLastX = cx;
            dragCellY = dragLastY = cy;
            switch (Tool)
            {
                case EditorTool.Things: PressThing(cx, cy, buttons); break;
                case EditorTool.Switch: PressSwitch(cx, cy, buttons); break;
                default:
                    // Paint tools only take the undo snapshot here; the fill itself happens on
                    // Release.
                    if (!strokeRecorded) { undo.Push(Map); strokeRecorded = true; }
                    break;
            }
        }

        private void Drag(int mx, int my, int buttons)
        {
            // Only a thing picked up by this stroke's press (strokeRecorded) follows the cursor.
            if (Tool == EditorTool.Things && CurThing >= 0 && (buttons & 1) != 0 && strokeRecorded)
            {
                // Outside the view the thing stays where it last was.
                if (!InView(mx, my)) return;
                MapThing moved = Map.Things[CurThing];
                // The thing moves by the cursor's map-pixel offset from the press point: a thing
                // at X 40, pressed where the press point is 44 and dragged to map x 60, ends at 40
                // + 60 - 44 = 56.
                moved.X = (short)(dragThingX + mx + CamX - 100 - dragLastX);
                moved.Y = (short)(dragThingY + my + CamY - 50 - dragLastY);
                Changed = true;
                return;
            }
            // Switch strokes, and thing strokes that picked nothing up, do nothing while dragging.
            if (Tool == EditorTool.Things || Tool == EditorTool.Switch) return;
            if (!InView(mx, my)) return;
            // The corner follows the cursor only inside the view; leaving the view freezes it at
            // its last cell.
            dragLastX = (mx + CamX - 100) / MapCanvas.CellSize;
            dragLastY = (my + CamY - 50) / MapCanvas.CellSize;
        }

        private void Release(int mx, int my, int buttons)
        {
            if (Tool == EditorTool.Things || Tool == EditorTool.Switch) return;
            // strokeRecorded is false when the press did not land in the view, because Press
            // returned before pushing, so no fill happens.
            if (!strokeRecorded) return;
            int cx = (mx + CamX - 100) / MapCanvas.CellSize;
            int cy = (my + CamY - 50) / MapCanvas.CellSize;
            // A release outside the view keeps the last in-view corner.
            if (InView(mx, my)) { dragLastX = cx; dragLastY = cy; }
            // Wall, Back and Front recolour exactly the dragged rectangle.
            FillRect(dragCellX, dragCellY, dragLastX, dragLastY, (buttons & 2) != 0);
        }

        /// <summary>Fills the rectangle between two map cells with the current brush.</summary>
        private void FillRect(int x1, int y1, int x2, int y2, bool erase)
        {
            // Corners are ordered and clamped to cells 0..99; a rectangle lying wholly outside
            // that range ends here with no change.
            int left = Math.Min(x1, x2), right = Math.Max(x1, x2);
            int top = Math.Min(y1, y2), bottom = Math.Max(y1, y2);
            left = Math.Max(0, left);
            top = Math.Max(0, top);
            right = Math.Min(99, right);
            bottom = Math.Min(99, bottom);
            if (left > right || top > bottom) return;

            // Erasing writes 0 and never uses the image step.
            int brush = erase ? 0 : BrushValue();
            // An image texture is written once every few cells, by the size of the image.
            int stepX = 1, stepY = 1;
            if (brush > 0)
            {
                var img = WallImage(brush);
                if (img != null)
                {
                    // Ceiling division of the image size by 8: an image 20 pixels wide gives a
                    // step of 3 cells, one 16 wide a step of 2.
                    stepX = Math.Max(1, (img.W + 7) / 8);
                    stepY = Math.Max(1, (img.H + 7) / 8);
                }
            }

            // The Wall tool writes into Front for cell types 2 and 5 to 7 and into Back for the
            // rest.
            byte[] field = FieldOf(Tool);
            if (field == null) return;

            for (int y = top; y <= bottom; y++)
            {
                // Rows off the vertical step are skipped whole, Type included. With a 24x16 image
                // on cells 0..5 by 0..3, the texture lands at x 0 and 3 on rows 0 and 2.
                if ((y - top) % stepY != 0) continue;
                for (int x = left; x <= right; x += stepX) field[y * MapCanvas.FieldWidth + x] = (byte)brush;
                if (Tool == EditorTool.Wall)
                {
                    byte type = erase ? (byte)0 : CellBrush;
                    // On the rows that are kept, Type goes into every cell, not just the stepped
                    // ones the texture uses.
                    for (int x = left; x <= right; x++) Map.Type[y * MapCanvas.FieldWidth + x] = type;
                }
            }
            Changed = true;
        }

        private byte[] FieldOf(EditorTool tool)
        {
            if (Map == null) return null;
            switch (tool)
            {
                case EditorTool.Back: return Map.Back;
                case EditorTool.Front: return Map.Front;
                // Cell types 2 and 5 to 7 go to the front layer.
                case EditorTool.Wall: return CellBrush == 2 || (CellBrush >= 5 && CellBrush <= 7)
                    ? Map.Front : Map.Back;
            }
            return null;
        }

        /// <summary>The value the current brush writes into a map cell.</summary>
        private int BrushValue()
        {
            return Brush;
        }

        private VgaImage WallImage(int index)
        {
            // Out-of-range indices, empty names and names starting with "_WATER_" give no image,
            // so FillRect writes such brushes into every cell.
            if (Map == null || index <= 0 || index >= 256) return null;
            string name = Map.WallName[index];
            if (string.IsNullOrEmpty(name)) return null;
            if (name.StartsWith("_WATER_", StringComparison.Ordinal)) return null;
            int r = Wad.FindRes(name);
            return r >= 0 ? Res.Img(r) : null;
        }

        // ---------- things & switches ------------------------------------

        private void PressThing(int cx, int cy, int buttons)
        {
            // A click targets the map pixel 4 past the cell's corner, so placed things snap to
            // that point.
            int mapX = cx * MapCanvas.CellSize + 4;
            int mapY = cy * MapCanvas.CellSize + 4;
            // The hit test looks for a thing near that point.
            int hit = ThingAt(mapX, mapY);
            if (hit >= 0)
            {
                CurThing = hit;
                if ((buttons & 1) != 0)
                {
                    // A left click picks a thing up and drags it.
                    dragThingX = Map.Things[hit].X;
                    dragThingY = Map.Things[hit].Y;
                    dragLastX = cx * MapCanvas.CellSize + 4;
                    dragLastY = cy * MapCanvas.CellSize + 4;
                    // One snapshot covers the whole drag; strokeRecorded is what lets Drag move
                    // the thing.
                    undo.Push(Map);
                    strokeRecorded = true;
                }
                else
                {
                    // A right click on a thing deletes it.
                    undo.Push(Map);
                    Map.Things.RemoveAt(hit);
                    CurThing = -1;
                    Changed = true;
                }
                return;
            }
            // On an empty spot a left click only clears the selection; only a right click places.
            if ((buttons & 2) == 0) { CurThing = -1; return; }
            if (ThingBrush == 0) return;
            undo.Push(Map);
            MapThing added = new MapThing();
            added.X = (short)mapX;
            added.Y = (short)mapY;
            added.Type = ThingBrush;
            added.Flags = 0;
            Map.Things.Add(added);
            // The new thing becomes the selected one.
            CurThing = Map.Things.Count - 1;
            Changed = true;
        }

        private int ThingAt(int mapX, int mapY)
        {
            for (int i = 0; i < Map.Things.Count; i++)
            {
                int dx = Map.Things[i].X - mapX, dy = Map.Things[i].Y - mapY;
                // A thing is hit within 4 map pixels on each axis; when several overlap, the
                // earliest in the list wins.
                if (dx > -5 && dx < 5 && dy > -5 && dy < 5) return i;
            }
            return -1;
        }

        private void PressSwitch(int cx, int cy, int buttons)
        {
            // Presses outside the field do nothing.
            if (cx < 0 || cy < 0 || cx >= MapCanvas.FieldWidth || cy >= MapCanvas.FieldHeight) return;
            int hit = SwitchAt(cx, cy);
            if (hit >= 0)
            {
                // A left click selects the button under the cursor.
                if ((buttons & 3) == 1) CurSwitch = hit;
            }
            else if ((buttons & 3) == 3)
            {
                // Both buttons at once create a new button.
                undo.Push(Map);
                // A new button starts out targeting its own cell.
                MapSwitch created = new MapSwitch();
                created.X = (byte)cx;
                created.Y = (byte)cy;
                created.A = (byte)cx;
                created.B = (byte)cy;
                created.Type = 3;
                created.Flags = 3;
                Map.Switches.Add(created);
                CurSwitch = Map.Switches.Count - 1;
                Changed = true;
            }
            // A right click moves the selected button's target.
            if ((buttons & 3) == 2 && CurSwitch >= 0)
            {
                // Each retarget pushes its own undo snapshot.
                undo.Push(Map);
                Map.Switches[CurSwitch].A = (byte)cx;
                Map.Switches[CurSwitch].B = (byte)cy;
                Changed = true;
            }
        }

        private int SwitchAt(int cx, int cy)
        {
            for (int i = 0; i < Map.Switches.Count; i++)
                if (Map.Switches[i].X == cx && Map.Switches[i].Y == cy) return i;
            return -1;
        }

        // ---------- the right-hand column, tabs and popups ----------------

        private void PressTab(int mx, int my)
        {
            if (mx < TabBarW)
            {
                // The 86-pixel icon strip is split into five slots: my = 160 gives (160 - 110 - 1)
                // * 5 / 86 = 2, and my = 199 gives 5, which is rejected.
                int slot = (my - TabY - 1) * 5 / (TabH - 4);
                if (slot >= 0 && slot < 5) SelectTool((EditorTool)slot);
                return;
            }
            PressTabContent(mx, my);
        }

        private void PressTabContent(int mx, int my)
        {
            switch (Tool)
            {
                case EditorTool.Back:
                case EditorTool.Front:
                    // These hit boxes must match the layout drawn by DrawBackTab, DrawWallTab,
                    // DrawThingsTab and DrawSwitchTab.
                    if (PressList(mx, my, 25, 125, 60, 70)) return;
                    if (Hit(mx, my, 145, 125, 60, 10)) { AddWall(); return; }
                    break;
                case EditorTool.Wall:
                    if (Hit(mx, my, 25, 114, 9, 9)) { CellBrush = 0; return; }
                    if (PressList(mx, my, 25, 125, 60, 70)) return;
                    if (PressTypeList(mx, my, 90, 125, 60, 70)) return;
                    if (Hit(mx, my, 155, 125, 50, 10)) { AddWall(); return; }
                    break;
                case EditorTool.Things:
                    if (PressList(mx, my, 25, 125, 85, 70)) return;
                    // Flag bits 1 and 2 match the two check boxes in DrawThingsTab.
                    if (Hit(mx, my, 115, 125 + 10, 10, 9)) { FlipThingFlag(1); return; }
                    if (Hit(mx, my, 115, 125 + 20, 10, 9)) { FlipThingFlag(2); return; }
                    break;
                case EditorTool.Switch:
                    if (Hit(mx, my, 25, 123, 9, 9)) { StepSwitch(-1); return; }
                    if (Hit(mx, my, 34, 123, 9, 9)) { StepSwitch(1); return; }
                    if (Hit(mx, my, 25, 125 + 15, 40, 9)) { DeleteSwitch(); return; }
                    // This does not return, so the help icon below is still checked.
                    PressSwitchFlags(mx, my);
                    break;
            }
            if (Hit(mx, my, 199, 113, 6, 7)) ShowHelp();
        }

        private bool PressList(int mx, int my, int x, int y, int w, int h)
        {
            // The rightmost 10 pixels belong to the scroll bar and are left out of the hit box.
            if (!Hit(mx, my, x, y, w - 10, h)) return false;
            // Integer division truncates toward zero, so the top twelve pixels all give row 0
            // before scrolling; my = 141 with y = 125 gives row 1 + listScroll.
            int row = (my - y - 4) / 8 + listScroll;
            if (row < 0 || row >= ListCount()) return false;
            ListRow = row;
            PickListRow();
            return true;
        }

        private bool PressTypeList(int mx, int my, int x, int y, int w, int h)
        {
            if (!Hit(mx, my, x, y, w - 10, h)) return false;
            // The type list does not scroll; its rows always start at CellNames[0].
            int row = (my - y - 4) / 8;
            if (row < 0 || row >= CellNames.Length) return false;
            TypeRow = row;
            CellBrush = CellValues[row];
            return true;
        }

        private void PressSwitchFlags(int mx, int my)
        {
            // The seven activation rows each control one bit of the button's flags.
            if (CurSwitch < 0) return;
            // Positions and bits must match the check boxes drawn in DrawSwitchTab.
            int[] fx = { 25, 25, 25, 25, 100, 100, 100 };
            int[] fy = { 155, 165, 175, 185, 155, 165, 175 };
            byte[] bits = { 1, 2, 4, 8, 16, 32, 64 };
            for (int i = 0; i < bits.Length; i++)
                if (Hit(mx, my, fx[i], fy[i], 10, 9))
                {
                    undo.Push(Map);
                    // XOR toggles the single bit for the clicked row.
                    Map.Switches[CurSwitch].Flags ^= bits[i];
                    Changed = true;
                    return;
                }
        }

        private void FlipThingFlag(byte bit)
        {
            // A stale or missing selection is ignored, so nothing is pushed onto the undo stack.
            if (CurThing < 0 || CurThing >= Map.Things.Count) return;
            undo.Push(Map);
            Map.Things[CurThing].Flags ^= bit;
            Changed = true;
        }

        private void StepSwitch(int delta)
        {
            // Stepping wraps around: with 3 buttons and CurSwitch 0, a step of -1 gives 2.
            if (Map.Switches.Count == 0) { CurSwitch = -1; return; }
            if (CurSwitch < 0) { CurSwitch = 0; return; }
            CurSwitch += delta;
            if (CurSwitch < 0) CurSwitch = Map.Switches.Count - 1;
            if (CurSwitch >= Map.Switches.Count) CurSwitch = 0;
        }

        private void DeleteSwitch()
        {
            if (CurSwitch < 0 || CurSwitch >= Map.Switches.Count) return;
            undo.Push(Map);
            Map.Switches.RemoveAt(CurSwitch);
            // The selection keeps its index, which now names the next button, or moves to the last
            // one; when the list empties it becomes -1.
            if (CurSwitch >= Map.Switches.Count) CurSwitch = Map.Switches.Count - 1;
            Changed = true;
        }

        // ---------- the right column --------------------------------------

        private void PressMini(int mx, int my)
        {
            // Each minimap pixel is one cell, so a click 10 pixels inside the frame puts cell 10
            // at the camera centre, clamped to cells 0..99.
            int cx = mx - MiniX - 2, cy = my - MiniY - 2;
            if (cx < 0) cx = 0;
            if (cx > 99) cx = 99;
            if (cy < 0) cy = 0;
            if (cy > 99) cy = 99;
            CamX = cx * MapCanvas.CellSize;
            CamY = cy * MapCanvas.CellSize;
            ClampCamera();
        }

        private bool PressRight(int mx, int my)
        {
            // The right-column buttons are tested in this order, and the first hit is handled.
            if (Hit(mx, my, SysX, SysY, SysW, SysH)) { SystemMenu(); return true; }
            if (Hit(mx, my, LoadX, LoadY, LoadW, LoadH)) { AskOpen(); return true; }
            if (Hit(mx, my, SaveX, SaveY, SaveW, SaveH)) { AskSave(); return true; }
            if (Hit(mx, my, HelpX, HelpY, HelpW, HelpH)) { ShowHelp(); return true; }
            if (Hit(mx, my, MusicX, MusicY, MusicW, MusicH))
            {
                // Shows the map's music name, or a fixed text when it is empty.
                message = new Message("Музыка уровня: " + (Map.Music.Length == 0 ? "не задана" : Map.Music) +
                    "\n\nВыбор трека появится вместе с конвертером музыки.");
                return true;
            }
            return false;
        }

        private void PressCheck(int mx, int my)
        {
            // Index i must match the box order drawn in DrawView.
            for (int i = 0; i < 5; i++)
                if (Hit(mx, my, CheckX, CheckY + i * CheckStep, 10, 9))
                {
                    switch (i)
                    {
                        case 0: ShowBack = !ShowBack; break;
                        case 1: ShowTypes = !ShowTypes; break;
                        case 2: ShowFront = !ShowFront; break;
                        case 3: ShowThings = !ShowThings; break;
                        case 4: ShowSwitch = !ShowSwitch; break;
                    }
                    return;
                }
        }

        private static bool Hit(int mx, int my, int x, int y, int w, int h)
        {
            // Rectangles are half-open: x to x + w - 1 and y to y + h - 1.
            return mx >= x && mx < x + w && my >= y && my < y + h;
        }

        private static bool InView(int x, int y)
        {
            return x >= ViewX && x < ViewX + ViewW && y >= ViewY && y < ViewY + ViewH;
        }

        private static bool InTabArea(int x, int y)
        {
            // The tab area runs down to the last screen row.
            return x >= TabX && x < TabX + TabW && y >= TabY && y < ScreenH;
        }

        private static bool InMini(int x, int y)
        {
            return x >= MiniX && x < MiniX + MiniW && y >= MiniY && y < MiniY + MiniH;
        }

        private static bool InCheck(int x, int y)
        {
            // One column covers all five boxes, y 10 to 78.
            return x >= CheckX && x < CheckX + 10 &&
                y >= CheckY && y < CheckY + 4 * CheckStep + 9;
        }

        // ---------- the list behind the selected tab -----------------------

        public int ListCount()
        {
            // Back, Front (the default case) and Wall share the wall list; Switch has no list, so
            // ClampList keeps its scroll at 0.
            switch (Tool)
            {
                case EditorTool.Wall: return wallIndices.Count;
                case EditorTool.Things: return things.Count;
                case EditorTool.Switch: return 0;
                default: return wallIndices.Count;
            }
        }

        public string ListName(int row)
        {
            if (Tool == EditorTool.Things)
            {
                if (row < 0 || row >= things.Count) return "";
                return things[row].Name;
            }
            if (row < 0 || row >= wallIndices.Count) return "";
            // Row i of the wall list names slot wallIndices[i].
            return Map.WallName[wallIndices[row]];
        }

        private void PickListRow()
        {
            if (Tool == EditorTool.Things)
            {
                // Picking a row sets the thing brush or the wall brush, depending on the tool.
                if (ListRow >= 0 && ListRow < things.Count) ThingBrush = things[ListRow].Type;
            }
            else
            {
                if (ListRow >= 0 && ListRow < wallIndices.Count) Brush = wallIndices[ListRow];
            }
            UpdateStatus();
        }

        private void ClampList()
        {
            // A 70-pixel list shows 8 rows, so a list of 20 can scroll to row 12.
            int total = ListCount(), shown = (70 / 8);
            int max = total - shown;
            if (max < 0) max = 0;
            if (listScroll > max) listScroll = max;
            if (listScroll < 0) listScroll = 0;
        }

        public int ListScroll { get { return listScroll; } }

        private void AddWall()
        {
            // Only shows a message; the list is not changed.
            message = new Message("Добавить текстуру в список:\n\nтекстуры берутся из WAD, а не вводятся вручную.\n" +
                "Выберите нужную в списке слева.");
        }

        // ---------- messages, and the way this editor talks back -----------

        private void SystemMenu()
        {
            message = new Message("Опции   Справка   Очистка\nНебо    Выход\n\n" +
                "F1 - помощь, F2 - запись, F3 - загрузка,\nF10 - выход.");
        }

        private void ShowHelp()
        {
            message = new Message("Клавиши:\n\n" +
                "F1      - помощь\n" +
                "F2      - запись уровня\n" +
                "F3      - загрузка уровня\n" +
                "F10     - выход из редактора\n" +
                "стрелки - прокрутка вида\n\n" +
                "На виде уровня нажмите левую кнопку мыши\n" +
                "и, не отпуская её, растяните прямоугольник.\n" +
                "Правая кнопка стирает.");
        }

        // ---------- file work -------------------------------------------

        private void Undo()
        {
            // Undo returns false when there is nothing to restore; after a restore the wall list
            // is rebuilt because the names may differ.
            if (!undo.Undo(Map)) { Status = "отменять нечего"; return; }
            BuildWalls();
            ClampList();
            // The restored lists may be shorter, so a selection past their end is dropped.
            if (CurThing >= Map.Things.Count) CurThing = -1;
            if (CurSwitch >= Map.Switches.Count) CurSwitch = -1;
            // The restored map is not the saved one, so it counts as unsaved.
            Changed = true;
            Status = "отменено (осталось " + undo.Count + ")";
        }

        private void NewMap()
        {
            // With unsaved changes this only asks to save; after a successful save clears Changed,
            // the next Ctrl+N goes ahead.
            if (Changed) { AskSave(); return; }
            Load(MapFile.CreateEmpty(PickWallForNewMap()), "MAP01", "");
            // Load clears Changed, so it is set afterwards to mark the new map as unsaved.
            Changed = true;
            Status = "новая карта";
        }

        /// <summary>The first wall of MAP01 that exists in the data, or the default wall.</summary>
        public static string PickWallForNewMap()
        {
            int r = Wad.FindRes("MAP01");
            if (r >= 0)
            {
                try
                {
                    MapFile sample = MapFile.Read(Wad.LoadRes(r), "MAP01");
                    // Returns the first name whose resource actually exists.
                    for (int i = 1; i < 256; i++)
                    {
                        string name = sample.WallName[i];
                        if (!string.IsNullOrEmpty(name) && Wad.FindRes(name) >= 0) return name;
                    }
                }
                catch
                {
                    // An unreadable MAP01 falls back to the default wall.
                }
            }
            return "SQR01_1";
        }

        private void AskSave()
        {
            // Suggests the map name with ".wad", or MAP01 when the map has no name.
            string suggested = (MapName.Length == 0 ? "MAP01" : MapName) + ".wad";
            prompt = new TextPrompt("ЗАПИСЬ КАРТЫ:", suggested, TextPromptKind.Save);
        }

        private void AskOpen()
        {
            prompt = new TextPrompt("ЗАГРУЗКА КАРТЫ:", MapName, TextPromptKind.Open);
        }

        private void ApplyPrompt(TextPromptKind kind, string value)
        {
            // An empty answer is ignored; exceptions end up in a message box instead of escaping
            // Tick.
            if (string.IsNullOrEmpty(value)) return;
            try
            {
                if (kind == TextPromptKind.Save) Save(value);
                else Open(value);
            }
            catch (Exception e)
            {
                message = new Message("ВНИМАНИЕ!!!\n\nПроизошла ошибка:\n" + Log.Describe(e));
            }
        }

        /// <summary>Writes the map into its own WAD in the maps directory.</summary>
        public bool Save(string fileName)
        {
            string dir = Program.MapsDirectory;
            System.IO.Directory.CreateDirectory(dir);
            // Relative names go into the maps directory and rooted paths are used as they are;
            // "E1M1" becomes E1M1.wad there.
            string file = System.IO.Path.IsPathRooted(fileName) ? fileName : System.IO.Path.Combine(dir, fileName);
            if (!file.EndsWith(".wad", StringComparison.OrdinalIgnoreCase)) file += ".wad";

            List<KeyValuePair<string, byte[]>> lumps = new List<KeyValuePair<string, byte[]>>();
            // The WAD holds a single lump named after MapName.
            lumps.Add(new KeyValuePair<string, byte[]>(MapName, Map.Write()));
            if (!WadBuilder.WriteLumps(file, lumps))
            {
                Status = "не удалось записать " + file;
                return false;
            }
            // path and Changed change only when the write succeeded, so after a failure quitting
            // still asks to save.
            path = file;
            Changed = false;
            Status = "сохранено: " + System.IO.Path.GetFileName(file);
            return true;
        }

        public bool Open(string name)
        {
            // The name is looked up as a resource, not a file: " map02 " becomes "MAP02". Load
            // then gets an empty path.
            string n = name.Trim().ToUpperInvariant();
            if (n.Length == 0) return false;
            int r = Wad.FindRes(n);
            if (r < 0) { Status = "карта " + n + " не найдена"; return false; }
            Load(MapFile.Read(Wad.LoadRes(r), n), n, "");
            return true;
        }

        private void Playtest()
        {
            // Writes the map into a test WAD and starts the game on it.
            try
            {
                // Each playtest overwrites the same file and leaves path and Changed alone, so it
                // does not count as saving.
                string dir = Program.MapsDirectory;
                System.IO.Directory.CreateDirectory(dir);
                string test = System.IO.Path.Combine(dir, "_playtest.wad");
                List<KeyValuePair<string, byte[]>> lumps = new List<KeyValuePair<string, byte[]>>();
                lumps.Add(new KeyValuePair<string, byte[]>(MapName, Map.Write()));
                if (!WadBuilder.WriteLumps(test, lumps))
                {
                    Status = "не удалось записать тестовую карту";
                    return;
                }
                string game = Program.FindGame();
                if (game == null) { Status = "ralmenex.exe не найден рядом"; return; }
                var psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = game;
                // The WAD path is quoted so spaces in it survive.
                psi.Arguments = "-file \"" + test + "\" -warp 1";
                psi.UseShellExecute = false;
                psi.WorkingDirectory = System.IO.Path.GetDirectoryName(game);
                System.Diagnostics.Process.Start(psi);
                Status = "игра запущена";
            }
            catch (Exception e)
            {
                message = new Message("Ошибка запуска:\n" + Log.Describe(e));
            }
        }

        public void CenterOn(int mapX, int mapY)
        {
            // Takes map pixels for the camera centre, then clamps.
            CamX = mapX;
            CamY = mapY;
            ClampCamera();
        }

        private void ClampCamera()
        {
            // Keeps the whole view on the map: CamX stays between 100 and MapWidth - 100, CamY
            // between 49 and MapHeight - 49.
            const int minX = ViewW / 2;
            const int maxX = MapCanvas.MapWidth - ViewW / 2;
            const int minY = ViewH / 2;
            const int maxY = MapCanvas.MapHeight - ViewH / 2;
            if (CamX < minX) CamX = minX;
            if (CamX > maxX) CamX = maxX;
            if (CamY < minY) CamY = minY;
            if (CamY > maxY) CamY = maxY;
        }

        private void UpdateStatus()
        {
            if (Map == null) return;
            if (hoverX < 0 || hoverX >= MapCanvas.FieldWidth || hoverY < 0 || hoverY >= MapCanvas.FieldHeight)
            {
                Status = Map.Summary();
                return;
            }
            // The status shows the Back layer value and the type, not the Front layer.
            int index = hoverY * MapCanvas.FieldWidth + hoverX;
            Status = hoverX + "," + hoverY + "  стена " + Map.Back[index] +
                "  тип " + Map.Type[index];
        }

        public int HoverX { get { return hoverX; } }
        public int HoverY { get { return hoverY; } }

        // ---------- drawing -----------------------------------------------

        public void Draw(Win32Window window)
        {
            // Clipping covers the whole frame before anything is drawn.
            Vga.SetRect(0, ScreenW, 0, ScreenH);
            if (Map == null) return;

            // Clears everything to the right of the view.
            EditorSkin.Clr(ViewX + ViewW, 0, ScreenW - ViewX - ViewW, ScreenH, EditorSkin.G(5));
            DrawView();
            DrawMinimap();
            DrawTabs();
            DrawRightColumn();

            // Only one popup is drawn, the message box taking precedence, on top of everything but
            // the cursor.
            if (message != null) DrawMessage(message);
            else if (prompt != null) DrawPrompt(prompt);

            if (window != null)
            {
                int mx, my;
                window.MouseToFrame(out mx, out my);
                EditorSkin.Cursor(mx, my);
            }
        }

        private void DrawView()
        {
            // The rectangle preview is passed only while a paint stroke is in progress.
            MapCanvas.Draw(Map, CamX, CamY, ViewX, ViewY, ViewW, ViewH,
                ShowBack, ShowFront, ShowTypes, ShowThings, ShowSwitch, CurThing, CurSwitch,
                dragButton != 0 && Tool != EditorTool.Things && Tool != EditorTool.Switch,
                dragCellX, dragCellY, dragLastX, dragLastY);
            // Scroll positions are the map pixel of the view's left and top edges.
            EditorSkin.HScroll(HScrollX, HScrollY, HScrollW, HScrollH,
                600, CamX - 100);
            EditorSkin.VScroll(VScrollX, VScrollY, VScrollW, VScrollH,
                702, CamY - 49);

            // Must stay in PressCheck's order; the second box shows ShowTypes under the wall icon.
            string[] iconNames = { "back_icon", "wall_icon", "front_icon", "thing_icon", "switch_icon" };
            bool[] shows = { ShowBack, ShowTypes, ShowFront, ShowThings, ShowSwitch };
            for (int i = 0; i < 5; i++)
            {
                EditorSkin.Check(CheckX, CheckY + i * CheckStep, shows[i]);
                VgaImage icon = EditorSkin.Icon(iconNames[i]);
                if (icon != null) Vga.Spr(CheckIconX, CheckIconY + i * CheckStep, icon);
            }
        }

        private void DrawMinimap()
        {
            // Only cells with a type are drawn, in the colour of that type.
            EditorSkin.Frame(MiniX, MiniY, MiniW, MiniH, 2, 0, 8);

            // The inner edge at MiniX + 2, MiniY + 2 is the one PressMini subtracts, so clicks
            // match the picture.
            int minimapLeft = MiniX + 2, minimapTop = MiniY + 2;
            // One minimap pixel per cell, and cells with type 0 stay unpainted.
            for (int y = 0; y < MapCanvas.FieldHeight; y++)
                for (int x = 0; x < MapCanvas.FieldWidth; x++)
                {
                    int type = Map.Type[y * MapCanvas.FieldWidth + x];
                    if (type != 0) Vga.PutPixel(minimapLeft + x, minimapTop + y, MapCanvas.TypeColor(type));
                }
        }

        private void DrawTabs()
        {
            EditorSkin.Frame(TabX, TabY, TabW, TabH);
            int slot = (int)Tool;
            int strip = TabH - 4;
            // The divider at x = TabBarW is drawn in three pieces split at the selected slot's
            // edges.
            EditorSkin.Clr(TabBarW, TabY + 2, 1, strip * slot / 5, EditorSkin.G(10));
            EditorSkin.Clr(TabBarW, TabY + 2 + strip * slot / 5, 1,
                strip * (slot + 1) / 5 - strip * slot / 5, EditorSkin.G(10));
            EditorSkin.Clr(TabBarW, TabY + 1 + strip * (slot + 1) / 5, 1,
                strip - strip * (slot + 1) / 5, EditorSkin.G(10));

            string[] icons = { "back_icon", "wall_icon", "front_icon", "thing_icon", "switch_icon" };
            for (int i = 0; i < 5; i++)
            {
                // This is the separator below slot i, the same boundary PressTab computes. The
                // highlighted one, where i + 1 == slot, is the line above the selected tab, and
                // the selected icon sits one pixel further right.
                int y = TabY + 1 + strip * (i + 1) / 5;
                EditorSkin.Clr(2, y, 18, 1, EditorSkin.G(i + 1 == slot ? 10 : 2));
                VgaImage icon = EditorSkin.Icon(icons[i]);
                if (icon != null) Vga.Spr(10 + (i == slot ? 1 : 0), y - 9, icon);
            }

            EditorFont.DrawCentered(TitleOf(Tool), TitleX, TitleY, EditorSkin.G(15));

            switch (Tool)
            {
                case EditorTool.Back: DrawBackTab(); break;
                case EditorTool.Wall: DrawWallTab(); break;
                case EditorTool.Front: DrawFrontTab(); break;
                case EditorTool.Things: DrawThingsTab(); break;
                case EditorTool.Switch: DrawSwitchTab(); break;
            }
        }

        private static string TitleOf(EditorTool tool)
        {
            switch (tool)
            {
                case EditorTool.Back: return "ФОН";
                case EditorTool.Wall: return "СТЕНЫ, ДВЕРИ И Т.П.";
                case EditorTool.Front: return "ПЕРЕДНИЙ ПЛАН";
                case EditorTool.Things: return "ВЕЩИ, МОНСТРЫ И Т.П.";
                default: return "КНОПКИ";
            }
        }

        private void DrawBackTab()
        {
            DrawWallList(25, 125, 60, 70);
            EditorSkin.Button(145, 125, 60, 10, "Добавить", false);
            EditorSkin.SprView(145, 140, 60, 55, PreviewImage(), 0);
            DrawTabHelp(199, 113);
        }

        private void DrawFrontTab()
        {
            DrawWallList(25, 125, 60, 70);
            EditorSkin.Button(145, 125, 60, 10, "Добавить", false);
            EditorSkin.SprView(145, 140, 60, 55, PreviewImage(), 0);
            DrawTabHelp(199, 113);
        }

        private void DrawWallTab()
        {
            // Positions must match the Wall case in PressTabContent.
            EditorSkin.Button(25, 114, 9, 9, "", false);           // no cell type
            DrawWallList(25, 125, 60, 70);
            EditorSkin.List(90, 125, 50, 70, CellNames, TypeRow, 0);
            EditorSkin.VScroll(140, 125, 10, 70, Math.Max(0, CellNames.Length - 1), 0);
            EditorSkin.Button(155, 125, 50, 10, "Добавить", false);
            EditorSkin.SprView(155, 140, 50, 55, PreviewImage(), 0);
            DrawTabHelp(199, 113);
        }

        private void DrawThingsTab()
        {
            string[] names = new string[things.Count];
            for (int i = 0; i < things.Count; i++) names[i] = things[i].Name;
            // The 75-pixel list matches the 85 - 10 wide hit box PressList uses on this tab.
            EditorSkin.List(25, 125, 75, 70, names, ListRow, listScroll);
            EditorSkin.VScroll(100, 125, 10, 70, Math.Max(0, things.Count - 1), listScroll);
            EditorFont.DrawCentered(CurrentThingName, 115, 127, EditorSkin.G(12));
            // Bit 1 feeds the first check box and bit 2 the second, the same bits FlipThingFlag
            // toggles.
            bool right = CurThing >= 0 && (Map.Things[CurThing].Flags & 1) != 0;
            bool dm = CurThing >= 0 && (Map.Things[CurThing].Flags & 2) != 0;
            EditorSkin.Check(115, 125 + 10, right);
            EditorFont.Draw("вправо", 130, 125 + 12, EditorSkin.G(15));
            EditorSkin.Check(115, 125 + 20, dm);
            EditorFont.Draw("только в DM", 130, 125 + 22, EditorSkin.G(15));
            DrawTabHelp(199, 113);
        }

        private void DrawSwitchTab()
        {
            EditorSkin.Button(25, 123, 9, 9, "\u001B", false);
            EditorSkin.Button(34, 123, 9, 9, "\u001A", false);
            EditorSkin.Button(25, 125 + 15, 40, 9, "Убрать", false);
            EditorFont.Draw(CurrentSwitchName, 45, 125, EditorSkin.G(12));
            string[] flags = { "игрок наж.", "монстр наж.", "игрок близко", "монстр близко",
                "красный ключ", "зеленый ключ", "синий ключ" };
            int[] fx = { 25, 25, 25, 25, 100, 100, 100 };
            int[] fy = { 155, 165, 175, 185, 155, 165, 175 };
            byte[] bits = { 1, 2, 4, 8, 16, 32, 64 };
            // Shows all flags cleared when no button is selected.
            byte flagsNow = CurSwitch >= 0 && CurSwitch < Map.Switches.Count ? Map.Switches[CurSwitch].Flags : (byte)0;
            for (int i = 0; i < flags.Length; i++)
            {
                EditorSkin.Check(fx[i], fy[i], (flagsNow & bits[i]) != 0);
                EditorFont.Draw(flags[i], fx[i] + 15, fy[i] + 2, EditorSkin.G(15));
            }
            DrawTabHelp(199, 113);
            DrawTabHelp(120, 123);
        }

        private void DrawTabHelp(int x, int y)
        {
            VgaImage help = EditorSkin.Icon("help_icon");
            if (help != null) Vga.Spr(x + 3, y + 3, help);
        }

        private void DrawWallList(int x, int y, int w, int h)
        {
            string[] names = new string[wallIndices.Count];
            // names[i] corresponds to wallIndices[i], the same mapping PickListRow uses.
            for (int i = 0; i < wallIndices.Count; i++) names[i] = Map.WallName[wallIndices[i]];
            EditorSkin.List(x, y, w - 10, h, names, ListRow, listScroll);
            EditorSkin.VScroll(x + w - 10, y, 10, h, Math.Max(0, wallIndices.Count - 1), listScroll);
        }

        private VgaImage PreviewImage()
        {
            // Applies the same rules as WallImage to the current Brush.
            if (Map == null || Brush <= 0 || Brush >= 256) return null;
            string name = Map.WallName[Brush];
            if (string.IsNullOrEmpty(name)) return null;
            if (name.StartsWith("_WATER_", StringComparison.Ordinal)) return null;
            int r = Wad.FindRes(name);
            return r >= 0 ? Res.Img(r) : null;
        }

        private void DrawRightColumn()
        {
            EditorSkin.SprButton(SysX, SysY, SysW, SysH, "system_icon", false);
            EditorSkin.SprButton(LoadX, LoadY, LoadW, LoadH, "load_icon", false);
            EditorSkin.SprButton(SaveX, SaveY, SaveW, SaveH, "save_icon", false);
            EditorSkin.SprButton(HelpX, HelpY, HelpW, HelpH, "help_icon", false);
            EditorSkin.Button(MusicX, MusicY, MusicW, MusicH, "Музыка", false);
        }

        private static void DrawMessage(Message message)
        {
            string[] lines = message.Lines;
            int w = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                int width = EditorFont.Width(lines[i]);
                if (width > w) w = width;
            }
            // The box is clamped to 120..300 pixels wide: 3 lines with a widest line of 80 give
            // 120 by 58, placed at 100, 71.
            int boxW = Math.Min(300, Math.Max(120, w + 24));
            int boxH = lines.Length * 8 + 34;
            int x = (ScreenW - boxW) / 2, y = (ScreenH - boxH) / 2;
            EditorSkin.Frame(x, y, boxW, boxH);
            int yy = y + 8;
            for (int i = 0; i < lines.Length; i++)
            {
                EditorFont.DrawCentered(lines[i], x + boxW / 2, yy, EditorSkin.G(15));
                yy += 8;
            }
            // Only the OK button is drawn here; clicks are handled in message.Tick.
            EditorSkin.Button(x + boxW / 2 - 25, y + boxH - 16, 50, 11, "OK", false);
        }

        private void DrawPrompt(TextPrompt prompt)
        {
            int boxW = 200, boxH = 30;
            int x = (ScreenW - boxW) / 2, y = (ScreenH - boxH) / 2;
            EditorSkin.Frame(x, y, boxW, boxH);
            EditorFont.DrawCentered(prompt.Label, x + boxW / 2, y + 6, EditorSkin.G(15));
            EditorSkin.Clr(x + 10, y + 16, boxW - 20, 10, EditorSkin.G(0));
            // The underscore after the typed text acts as the caret.
            EditorFont.Draw(prompt.Value + "_", x + 12, y + 18, EditorSkin.G(15));
        }

        // ---------- names -----------------------------------------------

        public string CurrentWallName
        {
            get
            {
                if (Map == null || Brush <= 0 || Brush >= 256) return "";
                return Map.WallName[Brush];
            }
        }

        public string CurrentThingName
        {
            get
            {
                // The first list entry with the selected thing's type gives the name, and an
                // unlisted type gives "".
                if (CurThing < 0 || CurThing >= Map.Things.Count) return "";
                for (int i = 0; i < things.Count; i++)
                    if (things[i].Type == Map.Things[CurThing].Type) return things[i].Name;
                return "";
            }
        }

        public string CurrentSwitchName
        {
            get
            {
                if (CurSwitch < 0 || CurSwitch >= Map.Switches.Count) return "";
                return SwitchNames.NameOf(Map.Switches[CurSwitch].Type);
            }
        }

        public string CellName
        {
            get
            {
                // Looks up CellBrush among the values and returns the label at the same index.
                for (int i = 0; i < CellValues.Length; i++) if (CellValues[i] == CellBrush) return CellNames[i];
                return "";
            }
        }

        public string FileName { get { return path; } }

        /// <summary>
        /// CellNames[i] labels CellValues[i]; PressTypeList reads both arrays with the same row, so
        /// they must stay the same length and order.
        /// </summary>
        public static readonly string[] CellNames = {
            "нет", "стена", "стена-дверь", "вода", "поверхн.", "кислота", "кислота глуб.", "лава",
            "ловушка", "лифт вверх", "лифт вниз" };
        public static readonly byte[] CellValues = {
            0, 1, 2, 3, 4, 5, 6, 7,
            8, 9, 10 };
    }
}
