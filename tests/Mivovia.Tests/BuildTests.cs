/*
 * Checks that starting a world loads the plug-in once, with every config entry at its default and
 * written to the .cfg file, and that its prefabs are registered. It also checks that console lines
 * which cannot run are answered while the world carries on.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace Mivovia.Tests;

public class BuildTests : Play
{
    [Fact]
    public void StartingAWorldLoadsThePlugInOnce()
    {
        ConfigFile config = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
        string file = File.ReadAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"));
        // The plug-in is expected to bind exactly 42 config entries, and each one's serialized
        // "key = value" line must appear in the file.
        Assert.Equal(42, config.Keys.Count);
        foreach (ConfigDefinition key in config.Keys)
        {
            ConfigEntryBase entry = config[key];
            Assert.Equal(entry.DefaultValue, entry.BoxedValue);
            Assert.Contains($"{key.Key} = {entry.GetSerializedValue()}", file);
        }

        Assert.NotNull(ObjectDB.instance.GetItemPrefab(Prefabs.HornName));
        Assert.NotNull(ZNetScene.instance.GetPrefab(Prefabs.HelperName));
        Assert.NotNull(ZNetScene.instance.GetPrefab(Prefabs.GraveName));

        // The horn is taken by the plug-in's patch: the game would equip or eat it, the plug-in summons a helper.
        string seen = Run("give Mivovia_Horn 2", "use Mivovia_Horn", "state");
        Assert.Contains("message: " + Localization.instance.Localize("$mivovia_summoned"), seen);
        Assert.Single(MivoviaNpc.All);
        // Two horns were given and one was spent on the summon, so one stays in the inventory.
        Assert.Contains("inventory: " + Localization.instance.Localize(Prefabs.HornToken) + " x1", seen);
    }

    [Fact]
    public void AMistypedLineIsAnsweredAndTheWorldGoesOn()
    {
        string seen = Run("use", "set Helpers.Immortal true", "set Life.Chatter maybe", "give Mivovia_Horn", "use Mivovia_Horn");
        // Of the five lines, only the first three fail with a "cannot run" answer. The give and
        // use that follow still work, so exactly one helper exists.
        Assert.Equal(3, seen.Split('\n').Count(l => l.StartsWith("cannot run '")));
        Assert.Single(MivoviaNpc.All);
    }
}
