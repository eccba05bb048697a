/*
 * Checks the shop's overlay, store, cart, checkout and single-item buys, both through scripted
 * games and through a RoomPeer that joins a hosted game as a bare room member and sends shop
 * events itself. Printed and Side cut the lines a test compares out of a game's output or screen.
 * DirWithShop writes shop.sss before a game starts, so the test decides the listings, including
 * ones whose sum exceeds int range and ids missing from the item database. The raw peer only
 * receives events while Pump services it, and each host script ends with a timed wait and quit,
 * which limits how long the peer has to finish its exchanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Photon.Realtime;
using Summit_Supply_Shop;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 3 to 7: the overlay, the store, the cart, checkout and the single-item buy.</summary>
    public class StoreTests
    {
        /// <summary>
        /// What the input command prints while the game has input and the cursor is locked.
        /// </summary>
        private const string Free = "can do input: yes, window blocking input: no, showing cursor: no, cursor: Locked hidden";
        /// <summary>
        /// What it prints while the shop window holds input and shows the cursor.
        /// </summary>
        private const string Blocked = "can do input: no, window blocking input: yes, showing cursor: yes, cursor: None visible";

        /// <summary>The host gives every wallet in the session group this many coins (Wallet, Groups &amp; wallets, Give all).</summary>
        private static string[] GiveAll(int amount)
        {
            // Typing into the field labelled 10 sets the amount first; Store switches back so the
            // test's next clicks land on the store.
            return new[] { "click Wallet", "click Groups & wallets", "type 10 " + amount, "click Give all", "click Store" };
        }

        /// <summary>Everything printed (logs too) between a command and the next one.</summary>
        private static List<string> Printed(Game g, string command)
        {
            // Lines after the echoed "> command" up to the next echoed command. If the command
            // never ran, SkipWhile passes every line and the list is empty.
            return g.Output.Split('\n').SkipWhile(l => l != "> " + command).Skip(1).TakeWhile(l => !l.StartsWith("> ")).ToList();
        }

        /// <summary>The store's side column: from the Cart / Purchases tabs to the footer.</summary>
        private static List<string> Side(List<string> screen)
        {
            // Without a Cart tab, IndexOf gives -1 and Skip(-1) keeps the whole screen.
            return screen.Skip(screen.IndexOf("[Cart]")).ToList();
        }

        [Fact]
        public void OverlayBlocksInputFreesCursorAndRestoresAndSavesOnClose()
        {
            using Game g = Game.Play("wait 1", "input", "key LeftAlt+B", "wait 0.1", "input", "screen",
                "key Escape", "wait 0.1", "input", "screen",
                "pause", "click Summit Shop", "wait 0.1", "screen", "click Close", "wait 0.1", "screen", "quit");
            Assert.Equal(Free, g.After("input", 1).Single());
            Assert.Equal(Blocked, g.After("input", 2).Single());
            // The first line of an open shop is its title.
            Assert.Equal("Summit Supply Shop", g.Screen(1)[0]);
            // Esc closes: input and cursor back, and the host saves shop.sss (with the default
            // preset) and then the default preset again.
            Assert.Equal(2, Printed(g, "key Escape").Count(l => l.StartsWith("[Info   :Summit Supply Shop] Saved shop preset default to ")));
            Assert.Equal(Free, g.After("input", 3).Single());
            // After Esc the screen is empty: nothing is drawn.
            Assert.Empty(g.Screen(2));
            // The pause menu's "Summit Shop" opens it above the menu; the footer Close shuts it.
            Assert.Equal(new[] { "PAUSED", "[Resume]", "[Settings]", "[Quit]", "[Summit Shop]", "Summit Supply Shop" }, g.Screen(3).Take(6));
            // Screen 4 ends at the menu's own button, so Close removed every line of the shop.
            Assert.Equal(new[] { "PAUSED", "[Resume]", "[Settings]", "[Quit]", "[Summit Shop]" }, g.Screen(4));
            Assert.Equal(2, Printed(g, "click Close").Count(l => l.Contains("Saved shop preset default")));
        }

        [Fact]
        public void SearchFiltersCardsAndZoomKeepsCardSizeInConfig()
        {
            using Game g = Game.Play("wait 0.5", "key LeftAlt+B", "wait 0.1", "type Search items... LAN", "wait 0.1", "screen",
                "type LAN", "wait 0.1", "screen", "click –", "click –", "click –", "click +", "quit");
            // Only the cards after the zoom [+] button are compared: both Lanterns, then the Cart
            // tab, so no other card matched LAN.
            List<string> found = g.Screen(1);
            Assert.Equal(new[] { "Lantern", "10 coins", "[Add to cart]", "Lantern", "10 coins", "[Add to cart]", "[Cart]" },
                found.Skip(found.IndexOf("[+]") + 1).Take(7));
            // The field is now labelled LAN; typing with no text clears the search and all 11
            // cards come back.
            Assert.Equal(11, g.Screen(2).Count(l => l == "[Add to cart]"));
            // 2 - 3 stops at 0, + 1 gives 1.
            Assert.Contains("CardSize = 1", g.File("BepInEx", "config", "telvedex.Summit_Supply_Shop.cfg"));
        }

        [Fact]
        public void CartCountsTotalsAndAllowsCheckoutOnlyWithWalletAndCoins()
        {
            using Game g = Game.Play(new[] { "wait 0.5", "key LeftAlt+B", "wait 0.1" }.Concat(GiveAll(20)).Concat(new[] {
                "wait 0.1", "click Add to cart 10", "click Add to cart 11", "wait 0.1", "screen",
                "click + 2", "wait 0.1", "screen", "click – 3", "wait 0.1", "screen",
                "click Purchases", "wait 0.1", "screen", "click Cart",
                "click Settings", "click Auto wallets: on", "click Wallet", "click Groups & wallets", "click X", "click Store", "wait 0.1", "screen",
                "click Wallet", "click Groups & wallets", "click Add to group", "click Store", "wait 0.1", "screen",
                "click Clear", "wait 0.1", "screen", "quit" }).ToArray());
            // The tenth and eleventh Add to cart buttons put Rope and Torch in the cart: 12 + 6 =
            // 18, within the 20 given, so Checkout is enabled.
            Assert.Equal(new[] { "[Cart]", "[Purchases]", "Rope", "[–]", "1", "[+]", "12", "Torch", "[–]", "1", "[+]", "6",
                "20 coins", "Cart (2)", "Total: 18 coins", "[Checkout]", "[Clear]", "[Close]" }, Side(g.Screen(1)));
            // The first [+] on screen is the zoom button, so "+ 2" is Rope's line: 2 × 12 + 6 =
            // 30, which is 10 more than the 20 held.
            Assert.Equal(new[] { "[Cart]", "[Purchases]", "Rope", "[–]", "2", "[+]", "24", "Torch", "[–]", "1", "[+]", "6",
                "20 coins", "Cart (3)", "Total: 30  ·  need 10 more", "[Checkout] (disabled)", "[Clear]", "[Close]" }, Side(g.Screen(2)));
            // "– 3" skips the zoom and Rope buttons and takes Torch from 1 to 0, which removes its
            // line: 24, need 4 more.
            Assert.Equal(new[] { "[Cart]", "[Purchases]", "Rope", "[–]", "2", "[+]", "24",
                "20 coins", "Cart (2)", "Total: 24  ·  need 4 more", "[Checkout] (disabled)", "[Clear]", "[Close]" }, Side(g.Screen(3)));
            // The Purchases tab shows neither the cart lines nor the cart's Checkout button.
            Assert.DoesNotContain("Rope", Side(g.Screen(4)));
            Assert.DoesNotContain("[Checkout] (disabled)", Side(g.Screen(4)));
            // The host's wallet removed (auto wallets off), then a new empty one bound from the lobby.
            Assert.Equal(new[] { "Total: 24  ·  no wallet", "[Checkout] (disabled)" }, Side(g.Screen(5)).Skip(Side(g.Screen(5)).Count - 4).Take(2));
            // Skip(7) passes the two tabs and Rope's five lines, so the next line is the balance
            // of the newly bound wallet.
            Assert.Equal(new[] { "0 coins", "Cart (2)", "Total: 24  ·  need 24 more", "[Checkout] (disabled)" }, Side(g.Screen(6)).Skip(7).Take(4));
            Assert.Equal(new[] { "[Cart]", "[Purchases]", "Your cart is empty.", "0 coins", "Cart", "Total: 0 coins",
                "[Checkout] (disabled)", "[Clear]", "[Close]" }, Side(g.Screen(7)));

            // A total past int range does not wrap to an affordable one.
            using Game huge = Game.StartIn(DirWithShop(Huge), "", "wait 0.5", "key LeftAlt+B", "wait 0.1",
                "click Add to cart 1", "click Add to cart 2", "click Add to cart 3", "wait 0.1", "screen", "quit").Finish();
            // Two tabs and three lines of five make 17, then the balance and "Cart (3)", so index
            // 19 is the total, held at int.MaxValue with a 0-coin wallet.
            Assert.Equal(new[] { "Total: 2147483647  ·  need 2147483647 more", "[Checkout] (disabled)" }, Side(huge.Screen()).Skip(19).Take(2));
        }

        /// <summary>Rope, Bandages and Torch at 2147483647, 2147483647 and 2 coins: 2^32 together.</summary>
        private const string Huge = "ITEM 1|2147483647|Rope\nITEM 2|2147483647|Bandages\nITEM 3|2|Torch\n";

        /// <summary>A fresh game folder whose shop.sss lists these ITEM lines.</summary>
        private static string DirWithShop(string items)
        {
            string dir = Game.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "SummitSupplyShop"));
            // The file starts with the SSS1 header line and then the given ITEM lines; the game
            // reads it when it starts in this folder.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "SummitSupplyShop", "shop.sss"), "SSS1\n" + items);
            return dir;
        }

        [Fact]
        public void JoinedPlayersCheckoutFillsPocketsThenBagThenHandsAndRefundsTheUndelivered()
        {
            // The joiner starts only after the host has echoed its first wait.
            int port = Game.FreePort();
            // Ghost is listed but not in the game's item database, so it cannot be delivered.
            string dir = DirWithShop("ITEM 7|3|Marshmallow\nITEM 99|5|Ghost\n");
            using Game host = Game.StartIn(dir, "--host " + port + " --name Hosty",
                new[] { "wait 2", "key LeftAlt+B", "wait 0.1" }.Concat(GiveAll(40)).Concat(new[] { "wait 5", "quit" }).ToArray());
            host.WaitFor("> wait 2");
            using Game joey = Game.Start("--join " + port + " --name Joey", new[] { "wait 3", "key LeftAlt+B", "wait 0.2",
                "click Add to cart 1", "click Add to cart 2" }.Concat(Enumerable.Repeat("click + 2", 8))
                .Concat(new[] { "click Checkout", "wait 0.5", "screen", "inventory", "quit" }).ToArray());
            joey.Finish();
            host.Finish();
            List<string> screen = joey.Screen();
            // 9 × 3 = 27; Ghost's 5 is not part of the figure.
            Assert.Contains("-27 COINS FOR 9 ITEMS", screen);
            Assert.Contains("Purchase complete.", screen);
            // 40 - 9 x 3 (Ghost's 5 refunded); cart cleared.
            Assert.Equal(new[] { "[Cart]", "[Purchases]", "Your cart is empty.", "13 coins", "Cart", "Total: 0 coins",
                "[Checkout] (disabled)", "[Clear]", "[Close]" }, Side(screen));
            List<string> inventory = joey.After("inventory");
            // Eight Marshmallows go into three pockets and then four bag slots, with the carried
            // Backpack listed between them.
            Assert.Equal(new[] { "pocket 1: Marshmallow", "pocket 2: Marshmallow", "pocket 3: Marshmallow", "backpack: Backpack",
                "  bag 1: Marshmallow", "  bag 2: Marshmallow", "  bag 3: Marshmallow", "  bag 4: Marshmallow" }, inventory.Take(8));
            Assert.Equal("hands: Marshmallow", inventory[8]);
            // With hands full after the ninth, the last one lands on the ground.
            Assert.Equal("ground: Marshmallow", inventory[9]);
        }

        // ---- a raw room member (Photon stand-in RoomPeer) talking the shop's protocol to an example host

        private const byte Buy = 3, BuyResult = 4, Status = 9, Toast = 11, Checkout = 14;

        private static void Send(RoomPeer peer, params object[] message)
        {
            // Sent under the shop's event code to the master client only, that is, the host.
            peer.RaiseEvent(ShopNet.EventCode, new object[] { ShopNet.Magic, ShopNet.Protocol }.Concat(message).ToArray(),
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }

        /// <summary>The shop messages of one kind the peer got, as their fields after the kind.</summary>
        private static List<object[]> Got(RoomPeer peer, byte kind)
        {
            // Events with other codes are ignored. d[2] is the kind after Magic and Protocol, and
            // Skip(3) leaves only the fields.
            return peer.Events.Where(e => e.Code == ShopNet.EventCode).Select(e => (object[])e.CustomData)
                .Where(d => (byte)d[2] == kind).Select(d => d.Skip(3).ToArray()).ToList();
        }

        private static List<string> Statuses(RoomPeer peer)
        {
            return Got(peer, Status).Select(d => (string)d[0]).ToList();
        }

        private static void Pump(RoomPeer peer, Func<bool> until, double seconds = 10)
        {
            // Polls until the condition holds or time runs out, servicing the peer every 20 ms so
            // its events arrive; on timeout, the assertion shows the statuses received so far.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!until() && DateTime.UtcNow < end) { peer.Service(); Thread.Sleep(20); }
            Assert.True(until(), "statuses: " + string.Join(" | ", Statuses(peer)));
        }

        private static RoomPeer JoinRaw(Game host, int port)
        {
            // Joins only after the host has logged its catalog, so id 7 is already a listing when
            // buys arrive.
            host.WaitFor("Loaded 11 items for the shop.");
            var peer = new RoomPeer();
            Assert.True(peer.Join(port, "Raw", "user-raw"));
            return peer;
        }

        [Fact]
        public void BuyFromAPlayerIsPocketedThenBaggedThenHandedWithToastStatusAndResult()
        {
            int port = Game.FreePort();
            using Game host = Game.Start("--host " + port + " --name Hosty",
                new[] { "wait 1.5", "key LeftAlt+B", "wait 0.1" }.Concat(GiveAll(24)).Concat(new[] { "wait 4", "quit" }).ToArray());
            RoomPeer peer = JoinRaw(host, port);
            try
            {
                // The first toast carries the 24 coins from Give all; buying starts only once the
                // wallet holds them.
                Pump(peer, () => Got(peer, Toast).Any(t => (int)t[0] == 24));
                // Nine buys of item 7 at 3 coins each; 24 coins cover eight of them.
                for (int i = 0; i < 9; i++) Send(peer, Buy, 7);
                // Pocketed buys send no status, so the nine buys give 4 bag + 1 hands + 1 refusal
                // = 6.
                Pump(peer, () => Statuses(peer).Count == 6);
                // Three pockets say nothing; four bag slots; then the hands; the ninth finds no coins left.
                Assert.Equal(Enumerable.Repeat("Packed into your bag.", 4).Concat(new[] {
                    "Your hands were full, it dropped at your feet.", "Not enough coins." }), Statuses(peer));
                // Skip(1) passes the Give all toast; each of the eight paid buys sends its cost
                // and item name.
                Assert.Equal(Enumerable.Repeat("-3 for Marshmallow", 8), Got(peer, Toast).Skip(1).Select(t => t[0] + " " + t[1]));
                // The buyer's shop turns (true, id) into "Purchased Marshmallow.".
                Assert.Equal(Enumerable.Repeat("True 7", 8), Got(peer, BuyResult).Select(r => r[0] + " " + r[1]));
            }
            finally { peer.Close(); }
            // The host's script ends on its own timed quit once the peer has left.
            host.Finish();
        }

        [Fact]
        public void HostRefusesBuyAndCheckoutWithoutCoinsListingOrWallet()
        {
            // Marshmallow plus the three Huge lines: items 1, 2 and 3 cost 2^32 together.
            int port = Game.FreePort();
            using Game host = Game.StartIn(DirWithShop("ITEM 7|3|Marshmallow\n" + Huge), "--host " + port + " --name Hosty", "wait 1.5", "key LeftAlt+B", "wait 0.1", "click Settings",
                "click Auto wallets: on", "click Wallet", "click Groups & wallets", "click X 2", "wait 4", "quit");
            // Auto wallets is turned off first, so the host's "click X 2" later removes the
            // joiner's wallet and none is made again.
            RoomPeer peer = JoinRaw(host, port);
            try
            {
                // The joined player's automatic wallet holds 0 coins. A cart of 2^32 coins in all,
                // each line within int range, is refused without a word.
                Send(peer, Checkout, new[] { 1, 2, 3 }, new[] { 1, 1, 1 });
                // Marshmallow costs 3 while the wallet has 0, in a single buy and in a checkout.
                Send(peer, Buy, 7);
                Send(peer, Checkout, new[] { 7 }, new[] { 1 });
                // Id 99 is not listed, alone or beside a valid line.
                Send(peer, Buy, 99);
                Send(peer, Checkout, new[] { 7, 99 }, new[] { 1, 1 });
                // Five requests but only four statuses, because the 2^32 checkout gets no reply.
                Pump(peer, () => Statuses(peer).Count == 4);
                Assert.Equal(new[] { "Not enough coins.", "Not enough coins.", "That item is not in the shop.", "That item is not in the shop." },
                    Statuses(peer));
                // Once the host has removed the wallet (with auto wallets off).
                Pump(peer, () => { Send(peer, Buy, 7); Thread.Sleep(200); peer.Service(); return Statuses(peer).Last() == "No wallet."; });
                Send(peer, Checkout, new[] { 7 }, new[] { 1 });
                // A checkout without a wallet is refused with the same status.
                Pump(peer, () => Statuses(peer).Count(s => s == "No wallet.") == 2);
                // Every request in this test was refused, so no buy result was ever sent.
                Assert.Empty(Got(peer, BuyResult));
            }
            finally { peer.Close(); }
            // The peer has left; the host ends on its scripted quit.
            host.Finish();
        }
    }
}
