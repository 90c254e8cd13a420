/*
 * Harmony patches let three kinds of placed entity trade items against one shared E balance held
 * in EmcSystem: a table built on the fractionator component, a storage box and a logistics
 * station. A postfix on GameMain.FixedUpdate walks every factory each logic tick, and TickFactory
 * sells incoming goods for E and buys configured outputs with E. Those purchases are throttled by
 * per-entity rate budgets kept in _rateAcc. Other patches keep E-system recipes in step with their
 * bound techs and override item unlock checks through ItemRecipeMap. The rest widen converter
 * stations, buy goods inserted straight into them, echo game tips to the log and send inspection
 * clicks to EmcWindow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TransmutationTable
{
    /// <summary>
    /// Patches that carry attributes are found through the class-level [HarmonyPatch]; the two
    /// InsertInto prefixes carry none and are attached by RegisterManualPatches instead.
    /// </summary>
    [HarmonyPatch]
    public static class TablePatches
    {
        /// <summary>
        /// Counts logic ticks handled by the FixedUpdate postfix, which only advances it while a
        /// game is loaded outside the menu demo; the periodic proto check and log lines key off its
        /// remainder.
        /// </summary>
        public static long TickCount;
        /// <summary>
        /// Running count of goods turned into E by belts, boxes and stations; this class only ever
        /// adds to it and to the other totals below.
        /// </summary>
        public static long PickedTotal;
        /// <summary>
        /// Outputs placed onto belts, into boxes or into station supply slots.
        /// </summary>
        public static long InsertOkTotal;
        /// <summary>
        /// Belt inserts refused by TryInsertItemAtHead, each of which also ends that lane's loop
        /// for the tick.
        /// </summary>
        public static long InsertFailTotal;
        /// <summary>
        /// Purchase steps that bought nothing: in HandleLane and station refills the balance fell
        /// short, while in boxes a rate budget under one item also counts.
        /// </summary>
        public static long NoEmcSkipTotal;
        /// <summary>
        /// E spent refilling station supply slots; table and box purchases are not added here.
        /// </summary>
        public static double StationSupplySpent;
        /// <summary>
        /// E gained by converter stations, both from direct insertion and from selling slots; box
        /// and belt sales are left out.
        /// </summary>
        public static double StationBuyEarned;

        // 转化桌配方 ID
        public static int TableRecipeId = 9702;

        /// <summary>E系统配方列表（配方ID, 绑定科技ID）。</summary>
        public static (int recipeId, int techId)[] RecipeTechPairs = {
            (9702, 1603),
            (9704, 1601),
            (9706, 1605),
        };

        /// <summary>物品ID → E系统配方ID 映射：物品解锁判定以该配方是否解锁为准。</summary>
        public static readonly Dictionary<int, int> ItemRecipeMap = new Dictionary<int, int>();

        // ================================================================
        // 解锁同步：按绑定科技的解锁状态补解锁或锁定 E 系统配方
        // ================================================================
        public static void SyncRecipeUnlocks(GameHistoryData h)
        {
            try
            {
                // Without an unlock set there is nothing to compare against, so the sync returns
                // instead of throwing.
                if (h?.recipeUnlocked == null) return;
                foreach ((int recipeId, int techId) in RecipeTechPairs)
                {
                    // A pair whose recipe id is zero or negative is ignored.
                    if (recipeId <= 0) continue;
                    var tech = LDB.techs?.Select(techId);
                    // LDB 未加载完时 tech 为 null：保留配方（避免错误锁定）
                    bool techUnlocked = tech == null || h.TechUnlocked(tech.ID);
                    bool recipeUnlocked = h.recipeUnlocked.Contains(recipeId);
                    // Only mismatches act, so matching states are left alone and repeated calls
                    // change nothing further: an unlocked tech with a locked recipe adds it, and a
                    // locked tech with an unlocked recipe drops it.
                    if (techUnlocked && !recipeUnlocked)
                    {
                        h.UnlockRecipe(recipeId);
                        TransmutationTablePlugin.Log.LogInfo($"[解锁同步] 科技{techId} 已解锁 → 补解锁配方 {recipeId}");
                    }
                    else if (!techUnlocked && recipeUnlocked)
                    {
                        // Locking removes the id from recipeUnlocked directly rather than through
                        // a history method.
                        h.recipeUnlocked.Remove(recipeId);
                        TransmutationTablePlugin.Log.LogInfo($"[解锁同步] 科技{techId} 未解锁 → 锁定配方 {recipeId}");
                    }
                }
            }
            catch (Exception ex) { Diag.Error("SyncRecipeUnlocks", ex); }
        }

        // 科技解锁完成后，强制解锁其绑定的 E 系统配方（兜底）
        [HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), "UnlockTechUnlimited")]
        public static void GameHistoryData_UnlockTechUnlimited_Postfix(GameHistoryData __instance, int techId)
        {
            try
            {
                if (__instance?.recipeUnlocked == null) return;
                // This path only ever adds recipes: every pair bound to the finished techId whose
                // recipe is still locked gets unlocked, so several pairs sharing one tech are all
                // handled.
                foreach (var p in RecipeTechPairs)
                {
                    int recipeId = p.recipeId;
                    if (p.techId == techId && recipeId > 0 && !__instance.recipeUnlocked.Contains(recipeId))
                    {
                        __instance.UnlockRecipe(recipeId);
                        TransmutationTablePlugin.Log.LogInfo($"[解锁兜底] 科技 {techId} 解锁完成，强制解锁配方 {recipeId}");
                    }
                }
            }
            catch (Exception ex) { Diag.Error("UnlockTechUnlimited 兜底", ex); }
        }

        // 物品解锁判定接管：映射到 E 系统配方的物品，以该配方是否解锁为准（首次调用记一条诊断日志）。
        [HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), "ItemUnlocked")]
        public static void GameHistoryData_ItemUnlocked_Postfix(int itemId, GameHistoryData __instance, ref bool __result)
        {
            try
            {
                // Items absent from ItemRecipeMap keep the game's own answer; for mapped items the
                // result is replaced by whether the mapped recipe is unlocked, even when the game
                // said otherwise.
                if (ItemRecipeMap.Count == 0 || !ItemRecipeMap.TryGetValue(itemId, out int rid)) return;
                if (__instance?.recipeUnlocked == null) return;
                bool expect = __instance.recipeUnlocked.Contains(rid);
                // The diagnostic fires once, on the first mapped item checked, and logs the item's
                // main recipe id, its recipe count, the game's verdict and the recipe state.
                if (!_itemUnlockDiagDone)
                {
                    _itemUnlockDiagDone = true;
                    var proto = LDB.items?.Select(itemId);
                    TransmutationTablePlugin.Log.LogInfo(
                        $"[ItemUnlocked诊断] 物品{itemId}: maincraft={(proto?.maincraft != null ? proto.maincraft.ID.ToString() : "null")}, " +
                        "recipes=" + (proto?.recipes != null ? proto.recipes.Count.ToString() : "null") + ", " +
                        $"原版判定={__result}, 配方{rid}已解锁={__instance.recipeUnlocked.Contains(rid)}");
                }
                __result = expect;
            }
            catch (Exception ex) { Diag.Error("ItemUnlocked 接管", ex); }
        }
        /// <summary>
        /// Set on the first logged lookup and never cleared, so later sessions in the same process
        /// log nothing more.
        /// </summary>
        static bool _itemUnlockDiagDone;

        // 存档加载（Import）后同步一次
        [HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), "Import")]
        public static void GameHistoryData_Import_Postfix(GameHistoryData __instance) => SyncRecipeUnlocks(__instance);

        // 新游戏（SetForNewGame）后也同步一次
        [HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), "SetForNewGame")]
        public static void GameHistoryData_SetForNewGame_Postfix(GameHistoryData __instance) => SyncRecipeUnlocks(__instance);

        // ================================================================
        // 转化站私有缓存的 E 计费
        // ================================================================

        // 把库存格折算成 E 计入余额（格子本身由调用方清空）。
        static void ConvertSlotToEmc(ref StationStore s)
        {
            // Empty slots add nothing. Value is per-item E times count plus inc points priced
            // through SprayCostPerIncPoint: 20 items at 5 E with no inc add 100 to Balance and
            // StationBuyEarned and 20 to PickedTotal. The slot's own fields are not changed here.
            if (s.count > 0 && s.itemId > 0)
            {
                // Learn runs on each sold item before it is priced, the same order every sale in
                // this class uses.
                EmcSystem.Learn(s.itemId);
                double earned = EmcSystem.EmcOf(s.itemId) * s.count + EmcSystem.SprayCostPerIncPoint(s.inc, s.count) * s.inc;
                EmcSystem.Balance += earned;
                // 转化站是收购者：转成的 E 计入收购统计
                StationBuyEarned += earned;
                PickedTotal += s.count;
            }
        }

        // ---- 按速率预算限流的辅助 -----------------------------------
        // 预算每 tick 补充，上限 = speed（最多累积 1 秒的量）。
        static readonly Dictionary<long, double> _rateAcc = new Dictionary<long, double>();

        /// <summary>
        /// Returns the budget after this tick's refill. Callers must pass what they actually used
        /// to SpendRateBudget, or the budget will sit at its cap.
        /// </summary>
        static double TakeRateBudget(long key, int speedPerSec)
        {
            double acc;
            // Every read and write of _rateAcc happens under a lock on the dictionary itself,
            // shared with SpendRateBudget.
            lock (_rateAcc)
            {
                // Missing keys start at zero. Each call adds speed/60 and clamps at speed, so with
                // speed 30 the stored value goes 0.5, 1.0, 1.5 and stops at 30; an idle output can
                // burst at most one second's worth.
                _rateAcc.TryGetValue(key, out acc);
                // 每 tick（60Hz）补充 1/60 秒的量，上限为 speed * 1s
                acc = Math.Min(acc + speedPerSec / 60.0, speedPerSec);
                _rateAcc[key] = acc;
            }
            // Callers truncate this to whole items; the fraction stays stored, because only the
            // amount actually used is subtracted afterwards.
            return acc;
        }
        /// <summary>
        /// Subtracts the amount used from the stored budget; the fractional remainder carries over
        /// to later ticks.
        /// </summary>
        static void SpendRateBudget(long key, double used)
        {
            // 扣除实际消耗的预算
            lock (_rateAcc)
            {
                _rateAcc.TryGetValue(key, out double acc);
                // Subtracting only what was used keeps the remainder: budget 1.5 with 1 item used
                // leaves 0.5, which the next refill of 0.5 at speed 30 brings back to 1.0.
                _rateAcc[key] = acc - used;
            }
        }
        /// <summary>清缺电残留：① 把耗电需求归零，② 把缺电告示清掉。</summary>
        static void ClearPowerDemand(PlanetFactory factory, int entityId, PowerConsumerComponent[] consumerPool)
        {
            try
            {
                // The power consumer is found through the entity rather than a component, so one
                // helper serves tables, boxes and stations; entity ids outside entityPool return
                // early.
                if (entityId <= 0 || entityId >= factory.entityPool.Length) return;
                int cid = factory.entityPool[entityId].powerConId;
                if (cid > 0 && consumerPool != null && cid < consumerPool.Length)
                    consumerPool[cid].requiredEnergy = 0L;
                // ② 缺电告示残留
                {
                    var signs = factory.entitySignPool;
                    // SignData is copied out, so the reset only takes effect once written back to
                    // the array; only signs whose iconType is 2 are touched.
                    if (signs != null && entityId < signs.Length) { SignData sn = signs[entityId]; if (sn.iconType == 2u) { sn.iconType = 0u; sn.iconId0 = 0u; sn.iconId1 = 0u; signs[entityId] = sn; } }
                }
            }
            catch (Exception ex) { Diag.Error("缺电告示清理", ex); }
        }

        /// <summary>
        /// Reports whether the entity's fractionator slot holds a live component and copies it out;
        /// f is a copy, so edits to it do not reach the pool. entityId must already be inside
        /// entityPool, since it is indexed without a check.
        /// </summary>
        public static bool TryGetTableBinding(PlanetFactory factory, int entityId, out FractionatorComponent f)
        {
            f = default;
            if (factory?.factorySystem?.fractionatorPool == null) return false;
            int fid = factory.entityPool[entityId].fractionatorId;
            // A fractionatorId of zero or outside the pool means the entity has no table binding.
            if (fid <= 0 || fid >= factory.factorySystem.fractionatorPool.Length) return false;
            f = factory.factorySystem.fractionatorPool[fid];
            // 校验 id 一致：池受存档加载/重放影响，绑定可能短暂错位。
            return f.id == fid;
        }

        // ================================================================
        // 转化站：新建组件时把库存槽扩到 6 格，并补满空闲无人机。
        // ================================================================
        [HarmonyPostfix, HarmonyPatch(typeof(PlanetTransport), "NewStationComponent")]
        public static void PlanetTransport_NewStationComponent_Postfix(
            PlanetTransport __instance, int _entityId, StationComponent __result)
        {
            try
            {
                // Returns early when the component or its storage is missing, when storage already
                // has StationSlotCount slots or more, or when the entity is not the converter
                // station, so ordinary stations stay as built.
                if (__result == null) return;
                if (__result.storage == null) return;
                if (__result.storage.Length >= EmcSystem.StationSlotCount) return;
                var factory = __instance.factory;
                if (factory == null || factory.entityPool == null) return;
                if (_entityId <= 0 || _entityId >= factory.entityPool.Length) return;
                if (factory.entityPool[_entityId].protoId != TransmutationTablePlugin.StationItemId) return;

                // Existing slots keep their contents in order and new ones start as default
                // StationStore values; 5 old slots with a StationSlotCount of 6 copy slots 0 to 4
                // and leave slot 5 empty.
                int oldLen = __result.storage.Length;
                var newStorage = new StationStore[EmcSystem.StationSlotCount];
                for (int i = 0; i < oldLen && i < EmcSystem.StationSlotCount; i++) newStorage[i] = __result.storage[i];
                __result.storage = newStorage;
                // priorityLocks is replaced rather than copied, so its length matches the new
                // storage and earlier lock entries are dropped.
                __result.priorityLocks = new StationPriorityLock[EmcSystem.StationSlotCount];

                // 空闲无人机 = 总数 - 工作中
                if (__result.workDroneDatas != null && __result.workDroneDatas.Length > 0)
                    __result.idleDroneCount = __result.workDroneDatas.Length - __result.workDroneCount;

                TransmutationTablePlugin.Log.LogInfo($"[转化站] 实体 {_entityId} 槽位扩容 {oldLen} → {EmcSystem.StationSlotCount}，预装无人机 {__result.idleDroneCount} 架");
            }
            catch (Exception ex) { Diag.Error("转化站扩容", ex); }
        }

        // ================================================================
        // 转化站直插收购：爪子/传送带直接插入转化站的物品立即折算成 E
        // ================================================================
        static bool PlanetFactory_InsertInto_Typed_Prefix(PlanetFactory __instance, uint ioTargetTypedId, int itemId, byte itemCount, byte itemInc, ref byte remainInc, ref int __result)
        {
            // Only targets whose top byte equals 6 continue, with the low 24 bits taken as the
            // station index; anything else, or a non-positive item or count, returns true so the
            // game's InsertInto runs.
            if (ioTargetTypedId >> 24 != 6u || itemId <= 0 || itemCount <= 0) return true;
            int stationId = (int)ioTargetTypedId & 0xFFFFFF;
            return TryBuyStationInsertion(__instance, stationId, itemId, itemCount, itemInc, ref remainInc, ref __result);
        }

        static bool PlanetFactory_InsertInto_Entity_Prefix(PlanetFactory __instance, int entityId, int itemId, byte itemCount, byte itemInc, ref byte remainInc, ref int __result)
        {
            if (entityId <= 0 || entityId >= __instance.entityPool.Length || itemId <= 0 || itemCount <= 0) return true;
            // The entity's stationId is passed on unchecked; zero, out-of-range or non-converter
            // ids fall back to the game's InsertInto inside TryBuyStationInsertion.
            int stationId = __instance.entityPool[entityId].stationId;
            return TryBuyStationInsertion(__instance, stationId, itemId, itemCount, itemInc, ref remainInc, ref __result);
        }

        // InsertInto 有两个重载，按参数类型手动注册前缀
        public static void RegisterManualPatches(Harmony harmony)
        {
            try
            {
                // The two overloads differ only in the first parameter, uint for a typed target
                // and int for an entity id; the last parameter is a byte passed by reference,
                // hence MakeByRefType.
                Type byteRef = typeof(byte).MakeByRefType();
                MethodInfo typed = AccessTools.Method(typeof(PlanetFactory), "InsertInto",
                    new Type[] { typeof(uint), typeof(int), typeof(int), typeof(byte), typeof(byte), byteRef });
                // A lookup returning null leaves that overload unpatched; the log line records
                // which of the two were found.
                if (typed != null)
                    harmony.Patch(typed, prefix: new HarmonyMethod(typeof(TablePatches), "PlanetFactory_InsertInto_Typed_Prefix"));
                MethodInfo entity = AccessTools.Method(typeof(PlanetFactory), "InsertInto",
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), byteRef });
                if (entity != null)
                    harmony.Patch(entity, prefix: new HarmonyMethod(typeof(TablePatches), "PlanetFactory_InsertInto_Entity_Prefix"));
                TransmutationTablePlugin.Log.LogInfo($"InsertInto 直插拦截注册: typed={typed != null} entity={entity != null}");
            }
            catch (Exception ex) { Diag.Error("InsertInto 补丁注册", ex); }
        }

        static bool TryBuyStationInsertion(PlanetFactory factory, int stationId, int itemId, int itemCount, int itemInc, ref byte remainInc, ref int __result)
        {
            try
            {
                // Every early true hands the insert back to the game: a bad index, an empty slot,
                // a station whose id does not match its slot, or a station that is not the
                // converter.
                if (stationId <= 0 || factory.transport?.stationPool == null || stationId >= factory.transport.stationPool.Length) return true;
                var station = factory.transport.stationPool[stationId];
                if (station == null || station.id != stationId || station.entityId <= 0 || station.entityId >= factory.entityPool.Length) return true;
                if (factory.entityPool[station.entityId].protoId != TransmutationTablePlugin.StationItemId) return true;

                EmcSystem.Learn(itemId);
                // Value is per-item EMC times count plus the spray points priced one by one, at the
                // tier their points per item name. For example, 4 items at 10 EMC with 8 inc points
                // (2 an item, Mk.II) at 0.5 give 40 + 4 = 44.
                double gain = EmcSystem.EmcOf(itemId) * itemCount + EmcSystem.SprayCostPerIncPoint(itemInc, itemCount) * itemInc;
                EmcSystem.Balance += gain;
                StationBuyEarned += gain;
                PickedTotal += itemCount;
                // Returning false skips the game's method, so the goods never enter storage:
                // __result equal to itemCount reports all of them accepted and remainInc 0 reports
                // no inc left over.
                remainInc = 0;
                __result = itemCount;
                return false;
            }
            catch (Exception ex)
            {
                // On an exception the game's InsertInto still runs, so the goods are stored the
                // usual way.
                Diag.Error("转化站直插收购", ex);
                return true;
            }
        }

        // ================================================================
        // 转化站拆除前清零内置无人机（不退款）
        // ================================================================
        [HarmonyPrefix, HarmonyPatch(typeof(PlanetTransport), "RemoveStationComponent")]
        public static void PlanetTransport_RemoveStationComponent_Prefix(PlanetTransport __instance, int id)
        {
            try
            {
                // Runs before the game removes the station. Zeroing idleDroneCount means the
                // game's removal sees no idle drones on a converter station, and other stations
                // are left untouched.
                if (__instance?.stationPool == null || id <= 0 || id >= __instance.stationPool.Length) return;
                var station = __instance.stationPool[id];
                if (station == null || station.id != id || station.entityId <= 0 || station.entityId >= __instance.factory.entityPool.Length) return;
                if (__instance.factory.entityPool[station.entityId].protoId != TransmutationTablePlugin.StationItemId) return;
                station.idleDroneCount = 0;
                TransmutationTablePlugin.Log.LogInfo($"[转化站] 实体 {station.entityId} 拆除：内置无人机已清零（不退款）");
            }
            catch (Exception ex) { Diag.Error("转化站拆除清理", ex); }
        }

        // 转化桌借用分馏器组件，但跳过原版分馏逻辑
        [HarmonyPrefix, HarmonyPatch(typeof(FractionatorComponent), "InternalUpdate")]
        public static bool Fractionator_InternalUpdate_Prefix(FractionatorComponent __instance, PlanetFactory factory, ref uint __result)
        {
            // Only fractionators whose entity is the table are skipped, with a result of 0; every
            // other fractionator runs the game's logic. The table's belt work happens in
            // TickFactory instead.
            if (factory.entityPool != null && __instance.entityId > 0 && __instance.entityId < factory.entityPool.Length
                && factory.entityPool[__instance.entityId].protoId == TransmutationTablePlugin.TableItemId)
            {
                __result = 0u;
                return false;
            }
            return true;
        }

        // ================================================================
        // 每个逻辑帧处理所有星球上的转化桌 / 转化箱 / 转化站
        // ================================================================
        [HarmonyPostfix, HarmonyPatch(typeof(GameMain), "FixedUpdate")]
        public static void GameMain_FixedUpdate_Postfix()
        {
            try
            {
                var data = GameMain.data;
                // Without game data or during the menu demo nothing runs and TickCount does not
                // advance.
                if (data == null || data.factories == null || GameMain.instance.isMenuDemo) return;
                TickCount++;
                // EnsureProtoIndices runs at tick 3 and then at ticks 1203, 2403 and so on, once
                // every 1200 ticks.
                if (TickCount == 3L || TickCount % 1200L == 3L)
                    ProtoGuard.EnsureProtoIndices();
                // The loop is bounded by both factoryCount and the array length; factories without
                // a FactorySystem are skipped.
                for (int i = 0; i < data.factoryCount && i < data.factories.Length; i++)
                {
                    var factory = data.factories[i];
                    if (factory != null && factory.factorySystem != null)
                        TickFactory(factory.factorySystem);
                }
            }
            catch (Exception ex) { Diag.Error("转化桌 tick", ex); }
        }

        /// <summary>
        /// Scratch lists reused by TickFactory for every factory and station; each is cleared
        /// before use, so nothing carries from one station to the next.
        /// </summary>
        static readonly List<int> _suppliedItems = new List<int>();
        static readonly List<int> _demandedItems = new List<int>();
        static readonly List<int> _outWants = new List<int>();
        static readonly List<int> _inWants = new List<int>();
        static readonly List<int> _beltItems = new List<int>();
        /// <summary>
        /// Per-slot plan for one converter station: the item, supply or demand, and whether the
        /// slot is only waiting for orders to finish. The size of 16 means StationSlotCount must
        /// not exceed 16.
        /// </summary>
        static readonly int[] _wantItem = new int[16];
        static readonly bool[] _wantSupply = new bool[16];
        static readonly bool[] _wantDrain = new bool[16];

        static void TickFactory(FactorySystem sys)
        {
            var factory = sys.factory;
            if (factory == null || factory.entityPool == null) return;
            var fracPool = sys.fractionatorPool;
            if (fracPool == null) return;
            var consumerPool = factory.powerSystem != null ? factory.powerSystem.consumerPool : null;
            var traffic = factory.cargoTraffic;
            bool foundTable = false;

            // ---- 转化桌 ----
            for (int i = 1; i < sys.fractionatorCursor; i++)
            {
                if (i >= fracPool.Length) break;
                ref FractionatorComponent frac = ref fracPool[i];
                // Slots whose id differs from their index are free and are skipped.
                if (frac.id != i) continue;
                var entity = factory.entityPool[frac.entityId];
                // Entities must match by id and by protoId, so only table entities are handled
                // here.
                if (entity.id != frac.entityId || entity.protoId != TransmutationTablePlugin.TableItemId) continue;
                foundTable = true;
                // Power demand is cleared twice: through the fractionator's own pcId, and through
                // the entity's powerConId in ClearPowerDemand, which also resets the sign.
                if (consumerPool != null && frac.pcId > 0 && frac.pcId < consumerPool.Length)
                    consumerPool[frac.pcId].requiredEnergy = 0L;
                ClearPowerDemand(factory, frac.entityId, consumerPool);
                // Without cargo traffic the table still has its power cleared but does no belt
                // work.
                if (traffic == null) continue;
                // A belt id of 0 means the slot lost its binding; HealBindSlot rebinds it from the
                // entity's connections before the lanes run this tick.
                if (frac.belt0 == 0) HealBindSlot(sys, factory, fracPool, i, frac.entityId, 0);
                if (frac.belt1 == 0) HealBindSlot(sys, factory, fracPool, i, frac.entityId, 1);
                if (frac.belt2 == 0) HealBindSlot(sys, factory, fracPool, i, frac.entityId, 2);
                // One key per planet and entity is shared by the three lanes; HandleLane derives a
                // separate rate budget for each lane from it.
                long key = EmcSystem.MakeKey(factory.planet.id, frac.entityId);
                HandleLane(traffic, frac.belt0, frac.isOutput0, 0, key);
                HandleLane(traffic, frac.belt1, frac.isOutput1, 1, key);
                HandleLane(traffic, frac.belt2, frac.isOutput2, 2, key);
            }

            // ---- 转化箱：非输出物品折算成 E，输出物品补到一组 ----
            if (factory.factoryStorage != null && factory.factoryStorage.storagePool != null)
            {
                var storagePool = factory.factoryStorage.storagePool;
                for (int i = 1; i < storagePool.Length; i++)
                {
                    var box = storagePool[i];
                    if (box == null || box.id != i || box.entityId <= 0 || box.entityId >= factory.entityPool.Length) continue;
                    if (factory.entityPool[box.entityId].protoId != TransmutationTablePlugin.BoxItemId) continue;
                    long key = EmcSystem.MakeKey(factory.planet.id, box.entityId);
                    // An outItem of zero or less means the box has no output, so every grid is
                    // sold.
                    int outItem = EmcSystem.GetBoxOutput(key);
                    ClearPowerDemand(factory, box.entityId, consumerPool);
                    if (box.grids != null)
                    {
                        for (int g = 0; g < box.size && g < box.grids.Length; g++)
                        {
                            var grid = box.grids[g];
                            if (grid.itemId <= 0 || grid.count <= 0) continue;
                            // Grids holding the output item are kept, and all others are sold in
                            // full.
                            if (outItem > 0 && grid.itemId == outItem) continue;
                            EmcSystem.Learn(grid.itemId);
                            // Box sales go to Balance and PickedTotal but not to StationBuyEarned.
                            EmcSystem.Balance += EmcSystem.EmcOf(grid.itemId) * grid.count + EmcSystem.SprayCostPerIncPoint(grid.inc, grid.count) * grid.inc;
                            PickedTotal += grid.count;
                            // A filtered grid keeps its filter item with count 0, so the slot
                            // stays reserved; an unfiltered grid is emptied and its stackSize
                            // zeroed. The copy is written back to apply this.
                            grid.itemId = grid.filter;
                            grid.count = 0;
                            grid.inc = 0;
                            if (grid.filter == 0) grid.stackSize = 0;
                            box.grids[g] = grid;
                        }
                    }
                    if (outItem > 0 && box.grids != null)
                    {
                        // have sums the output across all grids; top-ups stop at one stack, or at
                        // 100 when the item has no proto.
                        int have = 0;
                        for (int g = 0; g < box.size && g < box.grids.Length; g++)
                            if (box.grids[g].itemId == outItem) have += box.grids[g].count;
                        int stackSize = LDB.items.Select(outItem)?.StackSize ?? 100;
                        if (have < stackSize)
                        {
                            var cfg = EmcSystem.GetBuildCfg(key);
                            // Table lanes use key*4 plus 0 to 2, so plus 3 gives the box its own
                            // budget without colliding.
                            long budgetKey = key * 4L + 3L;
                            double budget = TakeRateBudget(budgetKey, Math.Max(1, cfg.OutputSpeed));
                            // Worked example: stack 100, have 60 and budget 30.4 give want 30; at
                            // 12 E per item and Balance 200, floor(200/12) = 16 caps want at 16.
                            int want = Math.Min(stackSize - have, (int)budget);
                            int incPer = EmcSystem.SprayInc(cfg.SprayLevel);
                            double costPer = EmcSystem.EmcOf(outItem) + EmcSystem.SprayCostPerItem(cfg.SprayLevel);
                            // The 1e-9 lets a balance a hair under an exact multiple still afford
                            // it: 35.9999999999 against a cost of 12 buys 3, not 2.
                            want = Math.Min(want, (int)Math.Floor((EmcSystem.Balance + 1e-9) / costPer));
                            if (want > 0)
                            {
                                // AddItem may take fewer than want, and only the amount added is
                                // charged to Balance.
                                int added = box.AddItem(outItem, want, want * incPer, out int _, false);
                                if (added > 0)
                                {
                                    EmcSystem.Balance -= costPer * added;
                                    InsertOkTotal += added;
                                }
                            }
                            else NoEmcSkipTotal++;
                            // The rate budget is reduced by want, the amount requested this tick,
                            // and never by a negative amount.
                            SpendRateBudget(budgetKey, Math.Max(0, want));
                        }
                    }
                }
            }

            // ---- 转化站 ----
            if (factory.transport != null && factory.transport.stationPool != null)
            {
                var stationPool = factory.transport.stationPool;
                // Once per factory, these lists gather items that other stations on this planet
                // supply or demand locally; converter stations are left out so they do not feed
                // their own lists.
                _suppliedItems.Clear();
                _demandedItems.Clear();
                // 统计本星球其他物流塔的本地供应/需求物品
                for (int i = 1; i < stationPool.Length; i++)
                {
                    var st = stationPool[i];
                    if (st == null || st.id != i || st.entityId <= 0 || st.entityId >= factory.entityPool.Length) continue;
                    if (factory.entityPool[st.entityId].protoId == TransmutationTablePlugin.StationItemId || st.storage == null) continue;
                    for (int s = 0; s < st.storage.Length; s++)
                    {
                        var store = st.storage[s];
                        if (store.itemId <= 0) continue;
                        // Each item appears at most once per list, and remote logic is not read.
                        if (store.localLogic == ELogisticStorage.Supply)
                        {
                            if (!_suppliedItems.Contains(store.itemId)) _suppliedItems.Add(store.itemId);
                        }
                        else if (store.localLogic == ELogisticStorage.Demand && !_demandedItems.Contains(store.itemId))
                            _demandedItems.Add(store.itemId);
                    }
                }

                for (int i = 1; i < stationPool.Length; i++)
                {
                    var st = stationPool[i];
                    if (st == null || st.id != i || st.entityId <= 0 || st.entityId >= factory.entityPool.Length) continue;
                    if (factory.entityPool[st.entityId].protoId != TransmutationTablePlugin.StationItemId) continue;
                    long key = EmcSystem.MakeKey(factory.planet.id, st.entityId);
                    var cfg = EmcSystem.GetStationCfg(key);
                    // Only the first StationSlotCount slots are managed, and a station with no
                    // storage is skipped.
                    int slotCount = Math.Min(EmcSystem.StationSlotCount, st.storage != null ? st.storage.Length : 0);
                    if (slotCount <= 0) continue;
                    ClearPowerDemand(factory, st.entityId, consumerPool);

                    // 超出 6 格的残留槽折算成 E 并清空
                    for (int s = slotCount; s < st.storage.Length; s++)
                    {
                        // Slots at or beyond StationSlotCount are sold and cleared whenever they
                        // hold anything, so only managed slots carry goods.
                        ref StationStore extra = ref st.storage[s];
                        if (extra.itemId > 0 || extra.localLogic != ELogisticStorage.None || extra.count > 0)
                        {
                            ConvertSlotToEmc(ref extra);
                            factory.transport.SetStationStorage(i, s, 0, 0, ELogisticStorage.None, ELogisticStorage.None, null);
                        }
                    }

                    // With InfiniteDrones, idle drones are raised until working plus idle equals
                    // workDroneDatas.Length: 50 entries with 10 working and 5 idle adds 35.
                    if (cfg.InfiniteDrones && st.workDroneDatas != null && st.workDroneDatas.Length > 0)
                    {
                        int total = st.workDroneCount + st.idleDroneCount;
                        if (total < st.workDroneDatas.Length) st.idleDroneCount += st.workDroneDatas.Length - total;
                    }
                    // Energy is held at full with a floor of 30000000, and ships are zeroed every
                    // tick, so converter stations carry no vessels.
                    if (st.energyMax < 30000000L) st.energyMax = 30000000L;
                    if (st.energy < st.energyMax) st.energy = st.energyMax;
                    st.workShipCount = 0;
                    st.idleShipCount = 0;

                    // 输入带尾部的物品
                    _beltItems.Clear();
                    // Only input slots with a valid, live belt are read; an exception from
                    // GetItemIdAtRear is swallowed, and that belt adds no item.
                    if (st.slots != null && factory.cargoTraffic != null)
                    {
                        for (int s = 0; s < st.slots.Length; s++)
                        {
                            var slot = st.slots[s];
                            if (slot.dir != IODir.Input || slot.beltId <= 0 || slot.beltId >= factory.cargoTraffic.beltPool.Length) continue;
                            var belt = factory.cargoTraffic.beltPool[slot.beltId];
                            if (belt.id != slot.beltId) continue;
                            var path = factory.cargoTraffic.GetCargoPath(belt.segPathId);
                            if (path == null) continue;
                            int beltItem = 0;
                            try { beltItem = path.GetItemIdAtRear(); } catch { }
                            if (beltItem > 0 && !_beltItems.Contains(beltItem)) _beltItems.Add(beltItem);
                        }
                    }

                    // 需要供应的物品（输出）与需要收购的物品（输入）
                    _outWants.Clear();
                    _inWants.Clear();
                    // Outputs are listed first and win ties, so an item that is both a configured
                    // output and supplied elsewhere or on an input belt is only supplied.
                    foreach (int item in cfg.Outputs)
                        if (item > 0 && !_outWants.Contains(item)) _outWants.Add(item);
                    // AutoSupply supplies what other stations demand, and AutoBuy buys what they
                    // supply.
                    if (cfg.AutoSupply)
                        foreach (int item in _demandedItems)
                            if (!_outWants.Contains(item)) _outWants.Add(item);
                    if (cfg.AutoBuy)
                        foreach (int item in _suppliedItems)
                            if (!_outWants.Contains(item) && !_inWants.Contains(item)) _inWants.Add(item);
                    foreach (int item in _beltItems)
                        if (!_outWants.Contains(item) && !_inWants.Contains(item)) _inWants.Add(item);

                    // Only the first slotCount entries are reset, since later entries are never
                    // read.
                    for (int s = 0; s < slotCount; s++)
                    {
                        _wantItem[s] = 0;
                        _wantSupply[s] = false;
                        _wantDrain[s] = false;
                    }
                    // 已对上的槽保持不动；仍有订单在途的槽先保留等清空
                    for (int s = 0; s < slotCount; s++)
                    {
                        ref StationStore store = ref st.storage[s];
                        // List.Remove consumes the want, so a second slot with the same item and
                        // logic is not kept by this branch and is cleared later unless it still
                        // has orders in flight.
                        if (store.itemId > 0 && store.localLogic == ELogisticStorage.Supply && _outWants.Remove(store.itemId))
                        {
                            _wantItem[s] = store.itemId;
                            _wantSupply[s] = true;
                        }
                        else if (store.itemId > 0 && store.localLogic == ELogisticStorage.Demand && _inWants.Remove(store.itemId))
                        {
                            _wantItem[s] = store.itemId;
                            _wantSupply[s] = false;
                        }
                        else if (store.itemId > 0 && store.localOrder > 0)
                        {
                            // A slot whose item is no longer wanted but whose localOrder is above
                            // zero keeps its item and logic and is marked to drain, so it is not
                            // reset while orders are in flight.
                            _wantItem[s] = store.itemId;
                            _wantSupply[s] = store.localLogic == ELogisticStorage.Supply;
                            _wantDrain[s] = true;
                        }
                    }
                    // 剩余需求填入空槽，输出优先
                    for (int s = 0; s < slotCount && (_outWants.Count > 0 || _inWants.Count > 0); s++)
                    {
                        // Leftover wants fill free slots in list order, outputs before inputs.
                        // With 6 slots, 4 kept, 3 outputs and 2 inputs left, two outputs are
                        // placed while the third output and both inputs wait, and the lists are
                        // rebuilt next tick.
                        if (_wantItem[s] != 0) continue;
                        if (_outWants.Count > 0)
                        {
                            _wantItem[s] = _outWants[0];
                            _outWants.RemoveAt(0);
                            _wantSupply[s] = true;
                        }
                        else
                        {
                            _wantItem[s] = _inWants[0];
                            _inWants.RemoveAt(0);
                            _wantSupply[s] = false;
                        }
                    }

                    for (int s = 0; s < slotCount; s++)
                    {
                        ref StationStore store = ref st.storage[s];
                        // Slots with no plan are sold and reset to empty with no logic.
                        if (_wantItem[s] == 0)
                        {
                            if (store.itemId > 0 || store.localLogic != ELogisticStorage.None || store.count > 0)
                            {
                                ConvertSlotToEmc(ref store);
                                factory.transport.SetStationStorage(i, s, 0, 0, ELogisticStorage.None, ELogisticStorage.None, null);
                            }
                            continue;
                        }
                        var logic = _wantSupply[s] ? ELogisticStorage.Supply : ELogisticStorage.Demand;
                        // A changed item or logic sells the old contents first, then sets the slot
                        // to the new item with 9999 and the planned local logic, with remote logic
                        // None.
                        if (store.itemId != _wantItem[s] || store.localLogic != logic)
                        {
                            ConvertSlotToEmc(ref store);
                            factory.transport.SetStationStorage(i, s, _wantItem[s], 9999, logic, ELogisticStorage.None, null);
                            // The ref is taken again after SetStationStorage so the writes below
                            // reach the current entry of st.storage.
                            store = ref st.storage[s];
                        }
                        if (_wantSupply[s])
                        {
                            // 供应槽保持在 3/4 容量：多余的折回 E，不足的用 E 补
                            if (_wantDrain[s] || store.itemId <= 0) continue;
                            var build = EmcSystem.GetBuildCfg(key);
                            int incPer = EmcSystem.SprayInc(build.SprayLevel);
                            double costPer = EmcSystem.EmcOf(store.itemId) + EmcSystem.SprayCostPerItem(build.SprayLevel);
                            // target uses integer division, so a max of 9999 gives 29997 / 4 =
                            // 7499.
                            int target = store.max * 3 / 4;
                            if (store.count > target)
                            {
                                // Surplus is credited at costPer, which includes the spray price,
                                // and inc is reset to target times incPer, so after a sale the
                                // slot's inc matches the build's spray level.
                                int surplus = store.count - target;
                                EmcSystem.Learn(store.itemId);
                                double earned = costPer * surplus;
                                EmcSystem.Balance += earned;
                                StationBuyEarned += earned;
                                PickedTotal += surplus;
                                store.count = target;
                                store.inc = target * incPer;
                            }
                            else if (store.count < target)
                            {
                                // Refills are capped by the balance: target 7499, count 7000,
                                // costPer 2 and Balance 600 give need 499, capped at 300.
                                int need = target - store.count;
                                int affordable = (int)Math.Floor((EmcSystem.Balance + 1e-9) / costPer);
                                need = Math.Min(need, affordable);
                                if (need > 0)
                                {
                                    EmcSystem.Balance -= costPer * need;
                                    StationSupplySpent += costPer * need;
                                    store.count += need;
                                    store.inc += need * incPer;
                                    InsertOkTotal += need;
                                }
                                else NoEmcSkipTotal++;
                            }
                        }
                        else if (store.count > 0 && store.itemId > 0)
                        {
                            // 收购槽：全部折算成 E
                            EmcSystem.Learn(store.itemId);
                            // Demand slots are emptied on every pass, so they hold no stock from
                            // one tick to the next; the sale counts toward StationBuyEarned.
                            double earned = EmcSystem.EmcOf(store.itemId) * store.count + EmcSystem.SprayCostPerIncPoint(store.inc, store.count) * store.inc;
                            EmcSystem.Balance += earned;
                            StationBuyEarned += earned;
                            PickedTotal += store.count;
                            store.count = 0;
                            store.inc = 0;
                        }
                    }
                }
            }

            // Warns every 600 ticks when a planet has fractionators but none is a table; the
            // heartbeat logs every 6000 ticks when one was found.
            if (!foundTable && sys.fractionatorCursor > 1 && TickCount % 600L == 1L)
                TransmutationTablePlugin.Log.LogWarning($"[转化桌] 星球上有 {sys.fractionatorCursor - 1} 个分馏器组件，但没有一个是转化桌 (TableItemId={TransmutationTablePlugin.TableItemId})");
            if (foundTable && TickCount % 6000L == 5L)
                TransmutationTablePlugin.Log.LogInfo($"[心跳] tick={TickCount} 转化桌识别正常");
        }

        // 分馏器槽位丢了传送带绑定时，按实体连接重新绑定
        static void HealBindSlot(FactorySystem sys, PlanetFactory factory, FractionatorComponent[] fracPool, int fid, int entityId, int slot)
        {
            try
            {
                // Reads what the entity's given slot connects to. Only a live belt on the other
                // end is bound, taking its direction from the connection.
                factory.ReadObjectConn(entityId, slot, out bool isOutput, out int otherObjId, out int otherSlot);
                if (otherObjId <= 0 || otherObjId >= factory.entityPool.Length) return;
                int beltId = factory.entityPool[otherObjId].beltId;
                if (beltId <= 0 || beltId >= factory.cargoTraffic.beltPool.Length || factory.cargoTraffic.beltPool[beltId].id != beltId) return;
                // The pool entry is changed through a ref so the binding persists beyond this
                // call.
                ref FractionatorComponent frac = ref fracPool[fid];
                switch (slot)
                {
                    case 0: frac.belt0 = beltId; frac.isOutput0 = isOutput; break;
                    case 1: frac.belt1 = beltId; frac.isOutput1 = isOutput; break;
                    case 2: frac.belt2 = beltId; frac.isOutput2 = isOutput; break;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and leaves the belt id at 0, so the rebind is
                // tried again next tick.
                TransmutationTablePlugin.Log.LogWarning($"自愈绑定异常(slot={slot}): {ex.Message}");
            }
        }

        // 输出带：按速率预算用 E 向带头插入配置物品；输入带：从带尾取物品折算成 E
        static void HandleLane(CargoTraffic traffic, int beltId, bool isOutput, int lane, long configKey)
        {
            // Belts that are out of range or freed are ignored.
            if (beltId <= 0 || beltId >= traffic.beltPool.Length) return;
            if (traffic.beltPool[beltId].id != beltId) return;
            // Lanes 0 to 2 give budget keys key*4 to key*4+2, one per lane.
            long budgetKey = configKey * 4L + lane;
            var cfg = EmcSystem.GetBuildCfg(configKey);
            if (isOutput)
            {
                int outItem = EmcSystem.GetOutput(configKey, lane);
                if (outItem <= 0) return;
                // The budget is truncated to whole items; less than one item's worth returns
                // without spending, so the fraction keeps growing.
                int budget = (int)TakeRateBudget(budgetKey, Math.Max(1, cfg.OutputSpeed));
                if (budget <= 0) return;
                int incPer = EmcSystem.SprayInc(cfg.SprayLevel);
                double costPer = EmcSystem.EmcOf(outItem) + EmcSystem.SprayCostPerItem(cfg.SprayLevel);
                int inserted = 0;
                // Items go one at a time, so a full belt or a short balance stops the loop early
                // and only what went in is charged. With budget 3, Balance 25 and cost 10, two
                // items are inserted and the third stops on the balance.
                for (int n = 0; n < budget; n++)
                {
                    if (EmcSystem.Balance + 1e-9 < costPer)
                    {
                        NoEmcSkipTotal++;
                        break;
                    }
                    if (traffic.TryInsertItemAtHead(beltId, outItem, 1, (byte)incPer))
                    {
                        EmcSystem.Balance -= costPer;
                        InsertOkTotal++;
                        inserted++;
                    }
                    else
                    {
                        InsertFailTotal++;
                        break;
                    }
                }
                SpendRateBudget(budgetKey, inserted);
                return;
            }
            // Input lanes take one cargo from the belt rear and price its whole stack with its
            // inc: a stack of 4 at 10 E adds 40 plus the value of its inc points.
            int picked = traffic.TryPickItemAtRear(beltId, 0, null, out byte stack, out byte inc);
            if (picked > 0)
            {
                EmcSystem.Learn(picked);
                double gain = EmcSystem.EmcOf(picked) * stack + EmcSystem.SprayCostPerIncPoint(inc, stack) * inc;
                EmcSystem.Balance += gain;
                PickedTotal++;
            }
        }

        // ================================================================
        // 游戏内红字提示 → 同步写日志（同一条只记一次，常见提示跳过）。
        // ================================================================
        static readonly HashSet<string> _seenTips = new HashSet<string>();
        static readonly string[] _benignTips = { "材料不足", "背包已满", "配方未解锁", "该配方", "无法", "不足", "需要" };

        static void LogTip(string text)
        {
            try
            {
                // A text is recorded in _seenTips before the benign check, so each distinct text,
                // benign or not, is handled at most once per process.
                if (string.IsNullOrEmpty(text) || !_seenTips.Add(text)) return;
                // Any text containing one of these fragments is dropped; the short ones, such as
                // 不足, match many tips.
                foreach (var s in _benignTips) if (text.Contains(s)) return;

                // 调用链（过滤掉 Harmony/Traverse 帧，最多 6 帧）
                var frames = Environment.StackTrace.Split('\n');
                var sb = new System.Text.StringBuilder();
                int shown = 0;
                // At most six frames are kept, after skipping blank lines and any frame mentioning
                // Harmony, Traverse or LogTip itself.
                for (int t = 0; t < frames.Length && shown < 6; t++)
                {
                    string f = frames[t].Trim();
                    if (f.Length == 0) continue;
                    if (f.Contains("Harmony") || f.Contains("LogTip") || f.Contains("Traverse")) continue;
                    sb.Append("  ← ").Append(f).Append('\n');
                    shown++;
                }
                Diag.Warn("游戏内红字提示", $"{text}\n{sb}");
            }
            catch { /* 日志 Postfix 绝不能崩游戏 */ }
        }

        /// <summary>
        /// Each Popup overload is patched by its exact parameter types, and every one forwards only
        /// the text to LogTip.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(UIRealtimeTip), "Popup", new Type[] { typeof(string), typeof(bool), typeof(int) })]
        public static void UIRealtimeTip_Popup_Str_Postfix(string text) => LogTip(text);
        [HarmonyPostfix, HarmonyPatch(typeof(UIRealtimeTip), "Popup", new Type[] { typeof(string), typeof(Vector2), typeof(int) })]
        public static void UIRealtimeTip_Popup_V2_Postfix(string text) => LogTip(text);
        [HarmonyPostfix, HarmonyPatch(typeof(UIRealtimeTip), "Popup", new Type[] { typeof(string), typeof(Vector2), typeof(bool) })]
        public static void UIRealtimeTip_Popup_V2B_Postfix(string text) => LogTip(text);
        [HarmonyPostfix, HarmonyPatch(typeof(UIRealtimeTip), "Popup", new Type[] { typeof(string), typeof(Vector3), typeof(bool), typeof(int) })]
        public static void UIRealtimeTip_Popup_V3_Postfix(string text) => LogTip(text);
        [HarmonyPostfix, HarmonyPatch(typeof(UIRealtimeTip), "Popup", new Type[] { typeof(string), typeof(string), typeof(int) })]
        public static void UIRealtimeTip_Popup_Snd_Postfix(string text) => LogTip(text);
        [HarmonyPostfix, HarmonyPatch(typeof(UIRealtimeTip), "PopupAhead", new Type[] { typeof(string), typeof(bool), typeof(int) })]
        public static void UIRealtimeTip_PopupAhead_Postfix(string text) => LogTip(text);

        // ================================================================
        // 窗口分发
        // ================================================================
        [HarmonyPrefix, HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
        public static bool UIGame_OnPlayerInspecteeChange_Prefix(UIGame __instance, EObjectType objType, int objId)
        {
            try
            {
                bool ours = false;
                // Only an entity in the local planet's factory whose slot id matches is checked
                // against the three protos.
                if (objType == EObjectType.Entity && objId > 0 && __instance.gameData?.localPlanet?.factory != null)
                {
                    var pool = __instance.gameData.localPlanet.factory.entityPool;
                    if (objId < pool.Length && pool[objId].id == objId)
                    {
                        int pid = pool[objId].protoId;
                        ours = pid == TransmutationTablePlugin.TableItemId
                            || pid == TransmutationTablePlugin.BoxItemId
                            || pid == TransmutationTablePlugin.StationItemId;
                    }
                }
                // For one of the three protos, EmcWindow opens and the game's inspector is
                // skipped; for anything else an open EmcWindow closes and the game proceeds. After
                // an exception the game's handler still runs.
                if (ours) { EmcWindow.Open(objId); return false; }
                if (EmcWindow.IsOpen) EmcWindow.Close();
            }
            catch (Exception ex) { Diag.Error("窗口分发", ex); }
            return true;
        }
    }
}
