using System;
using UnityEngine;

namespace GaldeMex
{
    // Левая рука во время одноручного осмотра: снимаем FixedJoint руки Hand_L с предмета,
    // плавно отпускаем IK левой руки, а по окончании возвращаем IK и крепление.
    internal static class Hands
    {
        // None — руки как обычно; Released — левая рука отпущена;
        // Returning — идёт плавный возврат IK, пока рука не дойдёт до захвата.
        private enum State { None, Released, Returning }
        /// <summary>
        /// All state is static, so only one character and one item can be one-handed at a time.
        /// </summary>
        private static State _state = State.None;
        private static object _character, _item;

        /// <summary>
        /// _ikL is the weight for the left hand's IK, from 0 when fully released to 1 for the
        /// normal grip.
        /// </summary>
        static float _ikL = 1f;
        static float _retTime;

        public static bool Busy => _state != State.None;
        public static bool OneHanded => _state != State.None;
        public static bool Controls(object character) => _state != State.None && ReferenceEquals(character, _character);
        public static float LeftIK => _ikL;

        // Занять левую руку: снять её крепление к предмету.
        public static void Begin(object character, object item, bool oneHand)
        {
            // Starting on a different item first puts the hand back on the previous one.
            if (_state != State.None && !ReferenceEquals(item, _item)) Restore();
            if (!oneHand) return; // обычный осмотр — без освобождения руки.
            if (_state == State.None)
            {
                var itemRig = Refs.ItemRig(item);
                // If no joint between Hand_L and this item is found, nothing is released and the
                // state stays None.
                if (itemRig == null || !RemoveJoints(Refs.HandRig(character, "Hand_L"), itemRig)) return;

                _character = character;
                _item = item;
                _ikL = 1f;
            }
            // A repeated Begin on the same item while returning cancels the return but keeps the
            // current _ikL, so the hand moves back out from where it is.
            _state = State.Released;
        }

        public static void BeginReturn()
        {
            if (_state != State.Released) return;
            _state = State.Returning;
            _retTime = 0f;
        }

        public static void Tick(float dt)
        {
            if (_state == State.None) return;
            // Предмет уже не в руке — возвращаем состояние.
            if (!ReferenceEquals(Refs.CurrentItem(_character), _item)) { Restore(); return; }
            // Release takes 0.4 s from 1 to 0; the return in the next step takes 0.5 s from 0 to
            // 1.
            if (_state == State.Released) { _ikL = Mathf.MoveTowards(_ikL, 0f, dt / 0.4f); return; }

            _retTime += dt;
            _ikL = Mathf.MoveTowards(_ikL, 1f, dt / 0.5f);
            // Возврат закончен, когда IK полный и рука дошла до захвата
            // (с ослабленным допуском после 1.5 с, безусловно после 3 с).
            if (_ikL >= 1f && (LeftHandAtGrip(0.05f) || (_retTime > 1.5f && LeftHandAtGrip(0.15f)) || _retTime > 3f))
                Restore();
        }

        // Идемпотентный выход: вернуть крепление Hand_L к предмету.
        public static void Restore()
        {
            if (_state == State.None) return;
            // State is cleared before any Unity call, so an exception below cannot leave Busy set
            // or cause a second reattach.
            _state = State.None;
            _ikL = 1f;
            var c = _character; var item = _item;
            _item = null; _character = null;

            try
            {
                // The joint is only put back if the same item is still in hand; otherwise it would
                // tie the hand to an item that has been dropped or switched.
                if (c == null || item == null || !ReferenceEquals(Refs.CurrentItem(c), item)) return;
                var itemRig = Refs.ItemRig(item);
                var hand = Refs.HandRig(c, "Hand_L");
                if (itemRig != null && hand != null)
                    hand.gameObject.AddComponent<FixedJoint>().connectedBody = itemRig;
            }
            catch (Exception e) { Plugin.Error("Не удалось вернуть левую руку на предмет: " + e); }
        }

        static bool LeftHandAtGrip(float maxDist)
        {
            var hand = Refs.HandRig(_character, "Hand_L");
            // With no hand rig there is nothing to wait for, so the grip counts as reached.
            // Squared distances avoid a square root.
            return hand == null || (hand.position - Refs.LeftGripWorld(_character, _item)).sqrMagnitude <= maxDist * maxDist;
        }

        // Снять FixedJoint левой руки к предмету, не трогая остальные.
        static bool RemoveJoints(Rigidbody hand, Rigidbody itemRig)
        {
            if (hand == null) return false;
            var any = false;
            foreach (var j in hand.GetComponents<FixedJoint>())
                if (j != null && ReferenceEquals(j.connectedBody, itemRig))
                {
                    // DestroyImmediate makes the joint disappear within this frame, before physics
                    // runs again.
                    UnityEngine.Object.DestroyImmediate(j);
                    any = true;
                }
            return any;
        }
    }
}
