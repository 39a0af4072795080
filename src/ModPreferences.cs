/*
 * Declares the mod's preference category and its ten entries, nine booleans and one string key
 * name, which Initialize creates once at mod start. ResetToDefaults writes the same defaults back
 * and saves them.
 */
using MelonLoader;

namespace InvisibleTeammates
{
    internal static class ModPreferences
    {
        /// <summary>
        /// All fields stay null until Initialize runs; the mod and the panel read them only
        /// afterwards.
        /// </summary>
        internal static MelonPreferences_Category Category;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> HideTeammates;
        internal static MelonPreferences_Entry<bool> HideNameplates;
        internal static MelonPreferences_Entry<bool> HideHeldItems;
        internal static MelonPreferences_Entry<bool> HideFootsteps;
        internal static MelonPreferences_Entry<bool> HideMimics;
        internal static MelonPreferences_Entry<bool> HideFlashlight;
        internal static MelonPreferences_Entry<bool> ShowTeammatesWhileSpectating;
        internal static MelonPreferences_Entry<bool> HideOnlyInDungeon;
        internal static MelonPreferences_Entry<string> ToggleKey;

        /// <summary>
        /// Each CreateEntry call takes an identifier, a default value, a display name and a
        /// description.
        /// </summary>
        internal static void Initialize()
        {
            Category = MelonPreferences.CreateCategory("InvisibleTeammates", "队友隐形 (Invisible Teammates)");
            Enabled = Category.CreateEntry("Enabled", true, "启用 Mod", "总开关。关闭后所有隐藏效果立即撤销。");
            HideTeammates = Category.CreateEntry("HideTeammates", true, "隐藏队友", "把真人队友从你的画面里隐藏（模型、配件、手持物）。只影响你本机。");
            HideNameplates = Category.CreateEntry("HideNameplates", true, "隐藏队友名字/说话图标", "隐藏队友头顶的名字、说话图标和交互提示。");
            HideHeldItems = Category.CreateEntry("HideHeldItems", true, "隐藏队友手持物品", "隐藏队友手里物品/配件/特效的渲染，不销毁、不改变物品本身：队友仍能正常使用、丢弃，其他玩家照常看见。");
            HideFootsteps = Category.CreateEntry("HideFootsteps", true, "隐藏队友/伪人脚步声", "被隐形的角色（真人队友，以及开启“隐藏伪人”后的伪人）不播放走路/跑步脚步声。语音、开枪等其它声音不受影响。");
            // HideMimics and HideFlashlight default to false, unlike the other hide options.
            HideMimics = Category.CreateEntry("HideMimics", false, "隐藏伪人", "把伪人（MonsterType.Mimic）也一起隐藏，只能靠声音和行为判断真假。普通怪物不受影响。");
            HideFlashlight = Category.CreateEntry("HideFlashlight", false, "隐藏手电光", "隐藏被你隐形的角色身上的手电筒/挂灯灯光。");
            ShowTeammatesWhileSpectating = Category.CreateEntry("ShowTeammatesWhileSpectating", true, "观战时恢复显示", "你死亡进入观战镜头时临时显示队友，避免观战目标看不见。");
            HideOnlyInDungeon = Category.CreateEntry("HideOnlyInDungeon", false, "仅地牢内生效", "开启后只在正式关卡里隐藏队友，电车和维护室保持原版显示。");
            ToggleKey = Category.CreateEntry("ToggleKey", "F9", "设置面板热键", "游戏内按此键打开/关闭设置面板。使用 Input System 的 Key 名称，例如 F9、F10、LeftAlt、Backquote。");
        }

        /// <summary>
        /// Must mirror the defaults passed in Initialize; it saves at once but does not re-parse
        /// ToggleKey, so callers call ParsePanelKey afterwards.
        /// </summary>
        internal static void ResetToDefaults()
        {
            Enabled.Value = true;
            HideTeammates.Value = true;
            HideNameplates.Value = true;
            HideHeldItems.Value = true;
            HideFootsteps.Value = true;
            HideMimics.Value = false;
            HideFlashlight.Value = false;
            ShowTeammatesWhileSpectating.Value = true;
            HideOnlyInDungeon.Value = false;
            ToggleKey.Value = "F9";
            MelonPreferences.Save();
        }
    }
}
