/*
 * Runs scripted games through Game.Play and checks three things: the plug-in's load log line, the
 * keys it binds in its .cfg with their default values, and that the store shows a card for each
 * item in the game's database.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 1 and 2: the host loads the plug-in, and the game's items become listings.</summary>
    public class PluginTests
    {
        [Fact]
        public void LoadsBindsConfigAndLogs()
        {
            using Game g = Game.Play("quit");
            Assert.Contains("[Info   :Summit Supply Shop] Summit Supply Shop v2.0.0 loaded. Open with Alt+B.", g.Output);
            string cfg = g.File("BepInEx", "config", "telvedex.Summit_Supply_Shop.cfg");
            Assert.Contains("MenuKey = B", cfg);
            Assert.Contains("MenuModifier = LeftAlt", cfg);
            Assert.Contains("CardSize = 2", cfg);
        }

        [Fact]
        public void CatalogListsEveryItemAtItsDefaultPrice()
        {
            using Game g = Game.Play("wait 0.5", "key LeftAlt+B", "wait 0.2", "screen", "quit");
            Assert.Contains("Loaded 11 items for the shop.", g.Output);
            // Each card prints its name, then its price, then its button, so a price sits on the
            // line right below its name; IndexOf finds only the first Lantern, so both Lanterns
            // are counted instead.
            var screen = g.Screen();
            // Default price table, else 10; both "Lantern" items are listed.
            foreach (var (name, price) in new[] { ("Rope", 12), ("Bandages", 5), ("Torch", 6), ("Energy Bar", 4), ("Flare", 4),
                ("Compass", 8), ("Marshmallow", 3), ("Backpack", 30), ("Mystery Box", 10) })
                Assert.Equal(price + " coins", screen[screen.IndexOf(name) + 1]);
            Assert.Equal(2, screen.Count(l => l == "Lantern"));
            // One Add to cart button per loaded item, eleven, as the log line says.
            Assert.Equal(11, screen.Count(l => l == "[Add to cart]"));
        }
    }
}
