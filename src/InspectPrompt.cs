/*
 * Adds an inspect row and a swing row to the game's item prompt bar by cloning the game's own drop
 * row. The postfix on GUIManager.UpdateItemPrompts calls Update on every refresh. Update builds
 * the rows through Create the first time, or when the GUIManager instance changes, and then shows
 * or hides them from the config and from what the local character holds. Cloned text and icon
 * components are stripped or rewritten through reflection so the game's localization and input
 * icons do not overwrite them. An exception goes to Fail, which removes the created objects and
 * stops all further work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GaldeMex
{
    // Подсказки в полоске снизу (её собирает игра в GUIManager.UpdateItemPrompts):
    // строка «осмотр» создаётся один раз копией строки «бросить» и показывается,
    // пока в руке есть предмет.
    //
    // Строка качания — копия строки «осмотр» с другим текстом и иконкой ЛКМ:
    // показывается только для предметов из списка качаемых.
    internal static class InspectPrompt
    {
        /// <summary>
        /// Key icon objects in the inspect row whose InputIcon was removed; RefreshKey rewrites
        /// their text. Icons in the swing row are not in this list, so a key change leaves the
        /// mouse icon alone.
        /// </summary>
        static readonly List<GameObject> _keyIcons = new List<GameObject>();
        static GameObject _row;        // «осмотр»
        static GameObject _spacer;     // отступ, если у родителя есть раскладка
        static GameObject _throwRow;   // строка «выкинуть» — отступ показываем только когда она видна
        static GameObject _swingRow;   // «качание»
        static Component _owner;       // GUIManager, для которого созданы строки
        /// <summary>
        /// Set only by Fail and never cleared, so after the first error Update returns at once.
        /// </summary>
        static bool _failed;

        // клавиша могла смениться — обновить её иконку
        public static void RefreshKey()
        {
            var tag = InputReader.IconTag(Plugin.KeyName);
            foreach (var icon in _keyIcons)
                if (icon != null) SetText(icon, tag);
        }

        /// <summary>
        /// Example: with ShowPrompt on and the local character holding an item from the swing list,
        /// both rows show; with nothing in hand both rows hide, whatever the list says.
        /// </summary>
        public static void Update(Component gui)
        {
            if (_failed) return;
            // The game's drop row is both the template and the anchor; without it there is nothing
            // to clone or place, so the method quits.
            var drop = Refs.GetField(gui, "itemPromptDrop") as Component;
            var go = drop != null ? drop.gameObject : null; if (go == null) return;
            // Unity's overloaded null makes a destroyed row compare equal to null, so rows lost
            // with their canvas are rebuilt; a different GUIManager instance also triggers a
            // rebuild.
            if (_row == null || !ReferenceEquals(_owner, gui)) Create(gui, go);
            if (_row == null) return;
            var show = Plugin.ShowPrompt.Value && HasItem();
            if (_row.activeSelf != show) _row.SetActive(show);
            if (_swingRow != null)
            {
                var ch = Refs.LocalCharacter(); var it = ch != null ? Refs.CurrentItem(ch) : null;
                // The swing row also needs show to be true, so it never appears while the inspect
                // row is hidden.
                var swing = show && it != null && ItemStyles.IsSwingItem((Component)it, Plugin.SwingItems.Value);
                if (_swingRow.activeSelf != swing) _swingRow.SetActive(swing);
            }
            // отступ виден, только пока видна строка «выкинуть»
            if (_spacer != null)
            { var th = show && _throwRow != null && _throwRow.activeInHierarchy; if (_spacer.activeSelf != th) _spacer.SetActive(th); }
        }

        static bool HasItem()
        { var ch = Refs.LocalCharacter(); return ch != null && Refs.CurrentItem(ch) != null; }

        /// <summary>
        /// Order matters here. _row must exist before MakeSpacer reads its sibling index, and the
        /// swing row is cloned from _row only after _row's components have been stripped and
        /// relabelled.
        /// </summary>
        static void Create(Component gui, GameObject drop)
        {
            _owner = gui;
            var iconType = Refs.GameType("InputIcon");
            // если в самой строке нет иконки, а у родителя она одна — копируем родителя
            var src = drop;
            // Example: if the drop row holds only a label and its parent holds exactly one
            // InputIcon, the parent is the real prompt unit, so the clone copies icon and label
            // together.
            if (drop.GetComponentInChildren(iconType, true) == null
                && drop.transform.parent != null
                && drop.transform.parent.GetComponentsInChildren(iconType, true).Length == 1)
                src = drop.transform.parent.gameObject;
            _row = UnityEngine.Object.Instantiate(src, src.transform.parent);
            _row.name = "ItemInspectPrompt";
            // Moving the clone to the end of its parent puts the inspect prompt after every
            // existing prompt.
            _row.transform.SetAsLastSibling();
            _throwRow = (Refs.GetField(gui, "itemPromptThrow") as Component)?.gameObject;
            // When the parent was copied, the throw row is likely wrapped the same way; if its
            // grandparent is the same container, the spacer follows that wrapper's visibility
            // instead.
            if (_throwRow != null && !ReferenceEquals(src, drop) && _throwRow.transform.parent != null
                && ReferenceEquals(_throwRow.transform.parent.parent, src.transform.parent))
                _throwRow = _throwRow.transform.parent.gameObject;

            MakeSpacer(src);
            // LocalizedText перезаписал бы наш текст — снимаем его
            foreach (var cc in _row.GetComponentsInChildren<Component>(true))
                if (cc != null && cc.GetType().Name == "LocalizedText")
                    UnityEngine.Object.DestroyImmediate(cc);
            var tag = InputReader.IconTag(Plugin.KeyName);
            _keyIcons.Clear();
            // Each icon's hold object is hidden before its InputIcon is removed, so the clone
            // shows no hold indicator; the icon's GameObject gets the key text and is kept for
            // RefreshKey.
            foreach (var ic in _row.GetComponentsInChildren(iconType, true))
            {
                var hold = AccessTools.Field(iconType, "hold")?.GetValue(ic) as GameObject;
                if (hold != null) hold.SetActive(false);
                var go = ic.gameObject;
                // InputIcon перезаписывал бы иконку своей — удаляем его и ставим свою клавишу
                UnityEngine.Object.DestroyImmediate(ic);
                SetText(go, tag); _keyIcons.Add(go);
            }
            // The first text without a sprite tag is taken as the label and gets PromptText. Texts
            // with a sprite tag are treated as icons and skipped, and the break leaves any further
            // labels unchanged.
            foreach (var c in _row.GetComponentsInChildren<Component>(true))
                if (c != null && IsText(c)) { var t = GetText(c); if (t == null || !t.Contains("<sprite")) { SetText(c.gameObject, Plugin.PromptText.Value); break; } }

            // Копия для качания: иконка ЛКМ и свой текст.
            _swingRow = UnityEngine.Object.Instantiate(_row, _row.transform.parent);
            _swingRow.name = "ItemSwingPrompt";
            _swingRow.transform.SetAsLastSibling();
            if (_swingRow != null)
            {
                // Texts with a sprite tag are the icon texts copied from _row and get the left
                // mouse button tag; only the first other text receives SwingPromptText.
                var mouse = MouseTag();
                var swingTextSet = false;
                foreach (var c in _swingRow.GetComponentsInChildren<Component>(true))
                    if (c != null && IsText(c))
                    {
                        var t = GetText(c);
                        if (t != null && t.Contains("<sprite"))
                            c.GetType().GetProperty("text", typeof(string)).SetValue(c, mouse);
                        else if (!swingTextSet)
                        {
                            c.GetType().GetProperty("text", typeof(string)).SetValue(c, Plugin.SwingPromptText.Value);
                            swingTextSet = true;
                        }
                    }
                // Created hidden; Update shows it only for swing items.
                _swingRow.SetActive(false);
            }
            Plugin.Info("Подсказка «осмотр» добавлена в интерфейс");
        }

        // Отступ высотой 0.6 строки-источника: при раскладке у родителя — отдельный
        // элемент с LayoutElement, иначе сдвигаем саму строку вниз
        static void MakeSpacer(GameObject source)
        {
            // Without a RectTransform parent there is no UI layout to adjust, so no spacer is
            // made.
            var parent = source.transform.parent as RectTransform;
            if (parent == null) return;
            // Height falls back to 20 when the source is not a RectTransform or reports 1 or less.
            // Example: a 30-unit row gives an 18-unit gap.
            float h = (source.transform as RectTransform)?.rect.height ?? 20f;
            if (h <= 1) h = 20;
            bool layout = false;
            // Any component whose type name contains LayoutGroup counts, so layout groups are
            // detected without referencing UnityEngine.UI types directly.
            foreach (var c in parent.GetComponents<Component>())
                if (c != null && c.GetType().Name.Contains("LayoutGroup")) layout = true;
            // Without a layout group nothing reflows, so instead of adding a spacer the row itself
            // is moved down by the same 0.6 height.
            if (layout)
            {
                _spacer = new GameObject("ItemInspectPromptSpacer", typeof(RectTransform));
                _spacer.transform.SetParent(parent, false);
                // SetParent put the spacer last; giving it the row's index shifts the row one
                // place later, so the gap sits just before the inspect row.
                _spacer.transform.SetSiblingIndex(_row.transform.GetSiblingIndex());
                // LayoutElement is resolved by name; if the type is not found, only sizeDelta sets
                // the spacer's height.
                var leType = Type.GetType("UnityEngine.UI.LayoutElement, UnityEngine.UI");
                if (leType != null)
                {
                    var le = _spacer.AddComponent(leType);
                    leType.GetProperty("minHeight")?.SetValue(le, h * 0.6f);
                    leType.GetProperty("preferredHeight")?.SetValue(le, h * 0.6f);
                }
                ((RectTransform)_spacer.transform).sizeDelta = new Vector2(1f, h * 0.6f);
            }
            else if (_row.transform is RectTransform rt)
                rt.anchoredPosition += new Vector2(0f, -h * 0.6f);
        }

        /// <summary>
        /// Falls back to a bracketed text label when the game returns no sprite tag for the left
        /// button.
        /// </summary>
        static string MouseTag() =>
            InputReader.SpriteTag("inputPathToSpriteTagMouse", "leftButton") ?? "[ЛКМ]";
        /// <summary>
        /// Text components are recognised by shape, not by type: any component with a string text
        /// property whose type name contains Text.
        /// </summary>
        static bool IsText(Component c) => c.GetType().GetProperty("text", typeof(string)) != null && c.GetType().Name.Contains("Text");
        static string GetText(Component c) => c.GetType().GetProperty("text", typeof(string))?.GetValue(c) as string;
        /// <summary>
        /// Sets only the first text-like component on the object itself, not on its children.
        /// </summary>
        static void SetText(GameObject go, string text)
        {
            foreach (var c in go.GetComponents<Component>())
                if (c != null && IsText(c))
                { c.GetType().GetProperty("text", typeof(string)).SetValue(c, text); return; }
        }

        /// <summary>
        /// Called by the prompt patch on any exception. Only the first call acts and logs, and the
        /// rest of the mod keeps running.
        /// </summary>
        public static void Fail(Exception e)
        {
            if (_failed) return;
            _failed = true;
            // Update no longer runs once _failed is set, so all three objects go now.
            if (_row != null) UnityEngine.Object.Destroy(_row);
            if (_swingRow != null) UnityEngine.Object.Destroy(_swingRow);
            if (_spacer != null) UnityEngine.Object.Destroy(_spacer);
            Plugin.Error("Подсказка «осмотр» отключена из-за ошибки: " + e);
        }
    }
}
