// LokiValkyr: for its Valkyr body the barber's and the new character page's hairstyle pictures are
// its own hairstyles, and a pick is set through its appearance call; its colour panel is drawn as
// the plug-in's card, whose bars drive its sliders.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class ValkyrTests
    {
        readonly GameFixture _game;
        public ValkyrTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Each segment of the path is searched among all descendants, inactive ones included, not
        /// only direct children, and the first match that isn't the current node wins. For example,
        /// "grid/content/t1" finds the first "grid" anywhere under root, then "content" under that
        /// grid. Once a segment finds nothing, t stays null and null is returned.
        /// </summary>
        static Transform Deep(Transform root, string path)
        {
            Transform t = root;
            foreach (string name in path.Split('/'))
                t = t ? t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name && c != t) : null;
            return t;
        }

        // A left click as the event system hands it to the object's handlers.
        internal static void Click(Transform t) =>
            ExecuteEvents.Execute<IPointerClickHandler>(t.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
                (h, d) => h.OnPointerClick((PointerEventData)d));

        /// <summary>
        /// Cast&lt;Transform&gt; walks only the direct children of grid/content, in sibling order,
        /// so only active tiles named "t…" right under it count.
        /// </summary>
        static string[] Tiles(Transform view) =>
            Deep(view, "grid/content").Cast<Transform>().Where(t => t.name.StartsWith("t") && t.gameObject.activeSelf).Select(t => t.name).ToArray();

        // The barber open on the local player with the Valkyr body for the given frames, then the
        // checks; the body, the barber and the looks are put back afterwards.
        void AtTheBarberAsValkyr(int frames, Action<Player, PlayerCustomizaton> check)
        {
            Player player = _game.EnterWorld();
            PlayerCustomizaton pc = PlayerCustomizaton.m_barberInstance;
            // The current body is kept so that the finally block can put it back.
            int model = player.GetPlayerModel();
            try
            {
                // Model 1 is the body that the new-character page's female button selects (see
                // MenuTests).
                player.SetPlayerModel(1);
                pc.m_rootPanel.SetActive(true);
                // The frames give the plug-in time to build its barber view before the checks run.
                // Callers pass 30, or 60 for the colour card.
                _game.Tick(frames);
                check(player, pc);
            }
            finally
            {
                pc.m_rootPanel.SetActive(false);
                player.SetPlayerModel(model);
                // Both keys are written by the checks, so they are cleared to keep later tests
                // starting without a hairstyle or eye glow.
                player.m_customData.Remove("LokiValkyr.HairStyle");
                player.m_customData.Remove("LokiValkyr.EyeGlow");
                _game.Tick(2);
            }
        }

        [Fact]
        public void BarberShowsItsHairstylesForAValkyrAndAPickGoesThroughItsAppearance() => AtTheBarberAsValkyr(30, (player, pc) =>
        {
            Transform view = pc.transform.Find("LanlaNia_Barber");
            Assert.Equal(new[] { "t0", "t1", "t2", "t3" }, Tiles(view));
            Click(Deep(view, "grid/content/t1"));
            _game.Tick(2);
            // On the barber, tile t1 stores "1", the tile's own position.
            Assert.Equal("1", player.m_customData["LokiValkyr.HairStyle"]);
            Assert.Equal("Twin braids", Deep(view, "pick").GetComponent<TMP_Text>().text);
        });

        [Fact]
        public void ItsPanelIsDrawnAsThePluginsCard() => AtTheBarberAsValkyr(60, (player, pc) =>
        {
            Transform card = Deep(pc.transform, "LanlaNia_Barber/valkyr");
            Assert.True(card.gameObject.activeSelf);
            Assert.Equal("Valkyr", Deep(card, "t").GetComponent<TMP_Text>().text);
            Assert.Equal("Eye glow", Deep(card, "r0/l").GetComponent<TMP_Text>().text);
            // The mod's own panel is kept but faded to alpha 0 under the card.
            Assert.Equal(0f, Deep(pc.m_rootPanel.transform, "LokiValkyrPanel").GetComponent<CanvasGroup>().alpha);
            // Setting Slider.value raises its change event at once, so the stored value is read
            // with no tick in between.
            Deep(card, "r0/bar").GetComponent<Slider>().value = 0.75f;
            Assert.Equal("0.75", player.m_customData["LokiValkyr.EyeGlow"]);
        });

        [Fact]
        public void NewCharacterPageShowsItsHairstylesForAValkyr()
        {
            _game.EnterWorld();
            // Logging out loads the start scene; the finally block enters the world again for
            // later tests.
            Game.instance.Logout();
            _game.Tick(2);
            FejdStartup f = FejdStartup.instance;
            try
            {
                // If the licence window is up, it covers the menu, so its button is pressed first.
                if (f.m_eulaWindow.m_window.activeSelf) f.m_eulaWindow.m_window.GetComponentInChildren<Button>().onClick.Invoke();
                _game.Tick(20);
                Click(Deep(f.transform, "LanlaNia_MainMenu/stack/r0"));
                _game.Tick(20);
                Transform page = Deep(f.m_newCharacterPanel.transform, "LanlaNia_NewChar");
                Click(Deep(page, "gender/female"));
                _game.Tick(30);
                Assert.Equal(new[] { "t0", "t1", "t2", "t3" }, Tiles(page));
                Click(Deep(page, "grid/content/t2"));
                _game.Tick(2);
                // Here tile t2 stores "6", so on this page the stored style is not the tile's
                // position as it is on the barber.
                Assert.Equal("6", f.GetPreviewPlayer().m_customData["LokiValkyr.HairStyle"]);
            }
            finally { _game.EnterWorld(); }
        }
    }
}
