/*
 * Starts live games as separate processes in one Photon room, one hosting on a free port and
 * others joining it. Each test drives them with command scripts and checks their printed Wallet
 * and Store screens, their logs and the files the host writes. Send adds commands to a live game,
 * End gives its last ones and Finish waits for it to end. The order of these calls sets who is
 * still in the room when each screen is taken. A joiner usually finishes before the host is ended,
 * so the joiner's screens see the host present; the host-migration test ends the host first on
 * purpose.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Photon.Realtime;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 22 to 24: wallets for the lobby, a player's sync with the host, and what the host saves.</summary>
    public class SessionTests
    {
        [Fact]
        public void LobbyPlayersGetWalletsWithStartingCoinsSentToAll()
        {
            // StartingCoins written in the .cfg before the plug-in binds it.
            string dir = Game.NewDirWithConfig("[Wallets]\nStartingCoins = 25\n");
            // A free port per test, so the room does not clash with another test's room.
            int port = Game.FreePort();
            using Game host = Game.StartLive("--host " + port + " --name Hosty", dir).Running();
            using Game joey = Game.StartLive("--join " + port + " --name Joey").Running();
            // Joey waits 2.5 s before opening the shop, which gives the host time to make his
            // wallet and send the balances before the Wallet screen is printed.
            joey.End("wait 2.5", "key LeftAlt+B", "wait 0.3", "click Wallet", "wait 0.2", "screen");
            host.Send("wait 0.5", "key LeftAlt+B", "wait 0.3", "click Wallet", "wait 0.2", "screen");
            joey.Finish();
            host.End();
            host.Finish();
            // The host's own wallet and the joiner's are made at StartingCoins and bound; the joiner
            // sees both from the host.
            Assert.Contains("[Hosty 25 coins (you)]", host.Screen());
            // The host sees the joiner's wallet too, at the same 25 coins, so the value from the
            // host's .cfg is used for every wallet it makes.
            Assert.Contains("[Joey 25 coins]", host.Screen());
            Assert.Contains("[Joey 25 coins (you)]", joey.Screen());
            Assert.Contains("[Hosty 25 coins]", joey.Screen());
        }

        [Fact]
        public void PlayerWhoBecomesHostMakesWalletsForTheLobby()
        {
            // Joey's own .cfg says 40 starting coins; Hosty's says nothing (0).
            string dir = Game.NewDirWithConfig("[Wallets]\nStartingCoins = 40\n");
            // Here only the joiner gets the config folder; the host starts in a fresh folder of
            // its own.
            int port = Game.FreePort();
            using Game host = Game.StartLive("--host " + port + " --name Hosty").Running();
            using Game joey = Game.StartLive("--join " + port + " --name Joey", dir).Running();
            // Only Hosty leaves. Joey's commands are sent afterwards, so his screen shows the room
            // after he took it over.
            host.End("wait 1");
            host.Finish();
            joey.End("wait 0.5", "key LeftAlt+B", "wait 0.3", "click Wallet", "wait 0.2", "screen");
            joey.Finish();
            // Hosty quit: the room lives on with Joey as its master, and his shop became the host's.
            var wallet = joey.Screen();
            Assert.Contains("[Groups & wallets]", wallet);
            // 40 can only come from Joey's own config, so the wallet was made by his shop acting
            // as host, not sent earlier by Hosty (who would have used 0).
            Assert.Contains("[Joey 40 coins (you)]", wallet);
        }

        [Fact]
        public async Task JoinedPlayerGetsHostListingsBalancesHistoryOrHearsHostHasNoShop()
        {
            // A room whose master never answers: the player says Hello every 2 s for 12 s, then gives up.
            var silent = new RoomPeer();
            // The peer hosts a room on the port it returns and sends no shop messages, so Lonely
            // waits for an answer that never comes.
            int silentPort = silent.Host(0, "Silent", "user-silent");
            using Game lonely = Game.Start("--join " + silentPort + " --name Lonely",
                "wait 0.5", "key LeftAlt+B", "wait 0.3", "screen", "wait 12", "screen", "quit");
            // Lonely's script runs in the background during the rest of the test; its end is
            // awaited only after the silent room has been serviced.
            Task finished = Task.Run(() => lonely.Finish());

            int port = Game.FreePort();
            using Game host = Game.StartLive("--host " + port + " --name Hosty");
            // Rope's price goes from 12 to 20 before Joey joins, so a 20 in Joey's store can only
            // come from listings the host sent.
            host.Send("wait 0.5", "key LeftAlt+B", "wait 0.3", "click Edit", "click 12 coins", "type 12 20", "click OK", "click Done", "wait 0.1");
            host.WaitFor("> wait 0.1");
            using Game joey = Game.StartLive("--join " + port + " --name Joey").Running();
            // No amount is typed, so Give all uses the field's 10 for every wallet, the host's and
            // Joey's alike, as the asserts below show.
            host.Send("wait 0.5", "click Wallet", "click Groups & wallets", "click Give all");
            host.WaitFor("> click Give all");
            joey.End("wait 2.5", "key LeftAlt+B", "wait 0.3", "screen", "click Wallet", "wait 0.2", "screen");
            joey.Finish();
            host.End();
            host.Finish();
            // Screen 1 is the store, taken before Wallet is clicked; screen 2 is the wallet view.
            var store = joey.Screen(1);
            Assert.Equal("20 coins", store[store.IndexOf("Rope") + 1]);
            var wallet = joey.Screen(2);
            Assert.Contains("[Joey 10 coins (you)]", wallet);
            Assert.Contains("[Hosty 10 coins]", wallet);
            // The history line shows that the host's ledger reached the joiner along with the
            // balances.
            Assert.Contains("Host added 10 coins", wallet);

            // The silent room only sees Lonely's events when it is serviced by hand, so it is
            // pumped every 20 ms until Lonely's process has ended.
            while (!finished.IsCompleted) { silent.Service(); Thread.Sleep(20); }
            await finished;
            silent.Close();
            Assert.Contains("Waiting for host shop...", lonely.Screen(1));
            Assert.Contains("Host does not have Summit Supply Shop.", lonely.Screen(2));
            // 12 s of Hellos at 2 s apart gives 6 intervals; depending on whether a Hello lands
            // both at the start and at the limit, 6 or 7 events arrive.
            Assert.InRange(silent.Events.Count, 6, 7);
        }

        [Fact]
        public void HostSavesWalletsShopAndDefaultPresetAndReadsThemBack()
        {
            using Game first = Game.StartLive(string.Empty);
            // Makes a group named Crew, puts the player's wallet in it, runs luggage, then raises
            // Rope from 12 to 20 and presses Done.
            first.Send("wait 0.5", "key LeftAlt+B", "wait 0.3", "click Wallet", "click Groups & wallets", "click Create group",
                "type Group name Crew", "click Confirm", "click Add to group", "luggage",
                "click Store", "click Edit", "click 12 coins", "type 12 20", "click OK", "click Done", "wait 1.6", "screen");
            first.WaitFor("> screen");
            // Saved before quit: the wallet change by the debounced save, the listings on Done.
            string data = Path.Combine(first.Dir, "BepInEx", "SummitSupplyShop");
            string wallets = File.ReadAllText(Path.Combine(data, "wallets.sss"));
            // A group's line in wallets.sss ends with its name.
            Assert.Contains("|Crew\n", wallets);
            Assert.Contains("|id:user-Player|Player|", wallets);
            Assert.Contains("LEDGER ", wallets);
            Assert.Contains("ITEM 1|20|Rope", File.ReadAllText(Path.Combine(data, "shop.sss")));
            // Done writes the listings both to the session file and to the default preset inside
            // the plug-in folder.
            Assert.Contains("ITEM 1|20|Rope", first.File("BepInEx", "plugins", "Summit_Supply_Shop", "Presets", "default.sss"));
            first.End("quit");
            first.Finish();
            // After a normal quit, no .tmp or .bak file is left anywhere under the game folder.
            Assert.Empty(Directory.GetFiles(first.Dir, "*.tmp", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(first.Dir, "*.bak", SearchOption.AllDirectories)));
            // The balance is read from the fifth |-separated field of the first WALLET line,
            // because the test does not fix how many coins luggage finds.
            string coins = wallets.Split('\n').First(l => l.StartsWith("WALLET ")).Split('|')[4];

            using Game second = Game.StartIn(first.Dir, string.Empty,
                "wait 0.5", "key LeftAlt+B", "wait 0.3", "screen", "click Wallet", "wait 0.2", "screen", "quit");
            second.Finish();
            // The second game starts in the same folder and takes its listings from the default
            // preset.
            Assert.Contains("Loaded last-used shop listings from the default preset.", second.Output);
            var store = second.Screen(1);
            Assert.Equal("20 coins", store[store.IndexOf("Rope") + 1]);
            Assert.Contains("[Player " + coins + " coins (you)]", second.Screen(2));
            // The luggage coins come back both as the balance and as the ledger's history line.
            Assert.Contains("Found " + coins + " coins in luggage", second.Screen(2));
        }
    }
}
