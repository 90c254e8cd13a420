// The start: does the host's part and no more. It starts the game stand-in, loads the plug-in through
// BepInEx's loader, runs LDBTool's data stage, starts a new game with a table, a box and a station beside
// a vanilla station, runs frames, presses F9, inspects the table, saves and loads, and prints what the
// log and the window show.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using crecheng.DSPModSave;
using TransmutationTable;
using UnityEngine;

static class Program
{
    static void Main()
    {
        string dir = Path.Combine(Path.GetTempPath(), "TransmutationTable-example");
        Paths.ConfigPath = Path.Combine(dir, "config");

        VanillaData.Load();
        Chainloader.LoadPlugins(typeof(TransmutationTablePlugin).Assembly);
        xiaoye97.LDBTool.RunDataStage();
        GameMain.NewGame();

        PlanetFactory factory = GameMain.data.localPlanet.factory;
        int table = factory.BuildEntity(TransmutationTablePlugin.TableItemId);
        int input = factory.BuildEntity(2001), output = factory.BuildEntity(2001);
        factory.ConnectBelt(input, table, 0, false);
        factory.ConnectBelt(output, table, 1, true);
        factory.BuildEntity(TransmutationTablePlugin.BoxItemId);
        factory.BuildEntity(TransmutationTablePlugin.StationItemId);
        factory.BuildEntity(2103);
        for (int i = 0; i < 5; i++)
            factory.cargoTraffic.TryInsertItemAtHead(factory.entityPool[input].beltId, 1001, 1, 0);

        for (int i = 0; i < 10; i++) Frame();
        Console.WriteLine($"输入带上的 5 个铁矿已转化，EMC 余额 = {EmcSystem.Balance}");

        Input.KeysDown.Add(KeyCode.F9);
        Frame();
        Input.KeysDown.Clear();

        new UIGame { gameData = GameMain.data }.OnPlayerInspecteeChange(EObjectType.Entity, table);
        Frame();
        Console.WriteLine("窗口: " + string.Join(" | ", GUI.Shown));

        string save = Path.Combine(dir, "example.dsv");
        GameSave.SaveCurrentGame(save);
        ModSave.Save(save);
        EmcSystem.Balance = 0;
        GameSave.LoadCurrentGame(save);
        ModSave.Load(save);
        Console.WriteLine($"读档后 EMC 余额 = {EmcSystem.Balance}");
    }

    static void Frame()
    {
        GUI.Shown.Clear();
        Chainloader.ManagerObject.SendMessage("Update");
        GameMain.instance.gameObject.SendMessage("FixedUpdate");
        Chainloader.ManagerObject.SendMessage("OnGUI");
    }
}
