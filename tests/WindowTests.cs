// The plug-in's window, as the program joins it: the game's inspector opens it, OnGUI draws it (GUI.Shown
// holds what it showed), clicks are queued by a control's text, and the game's ticks act on what it set.
using System;
using System.Linq;
using TransmutationTable;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests drive the plug-in's window through the shared host: Inspect hands an entity to a fresh
/// UIGame, Host.Frame runs Update, the tick and OnGUI, and GUI.Shown then holds the texts drawn in
/// that frame. Click queues clicks by a control's text and runs one frame, so they act during that
/// frame's OnGUI and the assertions after it see their effect on EmcSystem. Each test starts from
/// Host.Fresh, and Dispose inspects entity 0 so the window is closed before the next test in the
/// collection.
/// </summary>
[Collection("host")]
public class WindowTests : IDisposable
{
    /// <summary>The player inspects an entity (0: nothing of the plug-in's, which closes the window).</summary>
    static UIGame Inspect(int entityId)
    {
        // A new UIGame each time, tied to the current game data; returning it lets a test read
        // inspectId after the change.
        var ui = new UIGame { gameData = GameMain.data };
        ui.OnPlayerInspecteeChange(EObjectType.Entity, entityId);
        return ui;
    }

    public void Dispose() => Inspect(0);

    static void Click(params string[] texts)
    {
        // All texts are queued before the single frame, so several controls are clicked within one
        // OnGUI pass.
        foreach (string t in texts) GUI.Click(t);
        Host.Frame();
    }

    static int Build(int protoId) => Host.Factory.BuildEntity(protoId);

    [Fact]
    public void InspectingOwnBuildingsOpensTheirPartAndOthersClose()
    {
        Host.Fresh();
        var (table, _, _) = Host.BuildTable();
        int box = Build(TransmutationTablePlugin.BoxItemId), station = Build(TransmutationTablePlugin.StationItemId), vanilla = Build(2103);

        UIGame ui = Inspect(table);
        Host.Frame();
        // An inspectId of 0 means the game's own panel does not keep the plug-in's building, while
        // the vanilla building later keeps its id and the window stays empty.
        Assert.Equal(0, ui.inspectId);
        Assert.Contains("转化桌", GUI.Shown);
        Assert.Contains("输出3: （空）", GUI.Shown);
        Assert.DoesNotContain("自动收购", GUI.Shown);

        Inspect(box);
        Host.Frame();
        Assert.Contains("转化箱", GUI.Shown);
        Assert.Contains("输出: （空）", GUI.Shown);
        Assert.DoesNotContain("输出1: （空）", GUI.Shown);

        Inspect(station);
        Host.Frame();
        Assert.Contains("转化站", GUI.Shown);
        Assert.Contains("无限无人机", GUI.Shown);
        Assert.DoesNotContain("输出: （空）", GUI.Shown);

        ui = Inspect(vanilla);
        Host.Frame();
        Assert.Equal(vanilla, ui.inspectId);
        Assert.Empty(GUI.Shown);
    }

    [Fact]
    public void ClickedItemsBecomeOutputsThatTicksMakeFromEmc()
    {
        Host.Fresh();
        var (table, _, output) = Host.BuildTable();
        int box = Build(TransmutationTablePlugin.BoxItemId), station = Build(TransmutationTablePlugin.StationItemId);
        foreach (int item in new[] { 1101, 1103, 1303 }) EmcSystem.Learn(item);
        EmcSystem.Balance = 1000000;

        Inspect(table);
        Host.Frame();
        // The empty second slot is clicked first and the item next, so the item lands in slot
        // index 1.
        Click("输出2: （空）");
        Click("铁块");
        Assert.Equal(1101, EmcSystem.GetOutput(Host.Key(table), 1));
        // No frame is needed after Inspect here: Click's own frame both draws the window and
        // applies the queued click.
        Inspect(box);
        Click("钢材");
        Assert.Equal(1103, EmcSystem.GetBoxOutput(Host.Key(box)));
        Inspect(station);
        Click("处理器");
        Assert.Equal(new[] { 1303 }, EmcSystem.GetStationCfg(Host.Key(station)).Outputs);
        // Three frames of ticks make items at all three outputs: the output belt, the box's
        // storage and the station's store.
        Host.Frame(3);

        int onBelt = 0;
        while (Host.Factory.cargoTraffic.TryPickItemAtRear(Host.BeltId(output), 1101, null, out byte _, out byte _) == 1101) onBelt++;
        int inBox = Host.Count(Host.Storage(box), 1103);
        StationStore store = Host.Station(station).storage.Single(s => s.itemId == 1303);
        Assert.True(onBelt > 0 && inBox > 0 && store.count > 0);
        Assert.Equal(ELogisticStorage.Supply, store.localLogic);
        // The balance must equal the start minus each output's per-item EMC times the count made,
        // so every item made was paid for once.
        Assert.Equal(1000000 - 10 * onBelt - 30 * inBox - 60 * store.count, EmcSystem.Balance);
    }

    [Fact]
    public void SwitchesSpeedSprayAndCloseChangeTheBuildingsState()
    {
        Host.Fresh();
        int station = Build(TransmutationTablePlugin.StationItemId);
        EmcSystem.StationCfg cfg = EmcSystem.GetStationCfg(Host.Key(station));
        EmcSystem.BuildCfg build = EmcSystem.GetBuildCfg(Host.Key(station));
        Inspect(station);
        Host.Frame();

        Click("自动收购", "自动供应", "无限无人机", "加速", "Mk.II");
        Assert.Equal((false, true, false), (cfg.AutoBuy, cfg.AutoSupply, cfg.InfiniteDrones));
        // Speed goes from its default of 60 to 70 after one speed-up, and the Mk.II button sets
        // spray level 2.
        Assert.Equal((70, 2), (build.OutputSpeed, build.SprayLevel));
        // Starting at 5, one slow-down step of 10 would give -5, so the expected 1 shows the speed
        // is kept at least 1.
        build.OutputSpeed = 5;
        Click("减速", "无");
        Assert.Equal((1, 0), (build.OutputSpeed, build.SprayLevel));

        Click("关闭");
        Host.Frame();
        Assert.Empty(GUI.Shown);
    }

    [Fact]
    public void LearnAllButtonLearnsEveryItemAndListsThem()
    {
        Host.Fresh();
        // an item without EMC, and EMC (5001's) without its item
        Host.SetItems(LDB.items.dataArray.Where(p => p.ID != 5001).Append(new ItemProto { ID = 1999, Name = "无价物" }));
        int box = Build(TransmutationTablePlugin.BoxItemId);
        Inspect(box);
        Host.Frame();
        Assert.DoesNotContain("处理器", GUI.Shown);

        Click("一键解锁");
        Assert.All(LDB.items.dataArray, p => Assert.True(EmcSystem.IsLearned(p.ID), p.Name));
        Assert.True(EmcSystem.IsLearned(5001));
        Host.Frame();
        Assert.Contains("处理器", GUI.Shown);
        Assert.Contains("高斯机枪塔", GUI.Shown);
    }

    [Fact]
    public void StationOutputsStopAtSlotCountAndCanBeRemoved()
    {
        Host.Fresh();
        int station = Build(TransmutationTablePlugin.StationItemId);
        int[] items = { 1101, 1103, 1106, 1108, 1110, 1206, 1303 };
        foreach (int item in items) EmcSystem.Learn(item);
        Inspect(station);
        Host.Frame();

        Click(items.Select(i => LDB.items.Select(i).name).ToArray());
        // Seven items are clicked, but only the first StationSlotCount of them become outputs.
        Assert.Equal(items.Take(EmcSystem.StationSlotCount), EmcSystem.GetStationCfg(Host.Key(station)).Outputs);
        Click("移除 铁块");
        Click("处理器");
        // Removing the first frees a slot for the last click, so the list ends as every item but
        // the first, which holds when the slot count is six.
        Assert.Equal(items.Skip(1), EmcSystem.GetStationCfg(Host.Key(station)).Outputs);
    }

    [Fact]
    public void DismantledBuildingsWindowClosesItself()
    {
        Host.Fresh();
        var (table, _, _) = Host.BuildTable();
        Inspect(table);
        Host.Frame();
        Assert.Contains("转化桌", GUI.Shown);

        Host.Factory.DismantleEntity(table);
        Host.Frame();
        Assert.Empty(GUI.Shown);
        // NewGame clears the factory so the next table gets the same entity id; the window must
        // not reopen for the new building.
        GameMain.NewGame();   // a new table under the same entity id
        Assert.Equal(table, Host.BuildTable().table);
        Host.Frame();
        Assert.Empty(GUI.Shown);
    }
}
