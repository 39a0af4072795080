/*
 * Draws an IMGUI settings window while the static IsOpen flag is true; the mod sets that flag, and
 * the input-capture prefix reads it. Each row writes straight into a preference entry, so the
 * mod's next tick picks up the change, while saving happens when the mod closes the panel or on
 * reset. Styles and textures are built lazily on first draw, and the textures are destroyed with
 * the component.
 */
using UnityEngine;

namespace InvisibleTeammates
{
    public sealed class SettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Static so the Harmony prefix and the mod can read it without a panel reference.
        /// </summary>
        internal static bool IsOpen;

        private bool _stylesReady;
        private Font _font;
        private Texture2D _background;
        private Texture2D _rowBackground;
        private Texture2D _rowHover;
        private GUIStyle _titleStyle;
        private GUIStyle _subtitleStyle;
        private GUIStyle _sectionStyle;
        private GUIStyle _rowStyle;
        private GUIStyle _buttonStyle;

        // Re-asserted every frame while open so the cursor stays free.
        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }

            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        private void OnGUI()
        {
            if (!IsOpen)
            {
                return;
            }

            // OnGUI can run several times per frame, once per GUI event, so the cursor is freed
            // here as well.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            // Built here because GUI.skin is only available inside OnGUI.
            EnsureStyles();

            // Scale the whole panel up on big monitors so it is readable and
            // easy to click; 1440p then reads about the same as 1080p did.
            Matrix4x4 previousMatrix = GUI.matrix;
            // Example: a 1440-pixel-tall screen gives 1.333; 2160 clamps to 1.5 and 720 to 0.8.
            float ratio = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.5f);
            GUI.matrix = Matrix4x4.TRS(
                Vector3.zero,
                Quaternion.identity,
                new Vector3(ratio, ratio, 1f));

            // Dividing by the ratio gives the view size in scaled units, so at 2560x1440 the view
            // is 1920x1080 and the 470-wide panel starts at x = 725.
            float viewWidth = Screen.width / ratio;
            float viewHeight = Screen.height / ratio;

            const float width = 470f;
            const float height = 620f;
            Rect panel = new Rect((viewWidth - width) * 0.5f, (viewHeight - height) * 0.5f, width, height);

            int previousDepth = GUI.depth;
            // Lower depth draws on top of other OnGUI scripts; the old depth is restored at the
            // end, along with the matrix.
            GUI.depth = -1000;

            // No screen dimming: this is a small settings panel on top of
            // the live game.
            GUI.DrawTexture(panel, _background, ScaleMode.StretchToFill);

            GUILayout.BeginArea(new Rect(panel.x + 24f, panel.y + 18f, panel.width - 48f, panel.height - 36f));
            GUILayout.Label("Invisible Teammates", _titleStyle);
            GUILayout.Label("点击选项切换 · 按 F9 关闭", _subtitleStyle);
            GUILayout.Space(10f);

            ModPreferences.Enabled.Value = DrawToggle(ModPreferences.Enabled.Value, "启用 Mod");

            GUILayout.Space(8f);
            GUILayout.Label("真人队友", _sectionStyle);
            // These rows phrase each option as "see", so the stored Hide value is negated in and
            // out; with HideTeammates true the row shows ✗, and a click stores false.
            ModPreferences.HideTeammates.Value = !DrawToggle(!ModPreferences.HideTeammates.Value, "看见队友模型");
            ModPreferences.HideNameplates.Value = !DrawToggle(!ModPreferences.HideNameplates.Value, "看见队友名字 / 说话图标");
            ModPreferences.HideHeldItems.Value = !DrawToggle(!ModPreferences.HideHeldItems.Value, "看见队友手持物品");
            ModPreferences.HideFootsteps.Value = !DrawToggle(!ModPreferences.HideFootsteps.Value, "听见队友 / 伪人脚步声");

            GUILayout.Space(8f);
            GUILayout.Label("伪人 / 灯光", _sectionStyle);
            ModPreferences.HideMimics.Value = !DrawToggle(!ModPreferences.HideMimics.Value, "看见伪人（拟态怪）");
            ModPreferences.HideFlashlight.Value = !DrawToggle(!ModPreferences.HideFlashlight.Value, "看见队友手电光");

            GUILayout.Space(8f);
            GUILayout.Label("其他", _sectionStyle);
            // This row and the next use the stored value directly, without negation.
            ModPreferences.ShowTeammatesWhileSpectating.Value =
                DrawToggle(ModPreferences.ShowTeammatesWhileSpectating.Value, "死亡观战时看见队友");
            ModPreferences.HideOnlyInDungeon.Value =
                DrawToggle(ModPreferences.HideOnlyInDungeon.Value, "仅地牢内生效");

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("恢复默认", _buttonStyle, GUILayout.Height(34f)))
            {
                // Reset also restores ToggleKey, so the hotkey is parsed again.
                ModPreferences.ResetToDefaults();
                InvisibleTeammatesMod.Instance.ParsePanelKey();
            }

            if (GUILayout.Button("关闭 (F9)", _buttonStyle, GUILayout.Height(34f)))
            {
                // ClosePanel saves preferences and clears IsOpen, so drawing stops from the next
                // GUI event.
                InvisibleTeammatesMod.Instance.ClosePanel();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("设置立即生效，关闭面板时自动保存。", _subtitleStyle);
            GUILayout.EndArea();

            GUI.depth = previousDepth;
            GUI.matrix = previousMatrix;
        }

        // Whole row is one button with a ✓ / ✗ prefix; returns the
        // (possibly flipped) value.
        private bool DrawToggle(bool value, string label)
        {
            // The color tags render only because _rowStyle enables rich text.
            string content = (value ? "<color=#79E0A3>✓</color>" : "<color=#8892A4>✗</color>") + "   " + label;
            if (GUILayout.Button(content, _rowStyle, GUILayout.Height(30f)))
            {
                return !value;
            }

            return value;
        }

        private void EnsureStyles()
        {
            // Runs once; later calls reuse the built styles and textures.
            if (_stylesReady)
            {
                return;
            }

            _stylesReady = true;

            // Asks the OS for a font from these names at size 16; if none is returned, the skin's
            // default font is used.
            _font = Font.CreateDynamicFontFromOSFont(
                new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Arial" },
                16);
            if (_font == null)
            {
                _font = GUI.skin.font;
            }

            // Each texture is a single pixel stretched over the rect it fills.
            _background = CreateTexture(new Color(0.035f, 0.045f, 0.065f, 0.96f));
            _rowBackground = CreateTexture(new Color(0.07f, 0.09f, 0.13f, 0.65f));
            _rowHover = CreateTexture(new Color(0.15f, 0.21f, 0.29f, 0.95f));

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 24,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            _titleStyle.normal.textColor = new Color(0.82f, 0.9f, 1f);

            _subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 13,
                alignment = TextAnchor.MiddleCenter
            };
            _subtitleStyle.normal.textColor = new Color(0.62f, 0.68f, 0.78f);

            _sectionStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            _sectionStyle.normal.textColor = new Color(0.55f, 0.75f, 0.95f);

            _rowStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 16,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                padding = new RectOffset(12, 8, 4, 4)
            };
            _rowStyle.normal.background = _rowBackground;
            _rowStyle.hover.background = _rowHover;
            _rowStyle.active.background = _rowHover;
            _rowStyle.normal.textColor = new Color(0.86f, 0.9f, 0.96f);
            _rowStyle.hover.textColor = Color.white;
            _rowStyle.active.textColor = Color.white;

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 15
            };
        }

        private static Texture2D CreateTexture(Color color)
        {
            // A 1x1 RGBA32 texture without mipmaps; Apply uploads the set pixel so it can be
            // drawn.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Textures created at runtime are not freed automatically, so they are destroyed with the
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            if (_background != null) { Destroy(_background); }
            if (_rowBackground != null) { Destroy(_rowBackground); }
            if (_rowHover != null) { Destroy(_rowHover); }
        }
    }
}
