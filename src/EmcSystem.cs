/*
 * Keeps the item value table that the transmutation buildings price against, plus per-building
 * output slots, station settings, build settings, the player's balance and the set of learned
 * items. The value table is built lazily by EnsureBuilt on the first read. Build layers sources in
 * order: price file, built-in defaults, name/id anchors, recipe-derived values, then save-only
 * entries. Building entries are keyed by MakeKey(planet, entity). Export writes everything in one
 * versioned stream and Import reads it back. Import then forces a rebuild so that values from the
 * save are merged into the freshly derived table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace TransmutationTable
{
    // 万物转换表的数据层：EMC（能量物质等价）价值表 + 转化桌输出队列。
    public static class EmcSystem
    {
        /// <summary>
        /// Filled by Build from the item table; null until the first successful build, so callers
        /// go through SortedItems.
        /// </summary>
        private static List<ItemProto> _sortedItems;

        // 已知 EMC 的物品 id -> EMC 值
        private static Dictionary<int, double> _emc = new Dictionary<int, double>();
        /// <summary>
        /// Ids whose value came from the price file, the defaults or an anchor. Both recipe passes
        /// skip these ids, so a locked value is never replaced by a derived one.
        /// </summary>
        private static HashSet<int> _locked = new HashSet<int>();
        // 锚点（物品id, 候选名称, EMC）：先按 id 查找，找不到再按名称匹配
        private static readonly (int, string[], double)[] Anchors =
        {
            // 基础矿物
            (1001, new[] { "iron ore", "铁矿" }, 10),
            (1002, new[] { "copper ore", "铜矿" }, 10),
            (1003, new[] { "silicon ore", "硅石", "硅矿" }, 10),
            (1004, new[] { "titanium ore", "钛石", "钛矿" }, 10),
            (1005, new[] { "stone", "石矿", "石头" }, 10),
            (1006, new[] { "coal", "煤" }, 10),
            (1007, new[] { "crude oil", "原油" }, 20),
            (1011, new[] { "combustible iceberg", "可燃冰" }, 20),
            (1012, new[] { "kimberlite", "金伯利" }, 20),
            (1013, new[] { "fractal silicon", "分形硅" }, 20),
            (1014, new[] { "grating crystal", "光栅石" }, 20),
            (1015, new[] { "bamboo crystal", "刺笋结晶" }, 20),
            (1016, new[] { "unipolar magnet", "单极磁石" }, 80),
            (1000, new[] { "water", "水" }, 5),
            (1099, new[] { "sand", "沙土" }, 1),
            (0, new[] { "wood", "木材", "木头" }, 10),
            (1031, new[] { "植物燃料" }, 30),
            // 高级材料与燃料
            (1122, new[] { "antimatter", "反物质" }, 300),
            (1208, new[] { "critical photon", "临界光子" }, 50),
            (1211, new[] { "引力透镜" }, 200),
            (1608, new[] { "反物质胶囊" }, 400),
            (1803, new[] { "反物质燃料棒" }, 800),
            (1804, new[] { "湮灭燃料棒", "金色燃料棒" }, 1000),
            // 蓄电器
            (2207, new[] { "蓄电器（满）" }, 150),
            // 黑雾掉落
            (5201, new[] { "黑雾矩阵", "存储单元" }, 400),
            (5202, new[] { "硅基神经元" }, 400),
            (5203, new[] { "物质重组器" }, 400),
            (5204, new[] { "负熵奇点" }, 400),
            (5205, new[] { "核心素", "虚粒子" }, 400),
            (5206, new[] { "能量碎片" }, 80),
        };

        public const int StationSlotCount = 6;

        // 转化桌按「行星ID:实体ID」持久化输出队列，存档不丢
        private static Dictionary<long, int[]> _outputs = new Dictionary<long, int[]>();
        // 站点运行参数，按「行星ID:实体ID」持久化
        private static Dictionary<long, StationCfg> _stationCfgs = new Dictionary<long, StationCfg>();
        // 建筑程度配置（输出速度 / 增产剂喷涂层级）
        private static Dictionary<long, BuildCfg> _buildCfgs = new Dictionary<long, BuildCfg>();
        // 喷涂用增产剂 ID（0=无，1141/1142/1143=增产剂Mk.I/II/III）
        private static readonly int[] ProlifIds = { 0, 1141, 1142, 1143 };

        /// <summary>
        /// Per-station switches and output item list; a fresh instance counts as "default", and
        /// Export omits stations still in that state.
        /// </summary>
        public class StationCfg
        {
            public bool AutoBuy = true;
            public bool AutoSupply;
            public bool InfiniteDrones = true;
            public List<int> Outputs = new List<int>();
        }

        /// <summary>
        /// Per-building settings; instances left at OutputSpeed 60 and SprayLevel 0 are treated as
        /// default and not saved.
        /// </summary>
        public class BuildCfg
        {
            public int SprayLevel;          // 0..3 档位（对应 ProlifIds）
            public int OutputSpeed = 60;    // 输出速度 (原材料/分钟)
        }

        /// <summary>
        /// Returns the Ability of the proliferator at that tier, or 0 for tier 0, an out-of-range
        /// tier or a missing item.
        /// </summary>
        public static int SprayInc(int level)
        {
            return level > 0 && level < ProlifIds.Length ? LDB.items.Select(ProlifIds[level])?.Ability ?? 0 : 0;
        }

        // 喷涂一个物品的 EMC 成本
        public static double SprayCostPerItem(int level)
        {
            // Cost per item equals the proliferator's value divided by its HpMax, floored at 1;
            // for example, a value of 120 and an HpMax of 12 give 10.
            if (level <= 0 || level >= ProlifIds.Length) return 0;
            ItemProto proto = LDB.items.Select(ProlifIds[level]);
            if (proto == null) return 0;
            return EmcOf(ProlifIds[level]) / Math.Max(1, proto.HpMax);
        }

        // 注入指定增产点数的 EMC 成本（按每件的点数认定档位）
        public static double SprayCostPerIncPoint(int incPoints, int count)
        {
            // Tier is inferred from integer division of points by count. For example, 8 points
            // over 4 items give 2, which selects the tier whose Ability is 2; the result is value
            // / (HpMax × Ability).
            if (incPoints <= 0) return 0;
            for (int i = 1; i < ProlifIds.Length; i++)
            {
                ItemProto proto = LDB.items.Select(ProlifIds[i]);
                if (proto != null && proto.Ability == incPoints / Math.Max(1, count))
                    return EmcOf(ProlifIds[i]) / Math.Max(1d, (double)proto.HpMax * proto.Ability);
            }
            // No tier matched the per-item points, so the first non-zero tier's rate is used; the
            // result is 0 only if that item is missing too.
            ItemProto item1 = LDB.items.Select(ProlifIds[1]);
            return item1 != null ? EmcOf(ProlifIds[1]) / Math.Max(1d, (double)item1.HpMax * item1.Ability) : 0;
        }

        /// <summary>
        /// Unknown ids price at 1 rather than 0, so callers that must tell "unpriced" apart use
        /// HasEmc.
        /// </summary>
        public static double EmcOf(int itemId)
        {
            EnsureBuilt();
            return _emc.TryGetValue(itemId, out double v) ? v : 1;
        }

        public static bool HasEmc(int itemId)
        {
            EnsureBuilt();
            return _emc.ContainsKey(itemId);
        }

        /// <summary>
        /// Items with ID &gt; 0, ordered by index with index-less items last; may still be null if
        /// the build has failed.
        /// </summary>
        public static IReadOnlyList<ItemProto> SortedItems
        {
            get
            {
                EnsureBuilt();
                return _sortedItems;
            }
        }

        /// <summary>
        /// Planet id fills the high 32 bits and the entity id the low 32. The uint cast stops a
        /// negative entity id from sign-extending over the planet bits. Example: planet 2, entity 7
        /// gives 8589934592 + 7 = 8589934599.
        /// </summary>
        public static long MakeKey(int planetId, int entityId)
        {
            return ((long)planetId << 32) | (uint)entityId;
        }

        /// <summary>
        /// Lazily creates a 4-slot array, so even a read adds an entry. Slots 0 to 2 hold the table
        /// outputs and slot 3 holds the box output.
        /// </summary>
        private static int[] GetOutputArray(long key)
        {
            if (!_outputs.TryGetValue(key, out int[] arr))
            {
                arr = new int[4];
                _outputs[key] = arr;
            }
            return arr;
        }

        /// <summary>
        /// Slot must be 0 to 3; any other index throws from the array access.
        /// </summary>
        public static int GetOutput(long key, int slot)
        {
            return GetOutputArray(key)[slot];
        }

        public static void SetOutput(long key, int slot, int itemId)
        {
            GetOutputArray(key)[slot] = itemId;
        }

        // 「转化箱」输出配置（第 4 槽）
        public static int GetBoxOutput(long key)
        {
            // Shares the same array as the table slots, so a key serves both table and box output.
            return GetOutputArray(key)[3];
        }

        public static void SetBoxOutput(long key, int itemId)
        {
            GetOutputArray(key)[3] = itemId;
        }

        /// <summary>
        /// Creates and stores a default config on first access; Import relies on this to fill
        /// entries as it reads.
        /// </summary>
        public static StationCfg GetStationCfg(long key)
        {
            if (!_stationCfgs.TryGetValue(key, out StationCfg c))
            {
                c = new StationCfg();
                _stationCfgs[key] = c;
            }
            return c;
        }

        /// <summary>
        /// Same lazy creation as GetStationCfg, used by Import to populate build settings.
        /// </summary>
        public static BuildCfg GetBuildCfg(long key)
        {
            if (!_buildCfgs.TryGetValue(key, out BuildCfg c))
            {
                c = new BuildCfg();
                _buildCfgs[key] = c;
            }
            return c;
        }

        /// <summary>
        /// Player's EMC balance; written straight after the version number and zeroed by
        /// ResetPlayerData.
        /// </summary>
        public static double Balance;

        // -------- 学习系统（玩家视角） --------
        // 物品获得过一次即永久点亮；旧存档在首次加载时从背包做一次性迁移。
        private static readonly HashSet<int> _learned = new HashSet<int>();
        // 默认就学习过的物品
        private static readonly (int, string[])[] AlwaysLearned =
        {
            (1099, new[] { "sand", "沙土" }),
        };

        /// <summary>
        /// Looks each entry up by id first and falls back to a name match; entries that match no
        /// item are skipped silently.
        /// </summary>
        private static void ApplyAlwaysLearned()
        {
            foreach ((int id, string[] names) in AlwaysLearned)
            {
                ItemProto p = id > 0 ? LDB.items?.Select(id) : null;
                if (p == null) p = FindItemAny(names);
                if (p != null) _learned.Add(p.ID);
            }
        }

        /// <summary>
        /// Non-positive ids are never learned, so they always report false.
        /// </summary>
        public static bool IsLearned(int itemId) => itemId > 0 && _learned.Contains(itemId);
        public static int LearnedCount => _learned.Count;

        // 点亮一个物品（获得/造出时调用，幂等）；首次点亮返回 true
        public static bool Learn(int itemId)
        {
            // Rejects non-positive ids. The log fires only on the first learned item and on every
            // 20th, so repeated pickups stay quiet.
            if (itemId <= 0) return false;
            bool added = _learned.Add(itemId);
            if (added && (_learned.Count == 1 || _learned.Count % 20 == 0))
            {
                TransmutationTablePlugin.Log.LogInfo(
                    $"[学习] 已解锁 {LDB.items.Select(itemId)?.name ?? itemId.ToString()}（累计 {_learned.Count} 种）");
            }
            return added;
        }

        // 一键解锁：把所有已知价值与全物品表一次性点亮
        public static int LearnAll()
        {
            // Learns every priced id and every item in the table, then returns only the number
            // newly added.
            EnsureBuilt();
            int before = _learned.Count;
            foreach (KeyValuePair<int, double> kv in _emc)
                if (kv.Key > 0) _learned.Add(kv.Key);
            // 全物品表（即使无价值）也一并点亮
            ItemProto[] all = LDB.items?.dataArray;
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && all[i].ID > 0) _learned.Add(all[i].ID);
            }
            int gained = _learned.Count - before;
            TransmutationTablePlugin.Log.LogInfo(
                $"[学习] 一键解锁完成：新增 {gained} 种（累计 {_learned.Count} 种）");
            return gained;
        }

        /// <summary>
        /// Used for saves older than version 9, which carry no learned set. Every non-empty
        /// inventory slot counts as learned, and any failure is swallowed so loading continues.
        /// </summary>
        private static void MigrateLearnedFromPackage()
        {
            try
            {
                StorageComponent pkg = GameMain.mainPlayer?.package;
                if (pkg?.grids == null) return;
                // Bounded by both size and grid length, so a mismatch between the two cannot index
                // past the array.
                for (int i = 0; i < pkg.size && i < pkg.grids.Length; i++)
                {
                    if (pkg.grids[i].itemId > 0 && pkg.grids[i].count > 0)
                        _learned.Add(pkg.grids[i].itemId);
                }
            }
            catch
            {
                // 迁移失败不影响读档
            }
        }

        /// <summary>
        /// Set only after Build returns without throwing, so a failed build is retried on the next
        /// EnsureBuilt call.
        /// </summary>
        private static bool _built;

        /// <summary>
        /// Every public read funnels through here. A failure is logged rather than rethrown, so
        /// readers then see whatever partial table Build left behind.
        /// </summary>
        public static void EnsureBuilt()
        {
            if (_built) return;
            try
            {
                Build();
                _built = true;
            }
            catch (Exception e)
            {
                TransmutationTablePlugin.Log.LogError("EMC 价值表构建失败: " + e);
            }
        }

        // 读档时从存档传入的 EMC 表；Build 把存档独有的条目合并进去。
        private static Dictionary<int, double> _importedEmc;

        // 价格文件加载：值强制锁定（不被配方推导覆盖）
        private static int LoadPriceFile(string path)
        {
            // Each valid line is an id and a value separated by tabs, spaces or commas. Anything
            // after the second field is ignored.
            int applied = 0;
            string[] lines = File.ReadAllLines(path);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # or // are comments.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
                string[] parts = line.Split(new[] { '\t', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                // Non-numeric or non-positive ids and unparsable values skip the line rather than
                // abort the file.
                if (!int.TryParse(parts[0], out int id) || id <= 0) continue;
                if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double emc)) continue;
                // Negative values clamp to 0, and the later rounding step raises that to 1. Of
                // several lines with the same id, the last one wins.
                _emc[id] = Math.Max(0, emc);
                _locked.Add(id);
                applied++;
            }
            return applied;
        }

        private static void Build()
        {
            // Throws when the item table is not loaded yet, so EnsureBuilt leaves _built false and
            // retries later.
            ItemProto[] items = LDB.items.dataArray;
            if (items == null) throw new InvalidOperationException("LDB 未就绪");

            // Clears both collections, so each build starts from scratch; stale values survive
            // only through the imported merge.
            _emc.Clear();
            _locked.Clear();

            // 0. 外部价格文件（锁定值）
            string priceFile = Path.Combine(Paths.ConfigPath, "TransmutationTable.prices.txt");
            try
            {
                // A missing file is not an error. A read failure is logged and the defaults below
                // still apply.
                if (File.Exists(priceFile))
                {
                    int n = LoadPriceFile(priceFile);
                    TransmutationTablePlugin.Log.LogInfo($"已加载价格文件 {priceFile}（{n} 项，文件值锁定）");
                }
            }
            catch (Exception ex)
            {
                TransmutationTablePlugin.Log.LogWarning("价格文件加载失败（改用内置默认）: " + ex.Message);
            }

            // 0b. 内置基准价（锁定），价格文件已给出的不覆盖
            foreach ((int id, int val) in EmcDefaults.Prices)
            {
                // Price-file entries take precedence over built-in defaults.
                if (_locked.Contains(id)) continue;
                _emc[id] = val;
                _locked.Add(id);
            }

            // 1. 锚点（已由文件/默认价锁定的跳过）
            int missingAnchor = 0;
            foreach ((int id, string[] names, double value) in Anchors)
            {
                // Only anchors not already locked are applied. An anchor whose id is 0 can only be
                // found by name.
                if (_emc.ContainsKey(id) && _locked.Contains(id)) continue;
                ItemProto p = id > 0 ? LDB.items.Select(id) : null;
                if (p == null) p = FindItemAny(names);
                // An item found by name whose id already has a value is left alone and is not
                // counted as missing.
                if (p != null && !_emc.ContainsKey(p.ID))
                {
                    _emc[p.ID] = value;
                    _locked.Add(p.ID);
                }
                else if (p == null) missingAnchor++;
            }

            if (missingAnchor > 0)
                TransmutationTablePlugin.Log.LogWarning(
                    $"EMC 锚点有 {missingAnchor}/{Anchors.Length} 个未匹配到物品（价值表仍可由配方推导）");

            // 2. 正向：原料 EMC 已知的配方
            RecipeProto[] recipes = LDB.recipes.dataArray;

            // Up to 300 sweeps until a sweep changes nothing, so values can propagate along chains
            // of recipes. The cap bounds the loop even if values keep rising.
            for (int pass = 0; pass < 300; pass++)
            {
                bool changed = false;
                foreach (RecipeProto r in recipes)
                {
                    if (r == null || r.Items == null || r.Results == null || r.Items.Length == 0) continue;
                    double sum = 0;
                    bool ok = true;
                    for (int k = 0; k < r.Items.Length; k++)
                    {
                        // Missing or non-positive ingredient counts are treated as 1.
                        int c = (r.ItemCounts != null && k < r.ItemCounts.Length && r.ItemCounts[k] > 0) ? r.ItemCounts[k] : 1;
                        if (_emc.TryGetValue(r.Items[k], out double v)) sum += v * c;
                        else { ok = false; break; }
                    }
                    if (!ok) continue;
                    int n = 0;
                    for (int k = 0; k < r.ResultCounts.Length; k++) n += r.ResultCounts[k];
                    if (n <= 0) continue;
                    // The input cost is split evenly across all result units. For example, 2 ore
                    // at 10 for 1 plate gives 20, while 40 in for 2 plus 2 results gives 10 each.
                    double avg = sum / n;
                    for (int k = 0; k < r.Results.Length; k++)
                    {
                        int itemId = r.Results[k];
                        // 锁定值不被正向推导覆盖
                        if (_locked.Contains(itemId)) continue;
                        // A value is only raised, never lowered, so an item made by several
                        // recipes keeps its most expensive derivation.
                        if (!_emc.TryGetValue(itemId, out double old) || avg > old + 1e-9)
                        {
                            _emc[itemId] = Math.Round(avg, 4);
                            changed = true;
                        }
                    }
                }
                if (!changed) break;
            }

            // 3. 补缺：原料未全部已知的配方，未知原料每个按 1 计，
            //    只填空缺，不覆盖任何已有值。
            for (int pass = 0; pass < 300; pass++)
            {
                bool changed = false;
                foreach (RecipeProto r in recipes)
                {
                    if (r == null || r.Items == null || r.Results == null || r.Items.Length == 0) continue;

                    // Runs after the forward pass, so values filled here are never revisited by
                    // it.
                    bool allIn = true;
                    double scaledSum = 0;
                    for (int k = 0; k < r.Items.Length; k++)
                    {
                        int itemId = r.Items[k];
                        int c = (r.ItemCounts != null && k < r.ItemCounts.Length && r.ItemCounts[k] > 0) ? r.ItemCounts[k] : 1;
                        if (_emc.TryGetValue(itemId, out double v))
                            scaledSum += v * c;
                        else
                        {
                            // 未知原料按 1 计
                            scaledSum += c;
                            allIn = false;
                        }
                    }
                    // Only recipes with at least one unknown ingredient are handled here. Example:
                    // 3 inputs at 10 plus 2 unknown units for 1 result gives (30 + 2) / 1 = 32.
                    if (allIn) continue;   // 全部已知，已由正向推导处理

                    int n = 0;
                    for (int k = 0; k < r.ResultCounts.Length; k++) n += r.ResultCounts[k];
                    if (n <= 0) continue;
                    double avg = scaledSum / n;
                    for (int k = 0; k < r.Results.Length; k++)
                    {
                        int itemId = r.Results[k];
                        if (_locked.Contains(itemId)) continue;   // 锁定值永远不被覆盖
                        // First recipe to reach an item wins. Later sweeps can then use it as a
                        // known input.
                        if (_emc.ContainsKey(itemId)) continue;     // 只填空缺
                        _emc[itemId] = Math.Round(avg, 4);
                        changed = true;
                    }
                }
                if (!changed) break;
            }

            // 3.5 自带建筑价格：按配方成本定价，确保总有参考价
            EnsureOwnBuildingPrice(TransmutationTablePlugin.TableProto, TransmutationTablePlugin.TableRecipe);
            EnsureOwnBuildingPrice(TransmutationTablePlugin.BoxProto, TransmutationTablePlugin.BoxRecipe);
            EnsureOwnBuildingPrice(TransmutationTablePlugin.StationProto, TransmutationTablePlugin.StationRecipe);

            // 4. EMC 四舍五入到整数，最低 1
            foreach (int id in new List<int>(_emc.Keys))
                _emc[id] = Math.Max(1.0, Math.Round(_emc[id]));

            // 5. 满蓄电器（未锁定时）至少比空蓄电器高 100
            if (!_locked.Contains(2207) && _emc.TryGetValue(2206, out double chargerBase))
            {
                // Example: if 2206 is worth 150, 2207 is raised to at least 250; a higher derived
                // value is kept.
                double min = chargerBase + 100;
                if (!_emc.TryGetValue(2207, out double chargerFull) || chargerFull < min)
                    _emc[2207] = Math.Max(1, Math.Round(min));
            }

            // 6. 把存档里的 EMC 合并进来。已存在的条目保持原样（配方计算出的新价不被抹掉），
            //    只把存档独有的旧条目补回来。
            if (_importedEmc != null)
            {
                // Runs after rounding, so saved values come back exactly as stored. Ids already
                // present keep their freshly derived value.
                foreach (KeyValuePair<int, double> kv in _importedEmc)
                    if (!_emc.ContainsKey(kv.Key)) _emc[kv.Key] = kv.Value;
                // Cleared only once a build gets this far. If Build throws earlier, the imported
                // values are kept for the retry.
                _importedEmc = null;
            }

            // 7. 物品列表（按 index 升序，无 index 的排到末尾，同序按 ID）
            _sortedItems = new List<ItemProto>();
            foreach (ItemProto p in items)
                if (p != null && p.ID > 0) _sortedItems.Add(p);
            // Index 0 or below maps to int.MaxValue, so unindexed items go last. Ties, including
            // all unindexed items, are ordered by ID.
            _sortedItems.Sort((a, b) =>
            {
                int ia = a.index > 0 ? a.index : int.MaxValue;
                int ib = b.index > 0 ? b.index : int.MaxValue;
                int t = ia.CompareTo(ib);
                return t != 0 ? t : a.ID.CompareTo(b.ID);
            });

            // Learning the default items here means they are present after any successful build.
            ApplyAlwaysLearned();
            TransmutationTablePlugin.Log.LogInfo($"EMC 价值表构建完成，共 {_emc.Count} 种物品有价");

            // 8. 导出物品清单与配方清单
            DumpItemList();
            DumpRecipeList();
        }

        // 把全部配方导出成一张清单，方便外部工具用现成数据求价
        private static void DumpRecipeList()
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "TransmutationTable.recipes.txt");
                // The file is overwritten on every build. Missing counts are written as 1,
                // matching the derivation.
                using (StreamWriter w = new StreamWriter(path))
                {
                    w.WriteLine("ID\t原料\t产物");
                    RecipeProto[] recipes = LDB.recipes.dataArray;
                    if (recipes == null) return;
                    foreach (RecipeProto r in recipes)
                    {
                        if (r == null || r.Items == null || r.Results == null) continue;
                        List<string> ins = new List<string>();
                        for (int k = 0; k < r.Items.Length; k++)
                            ins.Add($"{r.Items[k]}x{(r.ItemCounts != null && k < r.ItemCounts.Length ? r.ItemCounts[k] : 1)}");
                        List<string> outs = new List<string>();
                        for (int k = 0; k < r.Results.Length; k++)
                            outs.Add($"{r.Results[k]}x{(r.ResultCounts != null && k < r.ResultCounts.Length ? r.ResultCounts[k] : 1)}");
                        w.WriteLine($"{r.ID}\t{string.Join("+", ins)}\t{string.Join("+", outs)}");
                    }
                }
            }
            catch (Exception e) { TransmutationTablePlugin.Log.LogWarning("配方清单导出失败: " + e.Message); }
        }

        private static void EnsureOwnBuildingPrice(ItemProto proto, RecipeProto recipe)
        {
            // Only runs for buildings that are still unpriced and unlocked. It leaves alone any
            // value set by the file, defaults, anchors or recipes.
            if (proto == null || proto.ID <= 0 || _locked.Contains(proto.ID) || _emc.ContainsKey(proto.ID)) return;
            double cost = 0;
            if (recipe?.Items != null)
                for (int k = 0; k < recipe.Items.Length; k++)
                {
                    int c = (recipe.ItemCounts != null && k < recipe.ItemCounts.Length && recipe.ItemCounts[k] > 0) ? recipe.ItemCounts[k] : 1;
                    // Unknown ingredients cost 1 each. An absent recipe or a zero total falls back
                    // to 40.
                    cost += _emc.TryGetValue(recipe.Items[k], out double v) ? v * c : c;
                }
            // Example: 4 inputs at 10 plus 1 unknown unit gives 41.
            _emc[proto.ID] = Math.Max(1, Math.Round(cost > 0 ? cost : 40));
        }

        private static ItemProto FindItemAny(string[] names)
        {
            // Returns the first item, in table order, whose either name contains any candidate as
            // a case-insensitive substring.
            ItemProto[] all = LDB.items?.dataArray;
            if (all == null) return null;
            foreach (ItemProto p in all)
            {
                if (p == null) continue;
                foreach (string n in names)
                {
                    // Substring matching means a short candidate can match an earlier item whose
                    // name merely contains it.
                    if ((p.Name != null && p.Name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                        || (p.name != null && p.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                        return p;
                }
            }
            return null;
        }

        // 物品清单：所有物品 ID / 英文名 / 本地化名 / EMC（无价的显示为 -）
        private static void DumpItemList()
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "TransmutationTable.items.txt");
                using (StreamWriter w = new StreamWriter(path))
                {
                    w.WriteLine("ID\t英文名Name\t本地化名name\tEMC");
                    foreach (ItemProto p in LDB.items.dataArray)
                    {
                        if (p == null) continue;
                        // Values are printed with up to four decimals. Ids without a value print
                        // as a dash.
                        w.WriteLine($"{p.ID}\t{p.Name}\t{p.name}\t{(p.ID > 0 && _emc.ContainsKey(p.ID) ? _emc[p.ID].ToString("0.####") : "-")}");
                    }
                }
            }
            catch (Exception e)
            {
                TransmutationTablePlugin.Log.LogWarning("物品清单导出失败: " + e.Message);
            }
        }

        // -------- 存档与重置 --------

        public static void Export(BinaryWriter w)
        {
            EnsureBuilt();
            // Stream layout: version, balance, value table, non-empty output arrays, non-default
            // station configs, non-default build configs, learned ids. Import must read in the
            // same order.
            w.Write(9);
            w.Write(Balance);
            w.Write(_emc.Count);
            foreach (KeyValuePair<int, double> kv in _emc)
            {
                w.Write(kv.Key);
                w.Write(kv.Value);
            }
            List<KeyValuePair<long, int[]>> outPairs = new List<KeyValuePair<long, int[]>>();
            // All-zero arrays are skipped. The lazy getters recreate them on the next access.
            foreach (KeyValuePair<long, int[]> kv in _outputs)
                if (kv.Value != null && (kv.Value[0] != 0 || kv.Value[1] != 0 || kv.Value[2] != 0 || kv.Value[3] != 0))
                    outPairs.Add(kv);
            w.Write(outPairs.Count);
            foreach (KeyValuePair<long, int[]> kv in outPairs)
            {
                w.Write(kv.Key);
                for (int i = 0; i < 4; i++) w.Write(kv.Value[i]);
            }
            // 站点运行参数（开关 + 输出物品列表）
            List<KeyValuePair<long, StationCfg>> cfgPairs = new List<KeyValuePair<long, StationCfg>>();
            // Only stations that differ from a new StationCfg are written.
            foreach (KeyValuePair<long, StationCfg> kv in _stationCfgs)
                if (kv.Value != null && (!kv.Value.AutoBuy || kv.Value.AutoSupply || !kv.Value.InfiniteDrones || kv.Value.Outputs.Count > 0))
                    cfgPairs.Add(kv);
            w.Write(cfgPairs.Count);
            foreach (KeyValuePair<long, StationCfg> kv in cfgPairs)
            {
                w.Write(kv.Key);
                w.Write(kv.Value.AutoBuy);
                w.Write(kv.Value.AutoSupply);
                w.Write(kv.Value.InfiniteDrones);
                w.Write(kv.Value.Outputs.Count);
                foreach (int m in kv.Value.Outputs) w.Write(m);
            }
            // 建筑程度配置（输出速度 / 增产剂层级）
            List<KeyValuePair<long, BuildCfg>> bcPairs = new List<KeyValuePair<long, BuildCfg>>();
            // Only buildings that differ from a new BuildCfg are written.
            foreach (KeyValuePair<long, BuildCfg> kv in _buildCfgs)
                if (kv.Value != null && (kv.Value.OutputSpeed != 60 || kv.Value.SprayLevel != 0))
                    bcPairs.Add(kv);
            w.Write(bcPairs.Count);
            foreach (KeyValuePair<long, BuildCfg> kv in bcPairs)
            {
                w.Write(kv.Key);
                w.Write(kv.Value.OutputSpeed);
                w.Write(kv.Value.SprayLevel);
            }
            // 学习库（获得一次即长期点亮）
            w.Write(_learned.Count);
            // Written in set order; order carries no meaning when read back.
            foreach (int l in _learned) w.Write(l);
        }

        public static void Import(BinaryReader r)
        {
            // Each later block is gated on this version, so older streams are read with their own
            // shorter layouts.
            int version = r.ReadInt32();
            Balance = r.ReadDouble();

            int n = r.ReadInt32();
            Dictionary<int, double> imported = new Dictionary<int, double>();
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32();
                double v = r.ReadDouble();
                // Entries with non-positive ids or values are dropped. The rest wait in
                // _importedEmc until Build merges them.
                if (id > 0 && v > 0) imported[id] = v;
            }

            _outputs.Clear();
            if (version >= 2)
            {
                int m = r.ReadInt32();
                // Version 2 stored three slots, and the fourth slot stays 0.
                int outCount = version >= 3 ? 4 : 3;
                for (int i = 0; i < m; i++)
                {
                    long key = r.ReadInt64();
                    int[] arr = new int[4];
                    for (int j = 0; j < outCount; j++) arr[j] = r.ReadInt32();
                    _outputs[key] = arr;
                }
            }
            else
            {
                // 旧存档的三个全局槽位：读出后丢弃
                for (int i = 0; i < 3; i++)
                    r.ReadInt32();
            }

            _stationCfgs.Clear();
            if (version >= 6)
            {
                int sc = r.ReadInt32();
                for (int i = 0; i < sc; i++)
                {
                    long k = r.ReadInt64();
                    StationCfg cfg = GetStationCfg(k);
                    cfg.AutoBuy = r.ReadBoolean();
                    cfg.AutoSupply = r.ReadBoolean();
                    // Before version 7 this flag was not stored, so it keeps the true default of a
                    // new config.
                    if (version >= 7) cfg.InfiniteDrones = r.ReadBoolean();
                    int on = r.ReadInt32();
                    cfg.Outputs.Clear();
                    for (int j = 0; j < on; j++)
                    {
                        int itemId = r.ReadInt32();
                        if (itemId > 0) cfg.Outputs.Add(itemId);
                    }
                }
            }

            _buildCfgs.Clear();
            // Versions 4 to 7 store station data as pairs of op and value per slot, six slots from
            // version 5 and five before. Op 1 sets AutoBuy, and op 2 adds a positive value as an
            // output unless it is already listed.
            if (version >= 8)
            {
                int bcc = r.ReadInt32();
                for (int i = 0; i < bcc; i++)
                {
                    long k = r.ReadInt64();
                    BuildCfg bc = GetBuildCfg(k);
                    bc.OutputSpeed = r.ReadInt32();
                    bc.SprayLevel = r.ReadInt32();
                }
            }
            else if (version >= 4)
            {
                int sc = r.ReadInt32();
                int stationSlots = version >= 5 ? 6 : 5;
                for (int i = 0; i < sc; i++)
                {
                    long k = r.ReadInt64();
                    StationCfg cfg = GetStationCfg(k);
                    for (int j = 0; j < stationSlots; j++)
                    {
                        int op = r.ReadInt32();
                        int val = r.ReadInt32();
                        if (op == 1) cfg.AutoBuy = true;
                        else if (op == 2 && val > 0 && !cfg.Outputs.Contains(val)) cfg.Outputs.Add(val);
                    }
                }
            }

            _learned.Clear();
            if (version >= 9)
            {
                int lc = r.ReadInt32();
                for (int i = 0; i < lc; i++)
                {
                    int l = r.ReadInt32();
                    if (l > 0) _learned.Add(l);
                }
            }
            // Saves without a learned set take it from the current inventory instead.
            if (version < 9)
                MigrateLearnedFromPackage();   // 旧档：之前已获得的物品直接点亮

            // Build consumes and nulls this, so saved values are merged once per load.
            _importedEmc = imported;
            // The table is built again, so this save's own entries are merged even when an earlier
            // load or use already built it.
            _built = false;
            EnsureBuilt();
            // _learned was cleared above, and Build may have failed, so the default items are
            // learned again here.
            ApplyAlwaysLearned();

            TransmutationTablePlugin.Log.LogInfo(
                $"EMC 数据读取完成，余额 {Balance:F1}");
        }

        /// <summary>
        /// Clears only player-side state. The value table and its built flag are left as they are,
        /// so no rebuild follows.
        /// </summary>
        public static void ResetPlayerData()
        {
            Balance = 0;
            _outputs.Clear();
            _stationCfgs.Clear();
            _buildCfgs.Clear();
            _learned.Clear();
            ApplyAlwaysLearned();   // 重置学习库后立刻把默认学习的物品重新点亮
        }
    }
}
