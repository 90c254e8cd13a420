/*
 * Keeps the mod's injected item and recipe protos reachable in the game's proto sets and icon
 * atlas, and tints models and icons purple. ProtoGuard reads and replaces the private dataArray
 * and dataIndices fields of each ProtoSet by reflection. EnsureProtoIndices checks the injected
 * ids, and when any is missing, RebuildAllIndices appends the held protos to the arrays and
 * rebuilds every id-to-position map. The Select postfixes run the same rebuild when a lookup for
 * an injected id returns nothing usable, then return the instance found by scanning the array.
 * Other postfixes add missing icon slots after IconSet.Create and refill the static
 * PrefabDescByModelIndex arrays after the game initialises them, while PurpleModelTint recolours
 * copies so shared originals stay untouched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TransmutationTable
{
    /// <summary>
    /// 自填条目的防丢自愈.
    ///  1) EnsureProtoIndices / RebuildIndices / RebuildAllIndices: 若 ProtoSet 丢失注入条目则回填数组并重建 dataIndices.
    ///  2) ProtoSet_*.Select Postfix 拦截: 返回无效结果时换成数组中的正确实例.
    ///  3) IconSet.Create Postfix: 图集重建时把自填图标补齐进图集.
    ///  4) EnsurePrefabDescArrays (PlanetFactory/SpaceSector InitPrefabDescArray Postfix): 补齐 PrefabDescByModelIndex 槽位.
    /// </summary>
    [HarmonyPatch]
    public static class ProtoGuard
    {
        /// <summary>
        /// Set after the first clean self-check so the success message is logged only once; nothing
        /// resets it.
        /// </summary>
        static bool _indicesFixed = false;
        /// <summary>
        /// Time.unscaledTime of the last self-heal warning; SelfHeal logs only when at least one
        /// second has passed since then.
        /// </summary>
        static float _lastSelfHeal; // 自愈日志限流
        /// <summary>
        /// Limits the PrefabDesc fill message to the first fill that actually changes an array.
        /// </summary>
        static bool _prefabDescFixed = false;

        // ---- 索引/数组自愈 ----

        public static void EnsureProtoIndices()
        {
            // Detection runs in three stages, each skipped once an earlier one finds a loss: item
            // ids, then recipe ids, then whether the table recipe still yields exactly the table
            // item.
            try
            {
                int[] itemIds   = new int[] { TransmutationTablePlugin.TableItemId, TransmutationTablePlugin.BoxItemId, TransmutationTablePlugin.StationItemId };
                // A recipe that is still null contributes 0, which the id > 0 guards below skip.
                int[] recipeIds = new int[] { TransmutationTablePlugin.TableRecipe?.ID ?? 0, TransmutationTablePlugin.BoxRecipe?.ID ?? 0, TransmutationTablePlugin.StationRecipe?.ID ?? 0 };

                bool lost = false;
                foreach (int id in itemIds) if (id > 0 && IndexMissing(LDB.items, id)) { lost = true; break; }
                if (!lost) foreach (int id in recipeIds) if (id > 0 && IndexMissing(LDB.recipes, id)) { lost = true; break; }
                if (!lost && TransmutationTablePlugin.TableRecipe != null && TransmutationTablePlugin.TableProto != null)
                {
                    int[] rs = TransmutationTablePlugin.TableRecipe.Results;
                    // Results {TableProto.ID} passes; null, an empty array, two entries or a
                    // different id all count as lost and force a full rebuild, which also calls
                    // FixRecipeBindings.
                    if (rs == null || rs.Length != 1 || rs[0] != TransmutationTablePlugin.TableProto.ID)
                        lost = true;
                }

                if (!lost)
                {
                    // 索引正常; 顺手自检一次 PrefabDesc 补齐
                    EnsurePrefabDescArrays();
                    if (!_indicesFixed)
                    {
                        _indicesFixed = true;
                        TransmutationTablePlugin.Log.LogInfo("[索引自检] 全部通过");
                    }
                    return;
                }

                // Any single loss rebuilds every set. The out flags only report the table item and
                // TablePatches.TableRecipeId, not all six entries.
                RebuildAllIndices(out bool itemOk, out bool recipeOk);
                TransmutationTablePlugin.Log.LogWarning($"[索引自检] 检测到注入条目丢失，已重建 dataIndices（物品恢复={itemOk}, 配方恢复={recipeOk}）");
            }
            catch (Exception e) { Diag.Error("EnsureProtoIndices", e); }
        }

        /// <summary>
        /// Reads the private id-to-array-position map by reflection. Returns null for a null set, a
        /// type without the field, or a value that is not a Dictionary&lt;int, int&gt;.
        /// </summary>
        static Dictionary<int, int> GetIndices(object protoSet)
        {
            if (protoSet == null) return null;
            FieldInfo f = AccessTools.Field(protoSet.GetType(), "dataIndices");
            return f?.GetValue(protoSet) as Dictionary<int, int>;
        }

        /// <summary>
        /// Same lookup for the backing array, returned as an untyped Array so it works for any
        /// ProtoSet&lt;T&gt;.
        /// </summary>
        static Array GetDataArray(object protoSet)
        {
            if (protoSet == null) return null;
            FieldInfo f = AccessTools.Field(protoSet.GetType(), "dataArray");
            return f?.GetValue(protoSet) as Array;
        }

        /// <summary>
        /// An id counts as missing when there is no map, no key, no array, or the mapped position
        /// is past the end of the array. It does not check that the element at that position
        /// carries the id.
        /// </summary>
        static bool IndexMissing(object protoSet, int id)
        {
            Dictionary<int, int> idx = GetIndices(protoSet);
            if (idx == null || !idx.ContainsKey(id)) return true;
            Array arr = GetDataArray(protoSet);
            if (arr == null || idx[id] >= arr.Length) return true;
            return false;
        }

        /// <summary>
        /// A linear scan by ID that ignores the index map, so it still answers correctly while
        /// dataIndices is stale. Null and non-Proto elements are skipped.
        /// </summary>
        static bool ArrayHas(object protoSet, int id)
        {
            Array arr = GetDataArray(protoSet);
            if (arr == null) return false;
            for (int i = 0; i < arr.Length; i++)
            {
                Proto p = arr.GetValue(i) as Proto;
                if (p != null && p.ID == id) return true;
            }
            return false;
        }

        /// <summary>
        /// The same scan, returning the first matching instance; the Select postfixes treat this as
        /// the source of truth.
        /// </summary>
        static Proto FindInArray(object protoSet, int id)
        {
            Array arr = GetDataArray(protoSet);
            if (arr == null) return null;
            for (int i = 0; i < arr.Length; i++)
            {
                Proto p = arr.GetValue(i) as Proto;
                if (p != null && p.ID == id) return p;
            }
            return null;
        }

        /// <summary>
        /// Appends held only when no element has its id. Arrays cannot grow, so the field gets a
        /// new array of length n+1 with the original element type, which lets the reflective
        /// assignment type-check. Example: 500 items gives a new length of 501 with held at
        /// position 500. dataIndices is not touched here, so RebuildIndices must run afterwards
        /// before Select can find the new element.
        /// </summary>
        static void EnsureProtoInArray(object protoSet, Proto held)
        {
            try
            {
                if (protoSet == null || held == null) return;
                if (ArrayHas(protoSet, held.ID)) return;

                Type t = protoSet.GetType();
                Array oldArr = GetDataArray(protoSet);
                Array newArr = Array.CreateInstance(oldArr.GetType().GetElementType(), oldArr.Length + 1);
                Array.Copy(oldArr, newArr, oldArr.Length);
                newArr.SetValue(held, oldArr.Length);
                AccessTools.Field(t, "dataArray").SetValue(protoSet, newArr);

                TransmutationTablePlugin.Log.LogWarning($"[索引重建] dataArray 缺 {held.ID}({held.Name})，已扩容回填");
            }
            catch (Exception e) { Diag.Error("EnsureProtoInArray", e); }
        }

        public static void RebuildAllIndices(out bool itemOk, out bool recipeOk)
        {
            // Order matters: arrays are filled first, then the maps are rebuilt from them, then
            // bindings are rechecked, so the rebuilt maps include the appended protos. Techs are
            // reindexed even though nothing is appended to them.
            try
            {
                EnsureProtoInArray(LDB.items, TransmutationTablePlugin.TableProto);
                EnsureProtoInArray(LDB.items, TransmutationTablePlugin.BoxProto);
                EnsureProtoInArray(LDB.items, TransmutationTablePlugin.StationProto);
                EnsureProtoInArray(LDB.recipes, TransmutationTablePlugin.TableRecipe);
                EnsureProtoInArray(LDB.recipes, TransmutationTablePlugin.BoxRecipe);
                EnsureProtoInArray(LDB.recipes, TransmutationTablePlugin.StationRecipe);

                RebuildIndices(LDB.items);
                RebuildIndices(LDB.recipes);
                RebuildIndices(LDB.techs);

                // 重建后立即复核配方绑定
                TransmutationTablePlugin.FixRecipeBindings();

                // The flags are computed after the rebuild; on an exception both are set to false.
                itemOk   = !IndexMissing(LDB.items, TransmutationTablePlugin.TableItemId);
                recipeOk = !IndexMissing(LDB.recipes, TablePatches.TableRecipeId);
            }
            catch (Exception e) { Diag.Error("RebuildAllIndices", e); itemOk = recipeOk = false; }
        }

        /// <summary>
        /// Builds a fresh map from array positions. If an id appears twice, the later position
        /// wins. Example: [A(1001), null, B(1002)] gives {1001:0, 1002:2}. The field gets a new
        /// dictionary, so anything still holding the old one does not see the change.
        /// </summary>
        static void RebuildIndices(object protoSet)
        {
            if (protoSet == null) return;
            Type t = protoSet.GetType();
            Array arr = AccessTools.Field(t, "dataArray")?.GetValue(protoSet) as Array;
            FieldInfo fi = AccessTools.Field(t, "dataIndices");
            if (arr == null || fi == null) return;

            Dictionary<int, int> newIdx = new Dictionary<int, int>();
            for (int i = 0; i < arr.Length; i++)
            {
                Proto p = arr.GetValue(i) as Proto;
                if (p != null) newIdx[p.ID] = i;
            }
            fi.SetValue(protoSet, newIdx);
        }

        /// <summary> Select(id) 返回无效时 (假货) 触发自愈: 重建索引, 日志按 1s 限流. </summary>
        static void SelfHeal(string what, int id)
        {
            // The rebuild runs on every call; only the warning is throttled. Two failed selects
            // 0.7s apart both rebuild, but only the first logs.
            RebuildAllIndices(out bool itemOk, out bool recipeOk);
            if (Time.unscaledTime - _lastSelfHeal < 1f) return;
            _lastSelfHeal = Time.unscaledTime;
            TransmutationTablePlugin.Log.LogWarning($"[假货拦截] {what} Select({id}) 返回无效结果，已重建索引（物品恢复={itemOk}, 配方恢复={recipeOk}）");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ProtoSet<ItemProto>), "Select", new Type[] { typeof(int) })]
        public static void ProtoSet_Item_Select_Postfix(int id, ref ItemProto __result)
        {
            try
            {
                // Only the three injected item ids are handled; every other lookup passes through
                // untouched.
                if (id <= 0) return;
                if (id != TransmutationTablePlugin.TableItemId
                    && id != TransmutationTablePlugin.BoxItemId
                    && id != TransmutationTablePlugin.StationItemId) return;
                // A non-null result is kept unless it is the instance named "Unknown Item", which
                // is treated as invalid.
                if (__result != null && __result.name != "Unknown Item") return;

                // Preferred path: take the instance straight from the array, then repair the map
                // only if it lacks the id.
                ItemProto real = FindInArray(LDB.items, id) as ItemProto;
                if (real != null)
                {
                    __result = real;
                    // 有时 dataIndices 也是坏的: 顺手补齐
                    if (GetIndices(LDB.items) == null || !GetIndices(LDB.items).ContainsKey(id))
                        SelfHeal("物品", id);
                }
                else
                {
                    // The array lacks the proto, so SelfHeal appends the held protos and reindexes
                    // before the second scan. The result can still be null if the plugin holds no
                    // proto for that id.
                    SelfHeal("物品", id);

                    // 兜底: 数组本身也缺时, 自愈回填后再取一次
                    __result = FindInArray(LDB.items, id) as ItemProto;
                }
            }
            catch (Exception e) { Diag.Error("假货拦截-item", e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ProtoSet<RecipeProto>), "Select", new Type[] { typeof(int) })]
        public static void ProtoSet_Recipe_Select_Postfix(int id, ref RecipeProto __result)
        {
            try
            {
                // Comparing int with int? makes any null recipe fail to match, so no id > 0 guard
                // is needed. When all three recipes are null, every id returns here.
                if (id != TransmutationTablePlugin.TableRecipe?.ID
                    && id != TransmutationTablePlugin.BoxRecipe?.ID
                    && id != TransmutationTablePlugin.StationRecipe?.ID) return;
                // Unlike the item postfix, any non-null result is accepted; only null triggers
                // healing.
                if (__result != null) return;
                // Before the table recipe exists, healing could not restore anything, so nothing
                // is done.
                if (TransmutationTablePlugin.TableRecipe == null) return;

                SelfHeal("配方", id);
                __result = FindInArray(LDB.recipes, id) as RecipeProto;
            }
            catch (Exception e) { Diag.Error("假货拦截-recipe", e); }
        }

        // ---- 图集兜底 ----

        /// <summary> 图集重建后为尚无槽位的自填图标分配空槽并写入图集;
        ///  绝不分配超出图集格数 (625) 的槽位. </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(IconSet), "Create")]
        public static void IconSet_Create_Postfix(IconSet __instance)
        {
            // Exceptions are logged here, so a failure while patching slots never propagates out
            // of IconSet.Create.
            try { PatchIconSlots(__instance); }
            catch (Exception e) { Diag.Error("IconSet.Create兜底", e); }
        }

        /// <summary>
        /// Fills only entries still 0 in the index arrays, where 0 means no slot, using the sprite
        /// of the proto found by array scan. Nothing happens without the index arrays or the atlas
        /// texture.
        /// </summary>
        static void PatchIconSlots(IconSet set)
        {
            if (set == null) return;
            if (set.itemIconIndex == null || set.recipeIconIndex == null) return;
            if (set.texture == null) return;

            int[] itemIds = new int[] { TransmutationTablePlugin.TableItemId, TransmutationTablePlugin.BoxItemId, TransmutationTablePlugin.StationItemId };
            int[] recipeIds = new int[] { TransmutationTablePlugin.TableRecipe?.ID ?? 0, TransmutationTablePlugin.BoxRecipe?.ID ?? 0, TransmutationTablePlugin.StationRecipe?.ID ?? 0 };
            bool itemChanged = false, recipeChanged = false;

            foreach (int id in itemIds)
            {
                if (id <= 0) continue;
                if (set.itemIconIndex[id] != 0) continue;
                ItemProto p = FindInArray(LDB.items, id) as ItemProto;
                Sprite s = p?.iconSprite;
                if (s == null || s.texture == null) continue;
                uint slot = AllocFreeSlot(set);
                // Atlas full: the remaining items are skipped. The recipe loop still runs, but it
                // finds the same full atlas.
                if (slot == 0) break; // 图集满
                CopyToAtlas(set, s, slot);
                set.itemIconIndex[id] = slot;
                // An item's signal entry sits at id + 12000 and is written only when that position
                // lies inside the signal array.
                if (set.signalIconIndex != null && id + 12000 < set.signalIconIndex.Length)
                    set.signalIconIndex[id + 12000] = slot;
                itemChanged = true;
                TransmutationTablePlugin.Log.LogWarning($"[图集兜底] 物品 {id} 图标槽位={slot} 已补入图集");
            }

            foreach (int id in recipeIds)
            {
                if (id <= 0) continue;
                if (set.recipeIconIndex[id] != 0) continue;
                RecipeProto r = FindInArray(LDB.recipes, id) as RecipeProto;
                Sprite s = r?.iconSprite;
                if (s == null || s.texture == null) continue;
                uint slot = AllocFreeSlot(set);
                if (slot == 0) break;
                CopyToAtlas(set, s, slot);
                set.recipeIconIndex[id] = slot;
                // A recipe's signal entry sits at id + 20000, under the same bounds rule.
                if (set.signalIconIndex != null && id + 20000 < set.signalIconIndex.Length)
                    set.signalIconIndex[id + 20000] = slot;
                recipeChanged = true;
                TransmutationTablePlugin.Log.LogWarning($"[图集兜底] 配方 {id} 图标槽位={slot} 已补入图集");
            }

            // The index arrays live on the GPU as compute buffers, so the changed arrays must be
            // uploaded again or shaders keep seeing the old slots. Items and recipes both write
            // the signal table.
            if (itemChanged)
            {
                set.itemIconIndexBuffer?.SetData(set.itemIconIndex);
            }
            if (recipeChanged)
            {
                set.recipeIconIndexBuffer?.SetData(set.recipeIconIndex);
            }
            if (itemChanged || recipeChanged)
                set.signalIconIndexBuffer?.SetData(set.signalIconIndex);
        }

        /// <summary>
        /// Maps a slot to a 25-column grid of 80-pixel cells. Example: slot 137 is column 12, row
        /// 5, so pixel (960, 400). It copies the 80x80 block at the source texture's origin from
        /// mip 0.
        /// </summary>
        static void CopyToAtlas(IconSet set, Sprite sprite, uint slot)
        {
            int col = (int)slot % 25;
            int row = (int)slot / 25;
            Graphics.CopyTexture(sprite.texture, 0, 0, 0, 0, 80, 80, set.texture, 0, 0, col * 80, row * 80);
        }

        /// <summary>
        /// First fit: returns the lowest slot from 1 to 624 that none of the five index arrays
        /// references, or 0 when none is free. Slots allocated earlier in the same PatchIconSlots
        /// call are already written into the arrays, so they are not handed out twice. Each
        /// candidate rescans every array.
        /// </summary>
        static uint AllocFreeSlot(IconSet set)
        {
            // 图集 25*25=625 槽; 槽位 0 保留, 不使用越界槽位
            for (uint i = 1; i < 625; i++)
            {
                if (UsedIn(set.itemIconIndex, i)) continue;
                if (UsedIn(set.recipeIconIndex, i)) continue;
                if (UsedIn(set.techIconIndex, i)) continue;
                if (UsedIn(set.veinIconIndex, i)) continue;
                if (UsedIn(set.signalIconIndex, i)) continue;
                return i;
            }
            return 0;
        }

        /// <summary>
        /// A null array counts as not using the slot, so a missing table never blocks allocation.
        /// </summary>
        static bool UsedIn(uint[] arr, uint slot)
        {
            if (arr == null) return false;
            for (int i = 0; i < arr.Length; i++)
                if (arr[i] == slot) return true;
            return false;
        }

        // ---- PrefabDesc 数组补齐 (修 OnBeltBuilt NRE) ----

        /// <summary> 对 PlanetFactory/SpaceSector 的 PrefabDescByModelIndex 做自检与补齐:
        ///  数组长度覆盖到最大模型 id, 每个模型槽位指向其当前 prefabDesc. </summary>
        public static void EnsurePrefabDescArrays()
        {
            try
            {
                // Both static fields go through the same procedure; an exception in the first
                // skips the second.
                FillPrefabDescArray(typeof(PlanetFactory), "PrefabDescByModelIndex");
                FillPrefabDescArray(typeof(SpaceSector), "PrefabDescByModelIndex");
            }
            catch (Exception e) { Diag.Error("PrefabDesc 数组补齐", e); }
        }

        /// <summary>
        /// Works on a static field (GetValue(null)). The array is grown to the highest model id
        /// plus 64, with its old contents copied, and then every model's slot is set to that
        /// model's current prefabDesc. Example: max id 480 with length 400 gives a new length of
        /// 544.
        /// </summary>
        static void FillPrefabDescArray(Type holder, string fieldName)
        {
            FieldInfo f = AccessTools.Field(holder, fieldName);
            if (f == null) return;
            PrefabDesc[] arr = f.GetValue(null) as PrefabDesc[];
            if (arr == null) return;

            ModelProto[] models = LDB.models?.dataArray;
            if (models == null) return;

            // 数组内的 index == model.id
            int maxId = 0;
            foreach (ModelProto m in models) if (m != null && m.ID > maxId) maxId = m.ID;
            int need = maxId + 64; // 多 64 格冗余
            // The flag covers both growth and any changed slot; the field is written back only
            // when it is true.
            bool grew = false;
            if (arr.Length < need)
            {
                PrefabDesc[] bigger = new PrefabDesc[need];
                Array.Copy(arr, bigger, arr.Length);
                arr = bigger;
                grew = true;
            }

            for (int i = 0; i < models.Length; i++)
            {
                ModelProto m = models[i];
                if (m == null) continue;
                int id = m.ID;
                // Negative ids are skipped. After growth every non-negative model id fits, so the
                // upper-bound check only matters when no growth happened.
                if (id < 0 || id >= arr.Length) continue;
                // 只补空槽位或与模型当前 prefabDesc 不一致的槽位
                if (arr[id] == null || arr[id] != m.prefabDesc) { arr[id] = m.prefabDesc; grew = true; }
            }
            if (!grew) return;

            // The static field now refers to the new array; code still holding the old array
            // reference keeps the old contents.
            f.SetValue(null, arr);
            if (!_prefabDescFixed)
            {
                _prefabDescFixed = true;
                TransmutationTablePlugin.Log.LogInfo($"[PrefabDesc] 已补齐 {holder.Name}.PrefabDescByModelIndex（长度 {arr.Length}）：注入模型此前缺失槽位会导致 OnBeltBuilt 空引用");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), "InitPrefabDescArray")]
        public static void PlanetFactory_InitPrefabDescArray_Postfix()
        {
            // Runs after the game's own initialisation so the freshly built arrays get the
            // injected models too; the same fill also runs from EnsureProtoIndices on its healthy
            // path.
            EnsurePrefabDescArrays();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpaceSector), "InitPrefabDescArray")]
        public static void SpaceSector_InitPrefabDescArray_Postfix()
        {
            EnsurePrefabDescArrays();
        }
    }

    /// <summary>
    /// 紫色调整: 把模型的材质与图标染成紫色.
    ///  - MeshDataAsset 的材质表是共享对象, 不能改原对象, 需复制再染色.
    ///  - 图标: 在源图上乘色再创建新 Sprite.
    /// </summary>
    internal static class PurpleModelTint
    {
        /// <summary> 染色用的紫色. </summary>
        static readonly Color Tint = new Color(0.62f, 0.30f, 1.00f);

        /// <param name="strength"> 染色混合强度: 0=原色; 1=完全乘紫色. </param>
        public static void Apply(GameObject go, float strength = 1f)
        {
            // Both caches live only for this call. Renderers and LODs that share one original
            // material or mesh asset therefore share one purple copy within the call, but a later
            // call makes new copies.
            if (go == null) return;
            Dictionary<Material, Material> mats = new Dictionary<Material, Material>();
            Dictionary<MeshDataAsset, MeshDataAsset> meshes = new Dictionary<MeshDataAsset, MeshDataAsset>();

            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back at the end for the renderer to use it.
                Material[] ms = r.sharedMaterials;
                if (ms == null) continue;
                bool changed = false;
                for (int i = 0; i < ms.Length; i++)
                {
                    Material purple = TintMaterial(ms[i], mats, strength);
                    // Assignment happens only if a slot changed; TintMaterial returns the original
                    // material when copying fails.
                    if (purple != ms[i]) { ms[i] = purple; changed = true; }
                }
                if (changed) r.sharedMaterials = ms;
            }

            foreach (LODModelDesc d in go.GetComponentsInChildren<LODModelDesc>(true))
            {
                if (d.lodMeshDatas == null) continue;
                for (int i = 0; i < d.lodMeshDatas.Length; i++)
                {
                    MeshDataAsset md = d.lodMeshDatas[i];
                    if (md == null) continue;
                    if (!meshes.TryGetValue(md, out MeshDataAsset purpleMd))
                    {
                        // Instantiate copies the asset. Its material arrays are replaced through
                        // the same material cache, so a material used by both a renderer and a
                        // mesh asset maps to one purple copy.
                        purpleMd = UnityEngine.Object.Instantiate(md);
                        purpleMd.name = md.name + "_purple";
                        purpleMd.materials = TintArray(md.materials, mats, strength);
                        purpleMd.blueprintMaterials = TintArray(md.blueprintMaterials, mats, strength);
                        meshes[md] = purpleMd; // 按原对象缓存复制品, 不改共享原对象
                    }
                    // The LOD desc now points at the copy; the original asset stays unchanged for
                    // other users.
                    d.lodMeshDatas[i] = purpleMd;
                }
            }
        }

        /// <summary>
        /// Returns a new array with nulls kept as nulls; a null input is returned as null.
        /// </summary>
        static Material[] TintArray(Material[] arr, Dictionary<Material, Material> cache, float strength)
        {
            if (arr == null) return arr;
            Material[] o = new Material[arr.Length];
            for (int i = 0; i < arr.Length; i++) o[i] = TintMaterial(arr[i], cache, strength);
            return o;
        }

        /// <summary>
        /// Only the first colour property found, in the order _TintColor, _Color, _BaseColor, is
        /// changed. A shader with none of them gets an untinted copy. A failed copy falls back to
        /// the original, which is cached so it is not retried.
        /// </summary>
        static Material TintMaterial(Material m, Dictionary<Material, Material> cache, float strength)
        {
            if (m == null) return null;
            if (cache.TryGetValue(m, out Material purple)) return purple;
            try
            {
                purple = new Material(m); // 拷贝, 保留全部贴图/参数, 只改颜色键
                purple.name = m.name + "_purple";
                bool done = false;
                if (purple.HasProperty("_TintColor")) { purple.SetColor("_TintColor", Mul(purple.GetColor("_TintColor"), strength)); done = true; }
                if (!done && purple.HasProperty("_Color")) { purple.SetColor("_Color", Mul(purple.GetColor("_Color"), strength)); done = true; }
                if (!done && purple.HasProperty("_BaseColor")) { purple.SetColor("_BaseColor", Mul(purple.GetColor("_BaseColor"), strength)); }
            }
            catch { purple = m; } // 失败退化为原材质, 绝不能把模型弄没
            cache[m] = purple;
            return purple;
        }

        /// <summary> 在原色与乘紫后的颜色之间按 strength 插值 (0=原色, 1=完全乘紫).</summary>
        static Color Mul(Color c, float strength) { Color tinted = new Color(c.r * Tint.r, c.g * Tint.g, c.b * Tint.b, c.a); return Color.Lerp(c, tinted, Mathf.Clamp01(strength)); }

        /// <summary>
        /// 紫色图标: 取源 Sprite 在图集中的实际区域, 乘色后缩放为 80x80 的新 Sprite.
        /// </summary>
        public static Sprite CreatePurpleIcon(Sprite src, float strength = 0.5f)
        {
            // Pipeline: blit the whole source into a temporary RT, read it back to the CPU, crop
            // the sprite rect, reject fully transparent crops, tint the pixels, blit to an 80x80
            // RT and read that back as a new sprite. Returns null on every failure path.
            try
            {
                if (src == null || src.texture == null)
                {
                    TransmutationTablePlugin.Log.LogWarning("紫色图标: 源 sprite/texture 为空");
                    return null;
                }
                Texture2D tex = src.texture;
                Rect rect = src.textureRect;

                // 整图 GPU 拷贝到可读 RT (兼容压缩/不可读纹理)
                RenderTexture hostRt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, hostRt);
                // ReadPixels reads from RenderTexture.active, so the current target is saved here
                // and restored after each readback.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = hostRt;
                Texture2D hostTex = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                hostTex.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                hostTex.Apply(false, false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(hostRt);

                // Clamps the rect into the texture: x and y into [0, size-1], width and height at
                // least 1 and not past the edge. Example: width 1024, rect.x 1000, rect.width 80
                // gives regionW 24.
                int x = Mathf.Clamp(Mathf.RoundToInt(rect.x), 0, tex.width - 1);
                int y = Mathf.Clamp(Mathf.RoundToInt(rect.y), 0, tex.height - 1);
                int regionW = Mathf.Clamp(Mathf.RoundToInt(rect.width), 1, tex.width - x);
                int regionH = Mathf.Clamp(Mathf.RoundToInt(rect.height), 1, tex.height - y);
                Color[] px = hostTex.GetPixels(x, y, regionW, regionH); // 左下原点=Unity 惯例
                // Only the px copy is kept; the full-size CPU texture is destroyed at once.
                UnityEngine.Object.Destroy(hostTex);

                // 区域内须有非透明像素 (alpha > 0.05), 否则视为无效源
                bool hasVisible = false;
                for (int i = 0; i < px.Length; i++) if (px[i].a > 0.05f) { hasVisible = true; break; }
                // The clamps guarantee at least one pixel, so rejection comes from every alpha
                // being at most 0.05.
                if (px.Length == 0 || !hasVisible)
                {
                    TransmutationTablePlugin.Log.LogWarning($"[紫色图标] 源 {src.name} 裁剪区域全透明 ({x},{y},{regionW},{regionH})，视为无效源");
                    return null;
                }

                // Mul keeps alpha. With the default strength 0.5, white becomes about (0.81, 0.65,
                // 1.0).
                for (int i = 0; i < px.Length; i++) px[i] = Mul(px[i], strength);
                Texture2D purpleTex = new Texture2D(regionW, regionH, TextureFormat.RGBA32, false);
                purpleTex.SetPixels(px);
                purpleTex.Apply(false, false);

                // Blit rescales a crop of any size to 80x80, for example 256x256 down to 80x80.
                RenderTexture rt = RenderTexture.GetTemporary(80, 80, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(purpleTex, rt);
                UnityEngine.Object.Destroy(purpleTex);
                RenderTexture.active = rt;
                Texture2D rtTex = new Texture2D(80, 80, TextureFormat.RGBA32, false);
                rtTex.ReadPixels(new Rect(0, 0, 80, 80), 0, 0);
                rtTex.Apply(false, false);
                // Restores the target that was active before the method started, saved in prev
                // earlier.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                // The sprite covers the whole 80x80 texture with a centred pivot at 50 pixels per
                // unit. rtTex is not destroyed because the sprite uses it.
                Sprite purple = Sprite.Create(rtTex, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f), 50f);
                purple.name = src.name + "_purple";
                return purple;
            }
            catch (Exception e)
            {
                // Any exception yields null, the same as the invalid-source cases above.
                TransmutationTablePlugin.Log.LogWarning($"紫色图标生成失败({src?.name}): {e}");
                return null;
            }
        }
    }
}
