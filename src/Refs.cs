/*
 * Gathers the reflection access to the game's Assembly-CSharp types. GameType finds and caches
 * that assembly. Init must run before the F_ and P_ members, and the helpers that read them, are
 * used; it throws on the first missing member. Other helpers resolve their MethodInfo or Member on
 * first call and keep it in static fields. Values that are destroyed Unity objects are turned into
 * null by AsAlive, so callers only need null checks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GaldeMex {
    /// <summary>
    /// Все обращения к приватным полям игры — в одном месте.
    /// Если после обновления игры что-то сломалось — чинить здесь.
    /// </summary>
    internal static class Refs {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        internal static Assembly Game;

        static MethodInfo _getBodypartRig, _posLeftWorld;
        static Member _items, _ikLeft;

        internal static Type GameType(string name) {
            // Game stays null if the assembly is not loaded yet, so this throws now and scans
            // again on the next call.
            if (Game == null) {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "Assembly-CSharp") { Game = a; break; }
            }
            if (Game == null) throw new Exception("Assembly-CSharp не найдена");
            return Game.GetType(name, false) ?? throw new Exception($"Тип {name} не найден в Assembly-CSharp");
        }

        /// <summary>Поле или свойство без параметров, включая унаследованные.</summary>
        internal static Member Get(Type t, string name) {
            // DeclaredOnly on each class up the chain is what finds private members declared in
            // base classes. In a given class, a field wins over a property, and a property counts
            // only if it has a getter, public or not.
            for (var c = t; c != null; c = c.BaseType) {
                var f = c.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null) return new Member(f, null);
                var p = c.GetProperty(name, All | BindingFlags.DeclaredOnly);
                if (p != null && p.GetGetMethod(true) != null) return new Member(null, p);
            }
            throw new Exception($"{t.Name}.{name} не найдено (игра обновилась?)");
        }

        internal static void Init() {
            var character = GameType("Character");
            var data = GameType("CharacterData");
            var refsType = character.GetNestedType("CharacterRefs", All) ?? throw new Exception("Character.CharacterRefs не найден");
            var item = GameType("Item");

            // Each Get throws when its member is missing, so a failure leaves this and any later
            // members null.
            F_localCharacter = Get(character, "localCharacter");
            F_data = Get(character, "data");
            F_refs = Get(character, "refs");

            F_currentItem = Get(data, "currentItem");
            F_lookDirection = Get(data, "lookDirection");
            F_lookDirectionUp = Get(data, "lookDirection_Up");
            F_isClimbing = Get(data, "isClimbing");
            F_passedOut = Get(data, "passedOut");
            F_fullyPassedOut = Get(data, "fullyPassedOut");
            P_dead = Get(data, "dead");

            F_animationItemTransform = Get(refsType, "animationItemTransform");
            F_animationLookTransform = Get(refsType, "animationLookTransform");

            F_defaultPos = Get(item, "defaultPos");
            // Использование предмета: основное и второе действие
            P_usingPrimary = Get(item, "isUsingPrimary");
            P_usingSecondary = Get(item, "isUsingSecondary");
        }

        internal static Member F_localCharacter, F_data, F_refs;
        internal static Member F_currentItem, F_lookDirection, F_lookDirectionUp;
        internal static Member F_isClimbing, F_passedOut, F_fullyPassedOut, P_dead;
        internal static Member F_animationItemTransform, F_animationLookTransform;
        internal static Member F_defaultPos, P_usingPrimary, P_usingSecondary;

        /// <summary>
        /// localCharacter is read as a static, with a null instance.
        /// </summary>
        internal static object LocalCharacter() => AsAlive(F_localCharacter.GetValue(null));

        internal static object Data(object character) =>
            character != null ? AsAlive(F_data.GetValue(character)) : null;

        internal static object CurrentItem(object character) {
            var data = Data(character);
            return data != null ? AsAlive(F_currentItem.GetValue(data)) : null;
        }

        /// <summary>
        /// The value is unboxed to Vector3; a null item gives Vector3.zero.
        /// </summary>
        internal static Vector3 DefaultPos(object item) =>
            item != null ? (Vector3)F_defaultPos.GetValue(item) : Vector3.zero;

        internal static bool IsUsing(object item) =>
            item != null && (GetBool(P_usingPrimary, item) || GetBool(P_usingSecondary, item));

        static Type _bodypartType;

        /// <summary>
        /// part must be an exact BodypartType name; Enum.Parse here is case-sensitive and throws on
        /// an unknown name.
        /// </summary>
        internal static Rigidbody HandRig(object character, string part) {
            if (_getBodypartRig == null) {
                _bodypartType = GameType("BodypartType");
                _getBodypartRig = AccessTools.Method(GameType("Character"), "GetBodypartRig", new[] { _bodypartType });
            }
            return _getBodypartRig.Invoke(character, new[] { Enum.Parse(_bodypartType, part) }) as Rigidbody;
        }

        static Member _rig, _rightHandOnly;

        internal static Rigidbody ItemRig(object item) {
            return (_rig ?? (_rig = Get(GameType("Item"), "rig"))).GetValue(item) as Rigidbody;
        }

        internal static bool RightHandOnly(object item) {
            return (bool)(_rightHandOnly ?? (_rightHandOnly = Get(GameType("Item"), "rightHandOnly"))).GetValue(item);
        }

        internal static Vector3 LeftGripWorld(object character, object item) {
            var refs = F_refs.GetValue(character);
            // Reads character.refs.items, then calls CharacterItems.GetItemPosLeftWorld(item) on
            // that object.
            var items = (_items ?? (_items = Get(GameType("Character").GetNestedType("CharacterRefs", All), "items"))).GetValue(refs);
            _posLeftWorld ??= AccessTools.Method(GameType("CharacterItems"), "GetItemPosLeftWorld");
            return (Vector3)_posLeftWorld.Invoke(items, new[] { item });
        }

        /// <summary>
        /// Умножает вес IK левой руки на k.
        /// </summary>
        internal static void ScaleLeftIKWeight(object character, float k) {
            // Multiplies the current weight, so repeated calls compound: two calls with 0.5 leave
            // 0.25 of the starting weight. A null ik or a missing weight property makes the call a
            // no-op.
            var ik = (_ikLeft ?? (_ikLeft = Get(GameType("Character").GetNestedType("CharacterRefs", All), "ikLeft")))
                .GetValue(F_refs.GetValue(character));
            if (ik == null) return;
            _weight ??= ik.GetType().GetProperty("weight", BindingFlags.Instance | BindingFlags.Public);
            if (_weight == null) return;
            _weight.SetValue(ik, (float)_weight.GetValue(ik) * k);
        }
        static PropertyInfo _weight;

        /// <summary>
        /// Returns false only when UIData.hasMainInteract is false or CanUsePrimary returns false.
        /// A missing field, method, or UIData, or any exception, counts as having a primary action.
        /// </summary>
        internal static bool HasPrimaryAction(object item) {
            try {
                var ui = AccessTools.Field(item.GetType(), "UIData")?.GetValue(item);
                var has = ui != null ? AccessTools.Field(ui.GetType(), "hasMainInteract")?.GetValue(ui) : null;
                if (has is bool b && !b) return false;
                _canUsePrimary ??= AccessTools.Method(GameType("Item"), "CanUsePrimary");
                return _canUsePrimary == null || (bool)_canUsePrimary.Invoke(item, null);
            } catch {
                return true;
            }
        }
        static MethodInfo _canUsePrimary;

        internal static bool GetBool(Member m, object obj) => (bool)m.GetValue(obj);

        /// <summary>Поле по имени для всего, что не описали явно.
        /// Уничтоженные объекты Unity возвращаются как null.</summary>
        internal static object GetField(object obj, string name) =>
            obj != null ? AsAlive(AccessTools.Field(obj.GetType(), name)?.GetValue(obj)) : null;

        /// <summary>
        /// Unity's bool conversion is false for a destroyed object even though the reference is
        /// non-null; such objects become null here.
        /// </summary>
        static object AsAlive(object o) => o is UnityEngine.Object uo && !uo ? null : o;

        /// <summary>
        /// Wraps either a field or a property. Get always fills exactly one of them.
        /// </summary>
        internal sealed class Member {
            readonly FieldInfo _f;
            readonly PropertyInfo _p;
            public Member(FieldInfo f, PropertyInfo p) { _f = f; _p = p; }
            public object GetValue(object obj) => _f != null ? _f.GetValue(obj) : _p.GetValue(obj);
        }
    }
}
