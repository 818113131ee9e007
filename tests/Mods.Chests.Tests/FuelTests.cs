// OttoFuel and Runic Crafting's fuel fetching: they feed only the stations switched on in the
// plug-in's station window, and every station once the override is off.
using System;
using System.Linq;
using LanlaNia;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class FuelTests : IDisposable
    {
        readonly GameFixture _g;
        readonly Player _p;
        /// <summary>
        /// Holds every object Spawn creates, so Dispose can destroy it.
        /// </summary>
        readonly System.Collections.Generic.List<GameObject> _made = new System.Collections.Generic.List<GameObject>();

        // The plug-in's own auto-fill stays off, so only the mods feed the stations here.
        public FuelTests(GameFixture g) { _g = g; _p = g.EnterWorld(); Plugin.SmelterAuto.Value = false; g.Tick(2); }

        public void Dispose()
        {
            // Both settings go back to true, which undoes the constructor's change to SmelterAuto
            // and any test's change to the override.
            Plugin.OverrideOttoFuel.Value = true;
            Plugin.SmelterAuto.Value = true;
            // Unity's bool test skips objects that are already destroyed.
            foreach (GameObject go in _made) if (go) ZNetScene.instance.Destroy(go);
            _g.Tick();
        }

        T Spawn<T>(string prefab, float x) where T : Component
        {
            // The object is placed x along the world X axis and 2 along world Z from the player,
            // not along the way the player faces.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), _p.transform.position + new Vector3(x, 0f, 2f), Quaternion.identity);
            _made.Add(go);
            // One tick passes before GetComponent, which gives null if the prefab has no T.
            _g.Tick();
            return go.GetComponent<T>();
        }

        // An empty station, switched on in the plug-in's station window for these items or not at all.
        ZDO Empty(Component station, string on = null)
        {
            ZDO zdo = station.GetComponent<ZNetView>().GetZDO();
            // Zero fuel, so any fuel found later was added during the test.
            zdo.Set(ZDOVars.s_fuel, 0f);
            // The string is stored as given under the plug-in's station key; with null the station
            // is not switched on at all.
            if (on != null) zdo.Set("talmevik_smelter", on);
            return zdo;
        }

        [Fact]
        public void OttoFuelFeedsOnlyTheSwitchedOnFireAndSmelterUntilTheOverrideIsOff()
        {
            var coal = World.Own(_p.GetInventory(), "Coal", 5, 7, 2);
            ZDO fire = Empty(Spawn<Fireplace>("fire_pit", 2f), "=+Wood");
            ZDO smelter = Empty(Spawn<Smelter>("smelter", 4f), "=+Coal");
            ZDO plain = Empty(Spawn<Fireplace>("fire_pit", -2f));
            // Wood is counted first, so the finally block can give back what was burned: 30 before
            // and 27 after gives back 3 Wood.
            int wood = _p.GetInventory().CountItems("$item_wood");
            try
            {
                _g.Tick(3);
                Assert.True(fire.GetFloat(ZDOVars.s_fuel) > 0f);
                Assert.True(smelter.GetFloat(ZDOVars.s_fuel) > 0f);
                // While the override is on, the station that is not switched on stays unfed.
                Assert.Equal(0f, plain.GetFloat(ZDOVars.s_fuel));
                Plugin.OverrideOttoFuel.Value = false;
                _g.Tick(3);
                Assert.True(plain.GetFloat(ZDOVars.s_fuel) > 0f);
            }
            finally
            {
                Plugin.OverrideOttoFuel.Value = true;
                _p.GetInventory().RemoveItem(coal);
                int used = wood - _p.GetInventory().CountItems("$item_wood");
                if (used > 0) _p.GetInventory().AddItem("Wood", used, 1, 0, 0L, "");
            }
        }

        [Fact]
        public void RunicCraftingFetchesFuelFromAChestOnlyOnceTheOverrideIsOffForAFireAndACookingStationNotSwitchedOn()
        {
            // All wood leaves the player, so the fire can only be fed from the chest; the list
            // puts it back in the finally block.
            var woods = _p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").ToList();
            foreach (var w in woods) _p.GetInventory().RemoveItem(w);
            var fire = Spawn<Fireplace>("fire_pit", 2f);
            ZDO zdo = Empty(fire);
            // A cooking station fed by hand (its fuel switch, Use with the alternative key) with no coal carried.
            var cook = Spawn<CookingStation>("piece_cookingstation", 4f);
            ZDO cookZdo = Empty(cook);
            var chest = Spawn<Container>("piece_chest_wood", -2f);
            World.Own(chest.GetInventory(), "Wood", 5, 0, 0);
            World.Own(chest.GetInventory(), "Coal", 5, 1, 0);
            try
            {
                fire.Interact(_p, false, false);
                cook.Interact(_p, false, true);
                _g.Tick();
                // With the override on, neither station is fed and the chest keeps 5 Wood and 5
                // Coal.
                Assert.Equal(0f, zdo.GetFloat(ZDOVars.s_fuel));
                Assert.Equal(0f, cookZdo.GetFloat(ZDOVars.s_fuel));
                Assert.Equal(5, chest.GetInventory().CountItems("$item_wood"));
                Assert.Equal(5, chest.GetInventory().CountItems("$item_coal"));
                Plugin.OverrideOttoFuel.Value = false;
                fire.Interact(_p, false, false);
                cook.Interact(_p, false, true);
                _g.Tick();
                Assert.True(zdo.GetFloat(ZDOVars.s_fuel) > 0f);
                // Once the override is off, each Interact takes exactly one item from the chest,
                // so both counts go from 5 to 4 and the cooking station gets 1 fuel.
                Assert.Equal(1f, cookZdo.GetFloat(ZDOVars.s_fuel));
                Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
                Assert.Equal(4, chest.GetInventory().CountItems("$item_coal"));
            }
            finally
            {
                Plugin.OverrideOttoFuel.Value = true;
                // Each stack goes back to the cell it had before the test.
                foreach (var w in woods) _p.GetInventory().AddItem(w, w.m_gridPos);
            }
        }
    }
}
