/*
 * Drives the example host as child processes through Game. Each test writes a script of commands
 * such as click, type, key, wait and screen. It then checks the menu text printed after each
 * screen command and the files the plug-in left in that run's game folder: the BepInEx .cfg,
 * shop.sss, wallets.sss and the Presets folder. Two-player tests use Game.Pair, which starts the
 * joiner once the host prints a prompt, or StartLive with Send and WaitFor when the two must take
 * turns. Host and joiner are kept in step only by the wait lengths in their scripts, so a shorter
 * wait can take a screen before a change arrives.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs 14 to 21 through the example host: personal settings, the host's listing editor, catalog
    /// picker, presets (and issue 5: loading one reaches the store and the players), wallet groups,
    /// wallet adjustments, adding a lobby player and the host settings.
    /// </summary>
    public class HostToolTests
    {
        /// <summary>
        /// Opens the shop with its key chord after a half-second wait, then gives the menu time to
        /// draw before the next command.
        /// </summary>
        private static readonly string[] Open = { "wait 0.5", "key LeftAlt+B", "wait 0.2" };

        /// <summary>
        /// A listing prints its name on one line and its price on the next, for example Backpack
        /// followed by 44 coins, so the price is the line right after the name.
        /// </summary>
        private static string PriceOf(List<string> screen, string name)
        {
            int i = screen.IndexOf(name);
            Assert.True(i >= 0, name + " not listed in:\n" + string.Join("\n", screen));
            return screen[i + 1];
        }

        /// <summary>
        /// The preset folder inside one run's game folder, where the plug-in keeps name.sss files.
        /// </summary>
        private static string Presets(Game g, string file)
        {
            return Path.Combine(g.Dir, "BepInEx", "plugins", "Summit_Supply_Shop", "Presets", file);
        }

        /// <summary>
        /// Four screens: the settings page, the same page after three toggles, the pause menu once
        /// Escape has closed the shop, and the view after a luggage coin find.
        /// </summary>
        [Fact]
        public void PersonalSettingsFlipConfigAndLabels()
        {
            using Game g = Game.Start("--phone", Game.Script("wait 0.5", "pause", "wait 0.1", "unpause", Open, "click Settings", "wait 0.1", "screen",
                "click Pause button:", "click Coin popups:", "click Always landscape", "wait 0.1", "screen",
                "key Escape", "wait 0.1", "pause", "wait 0.1", "screen", "unpause", "luggage", "wait 0.3", "screen", "quit")).Finish();
            // With --phone the landscape option starts on.
            Assert.Contains("[Always landscape (app): on]", g.Screen(1));
            var after = g.Screen(2);
            Assert.Contains("[Pause button: off]", after);
            Assert.Contains("[Coin popups: off]", after);
            Assert.Contains("[Always landscape (app): off]", after);
            string cfg = g.File("BepInEx", "config", "telvedex.Summit_Supply_Shop.cfg");
            Assert.Contains("ShowPauseMenuButton = False", cfg);
            Assert.Contains("ShowCoinPopups = False", cfg);
            Assert.Contains("AlwaysOpenLandscape = False", cfg);
            // The pause menu loses the shop button it showed before, and found coins show no pop-up.
            Assert.Equal(new[] { "PAUSED", "[Resume]", "[Settings]", "[Quit]" }, g.Screen(3));
            Assert.DoesNotContain(g.Screen(4), l => l.Contains("COINS FOUND"));
            // Without the phone the landscape row is not shown.
            using Game plain = Game.Play(Game.Script(Open, "click Settings", "wait 0.1", "screen", "quit"));
            // This run has no --phone argument.
            Assert.DoesNotContain(plain.Screen(), l => l.StartsWith("[Always landscape"));
        }

        [Fact]
        public void HostEditsPriceAndRemovesItemForEveryone()
        {
            // The host edits at about four seconds in, and Joey opens his shop at six, after the
            // changes have had time to reach him. Cancel drops the typed 99, so Compass keeps 8.
            var (host, joey) = Game.Pair(
                Game.Script("wait 4", "key LeftAlt+B", "wait 0.2", "click Edit", "click 30 coins", "type 30 44", "click OK",
                    "click 8 coins", "type 8 99", "click Cancel", "click X 2", "click Done", "wait 0.2", "screen", "wait 3", "quit"),
                Game.Script("wait 6", "key LeftAlt+B", "wait 0.2", "screen", "quit"));
            using (host)
            using (joey)
            {
                foreach (var screen in new[] { host.Screen(), joey.Screen() })
                {
                    Assert.Equal("44 coins", PriceOf(screen, "Backpack"));
                    Assert.Equal("8 coins", PriceOf(screen, "Compass"));
                    Assert.DoesNotContain("Bandages", screen);
                    // Ten buttons, one fewer than the eleven of the full store counted in the
                    // preset test.
                    Assert.Equal(10, screen.Count(l => l == "[Add to cart]"));
                }
                // Only the host's file is checked. A removed listing stays as a SKIP line for its
                // id, not an ITEM line.
                string shop = host.File("BepInEx", "SummitSupplyShop", "shop.sss");
                Assert.Contains("ITEM 11|44|Backpack\n", shop);
                Assert.Contains("SKIP 2\n", shop);
                Assert.DoesNotContain("ITEM 2|", shop);
            }
        }

        /// <summary>
        /// The script prices Backpack at 44 and removes three listings. It opens the picker, leaves
        /// it, then reopens it and searches for back. Finally it picks Backpack and closes the
        /// editor.
        /// </summary>
        [Fact]
        public void HostAddsCatalogItemBackAtItsDefaultPrice()
        {
            using Game g = Game.Play(Game.Script(Open, "click Edit", "click 30 coins", "type 30 44", "click OK",
                "click X 1", "click X 5", "click X 5", "click Add item", "wait 0.1", "screen",
                "click Back to store", "wait 0.1", "screen", "click Add item", "type Search catalog... back", "wait 0.3", "screen",
                "click Backpack", "wait 0.1", "click Done", "wait 0.1", "screen", "quit"));
            // Removed items come back in the picker; the two "Lantern" items by their prefab names.
            Assert.Equal(new[] { "[Backpack]", "[Lantern (Lantern)]", "[Lantern (Lantern_Faerie)]" },
                g.Screen(1).Where(l => l.StartsWith("[Backpack") || l.StartsWith("[Lantern")));
            Assert.Contains("[Add item]", g.Screen(2));
            // Back to store leaves the picker without adding anything, so Backpack is still
            // missing.
            Assert.DoesNotContain("Backpack", g.Screen(2));
            var filtered = g.Screen(3);
            Assert.Contains("[Backpack]", filtered);
            Assert.DoesNotContain("[Lantern (Lantern)]", filtered);
            // Added back at its default price, not the price it had before its removal.
            Assert.Equal("30 coins", PriceOf(g.Screen(4), "Backpack"));
            Assert.DoesNotContain("Lantern", g.Screen(4));
            string shop = g.File("BepInEx", "SummitSupplyShop", "shop.sss");
            // Adding the item back replaces its SKIP line with a fresh ITEM line.
            Assert.Contains("ITEM 11|30|Backpack\n", shop);
            Assert.DoesNotContain("SKIP 11", shop);
        }

        /// <summary>
        /// The script saves with no name, then as mine, and opens the load picker. It tries to
        /// delete Default, written in another case, then deletes mine and opens the picker again.
        /// </summary>
        [Fact]
        public void HostSavesListsAndDeletesPresetsButNotTheDefault()
        {
            using Game g = Game.Play(Game.Script(Open, "click Settings", "wait 0.1", "type Preset name", "click Save", "wait 0.1", "screen",
                "type Preset name mine", "click Save", "click Load", "wait 0.1", "screen", "click Load",
                "type Preset name Default", "click Delete", "wait 0.1", "screen",
                "type Preset name mine", "click Delete", "click Load", "wait 0.1", "screen", "quit"));
            Assert.Contains("Type a name for this preset first.", g.Screen(1));
            // This is checked on the whole output because the confirmation is a log line, which
            // Screen leaves out.
            Assert.Contains("Saved shop preset mine to " + Presets(g, "mine.sss"), g.Output);
            var picker = g.Screen(2);
            Assert.Contains("Saved preset \"mine\".", picker);
            // The two names come right after the picker's prompt line, default first.
            Assert.Equal(new[] { "[default]", "[mine]" }, picker.SkipWhile(l => l != "Tap a preset to load it.").Skip(1).Take(2));
            Assert.Contains("The default preset is updated automatically when you close the menu.", g.Screen(3));
            Assert.True(File.Exists(Presets(g, "default.sss")));
            var deleted = g.Screen(4);
            Assert.Contains("Deleted preset.", deleted);
            Assert.DoesNotContain("[mine]", deleted);
            Assert.Contains("[default]", deleted);
            Assert.False(File.Exists(Presets(g, "mine.sss")));
        }

        /// <summary>Issue 5: a loaded preset reaches the host's store and the joined player's; a missing one changes nothing.</summary>
        [Fact]
        public void LoadingPresetUpdatesStoreAndPlayersAndMissingOneChangesNothing()
        {
            // The callback sets this, so the test fails if the file deletion never ran.
            bool removed = false;
            // The host removes two listings, saves that smaller store as few and as gone, and adds
            // Backpack and Bandages back. After a wait that lets the full store reach Joey, it
            // opens the load picker and clicks gone. Host screen one shows the error, screen two
            // the unchanged store, and screen three the store after few loads. Joey's first screen
            // falls in between and his second comes after few has loaded.
            var (host, joey) = Game.Pair(
                Game.Script("wait 0.5", "key LeftAlt+B", "wait 0.2", "click Edit", "click X 2", "click X 1",
                    "click Settings", "type Preset name few", "click Save", "type Preset name gone", "click Save",
                    "click Store", "click Add item", "click Backpack", "click Add item", "click Bandages", "click Done", "wait 3.5",
                    "click Settings", "click Load", "wait 1.2", "click gone", "wait 0.1", "screen", "click Store", "wait 0.1", "screen",
                    "wait 2", "click Settings", "click Load", "click few", "click Store", "wait 0.1", "screen", "wait 4", "quit"),
                Game.Script("wait 5.6", "key LeftAlt+B", "wait 0.2", "screen", "wait 4", "screen", "quit"),
                h =>
                {
                    // The picker lists "gone" (the joiner is synced by then, so nothing redraws it);
                    // its file goes before the host picks it.
                    for (int i = 0; i < 400 && !h.Output.Contains("> wait 1.2"); i++) Thread.Sleep(25);
                    // The loop above polls every 25 ms, for up to ten seconds, for the echo of the
                    // host's wait 1.2. During that pause the picker is already open, so the file
                    // goes while gone is still listed.
                    File.Delete(Presets(h, "gone.sss"));
                    removed = true;
                });
            using (host)
            using (joey)
            {
                Assert.True(removed);
                Assert.Contains("No preset named \"gone\".", host.Screen(1));
                string[] all = { "Backpack", "Bandages", "Compass", "Rope", "Torch" };
                foreach (var screen in new[] { host.Screen(2), joey.Screen(1) })
                {
                    Assert.All(all, n => Assert.Contains(n, screen));
                    // Eleven buttons: the full store.
                    Assert.Equal(11, screen.Count(l => l == "[Add to cart]"));
                }
                foreach (var screen in new[] { host.Screen(3), joey.Screen(2) })
                {
                    Assert.DoesNotContain("Backpack", screen);
                    Assert.DoesNotContain("Bandages", screen);
                    // Nine: the two listings that few lacks are gone for both players.
                    Assert.Equal(9, screen.Count(l => l == "[Add to cart]"));
                }
                Assert.Contains("Loaded preset \"few\".", host.Screen(3));
            }
        }

        /// <summary>
        /// The script confirms an empty name, then names the group Team A. It reopens the tools to
        /// create Team B, clicks Team A to make it active, then removes the second group.
        /// </summary>
        [Fact]
        public void HostCreatesActivatesAndDeletesWalletGroups()
        {
            using Game g = Game.Play(Game.Script(Open, "click Wallet", "click Groups & wallets", "click Create group", "wait 0.1",
                "click Confirm", "wait 0.1", "screen", "type Group name Team A", "click Confirm", "click Done", "wait 0.1", "screen",
                "click Groups & wallets", "click Create group", "type Group name Team B", "click Confirm", "wait 0.1", "screen",
                "click Team A", "wait 0.1", "screen", "click X 2", "wait 0.5", "screen", "quit"));
            Assert.Contains("Enter a group name.", g.Screen(1));
            Assert.Contains("Name this group", g.Screen(1));
            // The new group is active and holds no wallet yet, so the host has none.
            Assert.Contains("[Player no wallet (you)]", g.Screen(2));
            var two = g.Screen(3);
            Assert.Contains("[Team A]", two);
            // The dot marks the active group, and a group just created becomes active.
            Assert.Contains("[● Team B]", two);
            Assert.DoesNotContain("Name this group", two);
            var activated = g.Screen(4);
            Assert.Contains("[● Team A]", activated);
            Assert.Contains("[Team B]", activated);
            var left = g.Screen(5);
            Assert.Contains("[● Team A]", left);
            Assert.DoesNotContain(left, l => l.Contains("Team B"));
            string wallets = g.File("BepInEx", "SummitSupplyShop", "wallets.sss");
            // Single also proves that only one GROUP line is saved, the remaining Team A; the id
            // is the text between GROUP and the first pipe.
            string id = wallets.Split('\n').Single(l => l.StartsWith("GROUP ")).Substring(6).Split('|')[0];
            Assert.Contains("GROUP " + id + "|Team A", wallets);
            Assert.Contains("ACTIVE " + id, wallets);
            Assert.DoesNotContain("Team B", wallets);
        }

        /// <summary>
        /// The script clicks plus twice and minus once, then uses Give all with 25 typed into the
        /// amount field that showed 10. From the fresh wallet's 0 the balance goes 10, 20, 10, 35.
        /// </summary>
        [Fact]
        public void HostAdjustsWalletsWithLedgerAndToasts()
        {
            using Game g = Game.Play(Game.Script(Open, "click Wallet", "click Groups & wallets", "click +", "click +", "click –",
                "type 10 25", "click Give all", "wait 0.2", "screen", "click Done", "wait 0.1", "screen",
                "click Groups & wallets", "click X", "wait 0.2", "screen", "quit"));
            var tools = g.Screen(1);
            // The balance is the line right after the host's name row.
            Assert.Equal("35", tools[tools.IndexOf("Player  (you)") + 1]);
            Assert.Contains("+25 COINS FROM THE HOST", tools);
            Assert.Contains("-10 COINS FROM THE HOST", tools);
            var wallet = g.Screen(2);
            Assert.Contains("[Player 35 coins (you)]", wallet);
            // The ledger lists the newest entry first, so Give all heads it and the two plus
            // clicks end it.
            Assert.Equal(new[] { "Host added 25 coins", "Host removed 10 coins", "Host added 10 coins", "Host added 10 coins" },
                wallet.SkipWhile(l => l != "Purchases").Skip(1).Take(4));
            // X deletes the wallet; auto wallets give the host a fresh one at StartingCoins.
            var fresh = g.Screen(3);
            Assert.Equal("0", fresh[fresh.IndexOf("Player  (you)") + 1]);
        }

        /// <summary>Issue 10: after the host deletes a joined player's wallet or switches group, the player's lists follow.</summary>
        [Fact]
        public void JoinedPlayerListsFollowHisWalletAfterDeleteAndGroupSwitch()
        {
            // Live processes let each step wait for the other's. WaitFor counts echoes, so the
            // second and third waits look for the second and third echo of the same command.
            int port = Game.FreePort();
            using Game host = Game.StartLive("--host " + port + " --name Hosty").Running();
            using Game joey = Game.StartLive("--join " + port + " --name Joey").Running();
            // Give all at its default amount of 10 coins, which Joey's first screen then shows in
            // his list.
            host.Send("wait 2.5", "key LeftAlt+B", "wait 0.2", "click Wallet", "click Groups & wallets", "click Give all", "wait 1");
            host.WaitFor("> wait 1");
            joey.Send("key LeftAlt+B", "wait 0.2", "click Wallet", "wait 0.2", "screen");
            joey.WaitFor("> screen");
            // The new saved group becomes active and holds no wallet, so Joey's next screen shows
            // none.
            host.Send("click Create group", "type Group name Team A", "click Confirm", "wait 1");
            host.WaitFor("> wait 1", 2);
            joey.Send("wait 0.2", "screen");
            joey.WaitFor("> screen", 2);
            host.Send("click This session (resets)", "click X 3", "wait 1");
            host.WaitFor("> wait 1", 3);
            // End closes standard input, so each process quits after its last line and Finish can
            // wait for the exit.
            joey.End("wait 0.2", "screen");
            joey.Finish();
            host.End();
            host.Finish();
            Assert.Contains("Host added 10 coins", joey.Screen(1));
            // A saved group has no wallet for Joey, and his lists are emptied.
            var none = joey.Screen(2);
            Assert.Contains("[Joey no wallet (you)]", none);
            Assert.Contains("No purchases yet.", none);
            // Back in the session group, X on his wallet: auto wallets give him a fresh one, with no
            // lines of the deleted wallet.
            var fresh = joey.Screen(3);
            Assert.Contains("[Joey 0 coins (you)]", fresh);
            Assert.Contains("No purchases yet.", fresh);
        }

        [Fact]
        public void HostAddsLobbyPlayerToSavedGroup()
        {
            // The host makes Team A active at about 2.5 s. Joey opens his wallet at 4 s and sees
            // none. The host then adds him with the second Add to group button, and Joey's screen
            // three seconds later shows his new wallet.
            var (host, joey) = Game.Pair(
                Game.Script("wait 2.5", "key LeftAlt+B", "wait 0.2", "click Wallet", "click Groups & wallets", "click Create group",
                    "type Group name Team A", "click Confirm", "wait 3", "click Add to group 2", "wait 0.2", "screen", "wait 3", "quit"),
                Game.Script("wait 4", "key LeftAlt+B", "wait 0.2", "click Wallet", "wait 0.1", "screen", "wait 3", "screen", "quit"));
            using (host)
            using (joey)
            {
                Assert.Contains("[Joey no wallet (you)]", joey.Screen(1));
                Assert.Contains("[Joey 0 coins (you)]", joey.Screen(2));
                var tools = host.Screen();
                // LastIndexOf is used because Joey's name may appear higher on the page; the line
                // after his row gives his status.
                Assert.Equal("0 coins · In group", tools[tools.LastIndexOf("Joey") + 1]);
                // The host is not in the group, so his own row still offers Add to group.
                Assert.Equal("[Add to group]", tools[tools.IndexOf("Hosty") + 1]);
                string wallets = host.File("BepInEx", "SummitSupplyShop", "wallets.sss");
                string group = wallets.Split('\n').Single(l => l.StartsWith("GROUP ")).Substring(6).Split('|')[0];
                // A wallet line holds a 32-hex-digit wallet id, the group id, the player's key,
                // his name and his balance, split by pipes.
                Assert.Matches("WALLET [0-9a-f]{32}\\|" + group + "\\|id:user-Joey\\|Joey\\|0", wallets);
            }
        }

        /// <summary>
        /// The script turns auto wallets off and types 7 into the field that showed 2 and 3 into
        /// the one that showed 8. It then finds luggage twice and deletes the host's wallet.
        /// </summary>
        [Fact]
        public void HostSettingsDriveLuggageCoinsAndAutoWallets()
        {
            using Game g = Game.Play(Game.Script(Open, "click Settings", "click Auto wallets:", "type 2 7", "type 8 3", "wait 0.1", "screen",
                "luggage", "wait 0.2", "luggage", "wait 0.3", "click Wallet", "click Groups & wallets", "click X", "wait 0.3", "screen", "quit"));
            Assert.Contains("[Auto wallets: off]", g.Screen(1));
            string cfg = g.File("BepInEx", "config", "telvedex.Summit_Supply_Shop.cfg");
            // Max is kept at least Min.
            Assert.Contains("MinCoins = 7", cfg);
            Assert.Contains("MaxCoins = 7", cfg);
            Assert.Contains("AutoCreateWallets = False", cfg);
            var after = g.Screen(2);
            // Min and max are both 7, so each of the two finds gives exactly 7.
            Assert.Equal(2, after.Count(l => l == "+7 COINS FOUND"));
            // The deleted wallet is not made again without auto wallets.
            Assert.Contains("No wallets in this group yet.", after);
        }
    }
}
