// ZenUseItem, loaded before the plug-in with its patch on the inventory's right click: the plug-in's
// use-on-target steps aside, and the hint bar shows its key.
using System.Linq;
using LanlaNia;
using TMPro;
using UnityEngine;
using Xunit;
using static TalmeVikUI.Tests.Drive;
using static TalmeVikUI.Tests.Spot;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Same "game" collection as the other test classes, so these tests never overlap with them in
    /// the shared world.
    /// </summary>
    [Collection("game")]
    public class ZenUseTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        public ZenUseTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        [Fact]
        public void UseOnTargetStepsAsideAndItsKeyUsesTheItemOnTheTarget()
        {
            // The fire's fuel is read from its ZDO, the networked value that each use of wood
            // changes.
            var fire = Fire();
            var zdo = fire.GetComponent<ZNetView>().GetZDO();
            float fuel = zdo.GetFloat(ZDOVars.s_fuel);
            var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            // The starting stack size is restored in the finally, because the second step uses up
            // one wood.
            int n = wood.m_stack;
            try
            {
                Open(_g);
                // Shift and a right click is the plug-in's own use-on-target. With ZenUseItem
                // loaded it must leave the fuel unchanged, compared to one decimal place.
                Input.Press(KeyCode.LeftShift);                   // the plug-in's own key does nothing now
                Click(Gui.m_playerGrid, wood.m_gridPos, right: true);
                Input.Release(KeyCode.LeftShift);
                Assert.Equal(fuel, zdo.GetFloat(ZDOVars.s_fuel), 1);

                // Right Alt and a right click is ZenUseItem's key.
                Input.Press(KeyCode.RightAlt);                    // its key uses the wood on the fire
                Click(Gui.m_playerGrid, wood.m_gridPos, right: true);
                Input.Release(KeyCode.RightAlt);
                // The stack drops by exactly one, and the fire's fuel rises by 1.
                Assert.Equal(n - 1, wood.m_stack);
                Assert.Equal(fuel + 1f, zdo.GetFloat(ZDOVars.s_fuel), 1);
            }
            finally { wood.m_stack = n; Close(_g); ZNetScene.instance.Destroy(fire.gameObject); _g.Tick(); }
        }

        [Fact]
        public void TheUseOnHintShowsItsKey()
        {
            var fire = Fire();
            try
            {
                Open(_g);
                // The expected hint text is built from the plug-in's HintUseOn format and the
                // localized fire pit name, so the fire must be the hovered target.
                string hint = string.Format(LanlaNia.Core.Loc.HintUseOn, Localization.instance.Localize("$piece_firepit"));
                // The active text matching that hint is found, and its parent is the hint entry
                // that also holds the key texts.
                Transform item = All(Gui.transform).First(t => t.GetComponent<TextMeshProUGUI>()?.text == hint && t.gameObject.activeInHierarchy).parent;
                string[] keys = item.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
                // The entry must list the Right Alt key name in the form Plugin.KeyName produces,
                // so the bar shows ZenUseItem's key.
                Assert.Contains(Plugin.KeyName(new BepInEx.Configuration.KeyboardShortcut(KeyCode.RightAlt)), keys);
            }
            finally { Close(_g); ZNetScene.instance.Destroy(fire.gameObject); _g.Tick(); }
        }

        // A fire pit in front of the player, looked at.
        Fireplace Fire()
        {
            // The fire pit is spawned one unit ahead along the player's forward direction. After
            // three frames it is the object in front of the player.
            var fire = Spawn("fire_pit", _p.transform.position + _p.transform.forward).GetComponent<Fireplace>();
            _g.Tick(3);
            return fire;
        }
    }
}
