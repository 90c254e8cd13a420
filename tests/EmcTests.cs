// EMC values, learning and saves, as the program joins them: the table built from the config folder and
// the game's data, saves through the game and DSPModSave.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using crecheng.DSPModSave;
using HarmonyLib;
using TransmutationTable;
using Xunit;

[Collection("host")]
public class EmcTests : IDisposable
{
    static string ConfigFile(string name) => Path.Combine(Paths.ConfigPath, "TransmutationTable." + name + ".txt");
    static readonly string PriceFile = ConfigFile("prices");
    bool rebuilt;

    /// <summary>Builds the table again, as at the first start, from the price file and the data now loaded.</summary>
    void Rebuild()
    {
        rebuilt = true;
        Traverse.Create(typeof(EmcSystem)).Field("_built").SetValue(false);
        EmcSystem.EnsureBuilt();
    }

    /// <summary>Leaves the normal table behind: no price file, the vanilla data.</summary>
    public void Dispose()
    {
        if (!rebuilt) return;
        File.Delete(PriceFile);
        Host.Reload();
        Rebuild();
    }

    static string SavePath(string name)
    {
        Directory.CreateDirectory(Host.Dir);
        return Path.Combine(Host.Dir, name + ".dsv");
    }

    static string Save(string name)
    {
        string save = SavePath(name);
        GameSave.SaveCurrentGame(save);
        ModSave.Save(save);
        return save;
    }

    static void Load(string save)
    {
        GameSave.LoadCurrentGame(save);
        ModSave.Load(save);
    }

    /// <summary>Loads a save whose plug-in data is written by hand (an older version's format).</summary>
    static void LoadWritten(string name, Action<BinaryWriter> write)
    {
        string save = SavePath(name);
        GameSave.SaveCurrentGame(save);
        using (var w = new BinaryWriter(File.Create(save + "." + TransmutationTablePlugin.PluginGuid + ".moddsv")))
            write(w);
        Load(save);
    }

    /// <summary>Version, balance and an EMC table of one entry, the head of every version.</summary>
    static void Head(BinaryWriter w, int version, double balance)
    {
        w.Write(version);
        w.Write(balance);
        w.Write(1);
        w.Write(1001);
        w.Write(10.0);
    }

    static void WriteInts(BinaryWriter w, params int[] values)
    {
        foreach (int v in values) w.Write(v);
    }

    [Fact]
    public void BuiltInTableComesFromDefaultsAnchorsAndRecipesAndIsListed()
    {
        Host.Fresh();
        File.Delete(ConfigFile("items"));
        File.Delete(ConfigFile("recipes"));
        Rebuild();
        Assert.Equal(10, EmcSystem.EmcOf(1001));   // anchor
        Assert.Equal(150, EmcSystem.EmcOf(2207));  // anchored, so not raised to 100 over the empty one (100)
        Assert.Equal(10, EmcSystem.EmcOf(1120));   // default, though its recipe would give 15
        Assert.Equal(15, EmcSystem.EmcOf(1109));   // 3 coal (30) split over two outputs
        Assert.Equal(60, EmcSystem.EmcOf(1303));   // 2 glass (2 stone each) + 2 iron ingots
        Assert.Equal(3, EmcSystem.EmcOf(2001));    // one ingot for three belts, rounded
        Assert.Contains("1109\t高能石墨\t高能石墨\t15", File.ReadAllLines(ConfigFile("items")));
        Assert.Contains("6\t1006x3\t1109x1+1120x1", File.ReadAllLines(ConfigFile("recipes")));
    }

    [Fact]
    public void PriceFileValuesAreLockedAndBadLinesSkipped()
    {
        Host.Fresh();
        File.WriteAllLines(PriceFile, new[]
        {
            "# prices", "1001 25", "1120,7", "1109\t12", "1005 0.2", "1002 abc", "zz 5", "-4 9", "1003", "1004 33",
        });
        Rebuild();
        Assert.Equal(25, EmcSystem.EmcOf(1001));   // over the anchor
        Assert.Equal(25, EmcSystem.EmcOf(1101));   // recipes derive from it
        Assert.Equal(7, EmcSystem.EmcOf(1120));    // over the default
        Assert.Equal(12, EmcSystem.EmcOf(1109));   // its recipe would give 15
        Assert.Equal(1, EmcSystem.EmcOf(1005));    // 0.2, at least 1
        Assert.Equal(1, EmcSystem.EmcOf(1110));    // 2 stone = 0.4, at least 1
        Assert.Equal(10, EmcSystem.EmcOf(1002));   // bad lines skipped: anchors stay
        Assert.Equal(10, EmcSystem.EmcOf(1003));
        Assert.Equal(33, EmcSystem.EmcOf(1004));   // lines after bad ones still read
    }

    [Fact]
    public void FullAccumulatorIsAtLeast100OverTheEmptyOneWhenNotLocked()
    {
        Host.Fresh();
        Host.SetItems(LDB.items.dataArray.Where(p => p.ID != 2207));
        Rebuild();
        Assert.Equal(100, EmcSystem.EmcOf(2206));
        Assert.Equal(200, EmcSystem.EmcOf(2207));
    }

    [Fact]
    public void PackageItemsAreLearnedAtLoadOnlyFromSavesBeforeLearning()
    {
        Host.Fresh();
        GameMain.mainPlayer.package.AddItem(1303, 5, 0, out int _);
        string current = Save("learned-current");
        LoadWritten("learned-v8", w =>
        {
            Head(w, 8, 500);
            WriteInts(w, 0, 0, 0);   // outputs, station settings, building settings
        });
        Assert.Equal(500, EmcSystem.Balance);
        Assert.True(EmcSystem.IsLearned(1303));
        Assert.True(EmcSystem.IsLearned(1099));   // always learned
        Load(current);
        Assert.False(EmcSystem.IsLearned(1303));
    }

    [Fact]
    public void SaveAndLoadKeepBalanceOutputsSettingsAndLearned()
    {
        Host.Fresh();
        long table = Host.Key(1), box = Host.Key(2), station = Host.Key(3);
        EmcSystem.Balance = 1234.5;
        EmcSystem.SetOutput(table, 2, 1303);
        EmcSystem.SetBoxOutput(box, 1103);
        EmcSystem.StationCfg cfg = EmcSystem.GetStationCfg(station);
        (cfg.AutoBuy, cfg.AutoSupply, cfg.InfiniteDrones) = (false, true, false);
        cfg.Outputs.AddRange(new[] { 1101, 1206 });
        EmcSystem.BuildCfg build = EmcSystem.GetBuildCfg(table);
        (build.OutputSpeed, build.SprayLevel) = (90, 2);
        EmcSystem.Learn(1303);
        string save = Save("roundtrip");

        EmcSystem.Balance = 7;
        EmcSystem.SetOutput(box, 0, 1101);
        EmcSystem.GetBuildCfg(box).SprayLevel = 3;
        EmcSystem.GetStationCfg(box).Outputs.Add(1110);
        EmcSystem.Learn(1110);
        Load(save);

        Assert.Equal(1234.5, EmcSystem.Balance);
        Assert.Equal(1303, EmcSystem.GetOutput(table, 2));
        Assert.Equal(1103, EmcSystem.GetBoxOutput(box));
        Assert.Equal(0, EmcSystem.GetOutput(box, 0));
        cfg = EmcSystem.GetStationCfg(station);
        Assert.Equal((false, true, false), (cfg.AutoBuy, cfg.AutoSupply, cfg.InfiniteDrones));
        Assert.Equal(new[] { 1101, 1206 }, cfg.Outputs);
        Assert.Equal((90, 2), (EmcSystem.GetBuildCfg(table).OutputSpeed, EmcSystem.GetBuildCfg(table).SprayLevel));
        Assert.Equal(0, EmcSystem.GetBuildCfg(box).SprayLevel);
        Assert.Empty(EmcSystem.GetStationCfg(box).Outputs);
        Assert.True(EmcSystem.IsLearned(1303));
        Assert.False(EmcSystem.IsLearned(1110));
    }

    [Fact]
    public void StationWithEverySwitchOffKeepsItAcrossASave()
    {
        Host.Fresh();
        EmcSystem.StationCfg cfg = EmcSystem.GetStationCfg(Host.Key(3));
        (cfg.AutoBuy, cfg.AutoSupply, cfg.InfiniteDrones) = (false, false, false);
        Load(Save("switches-off"));
        cfg = EmcSystem.GetStationCfg(Host.Key(3));
        Assert.Equal((false, false, false), (cfg.AutoBuy, cfg.AutoSupply, cfg.InfiniteDrones));
    }

    [Fact]
    public void SavedValuesThatTheTableNoLongerGivesComeBackAtASessionsFirstLoad()
    {
        Host.Fresh();
        File.WriteAllText(PriceFile, "7777 55\n");
        Rebuild();
        string save = Save("values");
        File.Delete(PriceFile);
        Rebuild();
        Assert.False(EmcSystem.HasEmc(7777));
        // A new session: the table is built again as the save loads.
        Traverse.Create(typeof(EmcSystem)).Field("_built").SetValue(false);
        Load(save);
        Assert.Equal(55, EmcSystem.EmcOf(7777));
    }

    [Fact]
    public void OlderVersionsLoad()
    {
        Host.Fresh();
        long k = Host.Key(1), s = Host.Key(2);
        EmcSystem.SetOutput(k, 0, 1101);
        LoadWritten("v1", w =>
        {
            Head(w, 1, 42);
            WriteInts(w, 1103, 0, 0);   // the three global slots, dropped
        });
        Assert.Equal(42, EmcSystem.Balance);
        Assert.Equal(0, EmcSystem.GetOutput(k, 0));

        LoadWritten("v2", w =>
        {
            Head(w, 2, 0);
            w.Write(1);
            w.Write(k);
            WriteInts(w, 1101, 0, 1103);   // three slots, no box output
        });
        Assert.Equal((1101, 1103, 0), (EmcSystem.GetOutput(k, 0), EmcSystem.GetOutput(k, 2), EmcSystem.GetBoxOutput(k)));

        for (int version = 4; version <= 5; version++)
        {
            int v = version;
            LoadWritten("v" + v, w =>
            {
                Head(w, v, 0);
                w.Write(1);
                w.Write(k);
                WriteInts(w, 0, 0, 0, 1103);
                w.Write(1);
                w.Write(s);
                // op/value slots: 2 adds an output (once, positive), others add none
                WriteInts(w, 2, 1101, 2, 1101, 0, 1303, 2, 0, 1, 0);
                if (v == 5) WriteInts(w, 2, 1206);
            });
            Assert.Equal(1103, EmcSystem.GetBoxOutput(k));
            Assert.Equal(v == 5 ? new[] { 1101, 1206 } : new[] { 1101 }, EmcSystem.GetStationCfg(s).Outputs);
        }
    }

    [Fact]
    public void SaveWithoutThePluginsDataResetsIt()
    {
        Host.Fresh();
        EmcSystem.Balance = 500;
        EmcSystem.SetOutput(Host.Key(1), 0, 1101);
        EmcSystem.GetStationCfg(Host.Key(2)).AutoBuy = false;
        EmcSystem.GetBuildCfg(Host.Key(1)).OutputSpeed = 90;
        EmcSystem.Learn(1303);
        string save = SavePath("other");
        GameSave.SaveCurrentGame(save);
        Load(save);
        Assert.Equal(0, EmcSystem.Balance);
        Assert.Equal(0, EmcSystem.GetOutput(Host.Key(1), 0));
        Assert.True(EmcSystem.GetStationCfg(Host.Key(2)).AutoBuy);
        Assert.Equal(60, EmcSystem.GetBuildCfg(Host.Key(1)).OutputSpeed);
        Assert.False(EmcSystem.IsLearned(1303));
        Assert.True(EmcSystem.IsLearned(1099));
    }
}
