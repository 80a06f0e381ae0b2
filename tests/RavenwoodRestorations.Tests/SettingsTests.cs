/*
 * Edits the plugin's config file on disk while the world runs to check that the file watcher
 * reloads values into the entries and into collectors already placed. It checks that an
 * out-of-range value is clamped, and that an unreadable or deleted file leaves the last good value
 * in place. Each test writes the file back to its original value before ending.
 */
using System;
using System.IO;
using BepInEx;
using Xunit;

namespace RavenwoodRestorations.Tests;

public class SettingsTests : WorldTest
{
    private static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, "Renberex.RavenwoodRestorations.cfg");

    private static void Edit(string from, string to) => File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace(from, to));

    [Fact]
    public void EditingTheFileWhileRunningReloadsTheValueIntoPlacedCollectors()
    {
        var collector = World.Place("RavenRationCollector", 40f).GetComponent<Collector.Collector>();
        Assert.Equal(10, collector.m_slotDefinitions[0].m_maxItems);

        // A full garbage collection before the edit checks that the placed collector still gets
        // updates afterward, so whatever links the setting to live collectors lasts through a
        // collection.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        Edit("Items Per Basket = 10", "Items Per Basket = 3");
        Assert.True(World.StepUntil(() => RavenwoodRestorationsPlugin.CollectorYield.Value == 3));
        // The slot's m_maxItems follows the reloaded "Items Per Basket" value, without placing the
        // collector again.
        Assert.Equal(3, collector.m_slotDefinitions[0].m_maxItems);

        Edit("Items Per Basket = 3", "Items Per Basket = 10");
        Assert.True(World.StepUntil(() => RavenwoodRestorationsPlugin.CollectorYield.Value == 10));
        UnityEngine.Object.Destroy(collector.gameObject);
    }

    [Fact]
    public void OutOfRangeValuesClampAndUnreadableOrMissingFilesChangeNothing()
    {
        string original = File.ReadAllText(ConfigFile);
        Edit("Items Per Basket = 10", "Items Per Basket = 500");
        // 500 is over the allowed range and is clamped to 50.
        Assert.True(World.StepUntil(() => RavenwoodRestorationsPlugin.CollectorYield.Value == 50));

        string log = World.Capture(output =>
        {
            // A line that is not a setting makes the whole reload fail with the logged messages.
            // The 7 on the line above is not applied either.
            File.WriteAllText(ConfigFile, original.Replace("Items Per Basket = 10", "Items Per Basket = 7\nthis line is no setting"));
            Assert.True(World.StepUntil(() => output.ToString().Contains("Please check your config entries for spelling and format!")));
        });
        Assert.Contains("There was an issue loading your Renberex.RavenwoodRestorations.cfg", log);
        Assert.Equal(50, RavenwoodRestorationsPlugin.CollectorYield.Value);

        File.Delete(ConfigFile);
        // Waits half a second with no condition, so the watcher has a chance to react to the
        // deleted file. The value must remain 50.
        World.StepUntil(() => false, 0.5f);
        Assert.Equal(50, RavenwoodRestorationsPlugin.CollectorYield.Value);

        File.WriteAllText(ConfigFile, original);
        Assert.True(World.StepUntil(() => RavenwoodRestorationsPlugin.CollectorYield.Value == 10));
    }
}
