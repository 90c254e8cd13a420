// Stand-in for the game's world (GameMain, GameData, planets, factories and their systems, belts,
// storages, stations, power, history, the abnormality record and saves): plain, for running the
// plug-in here.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum EObjectType { Entity = 0, Prebuild = 1 }
public enum IODir { None = 0, Input = 1, Output = 2 }
public enum ELogisticStorage { None = 0, Supply = 1, Demand = 2 }

public class GameMain : MonoBehaviour
{
    public static GameData data;
    public static Player mainPlayer;
    public static GameMain instance;
    public static IconSet iconSet;
    public bool isMenuDemo;

    void Awake() => instance = this;

    /// <summary>Host side: a new game with the given number of planets; the first is the local one.</summary>
    public static void NewGame(int planetCount = 1)
    {
        if (instance == null) new GameObject("GameMain").AddComponent<GameMain>();
        PlanetFactory.InitPrefabDescArray();
        SpaceSector.InitPrefabDescArray();
        if (iconSet == null) (iconSet = new IconSet()).Create();
        data = new GameData { mainPlayer = mainPlayer = new Player() };
        data.factories = new PlanetFactory[planetCount];
        for (int i = 0; i < planetCount; i++)
        {
            var planet = new PlanetData { id = 101 + i };
            data.factories[i] = planet.factory = new PlanetFactory(planet);
        }
        data.factoryCount = planetCount;
        data.localPlanet = data.factories[0].planet;
        data.history.SetForNewGame();
    }

    /// <summary>The game tick.</summary>
    void FixedUpdate()
    {
        if (data == null) return;
        for (int i = 0; i < data.factoryCount; i++) data.factories[i].GameTick();
    }
}

public class GameData
{
    public PlanetFactory[] factories;
    public int factoryCount;
    public PlanetData localPlanet;
    public Player mainPlayer;
    public GameHistoryData history = new GameHistoryData();
    public GameAbnormalityData abnormality = new GameAbnormalityData();
}

public class PlanetData
{
    public int id;
    public PlanetFactory factory;
}

public class Player
{
    public StorageComponent package = new StorageComponent(40);
}

/// <summary>The record the game keeps of a save's abnormalities: a save with none is normal.</summary>
public class GameAbnormalityData
{
    public readonly List<string> records = new List<string>();
    public bool IsNormal => records.Count == 0;
    public void RecordAbnormality(string reason) => records.Add(reason);
}

public struct EntityData
{
    public int id, protoId, modelIndex, beltId, fractionatorId, storageId, stationId, powerConId;
}

public struct SignData
{
    public uint iconType, iconId0, iconId1;
}

public class PlanetFactory
{
    public static PrefabDesc[] PrefabDescByModelIndex;

    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[64];
    public SignData[] entitySignPool = new SignData[64];
    public int entityCursor = 1;
    public FactorySystem factorySystem;
    public CargoTraffic cargoTraffic = new CargoTraffic();
    public FactoryStorage factoryStorage = new FactoryStorage();
    public PlanetTransport transport;
    public PowerSystem powerSystem = new PowerSystem();
    // (entity, slot) -> (isOutput, other entity, other slot)
    readonly Dictionary<long, (bool, int, int)> conns = new Dictionary<long, (bool, int, int)>();

    public PlanetFactory(PlanetData p)
    {
        planet = p;
        factorySystem = new FactorySystem { factory = this };
        transport = new PlanetTransport { factory = this };
    }

    public static void InitPrefabDescArray() => PrefabDescByModelIndex = PrefabDescsOfModels();

    /// <summary>Each model's prefabDesc at its model index.</summary>
    internal static PrefabDesc[] PrefabDescsOfModels() => Array.ConvertAll(LDB.models.modelArray, m => m?.prefabDesc);

    public void GameTick()
    {
        factorySystem.GameTick();
        transport.GameTick();
    }

    /// <summary>The next id of a pool, which doubles when it is full.</summary>
    internal static int NewSlot<T>(ref T[] pool, ref int cursor)
    {
        int id = cursor++;
        if (id >= pool.Length) Array.Resize(ref pool, pool.Length * 2);
        return id;
    }

    /// <summary>Host side: builds an entity of the item as the game does, with the components its prefab calls for.</summary>
    public int BuildEntity(int protoId)
    {
        ItemProto item = LDB.items.Select(protoId);
        PrefabDesc desc = PrefabDescByModelIndex[item.ModelIndex];
        int id = NewSlot(ref entityPool, ref entityCursor);
        Array.Resize(ref entitySignPool, entityPool.Length);
        var e = new EntityData { id = id, protoId = protoId, modelIndex = item.ModelIndex };
        e.powerConId = powerSystem.NewConsumer(id);
        if (desc.isBelt) e.beltId = cargoTraffic.NewBelt(id);
        if (desc.isFractionator) e.fractionatorId = factorySystem.NewFractionator(id, e.powerConId);
        if (desc.isStorage) e.storageId = factoryStorage.NewStorage(id, desc.storageCol * desc.storageRow);
        entityPool[id] = e;
        if (desc.isStation) entityPool[id].stationId = transport.NewStationComponent(id, e.powerConId, desc).id;
        return id;
    }

    /// <summary>Host side: joins a belt to a building's slot; isOutput is seen from the building.</summary>
    public void ConnectBelt(int beltEntityId, int entityId, int slot, bool isOutput)
    {
        conns[(long)entityId << 8 | (uint)slot] = (isOutput, beltEntityId, isOutput ? 1 : 0);
        conns[(long)beltEntityId << 8 | (isOutput ? 1u : 0u)] = (!isOutput, entityId, slot);
        EntityData e = entityPool[entityId];
        int beltId = entityPool[beltEntityId].beltId;
        if (e.fractionatorId > 0)
        {
            ref FractionatorComponent f = ref factorySystem.fractionatorPool[e.fractionatorId];
            switch (slot)
            {
                case 0: f.belt0 = beltId; f.isOutput0 = isOutput; break;
                case 1: f.belt1 = beltId; f.isOutput1 = isOutput; break;
                case 2: f.belt2 = beltId; f.isOutput2 = isOutput; break;
            }
        }
        if (e.stationId > 0)
            transport.stationPool[e.stationId].slots[slot] = new SlotData { dir = isOutput ? IODir.Output : IODir.Input, beltId = beltId };
    }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        conns.TryGetValue((long)objId << 8 | (uint)slot, out (bool, int, int) c);
        (isOutput, otherObjId, otherSlot) = c;
    }

    /// <summary>Host side: takes the entity down with its components.</summary>
    public void DismantleEntity(int entityId)
    {
        EntityData e = entityPool[entityId];
        if (e.stationId > 0) transport.RemoveStationComponent(e.stationId);
        if (e.fractionatorId > 0) factorySystem.fractionatorPool[e.fractionatorId] = default;
        if (e.storageId > 0) factoryStorage.storagePool[e.storageId] = null;
        if (e.beltId > 0) cargoTraffic.beltPool[e.beltId] = default;
        entityPool[entityId] = default;
    }

    /// <summary>Typed target: kind in the top 8 bits (4 storage, 6 station), index in the low 24.</summary>
    public int InsertInto(uint ioTargetTypedId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        int index = (int)(ioTargetTypedId & 0xFFFFFF);
        switch (ioTargetTypedId >> 24)
        {
            case 4: return InsertIntoStorage(factoryStorage.storagePool[index], itemId, itemCount, itemInc, out remainInc);
            case 6: return InsertIntoStation(transport.stationPool[index], itemId, itemCount, itemInc, out remainInc);
        }
        remainInc = itemInc;
        return 0;
    }

    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        EntityData e = entityPool[entityId];
        if (e.stationId > 0) return InsertIntoStation(transport.stationPool[e.stationId], itemId, itemCount, itemInc, out remainInc);
        if (e.storageId > 0) return InsertIntoStorage(factoryStorage.storagePool[e.storageId], itemId, itemCount, itemInc, out remainInc);
        remainInc = itemInc;
        return 0;
    }

    static int InsertIntoStorage(StorageComponent s, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        int added = s.AddItem(itemId, itemCount, itemInc, out int remain, false);
        remainInc = (byte)remain;
        return added;
    }

    static int InsertIntoStation(StationComponent st, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        for (int i = 0; i < st.storage.Length; i++)
        {
            ref StationStore s = ref st.storage[i];
            if (s.itemId != itemId || s.count >= s.max) continue;
            s.count += itemCount;
            s.inc += itemInc;
            remainInc = 0;
            return itemCount;
        }
        return 0;
    }
}

public class FactorySystem
{
    public PlanetFactory factory;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[16];
    public int fractionatorCursor = 1;

    internal int NewFractionator(int entityId, int pcId)
    {
        int id = PlanetFactory.NewSlot(ref fractionatorPool, ref fractionatorCursor);
        fractionatorPool[id] = new FractionatorComponent { id = id, entityId = entityId, pcId = pcId };
        return id;
    }

    public void GameTick()
    {
        for (int i = 1; i < fractionatorCursor; i++)
            if (fractionatorPool[i].id == i) fractionatorPool[i].InternalUpdate(factory);
    }
}

public struct FractionatorComponent
{
    public int id, entityId, pcId;
    public int belt0, belt1, belt2;
    public bool isOutput0, isOutput1, isOutput2;

    /// <summary>Moves one cargo from an input belt onto an output belt; 1 when it moved one.</summary>
    public uint InternalUpdate(PlanetFactory factory)
    {
        int[] belts = { belt0, belt1, belt2 };
        bool[] outs = { isOutput0, isOutput1, isOutput2 };
        int input = 0, output = 0;
        for (int i = 0; i < 3; i++)
        {
            if (belts[i] <= 0) continue;
            if (outs[i]) output = belts[i]; else input = belts[i];
        }
        CargoTraffic traffic = factory.cargoTraffic;
        if (input == 0 || output == 0 || !traffic.HasRoom(output)) return 0u;
        int item = traffic.TryPickItemAtRear(input, 0, null, out byte stack, out byte inc);
        if (item <= 0) return 0u;
        // The cargo goes out as the same item it came in as; the game's fractionator converts a
        // share of its input into another item and draws power, but this stub does neither and
        // never uses pcId.
        traffic.TryInsertItemAtHead(output, item, stack, inc);
        return 1u;
    }
}

public struct BeltComponent
{
    public int id, entityId, segPathId;
}

public struct Cargo
{
    public int item;
    public byte stack, inc;
}

/// <summary>One belt's cargo, a bounded queue: in at the head, out at the rear.</summary>
public class CargoPath
{
    public const int Capacity = 10;
    internal readonly LinkedList<Cargo> cargos = new LinkedList<Cargo>();
    public int GetItemIdAtRear() => cargos.Count > 0 ? cargos.Last.Value.item : 0;
}

public class CargoTraffic
{
    public BeltComponent[] beltPool = new BeltComponent[16];
    public int beltCursor = 1;
    readonly List<CargoPath> pathPool = new List<CargoPath> { null };

    internal int NewBelt(int entityId)
    {
        int id = PlanetFactory.NewSlot(ref beltPool, ref beltCursor);
        pathPool.Add(new CargoPath());
        beltPool[id] = new BeltComponent { id = id, entityId = entityId, segPathId = pathPool.Count - 1 };
        return id;
    }

    public CargoPath GetCargoPath(int pathId) => pathId > 0 && pathId < pathPool.Count ? pathPool[pathId] : null;

    internal bool HasRoom(int beltId) => GetCargoPath(beltPool[beltId].segPathId)?.cargos.Count < CargoPath.Capacity;

    public bool TryInsertItemAtHead(int beltId, int itemId, byte stack, byte inc)
    {
        if (!HasRoom(beltId)) return false;
        GetCargoPath(beltPool[beltId].segPathId).cargos.AddFirst(new Cargo { item = itemId, stack = stack, inc = inc });
        return true;
    }

    /// <summary>Takes the rear cargo when it passes the filter (0: any) and the needs (null: any).</summary>
    public int TryPickItemAtRear(int beltId, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = inc = 0;
        CargoPath path = GetCargoPath(beltPool[beltId].segPathId);
        if (path == null || path.cargos.Count == 0) return 0;
        Cargo c = path.cargos.Last.Value;
        if ((filter != 0 && c.item != filter) || (needs != null && Array.IndexOf(needs, c.item) < 0)) return 0;
        path.cargos.RemoveLast();
        stack = c.stack;
        inc = c.inc;
        return c.item;
    }
}

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[16];
    public int storageCursor = 1;

    internal int NewStorage(int entityId, int size)
    {
        int id = PlanetFactory.NewSlot(ref storagePool, ref storageCursor);
        storagePool[id] = new StorageComponent(size) { id = id, entityId = entityId };
        return id;
    }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId, filter, count, inc, stackSize;
    }

    public int id, entityId, size;
    public GRID[] grids;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    /// <summary>Fills grids of the item first, then empty ones; returns what it took, with its share of inc.</summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        int stackSize = LDB.items.Select(itemId)?.StackSize ?? 100;
        int left = count;
        for (int pass = 0; pass < 2 && left > 0; pass++)
            for (int i = 0; i < size && left > 0; i++)
            {
                ref GRID g = ref grids[i];
                bool fits = pass == 0 ? g.itemId == itemId && g.count > 0 : g.count == 0 && (g.filter == 0 || g.filter == itemId);
                if (!fits) continue;
                int n = Math.Min(left, stackSize - g.count);
                if (n <= 0) continue;
                g.itemId = itemId;
                g.stackSize = stackSize;
                g.count += n;
                g.inc += count > 0 ? inc * n / count : 0;
                left -= n;
            }
        int added = count - left;
        remainInc = inc - (count > 0 ? inc * added / count : 0);
        return added;
    }
}

public struct StationStore
{
    public int itemId, count, inc, max, localOrder;
    public ELogisticStorage localLogic;
}

public struct StationPriorityLock { }

public struct SlotData
{
    public IODir dir;
    public int beltId;
}

public struct DroneData
{
    public int stage;
}

public class StationComponent
{
    public int id, entityId, pcId;
    public StationStore[] storage;
    public StationPriorityLock[] priorityLocks;
    public SlotData[] slots = new SlotData[4];
    public DroneData[] workDroneDatas;
    public int workDroneCount, idleDroneCount, workShipCount, idleShipCount;
    public long energy, energyMax;
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[16];
    public int stationCursor = 1;

    /// <summary>A vanilla station: its prefab's slots (five on a planetary one) and an empty drone array.</summary>
    public StationComponent NewStationComponent(int _entityId, int _pcId, PrefabDesc _desc)
    {
        int id = PlanetFactory.NewSlot(ref stationPool, ref stationCursor);
        var st = new StationComponent
        {
            id = id, entityId = _entityId, pcId = _pcId,
            storage = new StationStore[_desc.stationMaxItemKinds],
            priorityLocks = new StationPriorityLock[_desc.stationMaxItemKinds],
            workDroneDatas = new DroneData[_desc.stationMaxDroneCount],
            energyMax = 12000000L
        };
        stationPool[id] = st;
        return st;
    }

    /// <summary>Gives the idle drones back to the player and clears the slot.</summary>
    public void RemoveStationComponent(int id)
    {
        StationComponent st = stationPool[id];
        if (st == null) return;
        if (st.idleDroneCount > 0) GameMain.mainPlayer?.package.AddItem(5001, st.idleDroneCount, 0, out int _, false);
        stationPool[id] = null;
    }

    /// <summary>Sets one slot; a changed item gives the stock back to the player.</summary>
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax, ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        ref StationStore s = ref stationPool[stationId].storage[storageIdx];
        if (s.itemId != itemId)
        {
            if (s.count > 0) player?.package.AddItem(s.itemId, s.count, s.inc, out int _, false);
            s = new StationStore { itemId = itemId };
        }
        s.max = itemId > 0 ? itemCountMax : 0;
        s.localLogic = localLogic;
    }

    /// <summary>Each station takes its input belts' rear cargo into the slot of that item.</summary>
    public void GameTick()
    {
        for (int i = 1; i < stationCursor; i++)
        {
            StationComponent st = stationPool[i];
            if (st == null) continue;
            foreach (SlotData slot in st.slots)
            {
                if (slot.dir != IODir.Input || slot.beltId <= 0) continue;
                int item = factory.cargoTraffic.GetCargoPath(factory.cargoTraffic.beltPool[slot.beltId].segPathId)?.GetItemIdAtRear() ?? 0;
                int s = item > 0 ? Array.FindIndex(st.storage, x => x.itemId == item && x.count < x.max) : -1;
                if (s < 0) continue;
                factory.cargoTraffic.TryPickItemAtRear(slot.beltId, item, null, out byte stack, out byte inc);
                st.storage[s].count += stack;
                st.storage[s].inc += inc;
            }
        }
    }
}

public struct PowerConsumerComponent
{
    public int id, entityId;
    public long requiredEnergy;
}

public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[16];
    public int consumerCursor = 1;

    internal int NewConsumer(int entityId)
    {
        int id = PlanetFactory.NewSlot(ref consumerPool, ref consumerCursor);
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, requiredEnergy = 1000L };
        return id;
    }
}

public class GameHistoryData
{
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public HashSet<int> techUnlocked = new HashSet<int>();
    public HashSet<int> itemUnlocked = new HashSet<int>();

    /// <summary>A new game: the starting techs done, with the game's own recipes they unlock.</summary>
    public void SetForNewGame()
    {
        recipeUnlocked.Clear();
        techUnlocked.Clear();
        itemUnlocked.Clear();
        foreach (int techId in VanillaData.StartTechs)
        {
            techUnlocked.Add(techId);
            foreach (int r in LDB.techs.Select(techId).UnlockRecipes)
                if (VanillaData.Recipes.Exists(v => v.ID == r)) UnlockRecipe(r);
        }
    }

    public bool TechUnlocked(int techId) => techUnlocked.Contains(techId);

    public void UnlockRecipe(int recipeId)
    {
        recipeUnlocked.Add(recipeId);
        RecipeProto r = LDB.recipes.Select(recipeId);
        if (r?.Results != null) itemUnlocked.UnionWith(r.Results);
    }

    public void UnlockTechUnlimited(int techId)
    {
        techUnlocked.Add(techId);
        TechProto t = LDB.techs.Select(techId);
        if (t?.UnlockRecipes != null)
            foreach (int r in t.UnlockRecipes) UnlockRecipe(r);
    }

    public bool ItemUnlocked(int itemId) => itemUnlocked.Contains(itemId);

    public void Export(BinaryWriter w)
    {
        foreach (HashSet<int> set in new[] { recipeUnlocked, techUnlocked, itemUnlocked })
        {
            w.Write(set.Count);
            foreach (int id in set) w.Write(id);
        }
    }

    public void Import(BinaryReader r)
    {
        foreach (HashSet<int> set in new[] { recipeUnlocked, techUnlocked, itemUnlocked })
        {
            set.Clear();
            for (int n = r.ReadInt32(); n > 0; n--) set.Add(r.ReadInt32());
        }
    }
}

public class SpaceSector
{
    public static PrefabDesc[] PrefabDescByModelIndex;

    public static void InitPrefabDescArray() => PrefabDescByModelIndex = PlanetFactory.PrefabDescsOfModels();
}

/// <summary>The game's own save: the history and the abnormality record, in one file.</summary>
public static class GameSave
{
    public static void SaveCurrentGame(string path)
    {
        using (var w = new BinaryWriter(File.Create(path)))
        {
            GameMain.data.history.Export(w);
            w.Write(GameMain.data.abnormality.records.Count);
            foreach (string s in GameMain.data.abnormality.records) w.Write(s);
        }
    }

    public static void LoadCurrentGame(string path)
    {
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            GameMain.data.history.Import(r);
            GameMain.data.abnormality.records.Clear();
            for (int n = r.ReadInt32(); n > 0; n--) GameMain.data.abnormality.records.Add(r.ReadString());
        }
    }
}
