/*
 * Registers three buildable conversion facilities (a table, a box and a station) in the game's
 * prototype database through LDBTool. Each one is cloned from an existing building found by its
 * prefab flags, by its name or by a fixed ID. Awake hooks RegisterProtos into LDBTool's pre-add
 * step, which creates and queues the item IDs, recipe IDs, recipe grid cells, purple-tinted models
 * and scaled recipes. It hooks AfterProtosAdded into the post-add step, which preloads those
 * protos, ties them to their unlock techs, gives them purple icons and rebuilds their recipe
 * links. The static proto and ID fields carry state between the two steps, and TablePatches
 * receives the final recipe IDs. Every frame the plugin also tries to install the build menu and
 * hands out one of each building on F9, and the EMC data is saved and loaded by passing the
 * mod-save streams to EmcSystem.
 */
using BepInEx;
using BepInEx.Logging;
using crecheng.DSPModSave;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TransmutationTable
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    public class TransmutationTablePlugin : BaseUnityPlugin, IModCanSave
    {
        /// <summary>
        /// The GUID is also the Harmony instance ID, so UnpatchSelf in OnDestroy removes only the
        /// patches applied under this ID.
        /// </summary>
        public const string PluginGuid = "mimenex.TransmutationTable";
        public const string PluginName = "TransmutationTable";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// These IDs start as defaults and are overwritten by PreloadProto with each proto's ID as
        /// it stands after registration. GiveItem and ItemRecipeMap then read the updated values.
        /// </summary>
        public static int TableItemId = 9701;
        public static int BoxItemId = 9703;
        public static int StationItemId = 9705;

        /// <summary>
        /// RegisterProtos fills these proto fields and AfterProtosAdded reads them. Any field left
        /// null, because its template was missing or registration threw partway, is skipped by
        /// every post-add helper.
        /// </summary>
        internal static ItemProto TableProto;
        internal static RecipeProto TableRecipe;
        internal static ItemProto BoxProto;
        internal static RecipeProto BoxRecipe;
        internal static ItemProto StationProto;
        internal static RecipeProto StationRecipe;
        /// <summary>
        /// The template items are kept so ApplyPurpleIcon can take their icon or model icon as the
        /// source for the tinted icon.
        /// </summary>
        internal static ItemProto TableTemplate;
        internal static ItemProto BoxTemplate;
        internal static ItemProto StationTemplate;

        internal static ManualLogSource Log;
        /// <summary>
        /// The instance is kept so OnDestroy can remove exactly these patches.
        /// </summary>
        internal Harmony HarmonyInstance;

        private void Awake()
        {
            // The logger is copied into a static field because the registration callbacks and
            // helpers are static and have no plugin instance.
            Log = Logger;

            // RegisterProtos must run during the pre-add step so CommitBuilding's PreAddProto
            // calls are queued in time. AfterProtosAdded needs the protos already placed in
            // dataArray so it can find their slots.
            xiaoye97.LDBTool.PreAddDataAction += RegisterProtos;
            xiaoye97.LDBTool.PostAddDataAction += AfterProtosAdded;

            // The four patch classes and the manual patches are all applied through one Harmony
            // instance, so a single UnpatchSelf undoes them all.
            HarmonyInstance = new Harmony(PluginGuid);
            HarmonyInstance.PatchAll(typeof(AbnormalityGuard));
            HarmonyInstance.PatchAll(typeof(ProtoGuard));
            HarmonyInstance.PatchAll(typeof(TablePatches));
            HarmonyInstance.PatchAll(typeof(TechTreeSlotExtendPatch));
            TablePatches.RegisterManualPatches(HarmonyInstance);

            Logger.LogInfo("转化桌已加载 (EMC system ready)");
        }

        private void OnDestroy()
        {
            // The same delegates are removed so a destroyed plugin leaves no callbacks in
            // LDBTool's events.
            xiaoye97.LDBTool.PreAddDataAction -= RegisterProtos;
            xiaoye97.LDBTool.PostAddDataAction -= AfterProtosAdded;
            if (HarmonyInstance != null)
                HarmonyInstance.UnpatchSelf();
        }

        /// <summary>
        /// Runs every frame. Each step has its own try, so an exception in menu installation does
        /// not stop the F9 handout, and neither one escapes into Unity's update loop.
        /// </summary>
        private void Update()
        {
            // 建造菜单安装（每帧尝试）
            try { BuildMenuInstaller.TryInstall(); } catch (Exception ex) { Diag.Error("建造菜单安装", ex); }

            try
            {
                // The check for game data and the main player keeps F9 inactive when no game is
                // loaded, because GiveItem writes into the player's package.
                if (Input.GetKeyDown(KeyCode.F9) && GameMain.data != null && GameMain.mainPlayer != null)
                {
                    GiveItem(TableItemId, "转化桌");
                    GiveItem(BoxItemId, "转化箱");
                    GiveItem(StationItemId, "转化站");
                }
            }
            catch (Exception ex) { Diag.Error("F9 发放", ex); }
        }

        /// <summary>
        /// Adds one unit of the item to the player's package. It pops a tip for each of three
        /// outcomes: the proto is not in LDB.items, the package took nothing, or the item was
        /// added.
        /// </summary>
        private static void GiveItem(int itemId, string label)
        {
            // Select returns null when registration never produced this ID, for example when the
            // template was missing. The tip then tells the player to restart rather than trying to
            // add an unknown item.
            ItemProto p = LDB.items.Select(itemId);
            if (p == null)
            {
                UIRealtimeTip.Popup(label + " 物品尚未注册，请重启游戏", false, 0);
                return;
            }
            // AddItem returns how many the package took; 0 means it was full.
            if (GameMain.mainPlayer.package.AddItem(itemId, 1, 0, out int _, false) <= 0)
            {
                UIRealtimeTip.Popup("背包已满，未能获得 " + label, false, 0);
                return;
            }
            UIRealtimeTip.Popup("已获得 " + label + " ×1（F9 随时领取）", true, 0);
            Log.LogInfo("F9 发放" + label + " ×1");
        }

        // ===== Proto 注册（必须在 PreAddDataAction 期间完成）=====

        private static void RegisterProtos()
        {
            // Any exception in here is reported once through Diag and ends registration. Buildings
            // already committed stay registered, and those not yet reached keep null statics.
            try
            {
                // The fractionator is the required template. Without it none of the three
                // buildings is registered, because the method returns before ID allocation.
                ItemProto template = FindFractionator();
                if (template == null)
                {
                    // For diagnosis, the log records the item count, or -1 when dataArray is null,
                    // and the Name|name pairs of at most the first 30 entries.
                    ItemProto[] arr = LDB.items?.dataArray;
                    var sb = new System.Text.StringBuilder("dataArray=");
                    sb.Append(arr != null ? arr.Length : -1).Append("; 样例: ");
                    if (arr != null)
                        for (int i = 0; i < Math.Min(30, arr.Length); i++)
                            sb.Append('[').Append(arr[i]?.Name).Append('|').Append(arr[i]?.name).Append("] ");
                    Log.LogError("找不到分馏器原型，转化桌注册失败。" + sb);
                    return;
                }
                Log.LogInfo(string.Format(
                    "模板分馏器: ID={0} Name={1} ModelIndex={2}",
                    template.ID, template.Name, template.ModelIndex));

                // —— 三件建筑各自独立的空闲 ID ——
                HashSet<int> usedItemIds = GetUsedItemIds(), usedRecipeIds = GetUsedRecipeIds();
                // Worked example with all of 9701 to 9706 free in both sets: the table item gets
                // 9701, its recipe 9702, the box item 9703, its recipe 9704, the station item 9705
                // and its recipe 9706. Item and recipe IDs are drawn from separate sets, so the
                // same number can appear in both.
                int tableItemId = FindFreeId(usedItemIds, 9701, 11899);
                int tableRecipeId = FindFreeId(usedRecipeIds, tableItemId + 1, 11999);
                int boxItemId = FindFreeId(usedItemIds, tableItemId + 2, 11899);
                int boxRecipeId = FindFreeId(usedRecipeIds, boxItemId + 1, 11999);
                // Neither the table ID nor the box ID has been registered yet; FindFreeId adds each
                // ID it hands out to the set it searched, so later searches skip it.
                int stationItemId = FindFreeId(usedItemIds, tableItemId + 4, 11899);
                int stationRecipeId = FindFreeId(usedRecipeIds, stationItemId + 1, 11999);

                // The three build indexes are fixed values copied into each ItemProto's
                // BuildIndex.
                const int tableBuildIndex = 404, boxBuildIndex = 405, stationBuildIndex = 406;
                // The techs are looked up only to set preTech on the recipes. EnsureRecipeAttached
                // later adds each recipe to the same tech IDs' unlock lists.
                TechProto tableTech = LDB.techs?.Select(1603);
                TechProto boxTech = LDB.techs?.Select(1601);
                TechProto stationTech = LDB.techs?.Select(1605);

                // —— 在高斯塔配方格之后预分配三个互不重叠的配方格 ——
                int[] grids = AllocateGridsBelow(FindGaussTurretGrid(), 3);
                int tableGrid = grids[0], boxGrid = grids[1], stationGrid = grids[2];

                // 转化桌：克隆分馏器模型并淡淡染紫，使用独立的 ModelIndex。
                int tableModelIndex = RegisterPurpleModel(template, "转化桌-紫", 0.35f);

                // —— 转化桌（堆叠 20）——
                ItemProto tableProto = new ItemProto
                {
                    ID = tableItemId,
                    Name = "转化桌",
                    SID = "转化桌",
                    Description = "向内投入任意物品即可转化为 EMC 存储，再从 EMC 中换取需要的物品。所有转化桌共享同一个 EMC 空间，销毁建筑不会损失数据。",
                    IconPath = template.IconPath,
                    ModelIndex = tableModelIndex,
                    ModelCount = template.ModelCount,
                    IsEntity = true,
                    CanBuild = true,
                    BuildInGas = template.BuildInGas,
                    HpMax = template.HpMax,
                    StackSize = 20,
                    BuildMode = template.BuildMode,
                    GridIndex = template.GridIndex,
                    UnlockKey = tableItemId,
                    DescFields = template.DescFields,
                    Upgrades = new int[0],
                    BuildIndex = tableBuildIndex,
                    handcraftProductCount = 1
                };
                // The fallback ingredients are used only when no recipe producing the template is
                // found. Each ID is resolved by English name, then Chinese name, then the given
                // number, and the fallback counts are used as given without the ×3 scaling.
                var tableCosts = ScaleTemplateRecipe(template, new[] {
                    ResolveIdOr("steel", "钢材", 1103), ResolveIdOr("stone brick", "石材", 1108),
                    ResolveIdOr("glass", "玻璃", 1110), ResolveIdOr("processor", "处理器", 1303) },
                    new[] { 24, 12, 12, 3 });
                // TimeSpend falls back to 240 when ScaleTemplateRecipe returns 0, which happens on
                // the fallback path or when the template recipe itself has a time of 0.
                RecipeProto tableRecipe = new RecipeProto
                {
                    ID = tableRecipeId,
                    Name = "制作转化桌",
                    SID = "制作转化桌",
                    Description = "制作一台转化桌。",
                    Type = ERecipeType.Assemble,
                    Handcraft = true,           // 可手工制作
                    Explicit = true,
                    GridIndex = tableGrid,
                    TimeSpend = tableCosts.timeSpend > 0 ? tableCosts.timeSpend : 240,
                    Items = tableCosts.items,
                    ItemCounts = tableCosts.counts,
                    Results = new[] { tableItemId },
                    ResultCounts = new[] { 1 },
                    IconPath = template.IconPath,
                    preTech = tableTech
                };

                // 三件建筑统一用 Commit（注册 Proto + 指向本配方 + 报告）。
                CommitBuilding(tableProto, tableRecipe);
                // The statics are assigned only after CommitBuilding returns, so a throw inside
                // the commit leaves the table fields null and the post-add step skips the table.
                TableProto = tableProto;
                TableRecipe = tableRecipe;
                TableTemplate = template;

                // ===== 转化箱：储物仓模型染紫 =====
                ItemProto storageBox = FindSmallStorageBox();
                if (storageBox != null)
                {
                    // The box model uses the default strength of 1, so it is tinted more strongly
                    // than the table.
                    int boxModelIndex = RegisterPurpleModel(storageBox, "转化箱-紫");
                    var boxProto = new ItemProto
                    {
                        ID = boxItemId,
                        Name = "转化箱",
                        SID = "转化箱",
                        Description = "储物仓造型的转化设施：用分拣器把任意物品送进箱内即自动转化为 EMC，在界面中取出的物品会出现在箱内，再用分拣器取走即可。EMC 余额全宇宙共享。",
                        IconPath = storageBox.IconPath,
                        ModelIndex = boxModelIndex,
                        ModelCount = storageBox.ModelCount,
                        IsEntity = true,
                        CanBuild = true,
                        BuildInGas = storageBox.BuildInGas,
                        HpMax = storageBox.HpMax,
                        StackSize = 20,
                        BuildMode = storageBox.BuildMode,
                        GridIndex = storageBox.GridIndex,
                        UnlockKey = boxItemId,
                        DescFields = storageBox.DescFields,
                        Upgrades = new int[0],
                        BuildIndex = boxBuildIndex,
                        handcraftProductCount = 1
                    };
                    // With the template recipe found, each of its ingredient counts is tripled.
                    // Otherwise 12 iron ingots and 12 stone bricks are used as written.
                    var boxCosts = ScaleTemplateRecipe(storageBox, new[] {
                        ResolveIdOr("iron ingot", "铁块", 1101), ResolveIdOr("stone brick", "石材", 1108) },
                        new[] { 12, 12 });
                    var boxRecipe = new RecipeProto
                    {
                        ID = boxRecipeId,
                        Name = "制作转化箱",
                        SID = "制作转化箱",
                        Description = "制作一台转化箱。",
                        Type = ERecipeType.Assemble,
                        Handcraft = true,
                        Explicit = true,
                        GridIndex = boxGrid,
                        TimeSpend = boxCosts.timeSpend > 0 ? boxCosts.timeSpend : 120,
                        Items = boxCosts.items,
                        ItemCounts = boxCosts.counts,
                        Results = new[] { boxItemId },
                        ResultCounts = new[] { 1 },
                        IconPath = storageBox.IconPath,
                        preTech = boxTech,
                    };
                    // 同「转化桌」：统一用 Commit（注册 Proto + 指向本配方 + 报告）。
                    CommitBuilding(boxProto, boxRecipe);
                    BoxProto = boxProto;
                    BoxRecipe = boxRecipe;
                    BoxTemplate = storageBox;
                }
                else
                {
                    Log.LogWarning("找不到储物仓原型，转化箱未注册");
                }

                // ===== 转化站：行星内物流站造型 =====
                ItemProto planetStation = FindPlanetStation();
                if (planetStation != null)
                {
                    int stationModelIndex = RegisterPurpleModel(planetStation, "转化站-紫");
                    var stationProto = new ItemProto
                    {
                        ID = stationItemId,
                        Name = "转化站",
                        SID = "转化站",
                        Description = "行星内物流站造型的转化设施：在界面中把槽位设为「收购」，物流无人机会把全星球该物品送来并转化为 EMC；设为「供应」则用 EMC 生成物品供无人机运往全星球。EMC 余额全宇宙共享。需要电力驱动物流无人机。",
                        IconPath = planetStation.IconPath,
                        ModelIndex = stationModelIndex,
                        ModelCount = planetStation.ModelCount,
                        IsEntity = true,
                        CanBuild = true,
                        BuildInGas = planetStation.BuildInGas,
                        HpMax = planetStation.HpMax,
                        StackSize = 20,
                        BuildMode = planetStation.BuildMode,
                        GridIndex = planetStation.GridIndex,
                        UnlockKey = stationItemId,
                        DescFields = planetStation.DescFields,
                        Upgrades = new int[0],
                        BuildIndex = stationBuildIndex,
                        handcraftProductCount = 1
                    };
                    // These fallback counts of 120, 120, 120 and 60 apply only when the planetary
                    // station's own recipe is not found. The recipe time then falls back to 600.
                    var stationCosts = ScaleTemplateRecipe(planetStation, new[] {
                        ResolveIdOr("steel", "钢材", 1103), ResolveIdOr("titanium ingot", "钛块", 1106),
                        ResolveIdOr("processor", "处理器", 1303), ResolveIdOr("particle container", "粒子容器", 1206) },
                        new[] { 120, 120, 120, 60 });
                    var stationRecipe = new RecipeProto
                    {
                        ID = stationRecipeId,
                        Name = "制作转化站",
                        SID = "制作转化站",
                        Description = "制作一座转化站。",
                        Type = ERecipeType.Assemble,
                        Handcraft = true,
                        Explicit = true,
                        GridIndex = stationGrid,
                        TimeSpend = stationCosts.timeSpend > 0 ? stationCosts.timeSpend : 600,
                        Items = stationCosts.items,
                        ItemCounts = stationCosts.counts,
                        Results = new[] { stationItemId },
                        ResultCounts = new[] { 1 },
                        IconPath = planetStation.IconPath,
                        preTech = stationTech,
                    };
                    // 同「转化桌/转化箱」：统一用 Commit（注册 Proto + 指向本配方 + 报告）。
                    CommitBuilding(stationProto, stationRecipe);
                    StationProto = stationProto;
                    StationRecipe = stationRecipe;
                    StationTemplate = planetStation;
                }
                else
                {
                    Log.LogWarning("找不到行星内物流站原型，转化站未注册");
                }
            }
            catch (Exception ex)
            {
                Diag.Error("Proto 注册", ex);
            }
        }

        /// <summary>
        /// 克隆模板模型的 prefab 并染紫，分配新 modelIndex 注册进 LDB.models。
        /// 原版模型只被复制，不被修改。
        /// 任何环节失败都返回原 ModelIndex，建筑照常能建（只是外观不变）。
        /// tintStrength 控制染色强度（1=强紫）；转化桌用更淡的 0.35。
        /// </summary>
        private static int RegisterPurpleModel(ItemProto src, string modelName, float tintStrength = 1f)
        {
            // Every failure path returns the source ModelIndex, so callers always get an index
            // they can build with. The catch also covers an index outside modelArray's bounds.
            try
            {
                // 模板模型：优先按 modelArray 取，回退 LDB.models.Select
                ModelProto tpl = LDB.models.modelArray[src.ModelIndex] ?? LDB.models.Select(src.ModelIndex);
                if (tpl == null || string.IsNullOrEmpty(tpl.PrefabPath))
                {
                    Log.LogWarning($"紫色模型: 找不到模板模型 {src.Name} (ModelIndex={src.ModelIndex})，保持原外观");
                    return src.ModelIndex;
                }
                GameObject original = Resources.Load<GameObject>(tpl.PrefabPath);
                if (original == null)
                {
                    Log.LogWarning($"紫色模型: Prefab 加载失败 {tpl.PrefabPath}，保持原外观");
                    return src.ModelIndex;
                }

                // 找一个空闲的 modelIndex（从 maxModelIndex+1 起找第一个 LDB.models.Select 为空的槽）
                int modelIndex = ModelProto.maxModelIndex + 1;
                while (modelIndex < 2048 && LDB.models.Select(modelIndex) != null) modelIndex++;
                if (modelIndex >= 2048) return src.ModelIndex;

                // 克隆 prefab 并染紫
                GameObject clone = UnityEngine.Object.Instantiate(original);
                clone.name = modelName;
                clone.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(clone);
                PurpleModelTint.Apply(clone, tintStrength);

                // 克隆模板 ModelProto 的字段
                ModelProto p = new ModelProto
                {
                    ID = modelIndex,
                    Name = modelName,
                    SID = modelName,
                    OverrideName = modelName,
                    ObjectType = tpl.ObjectType,
                    RuinType = tpl.RuinType,
                    RendererType = tpl.RendererType,
                    RotSymmetry = tpl.RotSymmetry,
                    HpMax = tpl.HpMax,
                    HpUpgrade = tpl.HpUpgrade,
                    HpRecover = tpl.HpRecover,
                    RuinId = tpl.RuinId,
                    RuinCount = tpl.RuinCount,
                    RuinLifeTime = tpl.RuinLifeTime,
                    PrefabPath = tpl.PrefabPath, // 沿用模板
                };
                // prefabDesc is assigned after Preload, so whatever Preload leaves there is
                // replaced by a descriptor built from the tinted clone.
                p.Preload();
                p.prefabDesc = new PrefabDesc(modelIndex, clone); // prefabDesc 绑定染紫后的 clone
                // 残骸沿用模板
                if (tpl.prefabDesc != null)
                {
                    p.prefabDesc.wreckagePrefab = tpl.prefabDesc.wreckagePrefab;
                    p.prefabDesc.wreckagePrefabs = tpl.prefabDesc.wreckagePrefabs;
                    p.prefabDesc.wreckageFragments = tpl.prefabDesc.wreckageFragments;
                }
                // meshBounds 取 LOD0 网格，否则取主网格
                try
                {
                    if (p.prefabDesc.lodMeshes != null && p.prefabDesc.lodMeshes.Length > 0)
                        p.meshBounds = p.prefabDesc.lodMeshes[0].bounds;
                    else if (p.prefabDesc.mesh != null)
                        p.meshBounds = p.prefabDesc.mesh.bounds;
                }
                catch { }
                ModelProtoSet ms = LDB.models;
                // idx is the slot the new proto takes at the end of dataArray. dataIndices maps
                // the model ID to this slot.
                int idx = ms.dataArray.Length;
                // 1. 追加到 dataArray
                Array.Resize(ref ms.dataArray, idx + 1);
                ms.dataArray[idx] = p;
                // 2. 重建 modelArray 索引
                ModelProto[] newArr = new ModelProto[Math.Max(2048, modelIndex + 1)];
                for (int i = 0; i < ms.dataArray.Length; i++)
                {
                    var d = ms.dataArray[i];
                    if (d != null && d.ID < newArr.Length) newArr[d.ID] = d;
                }
                ms.modelArray = newArr;
                // 3. 写入 dataIndices
                var dataIndicesField = AccessTools.Field(typeof(ProtoSet<ModelProto>), "dataIndices");
                if (dataIndicesField != null)
                {
                    var indices = dataIndicesField.GetValue(ms) as Dictionary<int, int>;
                    if (indices != null) indices[modelIndex] = idx;
                    else dataIndicesField.SetValue(ms, new Dictionary<int, int> { { modelIndex, idx } });
                }
                // maxModelIndex is advanced so the next call starts its search above this model.
                // The table, box and station clones therefore get distinct indexes.
                ModelProto.maxModelIndex = modelIndex;
                // modelIndices / modelOrders 数组
                if (ModelProto.modelIndices != null && modelIndex < ModelProto.modelIndices.Length)
                    ModelProto.modelIndices[modelIndex] = modelIndex;
                if (ModelProto.modelOrders != null && modelIndex < ModelProto.modelOrders.Length)
                    ModelProto.modelOrders[modelIndex] = 99999; // 放到展示顺序末尾，不影响原模型
                Log.LogInfo($"紫色模型注册成功: {modelName} modelIndex={modelIndex} (源 {tpl.ID}/{tpl.PrefabPath})");
                return modelIndex;
            }
            catch (Exception ex)
            {
                Diag.Error("紫色模型注册", ex);
                return src.ModelIndex; // 回退到原模型，保证建筑照常能建
            }
        }

        /// <summary>
        /// 建筑共用的「注册 Proto + 指向本配方 + 报告」收尾。
        /// 转化桌/转化箱/转化站统一走此处。
        /// 每件建筑自己的 UnlockKey == 自己的 ID。
        /// </summary>
        private static void CommitBuilding(ItemProto item, RecipeProto recipe)
        {
            // 注意：必须在 Proto 注册期间（PreAddDataAction）调用。
            xiaoye97.LDBTool.PreAddProto(item);
            // Both protos are queued into LDBTool's pre-add lists. The Results, ResultCounts and
            // UnlockKey fields set below are applied to the same queued objects.
            xiaoye97.LDBTool.PreAddProto(recipe);

            // 配方产物固定为本建筑 ×1
            recipe.Results = new[] { item.ID };
            recipe.ResultCounts = new[] { 1 };

            item.UnlockKey = item.ID;

            // 报告原料数量，便于诊断
            Log.LogInfo($"{item.Name} Proto 注册完成 Item={item.ID} Recipe={recipe.ID} ModelIndex={item.ModelIndex} " +
                $"配方={string.Join("+", recipe.ItemCounts)}");
        }

        /// <summary>
        /// 拷贝模板建筑的配方并把消耗 ×3，返回 (Items, ItemCounts, TimeSpend, GridIndex)。
        /// 找不到模板配方时用传入的 fallback 配方兜底（TimeSpend/GridIndex 返回 0）。
        /// </summary>
        private static (int[] items, int[] counts, int timeSpend, int gridIndex) ScaleTemplateRecipe(
            ItemProto src, int[] fallbackItems, int[] fallbackCounts)
        {
            try
            {
                // The search takes the first recipe in dataArray that lists src.ID among its
                // results and has a non-empty ingredient list. Recipes with null arrays are
                // skipped.
                RecipeProto[] recs = LDB.recipes?.dataArray;
                if (recs != null && src != null)
                {
                    foreach (var r in recs)
                    {
                        if (r?.Results == null || r.Items == null || r.ItemCounts == null) continue;
                        if (r.Items.Length == 0) continue;
                        if (Array.IndexOf(r.Results, src.ID) < 0) continue;
                        // The counts are copied before scaling so the template recipe is not
                        // changed. Example: {8, 4} becomes {24, 12}. A count of 0 becomes 1
                        // because of the Math.Max floor.
                        var counts = (int[])r.ItemCounts.Clone();
                        for (int i = 0; i < counts.Length; i++)
                            counts[i] = Math.Max(1, counts[i] * 3);
                        return ((int[])r.Items.Clone(), counts, r.TimeSpend, r.GridIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"模板配方读取失败（{src?.Name}），用写死值兜底: {ex.Message}");
            }
            // Both the no-match case and the exception case reach this return. A timeSpend of 0
            // tells callers to use their own default time.
            return (fallbackItems, fallbackCounts, 0, 0);
        }

        /// <summary>原版高斯塔配方的配方格（用作分配参考）。</summary>
        private static int FindGaussTurretGrid()
        {
            // Only recipes whose grid cell is 1101 or higher are accepted. The first match in
            // dataArray order wins.
            foreach (RecipeProto r in LDB.recipes?.dataArray ?? Array.Empty<RecipeProto>())
            {
                if (r?.Results == null) continue;
                if (r.GridIndex >= 1101 && Array.IndexOf(r.Results, 3001) >= 0) // 3001=高斯塔
                    return r.GridIndex;
            }
            return 0; // 找不到时为 0
        }

        /// <summary>
        /// 从 baseGrid 的下一行开始，为 count 件建筑分配互不重叠的空闲配方格。
        /// 先收集所有已注册配方占用的格，再逐格（每行最多 14 列、每页最多 8 行）向后查找空位。
        /// 找不到空位时回退到 baseGrid（不足 1101 时用 1101）。
        /// </summary>
        private static int[] AllocateGridsBelow(int baseGrid, int count)
        {
            // The occupied set holds every positive GridIndex of registered recipes. Each cell
            // assigned below is added to it, so later buildings skip it.
            var used = new HashSet<int>();
            foreach (RecipeProto r in LDB.recipes?.dataArray ?? Array.Empty<RecipeProto>())
                if (r != null && r.GridIndex > 0) used.Add(r.GridIndex);

            // Grid cells are encoded as page*1000 + row*100 + col, and the search starts one row
            // below baseGrid. Example: baseGrid 1601 gives page 1, row 7, col 1, so the first
            // candidate is 1701. With baseGrid 0 the first candidate is 1201.
            int page = Math.Max(1, baseGrid / 1000);
            int row = Math.Max(1, (baseGrid % 1000) / 100) + 1;
            int col = Math.Max(1, baseGrid % 100);
            var result = new int[count];
            for (int i = 0; i < count; i++)
            {
                bool placed = false;
                // Each building checks at most 400 cells. The column advances after every check,
                // including a successful one, so the next building starts at the following cell.
                for (int step = 0; step < 400 && !placed; step++)
                {
                    int g = page * 1000 + row * 100 + col;
                    if (col <= 14 && row <= 8 && !used.Contains(g)) { used.Add(g); result[i] = g; placed = true; }
                    col++;          // 列向右
                    if (col > 14) { col = 1; row++; }  // 行满则换下一行
                    if (row > 8) { row = 1; page++; }  // 页满则换下一页
                }
                // When no cell is found within 400 steps, the building gets baseGrid if it is at
                // least 1101, otherwise 1101. That cell may already be in use.
                if (!placed) result[i] = baseGrid >= 1101 ? baseGrid : 1101;
            }
            return result;
        }

        /// <summary>
        /// 行星内物流站原型（prefabDesc.isStation == true，且非星际物流站、非采集站）。
        /// 用作转化站造型模板。找不到时按名称回退。
        /// </summary>
        private static ItemProto FindPlanetStation()
        {
            ItemProto[] items = LDB.items?.dataArray;
            ItemProto fallback = null;

            if (items != null)
            {
                // The first station in dataArray that is neither interstellar nor a collector is
                // taken. Items whose prefabDesc throws on read are skipped.
                foreach (var it in items)
                {
                    try
                    {
                        if (it?.prefabDesc == null) continue;
                        if (!it.prefabDesc.isStation) continue;
                        if (it.prefabDesc.isStellarStation) continue;
                        // 跳过采集站
                        if (it.prefabDesc.isCollectStation) continue;
                        if (it.prefabDesc.isVeinCollector) continue;
                        fallback = it;
                        break;
                    }
                    catch
                    {
                        // 读取异常，跳过
                    }
                }
            }

            // The name lookups always run, but their result is used only when the flag-based scan
            // found nothing.
            ItemProto byName =
                FindItemByName("行星内物流站") ??
                FindItemByName("行星内物流运输站") ??
                FindItemByName("Planetary Logistics Station");

            ItemProto result = fallback ?? byName;
            if (result != null)
                Log.LogInfo($"转化站模板: ID={result.ID} Name={result.Name} ModelIndex={result.ModelIndex} " +
                    $"maxItemKinds={result.prefabDesc?.stationMaxItemKinds ?? -1}");
            else
                Log.LogWarning("未找到行星内物流站原型，转化站可能未注册");
            return result;
        }

        /// <summary>
        /// 「储物仓」原版原型（prefabDesc.isStorage == true，取容量最小的一种）。
        /// 用作转化箱的造型模板。按名称回退。
        /// </summary>
        private static ItemProto FindSmallStorageBox()
        {
            ItemProto[] items = LDB.items?.dataArray;
            ItemProto fallback = null;
            int fallbackCap = int.MaxValue;
            if (items != null)
            {
                foreach (var it in items)
                {
                    try
                    {
                        if (it?.prefabDesc == null) continue;
                        if (!it.prefabDesc.isStorage) continue;
                        // Capacity is columns times rows. The smallest positive capacity wins, and
                        // on a tie the first one found is kept. For example, a 10×3 storage (30)
                        // beats a 10×6 one (60).
                        int cap = it.prefabDesc.storageCol * it.prefabDesc.storageRow;
                        if (cap <= 0) continue;
                        if (cap < fallbackCap) { fallback = it; fallbackCap = cap; }
                    }
                    catch { /* 跳过异常 */ }
                }
            }
            return fallback ?? FindItemByName("储物仓");
        }

        // ===== Proto 注册后的处理 =====

        private static void AfterProtosAdded()
        {
            // The steps run in a set order. Preloading comes first because PreloadProto updates
            // the static item IDs that ItemRecipeMap is keyed by. Binding fixes come before unlock
            // attachment, and the icon and recipe-chain rebuilds come after.
            try
            {
                PreloadProto(TableProto, ref TableItemId);
                PreloadRecipe(TableRecipe);
                PreloadProto(BoxProto, ref BoxItemId);
                PreloadRecipe(BoxRecipe);
                PreloadProto(StationProto, ref StationItemId);
                PreloadRecipe(StationRecipe);
                // A null recipe contributes recipe ID 0 here and in RecipeTechPairs. The tech
                // numbers match those used for preTech and EnsureRecipeAttached.
                TablePatches.TableRecipeId = TableRecipe?.ID ?? 0;
                TablePatches.RecipeTechPairs = new[]
                {
                    (TableRecipe?.ID ?? 0, 1603),
                    (BoxRecipe?.ID ?? 0, 1601),
                    (StationRecipe?.ID ?? 0, 1605)
                };

                // The map is cleared before refilling, so running this again leaves no entries for
                // buildings that were not registered.
                TablePatches.ItemRecipeMap.Clear();
                if (TableRecipe != null) TablePatches.ItemRecipeMap[TableItemId] = TableRecipe.ID;
                if (BoxRecipe != null) TablePatches.ItemRecipeMap[BoxItemId] = BoxRecipe.ID;
                if (StationRecipe != null) TablePatches.ItemRecipeMap[StationItemId] = StationRecipe.ID;

                // This runs before the recipe-chain rebuild, so FindRecipes works from recipes
                // whose Results hold only their own item.
                FixRecipeBindings();

                // 确保配方挂到各自的解锁科技
                EnsureRecipeAttached(BoxRecipe, 1601);
                EnsureRecipeAttached(TableRecipe, 1603);
                EnsureRecipeAttached(StationRecipe, 1605);

                // 紫色图标
                ApplyPurpleIcon(TableProto, TableRecipe, TableTemplate);
                ApplyPurpleIcon(BoxProto, BoxRecipe, BoxTemplate);
                ApplyPurpleIcon(StationProto, StationRecipe, StationTemplate);

                // 重建物品的配方链缓存
                RebuildItemRecipeLinks(TableProto, TableRecipe);
                RebuildItemRecipeLinks(BoxProto, BoxRecipe);
                RebuildItemRecipeLinks(StationProto, StationRecipe);

                ProtoGuard.EnsurePrefabDescArrays();

                Log.LogInfo($"转化设施就绪: 桌={TableItemId} 箱={BoxItemId} 站={StationItemId} 配方={TablePatches.TableRecipeId}");
            }
            catch (Exception ex)
            {
                Diag.Error("Preload", ex);
            }
        }

        /// <summary>
        /// 清空物品的配方缓存并重新查找；若仍找不到配方，则手动补齐为本建筑自己的配方。
        /// </summary>
        private static void RebuildItemRecipeLinks(ItemProto item, RecipeProto ownRecipe)
        {
            try
            {
                if (item == null || ownRecipe == null) return;
                // Traverse reaches the item's non-public cache fields and methods. Each cache is
                // set to null first so FindRecipes rebuilds it from the current recipe set.
                var t = Traverse.Create(item);
                foreach (var field in new[] { "recipes", "handcrafts", "makes", "handcraft", "maincraft", "rawMats" })
                    t.Field(field).SetValue(null);
                t.Method("FindRecipes").GetValue();

                // When FindRecipes still finds nothing, the recipe lists, main craft and handcraft
                // are filled by hand with the building's own recipe, the item is marked as not
                // raw, and raw materials are recomputed.
                if (item.recipes == null || item.recipes.Count == 0)
                {
                    // The product count comes from the first ResultCounts entry, or 1 when there
                    // is none. After CommitBuilding this is 1.
                    int productCount = ownRecipe.ResultCounts != null && ownRecipe.ResultCounts.Length > 0
                        ? ownRecipe.ResultCounts[0] : 1;
                    t.Field("recipes").SetValue(new List<RecipeProto> { ownRecipe });
                    t.Field("maincraft").SetValue(ownRecipe);
                    t.Field("maincraftProductCount").SetValue(productCount);
                    t.Field("handcrafts").SetValue(new List<RecipeProto> { ownRecipe });
                    t.Field("handcraft").SetValue(ownRecipe);
                    t.Field("handcraftProductCount").SetValue(1);
                    t.Field("isRaw").SetValue(false);
                    t.Field("rawMats").SetValue(null);
                    t.Method("ComputeRawMats").GetValue();
                    Log.LogWarning($"配方链手动补齐: {item.Name}({item.ID}) ← 配方 {ownRecipe.ID}");
                }

                // FindPreTech runs on both paths, so the pre-tech link reflects whichever recipe
                // list was left in place.
                t.Method("FindPreTech").GetValue();
            }
            catch (Exception ex) { Diag.Error("配方链重建", ex); }
        }

        /// <summary>
        /// 校验三件建筑的配方产物是否都只绑定自身物品，否则修正。
        /// </summary>
        internal static void FixRecipeBindings()
        {
            FixOne(TableRecipe, TableProto, "转化桌");
            FixOne(BoxRecipe, BoxProto, "转化箱");
            FixOne(StationRecipe, StationProto, "转化站");
        }

        /// <summary>
        /// FixRecipeBindings 单件 helper：配方产物必须是「单一自身 ×1」。
        /// </summary>
        private static void FixOne(RecipeProto recipe, ItemProto item, string label)
        {
            try
            {
                if (recipe == null || item == null) return;
                // The binding is accepted only when Results holds exactly one entry equal to the
                // item ID. Anything else, including null, is replaced with a single output of one.
                if (recipe.Results != null && recipe.Results.Length == 1 && recipe.Results[0] == item.ID) return;
                Log.LogWarning($"[{label}] 配方 {recipe.ID} 产物绑定错误: Results={string.Join(",", recipe.Results ?? new int[0])} → 修正为物品 ID {item.ID}");
                recipe.Results = new[] { item.ID };
                recipe.ResultCounts = new[] { 1 };
            }
            catch (Exception ex) { Log.LogError($"FixOne({label}) 异常: {ex}"); }
        }

        /// <summary>
        /// 在 [start, max] 内找一个未被占用的 ID；全部被占用时返回 start。
        /// </summary>
        private static int FindFreeId(HashSet<int> used, int start, int max)
        {
            // The range includes max. The ID found is added to used. When every ID in the range is
            // taken, start is returned even though it is in use; PreloadProto later logs that
            // collision.
            for (int id = start; id <= max; id++)
                if (used.Add(id)) return id;
            return start;
        }

        /// <summary>
        /// 原型预加载：在 dataArray 中找到该原型所在槽位并 Preload。
        /// 同时扫描是否发生 ID 冲突并记录日志。
        /// </summary>
        private static void PreloadProto(ItemProto proto, ref int idHolder)
        {
            if (proto == null) return;
            // The loop does two jobs in one pass. It counts other entries that share this proto's
            // ID, and it preloads the proto at the slot where it actually sits.
            var arr = LDB.items.dataArray;
            int collideCount = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && arr[i].ID == proto.ID && arr[i] != proto) collideCount++;
                if (arr[i] == proto) proto.Preload(i);
            }
            if (collideCount > 0)
                Log.LogError($"物品 ID {proto.ID}（{proto.Name}）与其他物品冲突！请删除 BepInEx/config/LDBTool/LDBTool.CustomID.cfg 后重启");
            // The ref parameter writes the final ID back into the caller's static field, such as
            // TableItemId.
            idHolder = proto.ID;
        }

        private static void PreloadRecipe(RecipeProto recipe)
        {
            if (recipe == null) return;
            var arr = LDB.recipes.dataArray;
            for (int i = 0; i < arr.Length; i++)
            {
                // Only the first slot holding this recipe object is preloaded.
                if (LDB.recipes.dataArray[i] == recipe)
                {
                    recipe.Preload(i);
                    break;
                }
            }
        }

        // ===== 查找辅助方法 =====

        /// <summary>
        /// 查找分馏器原型（prefabDesc.isFractionator == true）。
        /// 找不到时按名称匹配，最后回退到 ID 2311。
        /// </summary>
        private static ItemProto FindFractionator()
        {
            ItemProto[] items = LDB.items?.dataArray;
            if (items != null)
            {
                foreach (var it in items)
                {
                    try
                    {
                        // The first item flagged as a fractionator wins. Items whose prefabDesc
                        // throws on read are skipped.
                        if (it?.prefabDesc != null && it.prefabDesc.isFractionator)
                            return it;
                    }
                    catch { /* 访问异常，跳过该物品 */ }
                }
            }
            // 回退：名称匹配（英文名 Fractionator / 中文名 分馏器）
            return FindItemByName("Fractionator")
                ?? FindItemByName("分馏器")
                // 兜底：ID 2311（若不存在返回 null）
                ?? LDB.items.Select(2311);
        }

        /// <summary>
        /// 按名称匹配物品（同时匹配 Name 和 name 字段，忽略大小写）。
        /// </summary>
        private static ItemProto FindItemByName(string name)
        {
            ItemProto[] items = LDB.items?.dataArray;
            if (items == null) return null;
            foreach (var it in items)
            {
                if (it == null) continue;
                // Within each item, Name is checked before name, and the first item in dataArray
                // order that matches either one is returned.
                if (string.Equals(it.Name, name, StringComparison.OrdinalIgnoreCase)) return it;
                if (string.Equals(it.name, name, StringComparison.OrdinalIgnoreCase)) return it;
            }
            return null;
        }

        /// <summary>按名称解析物品 ID；找不到则返回 fallback。</summary>
        private static int ResolveIdOr(string englishName, string chineseName, int fallback)
        {
            // The English name is tried across all items before the Chinese name.
            ItemProto it = FindItemByName(englishName) ?? FindItemByName(chineseName);
            return it != null ? it.ID : fallback;
        }

        /// <summary>收集当前 LDB 中已被占用的物品 ID 集合（用于 ID 分配）。</summary>
        private static HashSet<int> GetUsedItemIds()
        {
            var set = new HashSet<int>();
            foreach (var it in LDB.items?.dataArray ?? Array.Empty<ItemProto>())
                if (it != null) set.Add(it.ID);
            return set;
        }

        /// <summary>收集当前 LDB 中已被占用的配方 ID 集合。</summary>
        private static HashSet<int> GetUsedRecipeIds()
        {
            var set = new HashSet<int>();
            foreach (var r in LDB.recipes?.dataArray ?? Array.Empty<RecipeProto>())
                if (r != null) set.Add(r.ID);
            return set;
        }

        // ===== 图标与科技挂接 =====

        /// <summary>
        /// 由模板物品图标生成紫色图标；物品图标无效时回退到模板模型的图标。
        /// 生成后写入物品、配方与本建筑模型的图标。
        /// </summary>
        private static void ApplyPurpleIcon(ItemProto item, RecipeProto recipe, ItemProto template)
        {
            try
            {
                Sprite purple = null;

                // The item icon is tried first and the template model's icon second, both tinted
                // at strength 0.5. If both are unavailable the building keeps its icon.
                Sprite src = template?.iconSprite;
                if (src != null) purple = PurpleModelTint.CreatePurpleIcon(src, 0.5f);
                if (purple == null && template != null)
                {
                    var tplModel = LDB.models?.Select(template.ModelIndex);
                    Sprite fromModel = tplModel?.iconSprite;
                    if (fromModel != null)
                    {
                        Log.LogInfo($"紫色图标: 物品图标源无效，回退到模型 {template.ModelIndex} 图标 ({fromModel.name})");
                        purple = PurpleModelTint.CreatePurpleIcon(fromModel, 0.5f);
                    }
                }

                if (purple == null)
                {
                    Log.LogWarning($"紫色图标: {template?.Name} 所有图标源均无效，保持原图标");
                    return;
                }

                // The tinted sprite is written into the private _iconSprite fields of both the
                // item and the recipe, so both show the purple icon.
                if (item != null)
                    Traverse.Create(item).Field("_iconSprite").SetValue(purple);
                if (recipe != null)
                    Traverse.Create(recipe).Field("_iconSprite").SetValue(purple);
                try
                {
                    // The model that is overridden is the building's own model. When purple
                    // tinting failed, the building keeps the template's shared model, which is left
                    // as it is.
                    var mp = item.ModelIndex != template.ModelIndex ? LDB.models?.Select(item.ModelIndex) : null;
                    mp?.OverrideIconSprite(purple);
                }
                catch { }
            }
            catch (Exception ex) { Diag.Error("紫色图标", ex); }
        }

        /// <summary>确保配方已挂到指定科技的解锁列表（兜底，幂等）。</summary>
        private static void EnsureRecipeAttached(RecipeProto recipe, int techId)
        {
            if (recipe == null) return;
            TechProto tech = LDB.techs?.Select(techId);
            if (tech == null)
            {
                Log.LogWarning($"配方挂接失败: 科技 {techId} 不存在，{recipe.Name}({recipe.ID}) 无法挂接");
                return;
            }

            // A tech keeps both a list of recipe IDs and a list of recipe objects. Each list is
            // checked and extended on its own, so calling this again adds no duplicates.
            bool inId = tech.UnlockRecipes != null && Array.IndexOf(tech.UnlockRecipes, recipe.ID) >= 0;
            bool inObj = tech.unlockRecipeArray != null && Array.IndexOf(tech.unlockRecipeArray, recipe) >= 0;

            if (!inId)
                tech.UnlockRecipes = tech.UnlockRecipes == null
                    ? new[] { recipe.ID }
                    : ArrayAddItem(tech.UnlockRecipes, recipe.ID);

            if (!inObj)
                tech.unlockRecipeArray = tech.unlockRecipeArray == null
                    ? new[] { recipe }
                    : ArrayAddItem(tech.unlockRecipeArray, recipe);

            // By this point unlockRecipeArray is non-null because one of the branches above filled
            // it. The log reports whether LDBTool had already attached the recipe or whether it
            // was added here.
            Log.LogInfo($"配方挂接确认: {recipe.Name}({recipe.ID}) → {tech.Name}({tech.ID}) " +
                (inId && inObj ? "LDBTool已挂接" : "已补挂") +
                $"，该科技现有 {tech.unlockRecipeArray.Length} 条配方");
        }

        /// <summary>
        /// Returns a new array one element longer, with the item at the end. The input array is not
        /// changed.
        /// </summary>
        private static T[] ArrayAddItem<T>(T[] array, T item)
        {
            T[] newArray = new T[array.Length + 1];
            Array.Copy(array, newArray, array.Length);
            newArray[array.Length] = item;
            return newArray;
        }

        // ===== IModCanSave 实现 =====

        public void Export(BinaryWriter w) => EmcSystem.Export(w);
        public void Import(BinaryReader r) => EmcSystem.Import(r);
        public void IntoOtherSave() => EmcSystem.ResetPlayerData();

        /// <summary>
        /// When drawing throws, the error is logged and the window is closed, so a window that
        /// failed is not left open.
        /// </summary>
        private void OnGUI()
        {
            try { EmcWindow.OnGUIWindow(); }
            catch (Exception ex) { Diag.Error("F9 GUI", ex); EmcWindow.Close(); }
        }
    }
}
