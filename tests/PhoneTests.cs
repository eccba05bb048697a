using Xunit;

namespace Tests
{
    /// <summary>Job 25: the shop as a PiPhone app, for a joined player with --phone.</summary>
    public class PhoneTests
    {
        [Fact]
        public void ShopRunsAsPhoneAppWithRotateBackAndNotices()
        {
            int port = Game.FreePort();
            using Game host = Game.StartLive("--host " + port + " --name Hosty").Running();
            using Game joey = Game.StartLive("--join " + port + " --name Joey --phone");
            joey.Send("wait 0.5", "key LeftAlt+B", "wait 0.3", "screen", "key LeftAlt+B", "phone install Summit Supply Shop", "wait 2");
            joey.WaitFor("> wait 2");
            host.Send("luggage", "key LeftAlt+B", "wait 0.3", "click Wallet", "click Groups & wallets", "click Give all", "click Done",
                "click Joey", "type 10 1", "click Send", "type 1 3", "type Message hi there", "click Send");
            host.WaitFor("> click Send", 2);
            joey.End("wait 0.5", "phone", "key LeftAlt+B", "wait 0.7", "phone", "screen", "click Add 8",
                "phone rotate", "wait 0.5", "phone", "screen", "click Cart 1", "click Checkout", "wait 0.5", "phone back", "phone back", "phone",
                "phone shade Summit Shop", "wait 0.7", "click Settings", "click Always landscape (app): on", "phone close",
                "phone open Summit Supply Shop", "screen", "wait 0.7", "phone",
                "phone rotate", "phone close", "phone open Summit Supply Shop", "wait 0.7", "phone rotate", "wait 0.5", "click Store", "screen",
                "key LeftAlt+B", "wait 0.1", "phone");
            joey.Finish();
            host.End();
            host.Finish();

            Assert.Contains("Registered Summit Supply Shop on Crispberry PiPhone 1.0.0.", joey.Output);
            // Not installed yet: Alt+B opens the overlay shop.
            Assert.Contains("[Close]", joey.Screen(1));
            // Gifts while installed are phone notices.
            var notices = joey.After("phone", 1);
            Assert.Contains("notice: Summit Supply Shop: Hosty sent you 1 coin - No Message", notices);
            Assert.Contains("notice: Summit Supply Shop: Hosty sent you 3 coins - hi there", notices);
            // Installed: Alt+B opens the store inside the phone, in landscape.
            Assert.Equal("phone: app zennolor.Summit_Supply_Shop 'Summit Supply Shop' landscape", joey.After("phone", 2)[0]);
            var wide = joey.Screen(2);
            Assert.DoesNotContain("[Close]", wide);
            Assert.Equal("[Add]", wide[wide.IndexOf("Marshmallow") + 2]);
            // Rotated: relaid in the tall frame, the cart kept; the purchase is a phone notice.
            Assert.Equal("phone: app zennolor.Summit_Supply_Shop 'Summit Supply Shop' portrait", joey.After("phone", 3)[0]);
            var tall = joey.Screen(3);
            Assert.Equal("[Add to cart]", tall[tall.IndexOf("Marshmallow") + 2]);
            Assert.Contains("[Cart 1]", tall);
            Assert.Contains("notice: Summit Supply Shop: 3 coins for your cart", joey.After("phone", 4));
            // Back closed the cart sheet, then went home.
            Assert.StartsWith("phone: home portrait: Summit Supply Shop", joey.After("phone", 4)[0]);
            // Always landscape turned off: the app opens in portrait; Alt+B closes the phone.
            Assert.EndsWith("portrait", joey.After("phone", 5)[0]);
            // The splash covers the first frames of an opening.
            Assert.Contains("<splash-bg-tall.jpg>", joey.Screen(4));
            Assert.Contains("<splash-logo.jpg>", joey.Screen(4));
            // Closed while a rotation was being relaid: rotating after the next open still relays it.
            var reopened = joey.Screen(5);
            Assert.Equal("[Add]", reopened[reopened.IndexOf("Marshmallow") + 2]);
            Assert.Equal("phone: phone hidden", joey.After("phone", 6)[0]);
            Assert.Contains("AlwaysOpenLandscape = False", joey.File("BepInEx", "config", "telvedex.Summit_Supply_Shop.cfg"));
        }
    }
}
