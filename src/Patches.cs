/*
 * Hooks game methods through Harmony so the inspected item is held along the look direction and
 * the left hand follows Hands. Each patch finds its target at runtime with Refs.GameType and
 * AccessTools. The hold and transform patches act only through AppliesTo, which limits them to the
 * local character holding Plugin.InspectedItem. Errors in these patches go to Fail, which turns
 * the whole mod off; the prompt patch reports to InspectPrompt.Fail instead, so only the prompts
 * stop.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GaldeMex
{
    // Патчи игры. Целевые методы ищутся по имени типа через рефлексию; ошибка в
    // патче отключает мод и пишется в лог один раз.
    internal static class Patches
    {
        static bool _failed;

        internal static void Fail(Exception e) // патч ушёл в ошибку: отключение и разовое сообщение
        {
            // Active is cleared on every call, but the message is written only for the first one.
            Plugin.Active = false;
            if (_failed) return;
            _failed = true;
            Plugin.Error($"{Plugin.Name}: ошибка в патче (дальнейшие не логируются):\n{e}");
        }

        // Патч действует только на локального персонажа с осматриваемым предметом в руке.
        static bool AppliesTo(object characterItemsOrRagdoll, out object character)
        {
            // character is reset first, so callers never get a stale value when the method returns
            // false early.
            character = null;
            if (!Plugin.Active || characterItemsOrRagdoll == null) return false;
            character = Refs.GetField(characterItemsOrRagdoll, "character");
            if (character == null || !ReferenceEquals(character, Refs.LocalCharacter())) return false;
            // Compared by reference, so only the exact instance being inspected counts.
            return ReferenceEquals(Refs.CurrentItem(character), Plugin.InspectedItem);
        }

        static Quaternion TargetRotation(object character)
        {
            var data = Refs.Data(character);
            var lookDir = (Vector3)Refs.F_lookDirection.GetValue(data);
            var lookUp  = (Vector3)Refs.F_lookDirectionUp.GetValue(data);
            // Near-zero look vectors are replaced with world forward or up, since LookRotation has
            // no direction to build from a zero vector.
            if (lookDir.sqrMagnitude < 1e-6f) lookDir = Vector3.forward;
            if (lookUp.sqrMagnitude < 1e-6f) lookUp = Vector3.up;
            // предмет поворачивается вслед за взглядом, плюс поворот текущего кадра осмотра
            return Quaternion.LookRotation(lookDir, lookUp) * Plugin.LocalRot;
        }

        [HarmonyPatch]
        internal static class HoldForward
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(Refs.GameType("CharacterItems"), "GetItemHoldForward");

            /// <summary>
            /// Replaces the game's forward direction. Example: with LocalRot at identity the result
            /// is the normalised look direction. HoldUp uses the same rotation, so the two axes
            /// stay consistent.
            /// </summary>
            static void Postfix(object __instance, ref Vector3 __result)
            {
                try { if (AppliesTo(__instance, out var ch)) __result = TargetRotation(ch) * Vector3.forward; }
                catch (Exception e) { Fail(e); }
            }
        }

        [HarmonyPatch]
        internal static class HoldUp
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(Refs.GameType("CharacterItems"), "GetItemHoldUp");

            static void Postfix(object __instance, ref Vector3 __result)
            {
                try { if (AppliesTo(__instance, out var ch)) __result = TargetRotation(ch) * Vector3.up; }
                catch (Exception e) { Fail(e); }
            }
        }

        // Вес IK левой руки при одноручном осмотре
        [HarmonyPatch]
        internal static class LeftHandIK
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(Refs.GameType("CharacterAnimations"), "HandleIK");

            /// <summary>
            /// Runs after the game's IK pass, so the scaled left-hand weight from Hands.LeftIK is
            /// what gets used; Busy is a cheap exit before the character field is read.
            /// </summary>
            static void Postfix(object __instance)
            {
                try
                {
                    if (!Hands.Busy) return;
                    var ch = Refs.GetField(__instance, "character");
                    if (Hands.Controls(ch)) Refs.ScaleLeftIKWeight(ch, Hands.LeftIK);
                }
                catch (Exception e) { Fail(e); }
            }
        }

        // Снятие вещи из руки во время осмотра должно вернуть Hand_L
        [HarmonyPatch]
        internal static class BeforeUnattach
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(Refs.GameType("CharacterItems"), "UnAttachItem");

            /// <summary>
            /// A prefix runs while the item is still the current one, which Restore needs before it
            /// adds the FixedJoint back to Hand_L.
            /// </summary>
            static void Prefix(object __instance)
            {
                try { if (Hands.Controls(Refs.GetField(__instance, "character"))) Hands.Restore(); }
                catch (Exception e) { Fail(e); }
            }
        }

        // Строки подсказок «осмотр» и «качание» в полосе подсказок игры
        [HarmonyPatch]
        internal static class ItemPrompts
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(Refs.GameType("GUIManager"), "UpdateItemPrompts");

            static void Postfix(object __instance)
            {
                // Errors here disable only the prompt rows, not the mod.
                try { InspectPrompt.Update((Component)__instance); }
                catch (Exception e) { InspectPrompt.Fail(e); }
            }
        }

        // Смещение и поворот предмета относительно взгляда
        [HarmonyPatch]
        internal static class AnimationItemTransform
        {
            static MethodBase TargetMethod() =>
                AccessTools.Method(Refs.GameType("CharacterRagdoll"), "SaveAdditionalTransformPositions");

            static void Postfix(object __instance)
            {
                try { Apply(__instance); }
                catch (Exception e) { Fail(e); }
            }

            static void Apply(object __instance)
            {
                if (!AppliesTo(__instance, out var ch)) return;
                // Reads the item and look transforms through cached reflection fields; if either
                // is missing, the frame stays as the game saved it.
                var refs = Refs.F_refs.GetValue(ch);
                var sync = (Transform)Refs.F_animationItemTransform.GetValue(refs);
                var look = (Transform)Refs.F_animationLookTransform.GetValue(refs);
                if (sync == null || look == null) return;
                // смещение задаётся в системе взгляда, поворот добавляется к текущему
                sync.position += look.TransformVector(Plugin.LocalPos);
                // Multiplying on the right applies LocalRot in the item's own axes.
                // TransformVector also applies the look transform's scale, so a LocalPos of
                // (0,0,0.1) at unit scale moves the item 0.1 units along the look forward.
                sync.rotation = sync.rotation * Plugin.LocalRot;
            }
        }
    }
}
