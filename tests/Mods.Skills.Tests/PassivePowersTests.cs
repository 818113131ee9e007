// Passive Powers: every selected boss power in the plug-in's Guardian element, with its slot's key,
// the shared cooldown on the ones that can be used, and the bridge's own drawing switched off.
using System.Linq;
using HarmonyLib;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PassivePowersTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        public PassivePowersTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        static T Field<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();

        StatusEffect Power(string name)
        {
            StatusEffect se = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
            if (se) return se;
            se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = name; se.m_name = name;
            se.m_icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            ObjectDB.instance.m_StatusEffects.Add(se);
            return se;
        }

        [Fact]
        public void GuardianElementShowsEverySelectedPowerWithItsKeyAndTheSharedCooldown()
        {
            StatusEffect eikthyr = Power("GP_Eikthyr"), elder = Power("GP_TheElder"), bonemass = Power("GP_Bonemass");
            // The mod's own setting of the powers used actively, as a user would set it.
            var config = BepInEx.Bootstrap.Chainloader.PluginInfos["org.bepinex.plugins.passivepowers"].Instance.Config;
            var active = (BepInEx.Configuration.ConfigEntry<string>)config[new BepInEx.Configuration.ConfigDefinition("1 - General", "Active powers")];
            string was = active.Value;
            active.Value = "GP_Eikthyr,GP_Bonemass";
            var selected = Traverse.Create(_player).Field("m_guardianPower");
            selected.SetValue("GP_Eikthyr,GP_TheElder,GP_Bonemass");
            _player.m_guardianPowerCooldown = 90f;
            try
            {
                _game.Tick(70);
                object vitals = Traverse.Create(typeof(HudRoot)).Field("_vitals").GetValue();
                var cols = Field<RectTransform[]>(vitals, "_ppCol");
                var times = Field<TextMeshProUGUI[]>(vitals, "_ppTime");
                Assert.Equal(new[] { true, true, true, false }, cols.Take(4).Select(c => c.gameObject.activeInHierarchy));
                StatusEffect[] order = { eikthyr, elder, bonemass };
                for (int i = 0; i < 3; i++)
                    Assert.Contains(cols[i].GetComponentsInChildren<Image>(), img => img.sprite == order[i].m_icon);

                // The powers that can be used show the shared cooldown and their slot's key; the other none.
                Assert.Equal(new[] { true, false, true }, times.Take(3).Select(t => t.gameObject.activeInHierarchy));
                Assert.Equal("2m", times[0].text);
                var keys = Field<object[]>(vitals, "_ppKey");
                bool Shown(int i) => Field<RectTransform>(keys[i], "Root").gameObject.activeInHierarchy;
                Assert.True(Shown(0) && !Shown(1) && Shown(2));
                string third = LanlaNia.Plugin.KeyName(PassivePowers.PassivePowers.bossPowerKeys[2].Value);
                Assert.Contains(Field<RectTransform>(keys[2], "Root").GetComponentsInChildren<TMP_Text>(), t => t.text == third);

                // The bridge's patch is gone, so the game's guardian element draws nothing more.
                var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Hud), "UpdateGuardianPower"));
                Assert.True(info == null || !info.Owners.Contains("exampleuser.valheim.passivepowers.lanlania"));
                Assert.Null(Hud.instance.m_gpRoot.Find("PassivePower0"));
            }
            finally
            {
                active.Value = was;
                selected.SetValue("");
                _player.m_guardianPowerCooldown = 0f;
                _game.Tick(70);
            }
        }
    }
}
