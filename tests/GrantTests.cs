using System.Linq;
using Summit_Supply_Shop;
using Xunit;

namespace Tests
{
    /// <summary>The rule under checkout and buy: where the host puts a bought item, and when it can't.</summary>
    public class GrantTests
    {
        [Fact]
        public void GrantFillsPocketsThenBackpackThenHandsThenGroundAndFailsWithoutItemOrPlayer()
        {
            InProcess.World();
            var results = Enumerable.Range(0, 9).Select(_ => ItemGrant.GiveToActor(1, 7)).ToList();
            Assert.Equal(new[] { GrantResult.Pocket, GrantResult.Pocket, GrantResult.Pocket, GrantResult.Backpack, GrantResult.Backpack,
                GrantResult.Backpack, GrantResult.Backpack, GrantResult.Dropped, GrantResult.Dropped }, results);
            Assert.Equal(new[] { "pocket 1: Marshmallow", "pocket 2: Marshmallow", "pocket 3: Marshmallow", "backpack: Backpack",
                "  bag 1: Marshmallow", "  bag 2: Marshmallow", "  bag 3: Marshmallow", "  bag 4: Marshmallow",
                "hands: Marshmallow", "ground: Marshmallow" }, Example.World.Inventory());

            // An id the item database lacks, and an actor with no player, deliver nothing.
            InProcess.World();
            Assert.Equal(GrantResult.Failed, ItemGrant.GiveToActor(1, 99));
            Assert.Equal(GrantResult.Failed, ItemGrant.GiveToActor(5, 7));
            Assert.Equal("pocket 1: empty", Example.World.Inventory().First());
        }
    }
}
