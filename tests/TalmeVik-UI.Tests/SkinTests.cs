// The restyles of the game's own screens: the F5 console with its cheat toggles, the chat, the F2
// statistics overlay, the trader store as one panel and the radial menu, each reached as the player
// reaches it (keys, clicks, a trader's Interact, the radial's own open).
using System.Linq;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    // What the engine's input module does: pointer events handed to an object's handlers.
    static class Pointer
    {
        /// <summary>
        /// Builds event data on the current event system, with the left button unless another is
        /// given, at position p.
        /// </summary>
        static PointerEventData At(Vector2 p, PointerEventData.InputButton b = PointerEventData.InputButton.Left)
            => new PointerEventData(EventSystem.current) { button = b, position = p };

        /// <summary>
        /// ExecuteEvents.Execute calls only handlers on go itself and does nothing if there are
        /// none. Unlike the settings tests' Click, it never checks visibility or blocking groups.
        /// </summary>
        public static void Click(GameObject go) =>
            ExecuteEvents.Execute<IPointerClickHandler>(go, At(Vector2.zero), (h, d) => h.OnPointerClick((PointerEventData)d));

        /// <summary>
        /// This is a one-step drag: pointer down at from, then the drag and the release both at to.
        /// </summary>
        public static void Drag(GameObject go, Vector2 from, Vector2 to)
        {
            ExecuteEvents.Execute<IPointerDownHandler>(go, At(from), (h, d) => h.OnPointerDown((PointerEventData)d));
            ExecuteEvents.Execute<IDragHandler>(go, At(to), (h, d) => h.OnDrag((PointerEventData)d));
            ExecuteEvents.Execute<IPointerUpHandler>(go, At(to), (h, d) => h.OnPointerUp((PointerEventData)d));
        }

        // The active object of that name under root (a path "a/b" is followed from it).
        public static GameObject Find(Transform root, string path)
        {
            string[] parts = path.Split('/');
            // The search covers root itself and every active descendant, and the first path part
            // is compared by name.
            foreach (Transform t in root.GetComponentsInChildren<Transform>())
                if (t.name == parts[0] && t.gameObject.activeInHierarchy)
                {
                    Transform r = parts.Length > 1 ? t.Find(string.Join("/", parts.Skip(1))) : t;
                    // A name match whose remaining path does not resolve is skipped and the search
                    // goes on; null comes back only when nothing matches.
                    if (r) return r.gameObject;
                }
            return null;
        }
    }

    [Collection("game")]
    public class SkinTests
    {
        readonly GameFixture _game;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts by entering the world.
        /// </summary>
        public SkinTests(GameFixture game) { _game = game; _game.EnterWorld(); }

        [Fact]
        public void ConsoleOpensRestyledAndItsCheatRowRunsTheCommand()
        {
            var console = global::Console.instance;
            _game.Press(KeyCode.F5);
            _game.Tick(20);
            Assert.True(ConsoleSkin.Visible);
            // The restyled body sits beside the game's chat window, and the game's output text is
            // moved into its col/log.
            Transform body = console.m_chatWindow.parent.Find("LanlaNia_console");
            Assert.True(body && body.gameObject.activeSelf);
            Assert.Same(body.Find("col/log"), console.m_output.transform.parent);

            // Cheat state is global, so it is saved and toggled back by the second click.
            bool was = Terminal.m_cheat;
            GameObject devcommands = body.Find("col/cheats/c0").gameObject;
            Pointer.Click(devcommands);
            _game.Tick(30);
            Assert.Equal(!was, Terminal.m_cheat);
            Assert.Contains("Dev commands: " + !was, console.m_output.text);
            // The label turns gold when cheats are on and ash when they are off.
            Assert.Equal(was ? Palette.Ash : Palette.Gold, body.Find("col/cheats/c0/t").GetComponent<TextMeshProUGUI>().color);
            Pointer.Click(devcommands);

            _game.Press(KeyCode.F5);
            _game.Tick(20);
            Assert.False(ConsoleSkin.Visible);
            Assert.False(body.gameObject.activeSelf);
            Assert.Equal(was, Terminal.m_cheat);
        }

        [Fact]
        public void ConsoleSkinSwitchedOffGivesTheGameItsWindowBack()
        {
            var console = global::Console.instance;
            _game.Press(KeyCode.F5);
            _game.Tick(5);
            // The skin is switched off while the console is open, so what is checked is the undo
            // of a live restyle.
            Prefs.Console.On.Value = false;
            _game.Tick(3);
            try
            {
                Assert.False(ConsoleSkin.Visible);
                // The output returns under the game's own window and the restyled body is removed,
                // not just hidden.
                Assert.Same(console.m_chatWindow, console.m_output.transform.parent);
                Assert.Null(console.m_chatWindow.parent.Find("LanlaNia_console"));
            }
            finally
            {
                // The skin is turned back on and F5 closes the console, so the test leaves it
                // hidden.
                Prefs.Console.On.Value = true;
                _game.Press(KeyCode.F5);
                _game.Tick(20);
            }
            Assert.False(global::Console.IsVisible());
        }

        [Fact]
        public void ChatSkinRecoloursNamesAndFreesTheCursorWhileTyping()
        {
            var chat = Chat.instance;
            _game.Tick(2);
            Assert.True(ChatSkin.Applied);
            Assert.NotNull(chat.m_chatWindow.Find("LanlaNia_chat"));

            // Return focuses the chat input, and the skin shows the cursor while the player types.
            _game.Press(KeyCode.Return);
            Assert.True(chat.HasFocus());
            Assert.True(ChatSkin.WantsCursor);
            Assert.True(Cursor.visible);
            chat.m_input.text = "hello there";
            // The second Return sends the text; the sender's line then carries the skin's colour
            // tag and not the game's orange one.
            _game.Press(KeyCode.Return);
            _game.Tick(2);
            Assert.False(ChatSkin.WantsCursor);
            Assert.Contains("<color=#E6C77C>", chat.m_output.text);
            Assert.Contains("hello there", chat.m_output.text);
            Assert.DoesNotContain("<color=orange>", chat.m_output.text);

            LanlaNia.Plugin.ChatStyle.Value = false; // the game's own chat again
            try
            {
                _game.Tick(2);
                Assert.False(ChatSkin.Applied);
                Assert.Null(chat.m_chatWindow.Find("LanlaNia_chat"));
                // A line sent with the skin off gets the game's orange tag again.
                chat.SendText(Talker.Type.Normal, "plain again");
                Assert.Contains("<color=orange>", chat.m_output.text);
            }
            finally { LanlaNia.Plugin.ChatStyle.Value = true; _game.Tick(2); }
            Assert.True(ChatSkin.Applied);
        }

        [Fact]
        public void StatsOverlayOpensOnF2ShowsFrameRateAndClosesOnEscape()
        {
            var panel = ConnectPanel.instance;
            _game.Press(KeyCode.F2);
            _game.Tick(45);
            Assert.True(StatsSkin.Open);
            // The search includes inactive objects, so the body is found even if it failed to
            // show, and the next assert reports that.
            Transform body = panel.transform.parent.GetComponentsInChildren<Transform>(true).First(t => t.name == "TalmeVikUI_stats");
            Assert.True(body.gameObject.activeSelf);
            // The first row's value shows the frame rate as "60.0".
            Assert.Equal("60.0", body.Find("content/row/v").GetComponent<TextMeshProUGUI>().text);
            // The last "block" text must begin with the player's profile name.
            Assert.StartsWith(Game.instance.GetPlayerProfile().GetName(), body.Find("content").GetComponentsInChildren<TextMeshProUGUI>().Last(t => t.name == "block").text);

            // Escape closes only the overlay; the main menu must not open with it.
            _game.Press(KeyCode.Escape);
            _game.Tick(15);
            Assert.False(StatsSkin.Open);
            Assert.False(body.gameObject.activeSelf);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void StoreBuysTheChosenQuantityAndSellsEveryValuable()
        {
            Player player = _game.EnterWorld();
            Inventory inv = player.GetInventory();
            Vector3 home = player.transform.position;
            // Three deer trophies are added to be sold, and the coin and arrow counts are saved so
            // the finally block can restore them.
            ItemDrop.ItemData trophy = inv.AddItem("TrophyDeer", 3, 1, 0, 0L, "");
            int coins = inv.CountItems("$item_coins"), arrows = inv.CountItems("$item_arrow_wood");
            try
            {
                // The player walks up to the world's trader and uses it.
                player.transform.position = ((Trader)Object.FindObjectsByType(typeof(Trader), FindObjectsSortMode.None).Single()).transform.position + Vector3.forward * 2f;
                _game.Tick();
                _game.Press(KeyCode.E);
                _game.Tick(20);
                Assert.True(StoreView.Open);
                Transform root = StoreGui.instance.transform.Find("LanlaNia_Store");
                // The title shows the trader's name.
                Assert.Equal("Haldor", root.Find("t").GetComponent<TextMeshProUGUI>().text);

                Pointer.Click(Pointer.Find(root, "r1"));
                _game.Tick(2);
                // The quantity starts at 1, and two clicks on plus make 3.
                Pointer.Click(root.Find("qty/p").gameObject);
                Pointer.Click(root.Find("qty/p").gameObject);
                _game.Tick(2);
                Assert.Equal("3", root.Find("qty/plate/v").GetComponent<TextMeshProUGUI>().text);
                Pointer.Click(root.Find("buy").gameObject);
                _game.Tick(15);
                // Three packs at 10 coins and 20 arrows each: 3 × 10 = 30 coins out, 3 × 20 = 60
                // arrows in.
                Assert.Equal(coins - 30, inv.CountItems("$item_coins"));
                Assert.Equal(arrows + 60, inv.CountItems("$item_arrow_wood"));

                Pointer.Click(root.Find("sellall").gameObject);
                _game.Tick(15);
                Assert.False(inv.ContainsItem(trophy));
                // Selling every valuable sells the trophies for 15 coins: coins − 30 + 15.
                Assert.Equal(coins - 30 + 15, inv.CountItems("$item_coins"));

                _game.Press(KeyCode.Escape);
                _game.Tick(5);
                Assert.False(StoreView.Open);
                Assert.False(root.gameObject.activeSelf);
            }
            finally
            {
                // Cleanup hides the store, puts the player back, removes only the bought arrows
                // and resets coins to the saved count.
                StoreGui.instance.Hide();
                player.transform.position = home;
                inv.RemoveItem("$item_arrow_wood", inv.CountItems("$item_arrow_wood") - arrows);
                inv.RemoveItem("$item_coins", inv.CountItems("$item_coins"));
                inv.AddItem("Coins", coins, 1, 0, 0L, "");
                if (inv.ContainsItem(trophy)) inv.RemoveItem(trophy);
                _game.Tick(2);
            }
        }

        [Fact]
        public void StoreDoubleClickBuysOneCapsTheQuantityByCoinsAndClosesOnTheInventoryKey()
        {
            Player player = _game.EnterWorld();
            Inventory inv = player.GetInventory();
            // The world's trader: a shield for 30, twenty arrows for 10.
            Trader trader = (Trader)Object.FindObjectsByType(typeof(Trader), FindObjectsSortMode.None).Single();
            Vector3 home = player.transform.position;
            player.transform.position = trader.transform.position + Vector3.forward * 2f;
            int coins = inv.CountItems("$item_coins"), arrows = inv.CountItems("$item_arrow_wood");
            // The purse is set to exactly 120 coins so the cap below is predictable.
            inv.RemoveItem("$item_coins", coins);
            inv.AddItem("Coins", 120, 1, 0, 0L, "");
            try
            {
                // Interact is called directly, in place of the E key.
                trader.Interact(player, false, false);
                _game.Tick(20);
                Transform root = StoreGui.instance.transform.Find("LanlaNia_Store");
                GameObject shield = Pointer.Find(root, "r0");
                // The first click selects the shield and the second buys one: 120 − 30 = 90.
                Pointer.Click(shield);
                Assert.False(root.Find("qty").gameObject.activeSelf); // a single item has no quantity
                Pointer.Click(shield);
                _game.Tick(15);
                Assert.Equal(90, inv.CountItems("$item_coins"));
                Assert.Equal(1, inv.CountItems("$item_shield_wood"));

                Pointer.Click(Pointer.Find(root, "r1"));
                _game.Tick(2);
                // 90 coins ÷ 10 per pack caps the quantity at 9, and the plus after x does not go
                // past it.
                Pointer.Click(root.Find("qty/x").gameObject);
                Pointer.Click(root.Find("qty/p").gameObject);
                _game.Tick(2);
                Assert.Equal("9", root.Find("qty/plate/v").GetComponent<TextMeshProUGUI>().text);
                Pointer.Click(root.Find("buy").gameObject);
                _game.Tick(15);
                // 9 × 10 = 90 coins spent, leaving 0; 9 × 20 = 180 arrows.
                Assert.Equal(0, inv.CountItems("$item_coins"));
                Assert.Equal(arrows + 180, inv.CountItems("$item_arrow_wood"));
                Pointer.Click(Pointer.Find(root, "r1"));
                Pointer.Click(root.Find("buy").gameObject); // not affordable any more
                _game.Tick(15);
                Assert.Equal(0, inv.CountItems("$item_coins"));

                // The inventory key closes the store and does not open the inventory.
                _game.Press(KeyCode.Tab);
                _game.Tick(3);
                Assert.False(StoreView.Open);
                Assert.False(InventoryGui.IsVisible());
            }
            finally
            {
                StoreGui.instance.Hide();
                player.transform.position = home;
                inv.RemoveItem("$item_arrow_wood", inv.CountItems("$item_arrow_wood") - arrows);
                inv.RemoveItem("$item_shield_wood", inv.CountItems("$item_shield_wood"));
                inv.RemoveItem("$item_coins", inv.CountItems("$item_coins"));
                inv.AddItem("Coins", coins, 1, 0, 0L, "");
                _game.Tick(2);
            }
        }

        [Fact]
        public void ChatKeepsToItsLineBudgetAndScrollsBackAnEntryAWheelNotch()
        {
            var chat = Chat.instance;
            int lines = LanlaNia.Plugin.ChatLines.Value;
            // A budget of two lines, with the old value saved for the finally block.
            LanlaNia.Plugin.ChatLines.Value = 2;
            try
            {
                for (int i = 1; i <= 4; i++) chat.SendText(Talker.Type.Normal, "line " + i);
                _game.Tick(2);
                Assert.DoesNotContain("line 2", chat.m_output.text);
                Assert.Contains("line 3", chat.m_output.text);
                Assert.Contains("line 4", chat.m_output.text);

                _game.Press(KeyCode.Return);
                Input.Scroll(Vector2.up);
                _game.Tick(2);
                Assert.Contains("line 2", chat.m_output.text);
                Assert.DoesNotContain("line 4", chat.m_output.text);
                // Return is pressed again to leave the input.
                _game.Press(KeyCode.Return);
            }
            finally { LanlaNia.Plugin.ChatLines.Value = lines; }
        }

        [Fact]
        public void RadialIsRestyledAndGainsQuickAndActionSlotGroups()
        {
            var hud = global::Hud.instance;
            // Traverse reads the hud's private radial fields.
            var radial = Traverse.Create(hud).Field("m_radialMenu").GetValue<Valheim.UI.RadialBase>();
            var main = Traverse.Create(hud).Field("m_radialConfig").GetValue<Valheim.UI.ValheimRadialConfig>();
            // The radial is opened with the main config, the way the hud opens it.
            radial.Open(main);
            _game.Tick(2);
            try
            {
                var groups = radial.GetComponentsInChildren<Valheim.UI.GroupElement>().ToList();
                // The restyle adds exactly two groups.
                Assert.Equal(2, groups.Count);
                Assert.Equal(Palette.Gold, radial.transform.Find("Highlighter").GetComponent<UnityEngine.UI.Image>().color);

                // The second group's button is invoked directly, with no pointer event.
                groups[1].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                _game.Tick(2);
                int actions = radial.GetComponentsInChildren<Valheim.UI.RadialMenuElement>().Length;
                // The element count must equal Slots.ActionCount.
                Assert.Equal(LanlaNia.Inv.Slots.ActionCount, actions);
            }
            finally
            {
                // The radial is closed even after a failure, so later tests find it shut.
                radial.Close();
                _game.Tick(1);
            }
        }
    }
}
