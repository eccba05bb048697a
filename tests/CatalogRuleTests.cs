/*
 * Runs the plug-in's catalog rules directly in the test process: ShopCatalog reading and writing
 * the SSS1 listing format, ShopPresetStore naming and refusing presets, and ItemCatalog choosing
 * ids and names for items in the item database. Each test starts with an InProcess setup call and
 * then works on static state: the Changed event, the shared preset folder and the item database.
 * For that reason a test removes its handler and deletes its files in finally blocks. The assembly
 * attribute in Game.cs turns off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using Summit_Supply_Shop;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace Tests
{
    /// <summary>
    /// The rules under jobs 15 to 17, called in this process: the shop.sss / preset file format,
    /// preset names and refusals, and how catalog items get their shop ids and names.
    /// </summary>
    public class CatalogRuleTests
    {
        [Fact]
        public void ShopFileReadsBackListingsSkipsAndIgnoresBadLines()
        {
            InProcess.Files();
            string dir = Game.NewDir();
            string path = Path.Combine(dir, "in.sss");
            // Mapped to the assertion below: 4101 keeps its second pipe inside the name, and the
            // prices oops and -4 both end as 0. ITEM 0, the id-only ITEM 4104, ITEM x and ITEM
            // 70000 are dropped. SKIP 4105 is the only skip kept, while SKIP nope, the junk line
            // and the blank line are passed over.
            File.WriteAllText(path, "SSS1\nITEM 4101|7|Flare|Deluxe\nITEM 4102|oops|Compass\nITEM 4103|-4|Cheap\nITEM 0|5|Zero\n"
                + "ITEM 4104\nITEM x|3|Bad\nITEM 70000|1|Big\nSKIP 4105\nSKIP nope\njunk line\n\nITEM 4106|2\n");
            int changed = 0;
            // The handler is static state, so finally removes it to keep later tests from raising
            // this counter.
            Action count = () => changed++;
            ShopCatalog.Changed += count;
            try
            {
                Assert.True(ShopCatalog.ReadFromPath(path));
                // Reading a whole file raises Changed once, not once for each accepted line.
                Assert.Equal(1, changed);
                // Everything after the second '|' is the name; a bad price is 0, a negative one floored;
                // id 0, a missing price, a bad or too large id are left out; a missing name is looked up.
                Assert.Equal(new[] { (4101, 7, "Flare|Deluxe"), (4102, 0, "Compass"), (4103, 0, "Cheap"), (4106, 2, "Unknown item 4106") },
                    ShopCatalog.Items.Select(l => ((int)l.Id, l.Price, l.Name)));
                Assert.False(ShopCatalog.Contains(4105));

                // The sub folder does not exist yet, so WriteToPath has to create it.
                string outPath = Path.Combine(dir, "sub", "out.sss");
                ShopCatalog.WriteToPath(outPath);
                // A pipe inside a name is written as a slash, so reading the file can't split that
                // name into another field. Listings come first, then skips.
                Assert.Equal("SSS1\nITEM 4101|7|Flare/Deluxe\nITEM 4102|0|Compass\nITEM 4103|0|Cheap\nITEM 4106|2|Unknown item 4106\nSKIP 4105\n",
                    File.ReadAllText(outPath).Replace("\r\n", "\n"));
                Assert.True(ShopCatalog.ReadFromPath(outPath));
                Assert.Equal("Flare/Deluxe", ShopCatalog.Items[0].Name);
                Assert.Equal(4, ShopCatalog.Items.Count);

                // A missing file reads nothing and changes nothing; one with no usable line is false.
                Assert.False(ShopCatalog.ReadFromPath(Path.Combine(dir, "none.sss")));
                // Two raises come from the two successful reads; the missing file added none.
                Assert.Equal((4, 2), (ShopCatalog.Items.Count, changed));
                File.WriteAllText(path, "SSS1\njunk\nSKIP\n");
                Assert.False(ShopCatalog.ReadFromPath(path));
            }
            finally
            {
                ShopCatalog.Changed -= count;
            }
        }

        [Fact]
        public void PresetNamesAreSanitizedAndRefusalsGiveReasons()
        {
            InProcess.Files();
            // The ends are trimmed, and the slash and tab inside become underscores.
            Assert.Equal("a_b_c", ShopPresetStore.Sanitize("  a/b\tc  "));
            Assert.Equal(new string('x', 39), ShopPresetStore.Sanitize(new string('x', 39) + " yyyyy"));
            Assert.Equal(string.Empty, ShopPresetStore.Sanitize(" \t "));

            string err;
            Assert.False(ShopPresetStore.Save("   ", out err));
            Assert.Equal("Type a name for this preset first.", err);
            Assert.False(ShopPresetStore.Load("", out err));
            Assert.Equal("Pick a preset to load.", err);
            foreach (string name in new[] { "default", " DeFault ", "DEFAULT" })
            {
                Assert.False(ShopPresetStore.Delete(name, out err));
                Assert.Equal("The default preset is updated automatically when you close the menu.", err);
            }

            // Both files sit in the real preset folder, not a temp one, so finally deletes them;
            // File.Delete does not throw for a file that was never made.
            string file = Path.Combine(ShopPresetStore.FolderPath, "sss_rule.sss");
            string empty = Path.Combine(ShopPresetStore.FolderPath, "sss_rule_empty.sss");
            try
            {
                Assert.True(ShopPresetStore.Save(" sss/rule ", out err));
                Assert.True(File.Exists(file));
                Assert.Contains("sss_rule", ShopPresetStore.ListNames());
                // Delete sanitizes its argument too, so sss/rule finds sss_rule.
                Assert.True(ShopPresetStore.Delete("sss/rule", out err));
                Assert.False(File.Exists(file));
                Assert.False(ShopPresetStore.Delete("sss/rule", out err));
                Assert.Equal("No preset named \"sss_rule\".", err);
                Assert.False(ShopPresetStore.Load("sss_rule", out err));
                Assert.Equal("No preset named \"sss_rule\".", err);
                File.WriteAllText(empty, "SSS1\n");
                Assert.False(ShopPresetStore.Load("sss_rule_empty", out err));
                Assert.Equal("Preset \"sss_rule_empty\" is empty.", err);
            }
            finally
            {
                File.Delete(file);
                File.Delete(empty);
            }
        }

        /// <summary>
        /// The expected hash id for a prefab name is a 32-bit FNV-1a hash over the UTF-16 chars.
        /// The C# remainder by 15000 can be negative, so Math.Abs makes it non-negative. Adding
        /// 50000 puts the result in 50000..64999.
        /// </summary>
        private static int Fnv(string s)
        {
            // 2166136261, the FNV offset basis, does not fit in an int, so unchecked keeps its bit
            // pattern; the product with the FNV prime wraps the same way.
            int hash = unchecked((int)2166136261);
            foreach (char c in s) hash = unchecked((hash ^ c) * 16777619);
            return 50000 + Math.Abs(hash % 15000);
        }

        [Fact]
        public void CatalogIdsPreferGameIdThenNameHashThenCounterAndNamesAreReadable()
        {
            InProcess.World();
            ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
            Item Make(string prefab, ushort id, string key, string text)
            {
                var go = new GameObject(prefab);
                go.SetActive(false);
                Item item = go.AddComponent<Item>();
                item.itemID = id;
                item.UIData.itemName = key;
                if (text != null) LocalizedText.Strings[key] = text;
                db.Objects.Add(item);
                return item;
            }
            Item alpha = Make("SssCatAlpha", 41001, "SSSCAT_ALPHA", "Sss Alpha");
            Item beta = Make("SssCatBeta", 41001, "SSSCAT_BETA", "Sss Beta");
            // gamma has no game id, and its prefab name is the one beta already hashed, so its
            // first two choices are both taken.
            Item gamma = Make("SssCatBeta", 0, "SSSCAT_GAMMA", "Sss Gamma");
            Item lampA = Make("SssCatLampA", 41002, "SSSCAT_LAMP", "Sss Lamp");
            Item lampB = Make("SssCatLampB", 41003, "SSSCAT_LAMP2", "sss LAMP");
            Item trail = Make("SssCatTrail", 41004, "SssTrailMix", "NAME_SSSTRAILMIX");
            Item bag = Make("Sss_cookedMarshmallow-XLBag", 41005, null, null);

            Assert.True(ItemCatalog.TryRefresh());
            int count = ItemCatalog.Count;
            CatalogItem Of(Item i) => ItemCatalog.Items.Single(c => c.Prefab == i);

            // Game id when free; else the prefab-name hash in 50000..64999; else a counter from 60000.
            Assert.Equal(41001, Of(alpha).Id);
            // alpha keeps the shared game id 41001; beta has the same id, so it falls back to the
            // hash of its prefab name.
            Assert.Equal(Fnv("SssCatBeta"), Of(beta).Id);
            Assert.InRange((int)Of(beta).Id, 50000, 64999);
            Assert.True(Of(gamma).Id >= 60000 && Of(gamma).Id != Of(beta).Id, "counter id " + Of(gamma).Id);
            Assert.Equal("Sss Beta", ItemCatalog.GetName(Of(beta).Id));
            Assert.Equal("Unknown item 49999", ItemCatalog.GetName(49999));

            // Display names shared case-insensitively get the prefab name in the list.
            Assert.Equal(("Sss Lamp", "Sss Lamp (SssCatLampA)"), (Of(lampA).DisplayName, Of(lampA).ListName));
            // The lamp names differ only in case, yet both get their prefab names appended, while
            // alpha has no twin and keeps the bare name.
            Assert.Equal("sss LAMP (SssCatLampB)", Of(lampB).ListName);
            Assert.Equal("Sss Alpha", Of(alpha).ListName);
            // An untranslated key, or no item name, gives the prettified raw or prefab name.
            Assert.Equal("Sss Trail Mix", Of(trail).DisplayName);
            // Underscores and hyphens become spaces, and a capital after a lower-case letter
            // starts a new word, so XLBag, a run of capitals, stays whole.
            Assert.Equal("Sss cooked Marshmallow XLBag", Of(bag).DisplayName);

            // A second scan adds nothing and keeps the ids.
            ushort gammaId = Of(gamma).Id;
            Assert.True(ItemCatalog.TryRefresh());
            // gamma's counter id survives the rescan, so counter ids are not handed out again from
            // the start.
            Assert.Equal((count, gammaId), (ItemCatalog.Count, Of(gamma).Id));
        }
    }
}
