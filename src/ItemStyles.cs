/*
 * Picks an inspect style for a held item and decides whether it can be swung with the left button
 * or held in one hand. All three public checks match lowercase substrings against one text that
 * Describe builds from the object name, the item's UIData.itemName and tags for known component
 * types. Choose tries the config rules first, then the built-in table, then the item's rendered
 * size, and falls back to Classic. IsSwingItem and WantsOneHand match the same text against
 * comma-separated config lists, and WantsOneHand can also fall back to size.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GaldeMex
{
    // Выбор «стиля» осмотра по предмету.
    internal static class ItemStyles
    {
        // {ключевые подстроки (нижний регистр)} → стиль. Первое совпадение побеждает;
        // своё правило из конфига стоит перед всеми. Имя предмета берётся из
        // gameObject.name и UIData.itemName, плюс метки по известным компонентам.
        private static readonly KeyValuePair<string[], string>[] Rules =
        {
            new KeyValuePair<string[], string>(new[] { "amulet", "rescuehook", "hook"                     }, "Gentle"),
            new KeyValuePair<string[], string>(new[] { "idol", "statue"                                    }, "Lift"),
            new KeyValuePair<string[], string>(new[] { "energy", "drink", "soda", "bottle", "flask", "potion", "jar" }, "Toss"),
            new KeyValuePair<string[], string>(new[] { "antizooka", "shovel", "chain", "pan", "cannon", "launcher" }, "Heavy"),
            new KeyValuePair<string[], string>(new[] { "dagger", "ritual", "knife", "sword", "blade"       }, "Blade"),
            new KeyValuePair<string[], string>(new[] { "frog", "bingbongplush", "plush", "toy", "chicken", "bird" }, "Lift"),
            // Прямоугольные/плоские — переворачиваем.
            new KeyValuePair<string[], string>(new[] { "guidebook", "book", "map", "scroll", "passport", "compass", "frisbee", "cure", "bandage", "clothes", "card" }, "Flip"),
            // Сферы/мелочь — «подбрасываем».
            new KeyValuePair<string[], string>(new[] { "basketball", "ball", "coconut", "egg", "apple", "berry", "mushroom", "shroom", "marshmallow", "nut", "stone", "rock", "shell", "seed", "granola", "bar", "banana", "cactus", "bingbong", "honey", "pepper", "candy", "cookie", "dart", "bean" }, "Toss"),
            // Длинные/свисающие — плавно, без резких переворотов.
            new KeyValuePair<string[], string>(new[] { "lantern", "rope", "parasol", "umbrella", "backpack", "kiln", "tent", "balloon", "ladder" }, "Gentle"),
            // Огни/болтающиеся/длинные инструменты — классическое покачивание.
            new KeyValuePair<string[], string>(new[] { "bugle", "binocular", "flare", "torch", "axe", "pick", "stick", "piton", "sling" }, "Classic"),
        };

        /// <summary>
        /// Maps component type names to extra keywords, so an item is recognised by its components
        /// even when its name matches nothing. Snowball is tagged as stone, so it lands in the Toss
        /// group.
        /// </summary>
        private static readonly Dictionary<string, string> KnownComponents = new Dictionary<string, string>
        {
            { "Guidebook", "guidebook" }, { "Lantern", "lantern" }, { "Flare", "flare" },
            { "Frisbee", "frisbee" }, { "Parasol", "parasol" }, { "Basketball", "basketball" },
            { "BingBong", "bingbong" }, { "Rope", "rope" }, { "BugleSFX", "bugle" },
            { "CompassPointer", "compass" }, { "CactusBall", "cactus" }, { "Snowball", "stone" },
        };

        /// <summary>
        /// userRules holds comma-separated key=Style pairs. Example: 'torch=Gentle' sends any item
        /// whose text contains torch to Gentle before the built-in table is checked. Entries with
        /// no '=' or more than one, empty keys, and styles that InspectAnim.ByName does not resolve
        /// are skipped.
        /// </summary>
        public static string Choose(Component item, string userRules, out string reason)
        {
            var text = Describe(item);
            foreach (var part in (userRules ?? "").Split(','))
            {
                var kv = part.Split('=');
                if (kv.Length != 2) continue;
                var key = kv[0].Trim().ToLowerInvariant();
                var style = kv[1].Trim();
                if (key.Length > 0 && text.Contains(key) && InspectAnim.ByName(style) != null)
                {
                    reason = "правило '" + key + "' из конфига";
                    // Returns the resolved animation's Name rather than the raw text from the
                    // config.
                    return InspectAnim.ByName(style).Name;
                }
            }
            // Matching is by substring and in table order, so "pan" also matches names like
            // "panacea", and an earlier group shadows a later one: "bingbongplush"
            // reaches the Lift group before the plain "bingbong" in the Toss group.
            foreach (var rule in Rules)
                foreach (var k in rule.Key)
                    if (text.Contains(k)) { reason = "название содержит '" + k + "'"; return rule.Value; }

            // Нет имени в списке — гадаем по размерам.
            if (TryGetSize(item, out var size))
            {
                // Sizes are world-space bounds in metres. Example: 0.2×0.05×0.15 has longest 0.2
                // and shortest 0.05, below 0.06, so it is flat and short enough for Flip;
                // 0.1×0.08×0.09 is not flat and under 0.25, so Toss; 0.4×0.3×0.35 passes no test
                // and ends at Classic.
                var longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                var shortest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                // The 0.7 m check comes first, so a large flat object gets Gentle, not Flip or
                // Classic.
                if (longest > 0.7f) { reason = $"большой ({longest:0.00} м)"; return "Gentle"; }
                if (shortest < longest * 0.3f)
                {
                    // плоский (книга/карта)
                    reason = "плоский/вытянутый";
                    return longest < 0.35f ? "Flip" : "Classic"; // маленький плоский — переворачиваем
                }
                if (longest < 0.25f) { reason = $"маленький ({longest:0.00} м)"; return "Toss"; }
            }
            reason = "по умолчанию";
            return "Classic";
        }

        /// <summary>
        /// Returns lowercase text with a space after each part. Example: an object named
        /// 'Rescue_Hook(Clone)' yields 'rescuehook …', which matches the rescuehook key. '(Clone)'
        /// is removed before lowercasing, so only that exact casing is stripped.
        /// </summary>
        static string Describe(Component item)
        {
            var s = new StringBuilder();
            s.Append(item.gameObject.name).Append(' ');
            try
            {
                // UIData and itemName are read by reflection; if either is missing, or reading
                // throws, the name is left out.
                var data = AccessTools.Field(item.GetType(), "UIData")?.GetValue(item);
                var name = data != null ? AccessTools.Field(data.GetType(), "itemName")?.GetValue(data) : null;
                if (name != null) s.Append(name).Append(' ');
            }
            catch { }
            foreach (var c in item.GetComponents<Component>())
                if (c != null && KnownComponents.TryGetValue(c.GetType().Name, out var tag))
                    s.Append(tag).Append(' ');
            return s.ToString().Replace("(Clone)", "").Replace("_", "").ToLowerInvariant();
        }

        static bool TryGetSize(Component item, out Vector3 size)
        {
            size = Vector3.zero;
            var any = false;
            // Bounds start from the first accepted renderer rather than the default box, which
            // would otherwise pull the origin into the size.
            var bounds = new Bounds();
            foreach (var r in item.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var t = r.GetType().Name;
                // Only mesh renderers count, so particle, line and trail renderers do not inflate
                // the size; disabled or inactive renderers are skipped as well. With none left,
                // the method reports no size.
                if (t != "MeshRenderer" && t != "SkinnedMeshRenderer") continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            if (any) size = bounds.size;
            return any;
        }

        // Предметы из списка качаются по ЛКМ во время осмотра.
        public static bool IsSwingItem(Component item, string list)
        {
            // У предмета с основным действием ЛКМ уже занята — качания нет.
            if (Refs.HasPrimaryAction(item)) return false;
            // Matching is by substring, so a list entry 'stick' also matches any name that
            // contains it.
            var text = Describe(item);
            foreach (var it in (list ?? "").Split(','))
            {
                var key = it.Trim().ToLowerInvariant();
                if (key.Length > 0 && text.Contains(key)) return true;
            }
            return false;
        }

        // Встроенные списки одноручных и двуручных предметов.
        static readonly string[] BuiltInOneHand = { "bean", "berry", "mushroom", "shroom", "egg", "nut", "seed" };
        static readonly string[] BuiltInTwoHands = { "cure", "panacea", "remedy" };

        // Предмет делаем одноручным, если он во встроенном списке, в списке из конфига
        // или (при включённом small) достаточно мал. Иначе оставляем обычную позу.
        public static bool WantsOneHand(Component item, string list, bool small)
        {
            // Checks run in a fixed order: right-hand-only items are excluded first, the built-in
            // two-hand list beats the one-hand list, and size comes last. Example: text containing
            // both berry and cure is treated as two-handed.
            if (Refs.RightHandOnly(item)) return false;
            var text = Describe(item);
            foreach (var h in BuiltInTwoHands) if (text.Contains(h)) return false;
            foreach (var h in BuiltInOneHand) if (text.Contains(h)) return true;
            foreach (var it in (list ?? "").Split(','))
            {
                var key = it.Trim().ToLowerInvariant();
                if (key.Length > 0 && text.Contains(key)) return true;
            }
            // With small on, the longest world-space side must be under 0.3 m; an item with no
            // counted renderer stays two-handed.
            return small && TryGetSize(item, out var size) && Mathf.Max(size.x, Mathf.Max(size.y, size.z)) < 0.3f;
        }
    }
}
