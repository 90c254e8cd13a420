/*
 * Extends the unlock-icon row in tech nodes and tech tips beyond its built-in slots by cloning the
 * last existing icon and button. Before each UpdateInfoComplete, the prefixes grow the instance's
 * unlockIcons and unlockButtons arrays to match the recipe count, so the original method sees
 * enough slots. Afterwards, the postfixes widen unlockIconBox so that it spans every slot. Both
 * arrays are only ever lengthened, never shortened.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace TransmutationTable
{
    /// <summary>
    /// 科技界面解锁物品槽扩容。
    ///
    /// 原版界面：最多 3 个解锁图标；本补丁按 techProto.unlockRecipeArray.Length 实例化
    /// 额外的图标与按钮，使解锁物品 >3 个时依次排开。
    ///
    /// 每次刷新都重新检查并按需补足，使数量始终等于解锁数量。
    ///
    /// 界面刷新在 UpdateInfoComplete 内完成：前缀预留（刷新前）、后缀撑宽（刷新后）。
    /// </summary>
    [HarmonyPatch]
    static class TechTreeSlotExtendPatch
    {
        /// <summary>
        /// Horizontal step between neighbouring slots, used both to place clones and to size the
        /// panel.
        /// </summary>
        const float SlotSpanX = 46f;
        /// <summary>
        /// Padding added to n * SlotSpanX; the tip panel uses a smaller value.
        /// </summary>
        const float NodeIconBoxBaseWidth = 4f;
        const float TipIconBoxBaseWidth = 2f;

        /// <summary>
        /// Looked up once by reflection; it may be null, so every use goes through ?.
        /// </summary>
        static readonly FieldInfo OnClickField = AccessTools.Field(typeof(UIButton), "onClick");

        /// <summary>
        /// 保证实例化出的图标与按钮数量都等于解锁数量。
        /// </summary>
        static void EnsureSlots(TechProto tech, Image[] icons, UIButton[] buttons,
            out Image[] newIcons, out UIButton[] newButtons)
        {
            newIcons = icons;
            newButtons = buttons;

            // A null tech or recipe array gives 0, which leaves both arrays untouched.
            int requested = tech?.unlockRecipeArray?.Length ?? 0;
            if (requested <= 0 || icons == null || buttons == null) return;

            // 两个数组本应同步，按较小值延展以保持对齐。
            int originalCount = Math.Min(icons.Length, buttons.Length);
            // After one extension the instance keeps the longer arrays, so later refreshes with
            // the same count return here and no clones pile up.
            if (requested <= originalCount) return;

            Image[] extIcons = new Image[requested];
            UIButton[] extButtons = new UIButton[requested];
            for (int i = 0; i < originalCount; i++)
            {
                extIcons[i] = icons[i];
                extButtons[i] = buttons[i];
            }

            // Clones are offset from the last existing slot. If either array is empty, this index
            // throws, and ExtendBeforeRefresh logs the error.
            Image template = icons[originalCount - 1];
            UIButton templateBtn = buttons[originalCount - 1];
            Vector2 basePos = template.rectTransform.anchoredPosition;
            RectTransform templateBtnRt = templateBtn.GetComponent<RectTransform>();
            Vector2 baseBtnPos = templateBtnRt != null ? templateBtnRt.anchoredPosition : Vector2.zero;

            for (int i = originalCount; i < requested; i++)
            {
                // Example: with 3 original slots and 5 recipes, i=3 gets +46 and i=4 gets +92 from
                // the third slot.
                float offsetX = SlotSpanX * (i - originalCount + 1);

                Image icon = UnityEngine.Object.Instantiate(template, template.transform.parent);
                icon.name = template.name + "_x" + i;
                icon.rectTransform.anchoredPosition = basePos + new Vector2(offsetX, 0f);
                icon.gameObject.SetActive(true);
                extIcons[i] = icon;

                GameObject extGo = UnityEngine.Object.Instantiate(templateBtn.gameObject, templateBtn.transform.parent);
                extGo.name = templateBtn.name + "_x" + i;
                RectTransform extRt = extGo.GetComponent<RectTransform>();
                if (extRt != null) extRt.anchoredPosition = baseBtnPos + new Vector2(offsetX, 0f);
                extGo.SetActive(true);

                UIButton extBtn = extGo.GetComponent<UIButton>();
                try
                {
                    // Shares the template's click delegate with the clone; any reflection failure
                    // is ignored and leaves the clone without it.
                    if (OnClickField?.GetValue(templateBtn) is Delegate handler)
                        OnClickField.SetValue(extBtn, handler);
                }
                catch { }
                extButtons[i] = extBtn;
            }

            newIcons = extIcons;
            newButtons = extButtons;
        }

        static void ExtendBeforeRefresh(TechProto tech, ref Image[] icons, ref UIButton[] buttons)
        {
            try
            {
                EnsureSlots(tech, icons, buttons, out Image[] eIcons, out UIButton[] eButtons);
                // A reference check: the arrays differ only when EnsureSlots built new ones.
                if (eIcons != icons)
                {
                    icons = eIcons;
                    buttons = eButtons;
                }
            }
            catch (Exception e)
            {
                // Any exception from EnsureSlots is reported here instead of breaking the game's
                // refresh.
                Diag.Error("科技槽位扩容", e);
            }
        }

        /// <summary>
        /// 刷新后按需将图标面板撑宽（仅解锁数量大于 3 时）。
        /// </summary>
        static void WidenAfterRefresh(TechProto tech, RectTransform box, float baseWidth)
        {
            try
            {
                int n = tech?.unlockRecipeArray?.Length ?? 0;
                // Example: 5 recipes on a node give 4 + 46 * 5 = 234 wide; counts of 3 or fewer
                // keep the original width.
                if (n > 3 && box != null)
                    box.sizeDelta = new Vector2(baseWidth + SlotSpanX * n, box.sizeDelta.y);
            }
            catch { }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UITechNode), nameof(UITechNode.UpdateInfoComplete))]
        public static void UITechNode_Pre(UITechNode __instance)
        {
            // Passing by ref writes the grown arrays back into the instance fields before the
            // original method reads them.
            ExtendBeforeRefresh(__instance.techProto, ref __instance.unlockIcons, ref __instance.unlockButtons);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UITechNode), nameof(UITechNode.UpdateInfoComplete))]
        public static void UITechNode_Post(UITechNode __instance)
        {
            // Runs after the original refresh, so the original method cannot reset the width set
            // here.
            WidenAfterRefresh(__instance.techProto, __instance.unlockIconBox, NodeIconBoxBaseWidth);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UITechTip), nameof(UITechTip.UpdateInfoComplete))]
        public static void UITechTip_Pre(UITechTip __instance)
        {
            ExtendBeforeRefresh(__instance.techProto, ref __instance.unlockIcons, ref __instance.unlockButtons);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UITechTip), nameof(UITechTip.UpdateInfoComplete))]
        public static void UITechTip_Post(UITechTip __instance)
        {
            WidenAfterRefresh(__instance.techProto, __instance.unlockIconBox, TipIconBoxBaseWidth);
        }
    }
}
