// The host's part for the tests, as the program joins it: the game stand-in's data, BepInEx's loader,
// LDBTool's data stage and a new game, once for the whole run; frames through SendMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TransmutationTable;
using UnityEngine;
using Xunit;

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host> { }

public class Host
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "TransmutationTable-tests-" + Guid.NewGuid().ToString("N"));
    static readonly StringBuilder log = new StringBuilder();

    public Host()
    {
        Console.SetOut(new Tee(Console.Out));
        Paths.ConfigPath = Path.Combine(Dir, "config");
        Chainloader.LoadPlugins(typeof(TransmutationTablePlugin).Assembly);
        Reload();
    }

    /// <summary>The game's start: vanilla data, changed by tweak, then the data stage and a new game.</summary>
    public static void Reload(Action tweak = null)
    {
        VanillaData.Load();
        tweak?.Invoke();
        xiaoye97.LDBTool.RunDataStage();
        GameMain.NewGame();
    }

    /// <summary>A fresh start for a test: Reload, then a save without the plug-in's data, and no rate budgets left.</summary>
    public static void Fresh()
    {
        Reload();
        Plugin.IntoOtherSave();
        Traverse.Create(typeof(TablePatches)).Field<Dictionary<long, double>>("_rateAcc").Value.Clear();
    }

    public static TransmutationTablePlugin Plugin => (TransmutationTablePlugin)Chainloader.Plugins[0];
    public static PlanetFactory Factory => GameMain.data.localPlanet.factory;
    public static long Key(int entityId) => EmcSystem.MakeKey(GameMain.data.localPlanet.id, entityId);

    /// <summary>One frame: Update, the game tick, then the GUI pass (GUI.Shown holds what it showed).</summary>
    public static void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Chainloader.ManagerObject.SendMessage("Update");
            GameMain.instance.gameObject.SendMessage("FixedUpdate");
            GUI.Shown.Clear();
            Chainloader.ManagerObject.SendMessage("OnGUI");
        }
    }

    /// <summary>What was printed while the action ran.</summary>
    public static string Logged(Action action)
    {
        int from = log.Length;
        action();
        return log.ToString(from, log.Length - from);
    }

    /// <summary>Replaces the item table's contents, its index rebuilt to match.</summary>
    public static void SetItems(IEnumerable<ItemProto> items)
    {
        LDB.items.dataArray = items.ToArray();
        Traverse.Create(LDB.items).Field("dataIndices").SetValue(LDB.items.dataArray.Select((p, i) => (p.ID, i)).ToDictionary(t => t.ID, t => t.i));
    }

    /// <summary>A table with an input belt on slot 0 and an output belt on slot 1: (table, input belt, output belt) entity ids.</summary>
    public static (int table, int input, int output) BuildTable() => BuildWithBelts(TransmutationTablePlugin.TableItemId);

    /// <summary>A building of the item with an input belt on slot 0 and an output belt on slot 1.</summary>
    public static (int entity, int input, int output) BuildWithBelts(int itemId)
    {
        PlanetFactory f = Factory;
        int e = f.BuildEntity(itemId);
        int input = f.BuildEntity(2001), output = f.BuildEntity(2001);
        f.ConnectBelt(input, e, 0, false);
        f.ConnectBelt(output, e, 1, true);
        return (e, input, output);
    }

    public static int BeltId(int entityId) => Factory.entityPool[entityId].beltId;
    public static StorageComponent Storage(int entity) => Factory.factoryStorage.storagePool[Factory.entityPool[entity].storageId];
    public static StationComponent Station(int entity) => Factory.transport.stationPool[Factory.entityPool[entity].stationId];
    public static int Count(StorageComponent s, int itemId) => s.grids.Where(g => g.itemId == itemId).Sum(g => g.count);

    sealed class Tee : TextWriter
    {
        readonly TextWriter inner;
        public Tee(TextWriter inner) => this.inner = inner;
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value)
        {
            lock (log) log.Append(value);
        }
        public override void Write(string value)
        {
            lock (log) log.Append(value);
        }
    }
}
