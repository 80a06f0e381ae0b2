/*
 * Runs placed ration collectors through a simulated world to check their baskets end to end.
 * Baskets fill with time and show item visuals, hand out drops on interaction, and keep their fill
 * in the shared ZDO so a second instance built from it stays in step. Config retuning, unknown
 * items, blocked time, wards and ZDO ownership are covered too. The tests reset any prefab flag,
 * setting or layout they change before returning, because later tests reuse the same prefab and
 * plugin entries.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RavenwoodRestorations.Tests;

public class CollectorTests : WorldTest
{
    /// <summary>
    /// One full fill in seconds: 333 minutes times 60, which is 19980 s. That matches the default
    /// "Fill Time (Minutes) = 333" that ServerSyncTests reads from the client file.
    /// </summary>
    private const float FillSeconds = 333f * 60f;

    private static Collector.Collector Place(float x) => World.Place("RavenRationCollector", x, 0f, 50f).GetComponent<Collector.Collector>();

    private static Collector.CollectorBasket[] Baskets(Collector.Collector c) => c.GetComponentsInChildren<Collector.CollectorBasket>();

    /// <summary>
    /// Counts live drops whose name is the item prefab name plus the "(Clone)" suffix that Unity
    /// gives to instantiated copies.
    /// </summary>
    private static int Drops(string item) => ItemDrop.s_instances.Count(d => d.name == item + "(Clone)");

    [Fact]
    public void BasketsFillOverTimeShowTheirStateAndHandOverTheirItems()
    {
        Collector.Collector collector = Place(60f);
        Collector.CollectorBasket[] baskets = Baskets(collector);
        // Basket names are the layout's marker names, not its item names: the third basket is
        // "Raspberries", while its hover text shows the item "Raspberry".
        Assert.Equal(new[] { "Mushroom", "MushroomYellow", "Raspberries", "Blueberries" }, baskets.Select(b => b.name));
        Assert.All(baskets, b => Assert.NotNull(b.GetComponent<BoxCollider>()));
        Assert.Equal(4, baskets.Select(b => (b.transform.localPosition.x, b.transform.localPosition.z)).Distinct().Count());

        // Half a fill plus ten seconds gives a fill just over 0.5. With the default 10 items that
        // shows "x 5", and with the default 30 visuals it builds 15 children.
        World.Step(FillSeconds / 2f);
        World.Step(10f);
        Assert.Equal("Ration Collector ( Raspberry x 5 )\n[<color=yellow><b>E</b></color>] Collect", baskets[2].GetHoverText());
        Transform slot = baskets[0].transform;
        Assert.Equal(15, slot.childCount);
        // The last visual sits higher than the first, so the visuals stack upward as the fill
        // grows.
        Assert.True(slot.GetChild(14).position.y > slot.GetChild(0).position.y);

        int before = Drops("Mushroom");
        // Builds a second collector from the same ZDO to show that fill and visuals come from
        // shared network state, not from per-instance fields.
        var copy = ZNetScene.instance.CreateObject(collector.GetComponent<ZNetView>().GetZDO()).GetComponent<Collector.Collector>();
        World.Step(2f, 2);
        Assert.Equal(15, Baskets(copy)[0].transform.childCount);
        Assert.True(baskets[0].Interact(World.Player, false, false));
        Assert.Equal(before + 5, Drops("Mushroom"));
        // The five newest drops must spawn within 1 unit of the basket they came from.
        Assert.All(ItemDrop.s_instances.Skip(ItemDrop.s_instances.Count - 5), d => Assert.True((d.transform.position - slot.position).magnitude < 1f));
        Assert.Equal(0f, collector.GetFill(0));
        Assert.Equal(0, slot.childCount);
        // Emptying through one instance also clears the copy's visuals, because the reset fill is
        // written to the ZDO.
        Assert.Equal(0, Baskets(copy)[0].transform.childCount);

        MessageHud.m_messages.Clear();
        // Interacting with an empty basket still returns true, but it drops nothing and only shows
        // "Filling...".
        Assert.True(baskets[0].Interact(World.Player, false, false));
        Assert.Equal(before + 5, Drops("Mushroom"));
        Assert.Equal(new[] { "Filling..." }, MessageHud.m_messages);
        Object.Destroy(copy.gameObject);
        Object.Destroy(collector.gameObject);
    }

    [Fact]
    public void ItemsFloorVisualsRoundRetuningRebuildsAndAnUnknownItemStaysEmpty()
    {
        Collector.Collector collector = Place(70f);
        Collector.CollectorBasket basket = Baskets(collector)[1];
        World.Step(2f, 2);
        // At fill 0.56 the item count is floored and the visual count is rounded. Items: 0.56 × 10
        // = 5.6 shows "x 5". Visuals: 0.56 × 30 = 16.8 gives 17.
        collector.SetFill(1, 0.56f * FillSeconds);
        World.Step(10f);
        Assert.StartsWith("Ration Collector ( MushroomYellow x 5 )", basket.GetHoverText());
        Assert.Equal(17, basket.transform.childCount);

        RavenwoodRestorationsPlugin.CollectorMaxVisuals.Value = 10;
        RavenwoodRestorationsPlugin.CollectorYield.Value = 4;
        // Changing the settings rebuilds the basket without any stepping. Visuals: 0.56 × 10 = 5.6
        // rounds to 6. Items: 0.56 × 4 = 2.24 floors to 2.
        Assert.Equal(6, basket.transform.childCount);
        Assert.StartsWith("Ration Collector ( MushroomYellow x 2 )", basket.GetHoverText());
        RavenwoodRestorationsPlugin.CollectorMaxVisuals.Value = 30;
        RavenwoodRestorationsPlugin.CollectorYield.Value = 10;
        Object.Destroy(collector.gameObject);

        // Swaps in a layout whose item has no prefab. A basket is still built, named from
        // MarkerName.
        Collector.Collector.RegisterLayout("RavenRationCollector", new() { new() { ItemName = "Truffle", MarkerName = "Mushroom" } });
        string log = World.Capture(_ =>
        {
            foreach (Collector.Collector unknown in new[] { Place(72f), Place(74f) })
            {
                World.Step(2f, 2);
                unknown.SetFill(0, FillSeconds);
                World.Step(10f);
                Assert.Equal(0, Baskets(unknown).Single().transform.childCount);
                Object.Destroy(unknown.gameObject);
            }
        });
        Collector.Collector.RegisterLayout("RavenRationCollector", new()
        {
            new() { ItemName = "Mushroom" }, new() { ItemName = "MushroomYellow" },
            new() { ItemName = "Raspberry", MarkerName = "Raspberries" }, new() { ItemName = "Blueberries" },
        });
        // Two collectors with the unknown item log the warning only once.
        Assert.Single(log.Split('\n'), l => l.Contains("no item prefab named 'Truffle' - basket stays empty"));
    }

    [Fact]
    public void BlockedTimeIsLostWardsDenyAccessAndOnlyTheOwnerFills()
    {
        var prefab = ZNetScene.instance.GetPrefab("RavenRationCollector").GetComponent<Collector.Collector>();
        // Advances time to just past the quarter-day point of a day cycle, which the next line
        // confirms is daylight.
        World.Step((EnvMan.DayLength * 1.25f - Time.time % EnvMan.DayLength) % EnvMan.DayLength + 1f);
        Assert.True(EnvMan.IsDaylight());
        // The flags are set on the prefab only around each Place call. The placed instance keeps
        // the value it was created with, and the prefab is reset straight away.
        prefab.m_onlyCollectAtNight = true;
        Collector.Collector nightly = Place(80f);
        prefab.m_onlyCollectAtNight = false;
        prefab.m_requireClearSky = true;
        Collector.Collector covered = Place(84f);
        // A half wall placed 3 units above the covered collector acts as a roof that blocks the
        // clear-sky check.
        GameObject roof = World.Place("wood_wall_half", 84f, 3f, 50f);
        prefab.m_requireClearSky = false;
        World.Step(1f, 2);

        World.Step(800f);
        Assert.Equal(0f, nightly.GetFill(0));
        Assert.Equal("Ration Collector ( Mushroom )\nBlocked", Baskets(nightly)[0].GetHoverText());
        World.Step(200f);
        Assert.False(EnvMan.IsDaylight());
        // Only the 200 night seconds count, not the 800 daylight seconds before them. Blocked time
        // is dropped, not saved up.
        Assert.Equal(200f, nightly.GetFill(0), 1);
        Assert.Equal(0f, covered.GetFill(0));
        Assert.EndsWith("Blocked", Baskets(covered)[0].GetHoverText());
        Object.Destroy(roof);
        World.Step(100f);
        Assert.Equal(100f, covered.GetFill(0), 1);

        nightly.SetFill(0, FillSeconds);
        GameObject ward = World.Place("guard_stone", 82f, 0f, 50f);
        // A ward owned by another player ID makes the basket show "No access". Interaction still
        // returns true but drops nothing.
        ward.GetComponent<PrivateArea>().m_ownerID = 99L;
        int drops = Drops("Mushroom");
        Assert.Equal("Ration Collector\nNo access", Baskets(nightly)[0].GetHoverText());
        Assert.True(Baskets(nightly)[0].Interact(World.Player, false, false));
        Assert.Equal(drops, Drops("Mushroom"));
        Object.Destroy(ward);

        ZDO zdo = covered.GetComponent<ZNetView>().GetZDO();
        // While another peer owns the ZDO, this instance adds no fill, so the value stays at 100.
        zdo.m_owner = 12345L;
        World.Step(100f);
        Assert.Equal(100f, covered.GetFill(0), 1);
        zdo.m_owner = ZNet.GetUID();
        Object.Destroy(covered.gameObject);
        World.Step(3000f);
        var loaded = ZNetScene.instance.CreateObject(zdo).GetComponent<Collector.Collector>();
        World.Step(2f, 2);
        // Time passed while the collector was unloaded is credited on reload: 100 + 3000 + the
        // step time is above 3100.
        Assert.True(loaded.GetFill(0) > 3100f);
        Object.Destroy(loaded.gameObject);
        Object.Destroy(nightly.gameObject);
    }
}
