// Stand-in for Jewelcrafting's words (not the mod): its English texts (its gems and jewellery, its
// Socket tab, its sockets window and its buttons), added to the game's language each time the game
// sets one up.
using System.Collections.Generic;

namespace Jewelcrafting
{
    public static class Words
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "jc_gem_red", "Red gem" }, { "jc_gem_red_description", "A gem to set into a socket." },
            { "jc_gem_blue", "Blue gem" }, { "jc_gem_blue_description", "A gem to set into a socket." },
            { "jc_gem_red_perfect", "Perfect red gem" }, { "jc_gem_red_perfect_description", "A gem to set into a socket, fused from two." },
            { "jc_necklace_red", "Red necklace" }, { "jc_necklace_red_description", "A necklace worn at the neck." },
            { "jc_ring_blue", "Blue ring" }, { "jc_ring_blue_description", "A ring worn on a finger." },
            { "jc_socket_tab", "Socket" }, { "jc_socket_button_text", "Socket" }, { "jc_add_socket_button", "Add socket" },
            { "jc_socket_open", "Open sockets" }, { "jc_socket_container", "Sockets" }, { "jc_socket_container_title", "Sockets of $1" },
            { "jc_fuse", "Fuse" },
        };

        public static void Add(Localization __instance)
        {
            foreach (KeyValuePair<string, string> w in English) __instance.AddWord(w.Key, w.Value);
        }
    }
}
