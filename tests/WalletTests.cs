/*
 * Runs whole games from scripted input steps and checks the text lines that each "screen" step
 * captures. Screen(n) returns the n-th capture counting from 1, and Screen() is used where the
 * first capture is wanted. Game.Pair runs a host and a joining client side by side, and their
 * waits are staggered so the host's setup lands before the client acts. The shared step arrays are
 * spliced into scripts, and Found reads the amount from a "+N COINS FOUND" pop-up.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 8-13 through the example host: luggage coins, send, request and answer, history lists, coin pop-ups.</summary>
    public class WalletTests
    {
        /// <summary>
        /// Opens the menu with LeftAlt+B, then switches to the Wallet tab.
        /// </summary>
        private static readonly string[] OpenWallet = { "key LeftAlt+B", "wait 0.2", "click Wallet", "wait 0.1" };
        /// <summary>
        /// Give all with nothing typed grants 10 to each wallet, as the balances of 14 and 6 in the
        /// send test show.
        /// </summary>
        private static readonly string[] GiveAllTen = { "click Groups & wallets", "wait 0.1", "click Give all", "click Done" };

        private static int Found(string toast)
        {
            Match m = Regex.Match(toast, @"^\+(\d+) COINS FOUND$");
            Assert.True(m.Success, toast);
            return int.Parse(m.Groups[1].Value);
        }

        [Fact]
        public void LuggagePaysCoinsOncePerLuggage()
        {
            // The opener's claim pays at once; the host's fallback 0.6 s later must not pay again.
            using Game g = Game.Play(Game.Script("wait 0.5", "luggage", "wait 0.1", "screen", "wait 0.8", OpenWallet, "screen", "quit"));
            // Exactly one coin line appears, so the luggage paid a single time.
            int n = Found(Assert.Single(g.Screen(), l => l.Contains("COINS")));
            Assert.InRange(n, 2, 8);
            var wallet = g.Screen(2);
            Assert.Contains("[Player " + n + " coins (you)]", wallet);
            // The luggage find is the only purchase line, directly followed by Close, so the
            // fallback added no second entry.
            Assert.Equal("Found " + n + " coins in luggage", wallet[wallet.IndexOf("Purchases") + 1]);
            Assert.Equal("[Close]", wallet[wallet.IndexOf("Purchases") + 2]);
        }

        [Fact]
        public void SendCoinsWithAMessage()
        {
            var (host, joey) = Game.Pair(
                Game.Script("wait 2.5", OpenWallet, GiveAllTen, "wait 3.5", "screen", "quit"),
                Game.Script("wait 3.5", OpenWallet, "click Hosty", "type 0 4", "type Message thanks for the rope", "click Send", "wait 0.5", "screen", "wait 1", "quit"));
            using (host)
            using (joey)
            {
                var h = host.Screen();
                Assert.Contains("Joey sent you 4 coins: thanks for the rope", h);
                Assert.Contains("+4 COINS FROM JOEY", h);
                // 10 + 4 received = 14.
                Assert.Contains("[Hosty 14 coins (you)]", h);
                Assert.Contains("Received 4 coins from Joey — thanks for the rope", h);
                var j = joey.Screen();
                Assert.Contains("[Joey 6 coins (you)]", j);
                Assert.Contains("-4 COINS TO HOSTY", j);
                Assert.Contains("Sent 4 coins to Hosty — thanks for the rope", j);
            }
        }

        [Fact]
        public void RequestCoinsThenAcceptAndDeny()
        {
            // The host asks Joey for 4, then later for 2. Joey accepts the first request and
            // denies the second.
            var (host, joey) = Game.Pair(
                Game.Script("wait 2.5", OpenWallet, GiveAllTen, "click Joey", "type 0 4", "type Message lunch", "click Request", "wait 0.3", "screen",
                    "wait 3", "screen", "type 0 2", "click Request", "wait 2.5", "screen", "quit"),
                Game.Script("wait 3.5", OpenWallet, "screen", "click Accept", "wait 2.5", "click Deny", "wait 2", "quit"));
            using (host)
            using (joey)
            {
                // Job 10: the request is sent and offered with Accept / Deny.
                Assert.Contains("Request sent.", host.Screen(1));
                var offer = joey.Screen();
                Assert.Contains("Hosty requested 4 coins: lunch", offer);
                Assert.Contains("[Accept]", offer);
                Assert.Contains("[Deny]", offer);
                // Job 11: Accept moves the coins; Deny is recorded and the requester told.
                var accepted = host.Screen(2);
                Assert.Contains("Request accepted.", accepted);
                Assert.Contains("[Hosty 14 coins (you)]", accepted);
                Assert.Contains("[Joey 6 coins]", accepted);
                // After the deny, balances stay at 14 and the host's history records the denial
                // with Joey's name.
                var denied = host.Screen(3);
                Assert.Contains("Request denied.", denied);
                Assert.Contains("Denied a 2 coin request (Joey)", denied);
                Assert.Contains("[Hosty 14 coins (you)]", denied);
            }
        }

        [Fact]
        public void WalletAndStoreListPurchasesNewestFirst()
        {
            using Game g = Game.Play(Game.Script("wait 0.5", "luggage", OpenWallet, "click Groups & wallets", "wait 0.1", "type 0 20", "click Give all",
                "click Done", "click Store", "click Add to cart 10", "click Checkout", "wait 0.3", "click Purchases", "wait 0.1", "screen",
                "click Wallet", "wait 0.1", "screen", "quit"));
            // The luggage gives n, Give all adds 20 and the rope costs 12, so the balance is n +
            // 8.
            var store = g.Screen(1);
            int n = Found(store.First(l => l.EndsWith("FOUND")));
            var expected = new[] { "Bought Rope for 12 coins", "Host added 20 coins", "Found " + n + " coins in luggage", "[Close]" };
            // Purchases are listed newest first: the buy, then the grant, then the luggage find.
            Assert.Equal(expected, store.Skip(store.IndexOf("[Purchases]") + 1).Take(4));
            var wallet = g.Screen(2);
            Assert.Contains("[Player " + (n + 8) + " coins (you)]", wallet);
            // Purchases and grants never appear under send and request history.
            Assert.Equal("No send or request history yet.", wallet[wallet.IndexOf("Send & request") + 1]);
            Assert.Equal(expected, wallet.Skip(wallet.IndexOf("Purchases") + 1).Take(4));
        }

        [Fact]
        public void CoinPopupsStackUpToThreeAndCanBeTurnedOff()
        {
            using Game g = Game.Play("wait 0.5", "luggage", "luggage", "luggage", "luggage", "wait 0.1", "screen", "quit");
            // Four finds in a row still show only three pop-ups.
            Assert.Equal(3, g.Screen().Count(l => l.EndsWith(" COINS FOUND")));

            // With pop-ups turned off in the config, the find is still recorded in the wallet
            // history.
            string dir = Game.NewDirWithConfig("[Feedback]\nShowCoinPopups = false\n");
            using Game off = Game.StartIn(dir, "", Game.Script("wait 0.5", "luggage", "wait 0.1", OpenWallet, "screen", "quit")).Finish();
            Assert.DoesNotContain(off.Screen(), l => l.Contains("COINS FOUND"));
            Assert.Contains(off.Screen(), l => l.StartsWith("Found ") && l.EndsWith(" coins in luggage"));
        }

        [Fact]
        public void WalletsFileIsReadBackOnTheNextStart()
        {
            // A verbatim string, so the name holds literal backslashes and a '|'.
            string group = @"Crew|A\new\pay";
            using Game first = Game.Play(Game.Script("wait 0.5", OpenWallet, "click Groups & wallets", "wait 0.1", "click Create group",
                "type Group name " + group, "click Confirm", "wait 0.1", "click Add to group", "type 0 15", "click Give all", "luggage", "wait 0.2", "screen", "quit"));
            int n = Found(first.Screen().First(l => l.EndsWith("FOUND")));
            string file = first.File("BepInEx", "SummitSupplyShop", "wallets.sss");
            // In the saved file '|' is written as \p and each backslash is doubled.
            Assert.Contains(@"|Crew\pA\\new\\pay" + "\n", file);
            // Each wallet line holds its id, its name and a balance of 15 + n.
            Assert.Contains("|id:user-Player|Player|" + (15 + n) + "\n", file);

            using Game second = Game.StartIn(first.Dir, "", Game.Script("wait 0.5", OpenWallet, "screen", "click Groups & wallets", "wait 0.1", "screen", "quit")).Finish();
            var wallet = second.Screen(1);
            Assert.Contains("[Player " + (15 + n) + " coins (you)]", wallet);
            Assert.Equal(new[] { "Found " + n + " coins in luggage", "Host added 15 coins" }, wallet.Skip(wallet.IndexOf("Purchases") + 1).Take(2));
            // The second start shows the group under its original, unescaped name.
            Assert.Contains("[● " + group + "]", second.Screen(2));

            // A file that cannot be read at the start is not saved over.
            string path = Path.Combine(first.Dir, "BepInEx", "SummitSupplyShop", "wallets.sss");
            file = File.ReadAllText(path);
            // FileShare.None keeps the game from opening the file while the run is in progress.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                using Game locked = Game.StartIn(first.Dir, "", "wait 0.5", "luggage", "wait 0.6", "quit").Finish();
                Assert.Contains("Failed to load wallets", locked.Output);
            }
            // The locked run found luggage, but the file is unchanged, so its failed load was not
            // followed by a save.
            Assert.Equal(file, File.ReadAllText(path));
        }
    }
}
