// The host's part of a game session: a stand-in Valheim world (screen, the game's own objects,
// the local player, chests and a small table of the game's items), the plugins loaded as BepInEx
// loads them, and a player's commands, each followed by a frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace StorageMaster.Example
{
    /// <summary>
    /// Holds one session: the Screen that Find and Ui search, the local player, the chests under
    /// the names commands gave them, and the writer all output goes to. Run handles one command
    /// line and then runs one Frame, except after wait; Frame also prints the HUD messages that
    /// came in since the last print.
    /// </summary>
    public class World
    {
        /// <summary>
        /// Owner id that busy gives a chest's ZDO and that ward gives as a ward's creator.
        /// </summary>
        public const long OtherPlayer = 999;

        // What the Storage window draws over a slot it lights.
        private const string Highlight = "StorageMaster_Highlight";

        // The game's items: what a command calls them, their name in the game, stack size, type and weight.
        public static readonly Dictionary<string, (string Name, string English, int Stack, ItemType Type, float Weight)> Items =
            new Dictionary<string, (string, string, int, ItemType, float)>
            {
                // Keys are the words commands use. Short maps a game name back to its key, so
                // every item that is shown must have its game name here. Item makes "key" the only
                // quest item.
                ["sword"] = ("$item_sword_bronze", "Bronze sword", 1, ItemType.OneHandedWeapon, 2f),
                ["bow"] = ("$item_bow", "Crude bow", 1, ItemType.Bow, 1f),
                ["shield"] = ("$item_shield_wood", "Wood shield", 1, ItemType.Shield, 4f),
                ["helmet"] = ("$item_helmet_leather", "Leather helmet", 1, ItemType.Helmet, 1f),
                ["tunic"] = ("$item_chest_leather", "Leather tunic", 1, ItemType.Chest, 5f),
                ["arrows"] = ("$item_arrow_wood", "Wood arrow", 100, ItemType.Ammo, 0.1f),
                ["raspberries"] = ("$item_raspberries", "Raspberries", 50, ItemType.Consumable, 0.1f),
                ["meat"] = ("$item_boar_meat_cooked", "Cooked boar meat", 20, ItemType.Consumable, 1f),
                ["wood"] = ("$item_wood", "Wood", 50, ItemType.Material, 2f),
                ["stone"] = ("$item_stone", "Stone", 50, ItemType.Material, 2f),
                ["resin"] = ("$item_resin", "Resin", 100, ItemType.Material, 0.3f),
                ["trophy"] = ("$item_trophy_boar", "Boar trophy", 20, ItemType.Trophy, 2f),
                ["key"] = ("$item_cryptkey", "Swamp key", 1, ItemType.Material, 1f),
            };

        /// <summary>
        /// Registered with Localization by the constructor, together with each item's English name,
        /// so messages and hover texts print as words.
        /// </summary>
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            ["$msg_stackall"] = "Stacked",
            ["$msg_stackall_none"] = "Nothing to stack",
            ["$msg_inuse"] = "Someone else is using this",
            ["$inventory_full"] = "Inventory full",
            ["$piece_chest"] = "Chest",
            ["$piece_chestwood"] = "Wood chest",
            ["$piece_container_open"] = "Open",
            ["$piece_container_empty"] = "Empty",
            ["$piece_noaccess"] = "No access",
            ["$KEY_Use"] = "E",
        };

        /// <summary>
        /// Root canvas with the inventory window placed under it; Find, Ui and Active only look
        /// below it.
        /// </summary>
        public readonly Transform Screen;
        public readonly Player Player;
        public readonly Dictionary<string, Container> Chests = new Dictionary<string, Container>();
        /// <summary>
        /// Every printed line goes here, so a caller can swap in another writer to capture a
        /// session.
        /// </summary>
        public TextWriter Out = System.Console.Out;
        /// <summary>
        /// Count of MessageHud messages already printed; Frame prints only the ones after it, so
        /// each message appears once.
        /// </summary>
        private int _shownMessages;

        /// <summary>Loads the plugins as BepInEx does: once a process, config in BepInEx/config.</summary>
        public static void LoadPlugins(bool extraSlots, string configPath = null)
        {
            // Set before any plugin is created, because BaseUnityPlugin's constructor builds its
            // ConfigFile from Paths.ConfigPath; by default that is BepInEx/config under the
            // current directory.
            Paths.ConfigPath = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            GameObject manager = new GameObject("BepInEx_Manager");
            // Every plugin becomes a component of this one object, which is kept across scene
            // loads.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // With --extraslots, ExtraSlots is loaded and added first, so its entry is already in
            // Chainloader.PluginInfos when StorageMaster is added.
            foreach (string file in extraSlots ? new[] { "ExtraSlots", "StorageMaster" } : new[] { "StorageMaster" })
            {
                // Each DLL comes from the program's own folder and is named after its plugin, e.g.
                // StorageMaster.dll.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, file + ".dll"));
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    PluginInfo info = new PluginInfo { Metadata = meta };
                    // The info is registered under the GUID before the component exists; Instance
                    // is filled in only after AddComponent returns.
                    Chainloader.PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
            }
        }

        /// <summary>A new world: the screen, the game's own objects and the local player.</summary>
        public World()
        {
            // The words are added to Localization before MessageHud and InventoryGui are created,
            // and the player is created last. One frame runs before the constructor returns.
            Engine.NewScene();
            Screen = new GameObject("GUI", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster)).transform;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("_GameMain").AddComponent<Game>();
            foreach (KeyValuePair<string, string> word in Words)
            {
                Localization.instance.AddWord(word.Key, word.Value);
            }
            foreach ((string name, string english, _, _, _) in Items.Values)
            {
                Localization.instance.AddWord(name, english);
            }
            ZInput.Initialize();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            GameObject gui = new GameObject("InventoryGui", typeof(RectTransform));
            gui.transform.SetParent(Screen, false);
            ((RectTransform)gui.transform).anchorMin = Vector2.zero;
            ((RectTransform)gui.transform).anchorMax = Vector2.one;
            gui.AddComponent<InventoryGui>();
            // The player is made the game's local player by setting m_localPlayer directly.
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            Engine.Frame();
        }

        public Inventory Inventory => Player.GetInventory();

        /// <summary>
        /// Builds a new item from the table. amount goes into m_stack as given, so Item("wood", 80)
        /// is one item of 80 although wood stacks to 50. A key that is not in Items throws
        /// KeyNotFoundException, which Run reports.
        /// </summary>
        public ItemDrop.ItemData Item(string key, int amount)
        {
            (string name, _, int stack, ItemType type, float weight) = Items[key];
            return new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = name, m_maxStackSize = stack, m_itemType = type, m_weight = weight, m_questItem = key == "key",
                },
                m_stack = amount,
            };
        }

        /// <summary>
        /// Places a chest this many meters along x from the player. The object stays inactive while
        /// ZNetView and Container are added and named and sized. Unity holds back a component's
        /// Awake until its object is active, so the Container's Awake already sees these values.
        /// Reusing a name replaces the entry in Chests, but the earlier object stays in the scene.
        /// </summary>
        public Container AddChest(string name, float meters, int width = 5, int height = 2)
        {
            GameObject go = new GameObject("chest_" + name);
            go.SetActive(false);
            go.transform.position = Player.transform.position + new Vector3(meters, 0f, 0f);
            go.AddComponent<ZNetView>();
            Container chest = go.AddComponent<Container>();
            chest.m_name = "$piece_chestwood";
            chest.m_width = width;
            chest.m_height = height;
            go.SetActive(true);
            Chests[name] = chest;
            return chest;
        }

        /// <summary>One command, then a frame; what the game shows the player is printed.</summary>
        public void Run(string line)
        {
            string[] args = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # return before any frame, so they don't move
            // the game on.
            if (args.Length == 0 || args[0].StartsWith("#"))
            {
                return;
            }

            // Only errors from bad arguments are reported, and the session goes on. These are an
            // unknown chest or item (KeyNotFoundException), a number that doesn't parse
            // (FormatException), a missing word (IndexOutOfRangeException) and a bad key name
            // (ArgumentException from Enum.Parse). Any other exception leaves Run.
            try
            {
                if (!Command(args, line.Trim()))
                {
                    Out.WriteLine("unknown command: " + line.Trim());
                }
            }
            catch (Exception e) when (e is KeyNotFoundException || e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Out.WriteLine($"can't do '{line.Trim()}': {e.Message}");
            }
            // wait runs its own frames, so no frame is added after it. A failed command still gets
            // its frame.
            if (args[0] != "wait")
            {
                Frame();
            }
        }

        public void Frame()
        {
            // Runs one frame, then prints each new message with anything between angle brackets
            // removed and with every later line indented.
            Engine.Frame();
            List<string> messages = MessageHud.instance.m_messages;
            for (; _shownMessages < messages.Count; _shownMessages++)
            {
                Out.WriteLine("» " + Regex.Replace(messages[_shownMessages], "<[^>]+>", "").Replace("\n", "\n  "));
            }
        }

        /// <summary>
        /// Switches on the first word and returns false only for a word it doesn't know. a is the
        /// trimmed line split on spaces. line is the whole trimmed line, for arguments that may
        /// contain spaces.
        /// </summary>
        private bool Command(string[] a, string line)
        {
            switch (a[0])
            {
                case "give":
                    Give(Inventory, a, 1);
                    return true;
                case "put":
                    // put CHEST ITEM AMOUNT [X Y]: same as give, with the item words starting one
                    // word later.
                    Give(Chests[a[1]].GetInventory(), a, 2);
                    return true;
                case "equip":
                    Player.EquipItem(Inventory.GetItemAt(int.Parse(a[1]), int.Parse(a[2])));
                    return true;
                case "chest":
                    // chest NAME METERS [WIDTH HEIGHT]: the size is read only when both numbers
                    // are given. "chest a 3 8" has four words, so the 8 is ignored and the chest
                    // is 5x2.
                    AddChest(a[1], float.Parse(a[2]), a.Length > 4 ? int.Parse(a[3]) : 5, a.Length > 4 ? int.Parse(a[4]) : 2);
                    return true;
                case "busy":
                    // Makes OtherPlayer the owner of the chest's ZDO and sets its InUse value to
                    // 1.
                    Chests[a[1]].m_nview.GetZDO().SetOwner(OtherPlayer);
                    Chests[a[1]].m_nview.GetZDO().Set("InUse", 1);
                    return true;
                case "ward":
                    GameObject ward = new GameObject("ward_" + a[1]);
                    ward.transform.position = Chests[a[1]].transform.position;
                    // The ward sits at the chest's position with OtherPlayer as its creator. It is
                    // not put in Chests.
                    ward.AddComponent<PrivateArea>().m_creator = OtherPlayer;
                    return true;
                case "open":
                    // Uses the chest as the local player.
                    Chests[a[1]].Interact(Player, false, false);
                    return true;
                case "tab":
                    Engine.Press(KeyCode.Tab);
                    return true;
                case "pickup":
                    GameObject drop = new GameObject("drop");
                    drop.AddComponent<ItemDrop>().m_itemData = Item(a[1], int.Parse(a[2]));
                    // Prints whether Player.Pickup accepted the new drop object.
                    Out.WriteLine(Player.Pickup(drop, false, false) ? "picked up" : "could not pick it up");
                    return true;
                case "key":
                    // "key LeftControl+A" holds LeftControl, presses A, runs one frame while
                    // LeftControl is down, then releases it. Run then adds a second frame with the
                    // modifier already up.
                    string[] keys = a[1].Split('+');
                    foreach (string held in keys.Take(keys.Length - 1))
                    {
                        Engine.Hold(Key(held));
                    }
                    Engine.Press(Key(keys[keys.Length - 1]));
                    Frame();
                    foreach (string held in keys.Take(keys.Length - 1))
                    {
                        Engine.Release(Key(held));
                    }
                    return true;
                case "hold":
                    // hold and release last across commands, until the key is released.
                    Engine.Hold(Key(a[1]));
                    return true;
                case "release":
                    Engine.Release(Key(a[1]));
                    return true;
                case "click":
                    // The path is the rest of the line, so a label with spaces stays whole.
                    Click(line.Substring(a[0].Length).Trim());
                    return true;
                case "slot":
                    Slot(a);
                    return true;
                case "type":
                    // The text is everything after the path word in the original line. The search
                    // starts past the command word, so spaces inside the text are kept. For "type
                    // box a  b" the path is box and the text is "a  b".
                    Type(a[1], line.Substring(line.IndexOf(a[1], a[0].Length, StringComparison.Ordinal) + a[1].Length).Trim());
                    return true;
                case "drag":
                    Drag(a[1], float.Parse(a[2]), float.Parse(a[3]));
                    return true;
                // With more than two words ("hover chest 1 0") it prints a slot's tooltip. "hover
                // a" prints chest a's hover text with the tags removed.
                case "hover" when a.Length > 2:
                    Slot(a, true);
                    return true;
                case "hover":
                    Out.WriteLine(Regex.Replace(Localization.instance.Localize(Chests[a[1]].GetHoverText()), "<[^>]+>", ""));
                    return true;
                case "wait":
                    // Runs frames until the summed DeltaTime reaches the seconds. If DeltaTime
                    // were 0.5, "wait 1" would run two frames (t = 0 and t = 0.5). "wait 0" runs
                    // none.
                    for (float t = 0f; t < float.Parse(a[1]); t += Engine.DeltaTime)
                    {
                        Frame();
                    }
                    return true;
                case "show":
                    // The player's inventory gets the equipped and locked marks; chests are listed
                    // after it, without marks.
                    Show("inventory", Inventory, true);
                    foreach (KeyValuePair<string, Container> chest in Chests)
                    {
                        Show("chest " + chest.Key, chest.Value.GetInventory(), false);
                    }
                    return true;
                case "ui":
                    Ui();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// ITEM AMOUNT [X Y] starting at word at. With both X and Y the item goes to that slot;
        /// otherwise AddItem picks the place. "give wood 30 2 1" tries slot (2, 1). A false result
        /// prints a note, and the command still counts as handled.
        /// </summary>
        private void Give(Inventory inventory, string[] a, int at)
        {
            ItemDrop.ItemData item = Item(a[at], int.Parse(a[at + 1]));
            bool done = a.Length > at + 3
                ? inventory.AddItem(item, item.m_stack, int.Parse(a[at + 2]), int.Parse(a[at + 3]))
                : inventory.AddItem(item);
            if (!done)
            {
                Out.WriteLine("not all of it fits");
            }
        }

        private static KeyCode Key(string name)
        {
            // Parses a KeyCode name with case ignored, so "leftshift" works. A name that is not a
            // KeyCode throws ArgumentException.
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        private static string Label(GameObject go)
        {
            // Returns the first TMP_Text on the object or below it, with tags removed, or an empty
            // string if there is none.
            TMP_Text text = go.GetComponentInChildren<TMP_Text>();
            return text == null ? "" : Regex.Replace(text.text, "<[^>]+>", "");
        }

        /// <summary>The active objects under the screen, in order, whose name or label is the path's
        /// last part and whose ancestors hold its other parts ("card N" is the Storage window's Nth chest).</summary>
        public IEnumerable<GameObject> Find(string path)
        {
            string[] parts = path.Split('/');
            // Active lists parents before their children, so matches come in that order. Each
            // candidate must match the path's last part itself.
            return Active(Screen).Where(t => Matches(t, parts, parts.Length - 1)).Select(t => t.gameObject);
        }

        private static IEnumerable<Transform> Active(Transform root)
        {
            foreach (Transform child in root)
            {
                // An inactive object is skipped along with everything below it, even a child whose
                // own activeSelf is true.
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                yield return child;
                foreach (Transform below in Active(child))
                {
                    yield return below;
                }
            }
        }

        /// <summary>
        /// Matches parts[0..last] against t and its ancestors. Running out of parts succeeds, so a
        /// path needs no part for Screen. Reaching past the top (t null) fails.
        /// </summary>
        private static bool Matches(Transform t, string[] parts, int last)
        {
            if (t == null)
            {
                return false;
            }
            if (last < 0)
            {
                return true;
            }
            // "card N" or "cardN" matches the Nth active sibling named chest, counting from 1. An
            // N past the count gives null, so nothing matches.
            Match card = Regex.Match(parts[last], @"^card ?(\d+)$");
            bool here = card.Success
                ? t.name == "chest" && t.parent.Cast<Transform>().Where(c => c.name == "chest" && c.gameObject.activeSelf).ElementAtOrDefault(int.Parse(card.Groups[1].Value) - 1) == t
                : t.name == parts[last] || (t.GetComponent<Selectable>() != null && Label(t.gameObject) == parts[last]);
            // A matched part moves on to the parent with the part before it. An ancestor that
            // doesn't match is passed over and the same part is tried one level up. The object
            // itself may not be passed over; the test on last prevents that. So "card 2/grid"
            // finds a grid at any depth below the second card.
            return here ? Matches(t.parent, parts, last - 1) : last < parts.Length - 1 && Matches(t.parent, parts, last);
        }

        private static PointerEventData Pointer(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            return new PointerEventData(EventSystem.current) { position = position, button = button };
        }

        private static Vector2 Center(GameObject go)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)go.transform).GetWorldCorners(corners);
            // Midpoint of the bottom-left (0) and top-right (2) world corners, used as the pointer
            // position.
            return (corners[0] + corners[2]) / 2f;
        }

        // NAME#N: the Nth of the matching objects that hold a T.
        private GameObject Nth<T>(string path)
        {
            // NAME#N is the Nth match that has a T, counting from 1; without #N it is the first.
            // #0 or an N beyond the matches gives null. Any name ending in # and digits is read
            // this way.
            Match nth = Regex.Match(path, @"^(.+)#(\d+)$");
            return Find(nth.Success ? nth.Groups[1].Value : path).Where(g => g.GetComponent<T>() != null)
                .ElementAtOrDefault(nth.Success ? int.Parse(nth.Groups[2].Value) - 1 : 0);
        }

        private void Click(string path)
        {
            GameObject target = Nth<Selectable>(path);
            if (target == null)
            {
                Out.WriteLine("no such button: " + path);
                return;
            }
            // Each click handler on the object gets the same left click at its center. No
            // pointer-down or pointer-up is sent.
            foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
            {
                handler.OnPointerClick(Pointer(Center(target)));
            }
        }

        private void Type(string path, string text)
        {
            GameObject box = Nth<TMP_InputField>(path);
            if (box == null)
            {
                Out.WriteLine("no such text box: " + path);
                return;
            }
            // The box is clicked, a frame runs, and only then is the text typed. Return is pressed
            // last, and Run's frame after the command follows.
            box.GetComponent<TMP_InputField>().OnPointerClick(Pointer(Center(box)));
            Frame();
            Engine.Type(text);
            Engine.Press(KeyCode.Return);
        }

        private void Drag(string path, float dx, float dy)
        {
            // Only the first match is used; #N is not read here.
            GameObject target = Find(path).FirstOrDefault();
            if (target == null)
            {
                Out.WriteLine("no such thing to drag: " + path);
                return;
            }
            Vector2 start = Center(target);
            // Begin-drag at the center, then one drag event and the end-drag event at center +
            // (dx, dy). Handlers the object lacks are skipped.
            target.GetComponent<IBeginDragHandler>()?.OnBeginDrag(Pointer(start));
            target.GetComponent<IDragHandler>()?.OnDrag(Pointer(start + new Vector2(dx, dy)));
            target.GetComponent<IEndDragHandler>()?.OnEndDrag(Pointer(start + new Vector2(dx, dy)));
        }

        private void Slot(string[] a, bool hover = false)
        {
            // "slot card 2 1 0 right" reads the position from the words after the card number: (1,
            // 0), right-clicked. "slot chest 1 0" reads it from words two and three. storage is
            // the Storage window's player grid.
            int at = a[1] == "card" ? 3 : 2;
            InventoryGrid grid = a[1] switch
            {
                "inventory" => InventoryGui.instance.m_playerGrid,
                "chest" => InventoryGui.instance.ContainerGrid,
                "storage" => UI.StorageWindow.PlayerGrid,
                "card" => Find("card " + a[2] + "/grid").Select(g => g.GetComponent<InventoryGrid>()).FirstOrDefault(g => g != null),
                _ => null,
            };
            // The position is parsed before the grid is checked, so a bad number throws even when
            // the grid name is unknown.
            Vector2i pos = new Vector2i(int.Parse(a[at]), int.Parse(a[at + 1]));
            InventoryElement element = grid == null ? null : grid.m_elements.FirstOrDefault(e => e != null && e.Position == pos);
            // Reached both for an unknown grid name and for a position with no element.
            if (element == null)
            {
                Out.WriteLine("no such slot: " + string.Join(" ", a.Skip(1)));
                return;
            }
            if (hover)
            {
                // Starts the slot's tooltip and prints UITooltip.Current.
                element.GetComponent<UITooltip>().OnHoverStart(element.gameObject);
                Out.WriteLine(UITooltip.Current);
                return;
            }
            bool right = a.Length > at + 2 && a[at + 2] == "right";
            UIInputHandler handler = element.GetComponent<UIInputHandler>();
            // Sends the right button only when the word after the position is "right".
            // Pointer-down and click then get the same event.
            PointerEventData e = Pointer(Center(element.gameObject), right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
            handler.OnPointerDown(e);
            handler.OnPointerClick(e);
        }

        public static string Short(ItemDrop.ItemData item)
        {
            // Returns the first table key whose game name matches. First throws if the name is not
            // in Items.
            return Items.First(i => i.Value.Name == item.m_shared.m_name).Key;
        }

        private void Show(string title, Inventory inventory, bool mine)
        {
            Out.WriteLine($"{title} ({inventory.GetWidth()}x{inventory.GetHeight()}):");
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                List<string> cells = new List<string>();
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    string cell = Cell(item);
                    // "(E)" marks an equipped item and "(L)" a slot that Locks reports as locked.
                    // Both apply only to the player's inventory.
                    if (mine && item != null && Player.IsItemEquiped(item))
                    {
                        cell += " (E)";
                    }
                    if (mine && Locks.IsLocked(x, y))
                    {
                        cell += " (L)";
                    }
                    // Every cell is padded to 14 characters before joining, so the columns line
                    // up; the row's trailing spaces are trimmed.
                    cells.Add(cell.PadRight(14));
                }
                Out.WriteLine("  " + string.Join("|", cells).TrimEnd());
            }
        }

        private static string Cell(ItemDrop.ItemData item)
        {
            // Gives "." for an empty slot. A stackable item shows its count ("wood 30"); a single
            // item shows only its name ("sword").
            return item == null ? "." : Short(item) + (item.m_shared.m_maxStackSize > 1 ? " " + item.m_stack : "");
        }

        /// <summary>A grid's shown slots, a row a line: "(lit)" where a highlight is drawn over the slot,
        /// "(faint)" where the item's icon is drawn faint.</summary>
        private void ShowGrid(InventoryGrid grid)
        {
            Inventory inventory = grid.GetInventory();
            // Rows are the active elements grouped by y in element order. A grid that hides rows
            // therefore shows fewer rows than the inventory height, and the header shows that
            // count.
            List<IGrouping<int, InventoryElement>> rows = grid.m_elements.Where(e => e != null && e.gameObject.activeSelf).GroupBy(e => e.Position.y).ToList();
            Out.WriteLine($"  {grid.name} ({inventory.GetWidth()}x{rows.Count}):");
            foreach (IGrouping<int, InventoryElement> row in rows)
            {
                Out.WriteLine("    " + string.Join("|", row.Select(e =>
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(e.Position.x, e.Position.y);
                    string cell = Cell(item);
                    // A slot is lit when its element has an active child with the Highlight name.
                    Transform mark = e.transform.Find(Highlight);
                    if (mark != null && mark.gameObject.activeSelf)
                    {
                        cell += " (lit)";
                    }
                    // Faint means the icon's alpha is below 1 while the slot holds an item.
                    if (item != null && e.m_icon.color.a < 1f)
                    {
                        cell += " (faint)";
                    }
                    return cell.PadRight(14);
                })).TrimEnd());
            }
        }

        /// <summary>Each open window's active texts, buttons, tick boxes, text boxes and grids, by name.</summary>
        private void Ui()
        {
            // Only direct children of Screen count as windows.
            foreach (Transform window in Screen)
            {
                if (!window.gameObject.activeSelf)
                {
                    continue;
                }
                Out.WriteLine($"[{window.name}]");
                Describe(window);
            }
        }

        /// <summary>
        /// Walks active children depth-first. A grid, text box, tick box or button is printed and
        /// its children are not visited; a grid with no inventory prints nothing. A plain text is
        /// printed and its children are still visited, as is any other object. Checks run in this
        /// order, so an object with a Button and a TMP_Text prints as a button.
        /// </summary>
        private void Describe(Transform t)
        {
            foreach (Transform child in t)
            {
                GameObject go = child.gameObject;
                if (!go.activeSelf)
                {
                    continue;
                }
                if (go.GetComponent<InventoryGrid>() is InventoryGrid grid)
                {
                    if (grid.GetInventory() != null)
                    {
                        ShowGrid(grid);
                    }
                    continue;
                }
                if (go.GetComponent<TMP_InputField>() is TMP_InputField box)
                {
                    string hint = box.placeholder is TMP_Text p ? p.text : "";
                    // The placeholder is shown only when the box is empty. "(read only)" is added
                    // when the box is not interactable.
                    Out.WriteLine($"  text box {go.name}: \"{box.text}\"" + (box.text.Length == 0 && hint.Length > 0 ? $" ({hint})" : "")
                        + (box.interactable ? "" : " (read only)"));
                    continue;
                }
                if (go.GetComponent<Toggle>() is Toggle tick)
                {
                    Out.WriteLine($"  tick box {go.name}: {(tick.isOn ? "[x]" : "[ ]")}");
                    continue;
                }
                if (go.GetComponent<Button>() is Button button)
                {
                    Out.WriteLine($"  button {go.name}: \"{Label(go)}\"" + (button.interactable ? "" : " (disabled)"));
                    continue;
                }
                if (go.GetComponent<TMP_Text>() is TMP_Text text && text.enabled && text.text.Length > 0)
                {
                    Out.WriteLine($"  {go.name}: {Regex.Replace(text.text, "<[^>]+>", "").Replace("\n", "\n    ")}");
                }
                Describe(child);
            }
        }
    }
}
