/*
 * Checks the wallet store, ledger, network layer, luggage payout and coin sound directly in the
 * test process, asserting on balances, ledger entries and status text. Each test starts by calling
 * InProcess.Files or InProcess.World. The two tests that create groups delete them in a finally
 * block. The luggage test hosts a room, applies the one Harmony patch class for the luggage RPC,
 * and drives a second peer through Pump until a condition holds. Engine.RunFor advances simulated
 * time, which lets the 0.6-second fallback be checked on both sides of its deadline.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Summit_Supply_Shop;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The wallet rules under jobs 8-13, called in this process: arithmetic, ledger, host refusals, luggage fallback, coin sound.</summary>
    public class WalletRuleTests
    {
        [Fact]
        public void WalletArithmeticRefusesFloorsAndCaps()
        {
            InProcess.Files();
            // The session group is made active before outside is created, so outside lands in it.
            // The final assertions only hold because CreateGroup then makes the new group active,
            // which puts a and b in that group.
            WalletStore.SetActiveGroup(WalletStore.SessionGroupId);
            Wallet outside = WalletStore.CreateWallet("rules-out", "Out", 4);
            WalletGroup group = WalletStore.CreateGroup("  ");
            try
            {
                Assert.Equal("Group", group.Name);
                // A blank display name falls back to "Player", and a negative opening balance of
                // -5 is floored to 0.
                Wallet a = WalletStore.CreateWallet("rules-a", " ", 10);
                Wallet b = WalletStore.CreateWallet("rules-b", "B", -5);
                Assert.Equal(("Player", 0), (a.DisplayName, b.Balance));
                int bal, fb, tb;

                // Going below zero still succeeds but clamps: 10 - 25 ends at 0, not -15.
                Assert.True(WalletStore.TryAdjust(a.Id, -25, out bal));
                Assert.Equal(0, bal);
                // 0 + int.MaxValue reaches the cap exactly. The next +1000 would overflow, so the
                // balance saturates at int.MaxValue and the call still returns true.
                Assert.True(WalletStore.TryAdjust(a.Id, int.MaxValue, out bal));
                Assert.True(WalletStore.TryAdjust(a.Id, 1000, out bal));
                Assert.Equal(int.MaxValue, bal);
                Assert.False(WalletStore.TryAdjust("no-such-wallet", 5, out bal));

                // int.MaxValue - (int.MaxValue - 10) leaves exactly 10, which is the balance the
                // spend checks below start from.
                Assert.True(WalletStore.TryAdjust(a.Id, -(int.MaxValue - 10), out bal));
                // A negative spend is refused. So is 11 against a balance of 10, and a failed
                // spend leaves the balance untouched.
                Assert.False(WalletStore.TrySpend(a.Id, -3, out bal));
                Assert.False(WalletStore.TrySpend(a.Id, 11, out bal));
                Assert.Equal(10, a.Balance);
                Assert.True(WalletStore.TrySpend(a.Id, 10, out bal));
                Assert.Equal(0, bal);

                // Setting Balance on the returned Wallet changes what the store works with,
                // because the store's calls and a.Balance show the same value throughout.
                a.Balance = 8;
                // Five refusals: a zero amount, a negative amount, a transfer to itself, 9 against
                // 8 available, and an unknown recipient.
                foreach (var (from, to, amount) in new[] { (a.Id, b.Id, 0), (a.Id, b.Id, -2), (a.Id, a.Id, 3), (a.Id, b.Id, 9), (a.Id, "no-such-wallet", 1) })
                    Assert.False(WalletStore.TryTransfer(from, to, amount, out fb, out tb));
                Assert.Equal((8, 0), (a.Balance, b.Balance));
                // 2147483645 + 8 would overflow. The transfer still succeeds: the sender pays all
                // 8 and the recipient saturates at int.MaxValue.
                b.Balance = int.MaxValue - 2;
                Assert.True(WalletStore.TryTransfer(a.Id, b.Id, 8, out fb, out tb));
                Assert.Equal((0, int.MaxValue), (fb, tb));

                // Only the active group's wallets; each floored at 0.
                b.Balance = 3;
                // The return value counts the group's wallets that were adjusted (a and b, so 2),
                // not coins. b goes 3 - 5 to 0 and a stays at 0.
                Assert.Equal(2, WalletStore.GiveAllInActiveGroup(-5));
                Assert.Equal((0, 0, 4), (a.Balance, b.Balance, outside.Balance));
                // A zero amount adjusts nothing and reports 0.
                Assert.Equal(0, WalletStore.GiveAllInActiveGroup(0));
            }
            finally
            {
                // outside belongs to the session group, not the created group, so it is deleted on
                // its own.
                WalletStore.DeleteGroup(group.Id);
                WalletStore.DeleteWallet(outside.Id);
            }
        }

        [Fact]
        public void LedgerDescribesKindsSplitsListsAndKeepsNewest40()
        {
            InProcess.Files();
            // Each row gives a kind, an amount, the expected Describe text, and whether the entry
            // counts as a money transfer or a purchase. Buy uses ItemName and omits the note. A
            // negative Host amount reads "removed" with its absolute value. An unknown kind such
            // as 42 falls back to "<amount> coins" plus the note.
            var cases = new (byte Kind, int Amount, string Text, bool Money, bool Purchase)[]
            {
                (LedgerEntry.Buy, 12, "Bought Rope for 12 coins", false, true),
                (LedgerEntry.Sent, 4, "Sent 4 coins to Bo — hi", true, false),
                (LedgerEntry.Received, 4, "Received 4 coins from Bo — hi", true, false),
                (LedgerEntry.AskSent, 3, "Requested 3 coins from Bo — hi", true, false),
                (LedgerEntry.AskReceived, 3, "Bo requested 3 coins — hi", true, false),
                (LedgerEntry.AskAccepted, 3, "Paid 3 coins to Bo (request) — hi", true, false),
                (LedgerEntry.AskDenied, 2, "Denied a 2 coin request (Bo) — hi", true, false),
                (LedgerEntry.Luggage, 5, "Found 5 coins in luggage", false, true),
                (LedgerEntry.Host, -50, "Host removed 50 coins", false, true),
                (LedgerEntry.Host, 7, "Host added 7 coins", false, true),
                (42, 1, "1 coins — hi", false, false),
            };
            foreach (var c in cases)
            {
                // Every entry gets the same other name, note and item, so only Kind and Amount
                // vary between rows.
                var e = new LedgerEntry { Kind = c.Kind, Amount = c.Amount, OtherName = "Bo", Note = "hi", ItemName = "Rope" };
                Assert.Equal((c.Text, c.Money, c.Purchase), (e.Describe(), e.IsMoneyTransfer(), e.IsPurchase()));
            }
            // With no other name and no note, the AskDenied text keeps its trailing space and
            // drops both the parenthesised name and the dash.
            Assert.Equal("Denied a 2 coin request ", new LedgerEntry { Kind = LedgerEntry.AskDenied, Amount = 2 }.Describe());

            // A fresh GUID id gives a ledger with no earlier entries, so the counts below are
            // exact.
            string id = "ledger-" + Guid.NewGuid().ToString("N");
            for (int i = 1; i <= 45; i++) WalletStore.Record(id, LedgerEntry.Luggage, i, null, null, null);
            var all = WalletStore.Recent(id, 100);
            // Of 45 entries only the newest 40 survive (amounts 6 to 45), and Recent returns them
            // oldest first.
            Assert.Equal(Enumerable.Range(6, 40), all.Select(e => e.Amount));
            Assert.Equal(new[] { 44, 45 }, WalletStore.Recent(id, 2).Select(e => e.Amount));
            // A count of 0 and an empty id both yield an empty list.
            Assert.Empty(WalletStore.Recent(id, 0));
            Assert.Empty(WalletStore.Recent("", 40));
        }

        [Fact]
        public void HostRefusesBadTransfersAndRequests()
        {
            InProcess.World();
            ShopNet.Ensure();
            WalletGroup group = WalletStore.CreateGroup("Refusals");
            try
            {
                Wallet me = WalletStore.CreateWallet("refuse-me", "Me", 10);
                Wallet other = WalletStore.CreateWallet("refuse-other", "Other", 0);
                // Actors 1 and 7 get wallets; actor 8 is left unbound for the wallet-missing case.
                WalletStore.BindActor(1, me.Id);
                WalletStore.BindActor(7, other.Id);

                // Zero, negative and self amounts never reach the host.
                ShopNet.SetStatus("");
                ShopNet.RequestTransfer(7, 0, "x");
                ShopNet.RequestTransfer(7, -3, "x");
                // Actor 1 is bound to me, so this is a send to oneself.
                ShopNet.RequestTransfer(1, 5, "x");
                ShopNet.RequestMoney(7, 0, "x");
                // None of these calls set a status, moved coins or wrote a ledger entry.
                Assert.Equal(("", 10, 0), (ShopNet.StatusText, me.Balance, other.Balance));
                Assert.Empty(WalletStore.Recent(me.Id, 40));

                ShopNet.RequestTransfer(8, 5, "x");
                Assert.Equal("Both players need wallets.", ShopNet.StatusText);
                // The status is cleared first, so the repeated message proves RequestMoney set it
                // itself.
                ShopNet.SetStatus("");
                ShopNet.RequestMoney(8, 5, "x");
                Assert.Equal("Both players need wallets.", ShopNet.StatusText);
                ShopNet.RequestTransfer(7, 11, "x");
                Assert.Equal(("Not enough coins.", 10), (ShopNet.StatusText, me.Balance));

                // The note is trimmed, '|' becomes '/', and the newline becomes a space, giving
                // "a/b c".
                ShopNet.RequestTransfer(7, 4, " a|b\nc ");
                Assert.Equal((6, 4), (me.Balance, other.Balance));
                // The sender's entry names the recipient "Player" rather than its wallet name
                // "Other", while the receiver's entry names the sender by wallet name "Me".
                Assert.Equal("Sent 4 coins to Player — a/b c", WalletStore.Recent(me.Id, 1)[0].Describe());
                Assert.Equal("Received 4 coins from Me — a/b c", WalletStore.Recent(other.Id, 1)[0].Describe());
                // Notes are cut to 80 characters.
                Assert.Equal(80, ShopNet.SanitizeNote(new string('n', 100)).Length);
            }
            finally
            {
                WalletStore.DeleteGroup(group.Id);
            }
        }

        [Fact]
        public void LuggageFallbackPaysNearestPlayerOnceWhenNoClaimArrives()
        {
            InProcess.World();
            // Disconnecting first means HostRoom opens a new room in which this process is actor 1
            // and Joey becomes actor 2.
            PhotonNetwork.Disconnect();
            int port = PhotonNetwork.HostRoom(0, "Me", "user-me");
            WalletStore.SetActiveGroup(WalletStore.SessionGroupId);
            LuggageCoins.ClearSceneState();
            ShopNet.Ensure();
            var harmony = new Harmony("tests.wallet.luggage");
            // Only the nested non-public Patch_OpenLuggageRPC class is applied, and it is removed
            // in finally by the same Harmony id.
            harmony.CreateClassProcessor(typeof(LuggageCoins).GetNestedType("Patch_OpenLuggageRPC", BindingFlags.NonPublic)).Patch();
            var joey = new RoomPeer();
            try
            {
                Assert.True(joey.Join(port, "Joey", "user-joey-" + Guid.NewGuid().ToString("N")));
                // Waits until both characters exist and the host has bound a wallet for Joey's
                // actor 2.
                Pump(joey, () => Character.AllCharacters.Count(c => c != null) == 2 && WalletStore.GetBound(2) != null);
                Wallet wallet = WalletStore.GetBound(2);
                Wallet mine = WalletStore.GetBound(1);
                int myBalance = mine.Balance;
                // The host's character is moved 50 units along x, leaving Joey's character as the
                // nearest candidate.
                Character.localCharacter.transform.position = new Vector3(50f, 0f, 0f);
                Luggage Box(int view) => UnityEngine.Object.FindObjectsOfType<Luggage>().Single(l => l.photonView.ViewID == view);
                // Counts the luggage entries in Joey's ledger; each payout adds one.
                int Found() => WalletStore.Recent(wallet.Id, 40).Count(e => e.Kind == LedgerEntry.Luggage);

                // Joey's game opens a luggage, but no claim comes: the host pays the nearest player after 0.6 s.
                joey.Rpc(10, "OpenLuggageRPC", RpcTarget.All);
                Pump(joey, () => Box(10).isOpen);
                // At 0.5 s the fallback has not fired. After another 0.2 s (0.7 s in total) it has
                // paid exactly once, 2 to 8 coins.
                Engine.RunFor(0.5f);
                Assert.Equal((0, 0), (Found(), wallet.Balance));
                Engine.RunFor(0.2f);
                Assert.Equal(1, Found());
                Assert.InRange(wallet.Balance, 2, 8);
                // Waits until Joey's peer receives an event whose payload holds 11 at index 2 and
                // 2 at index 5.
                Pump(joey, () => joey.Events.Any(e => e.CustomData is object[] d && d.Length > 5 && (byte)d[2] == 11 && (int)d[5] == 2));

                // The same luggage again, and a claim that arrives before the RPC: one payment each.
                joey.Rpc(10, "OpenLuggageRPC", RpcTarget.All);
                // The claim (code 12) for view 11 is sent before view 11's RPC.
                joey.RaiseEvent(ShopNet.EventCode, new object[] { ShopNet.Magic, ShopNet.Protocol, (byte)12, 11 }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
                joey.Rpc(11, "OpenLuggageRPC", RpcTarget.All);
                Pump(joey, () => Box(11).isOpen);
                Engine.RunFor(1f);
                // A total of two means reopening view 10 paid nothing, and view 11 paid once even
                // though both a claim and the fallback timer applied.
                Assert.Equal(2, Found());

                // Nobody within 6 units: nobody is paid.
                Character joeysCharacter = Character.AllCharacters.Single(c => c != null && c != Character.localCharacter);
                joeysCharacter.transform.position = new Vector3(1f, 0f, 7.5f);
                joey.Rpc(12, "OpenLuggageRPC", RpcTarget.All);
                Pump(joey, () => Box(12).isOpen);
                Engine.RunFor(1f);
                // The host's balance is also unchanged, so the fallback paid neither the far host
                // nor Joey.
                Assert.Equal((2, myBalance), (Found(), mine.Balance));
            }
            finally
            {
                joey.Close();
                harmony.UnpatchAll("tests.wallet.luggage");
                PhotonNetwork.Disconnect();
            }
        }

        [Fact]
        public void CoinGainPlaysClipAtSfxTimesMasterVolumeAndStacksThreePopups()
        {
            InProcess.World();
            CoinSfx.Initialize();
            ShopNet.Ensure();
            WalletStore.SetActiveGroup(WalletStore.SessionGroupId);
            // Reuses the wallet for "id:user-me" if it already exists in the active group,
            // otherwise creates it.
            WalletStore.BindActor(1, (WalletStore.FindInActiveGroup("id:user-me") ?? WalletStore.CreateWallet("id:user-me", "Me", 0)).Id);

            // Four payouts to actor 1 in a row.
            for (int i = 0; i < 4; i++) LuggageCoins.HostPay(1, 0);
            // There is a single AudioSource, and it plays once per payout.
            AudioSource source = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single();
            Assert.Equal(4, source.Played.Count);
            Assert.All(source.Played, p => Assert.Equal(0.4f, p.volume, 3));   // 0.8 x the example's master volume 0.5

            // Only active pop-ups are counted: four gains leave three visible.
            var toasts = Engine.RootObjects.SelectMany(r => r.GetComponentsInChildren<TMPro.TextMeshProUGUI>(false))
                .Where(t => t.text.EndsWith(" COINS FOUND")).ToList();
            Assert.Equal(3, toasts.Count);
        }

        /// <summary>
        /// Each loop services the host's network, then the peer, then one engine frame, and sleeps
        /// 5 ms. The assertion fails the test once 10 wall-clock seconds pass without the condition
        /// holding.
        /// </summary>
        private static void Pump(RoomPeer peer, Func<bool> until)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!until())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                PhotonNetwork.Service();
                peer.Service();
                Engine.RunFrame();
                Thread.Sleep(5);
            }
        }
    }
}
