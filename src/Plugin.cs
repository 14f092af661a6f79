/*
 * Plays a keyframed rotation-and-offset animation on the item the local character holds when the
 * configured key is pressed, and a short swing on left click for matching items. Awake binds the
 * config, builds the key and mouse readers and applies the Harmony patch classes. Update runs Tick
 * each frame, which starts, bridges, loops, cancels or finishes the animation, smooths the result
 * with SmoothDamp and writes it to the static LocalRot and LocalPos. While an item is inspected,
 * Stabilizer zeroes its rigidbody centre of mass, disables its CenterOfMass behaviours and ignores
 * its collisions with the character, and ResetAll undoes all of this. InspectAnim holds the
 * keyframe tables and blends between neighbouring keys with a smootherstep curve.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static GaldeMex.Patches;

namespace GaldeMex
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "lanveno.iteminspect";
        public const string Name = "Item Inspect";
        public const string Version = "1.1.0";

        /// <summary>
        /// Assigned in Awake; Info and Error use a null-conditional call, so messages sent before
        /// that still reach Debug.Log.
        /// </summary>
        internal static ManualLogSource Log;

        // --- Настройки ---
        private ConfigEntry<KeyCode> _key;
        private ConfigEntry<bool> _loopHold;
        private ConfigEntry<bool> _bringCloser;
        private ConfigEntry<string> _style, _itemStyles;
        private ConfigEntry<float> _speed, _intensity, _smoothing;
        private ConfigEntry<string> _oneHandItems;
        private ConfigEntry<bool> _oneHandSmall;
        private ConfigEntry<bool> _swingEnabled;
        internal static ConfigEntry<string> SwingItems;
        internal static ConfigEntry<bool> ShowPrompt;
        internal static ConfigEntry<string> PromptText, SwingPromptText;
        /// <summary>
        /// Holds "F" until Awake converts the configured KeyCode through InputReader.FromKeyCode,
        /// and is rebuilt whenever the setting changes.
        /// </summary>
        internal static string KeyName = "F";

        // --- Состояние осмотра ---
        internal static bool Active;
        /// <summary>
        /// Item that the running inspection or swing belongs to; Tick compares it by reference with
        /// the currently held item every frame.
        /// </summary>
        internal static object InspectedItem;
        /// <summary>
        /// LocalRot and LocalPos are the per-frame results of Tick; ResetAll sets them back to
        /// identity and zero when idle.
        /// </summary>
        internal static Quaternion LocalRot = Quaternion.identity;
        internal static Vector3 LocalPos = Vector3.zero;

        private InspectAnim _anim;
        private float _time;
        /// <summary>
        /// _eul and _pos are the smoothed Euler angles (degrees) and offset. The *Vel fields are
        /// the velocity state SmoothDamp keeps between frames. _eul is not wrapped every frame, so
        /// it can build up past 360.
        /// </summary>
        private Vector3 _eul, _eulVel, _pos, _posVel;
        /// <summary>
        /// Index into InspectAnim.All of the last random pick, or -1 before any; used to avoid
        /// repeating a style twice in a row.
        /// </summary>
        private int _lastStyle = -1;

        // Доворот: при повторном запуске осмотра того же предмета и при переходе на новый круг
        // предмет плавно переводится из текущей позы в позу начала круга за BridgeTime (с учётом Speed).
        private const float BridgeTime = 0.8f;
        /// <summary>
        /// Bridge progress from 0 to 1, or -1 when no bridge is running; Tick checks the sign to
        /// pick its branch.
        /// </summary>
        private float _bridge = -1f;
        /// <summary>
        /// Pose the bridge blends from: the current smoothed pose on a repeated key press, or the
        /// loop-end pose when a loop wraps.
        /// </summary>
        private Vector3 _bridgeEul, _bridgePos;

        private InputReader _input;
        private MouseReader _mouse;
        /// <summary>
        /// _ready becomes true only after the whole init block succeeds. _errorLogged keeps the
        /// Tick exception log down to the first one.
        /// </summary>
        private bool _ready, _errorLogged;

        internal static void Info(string m) { Log?.LogInfo(m); Debug.Log("[ItemInspect] " + m); }
        internal static void Error(string m) { Log?.LogError(m); Debug.LogError("[ItemInspect] " + m); }

        private void Awake()
        {
            Log = base.Logger;
            _key = Config.Bind("General", "InspectKey", KeyCode.F,
                "Клавиша осмотра. Примеры: F, V, G, Alpha5 (цифра 5), LeftAlt, LeftControl, LeftShift, Tab, "
                + "Mouse2 (колесо), Mouse3, Mouse4 (боковые кнопки мыши)");
            _loopHold = Config.Bind("General", "LoopWhileHeld", true, "Пока клавиша зажата — осмотр повторяется по кругу");
            _bringCloser = Config.Bind("General", "BringToCenter", true, "Подносить предмет к центру экрана во время осмотра");

            _style = Config.Bind("Animation", "Style", "Auto",
                new ConfigDescription("Вариант осмотра. Auto — свой для каждого предмета, Random — случайный",
                    new AcceptableValueList<string>("Auto", "Random", "Classic", "Flip", "Toss",
                        "Gentle", "Lift", "Heavy", "Blade")));
            _itemStyles = Config.Bind("Animation", "ItemStyles", "",
                "Свои правила для режима Auto: часть_названия=Стиль через запятую. Пример: compass=Toss, rope=Gentle");
            _speed = Config.Bind("Animation", "Speed", 1.0f, new ConfigDescription("Скорость анимации (2 = вдвое быстрее)", new AcceptableValueRange<float>(0.3f, 3f)));
            _intensity = Config.Bind("Animation", "RotationIntensity", 1.0f, new ConfigDescription("Множитель углов поворота", new AcceptableValueRange<float>(0.2f, 2f)));
            _smoothing = Config.Bind("Animation", "Smoothing", 0.3f, new ConfigDescription("Сглаживание движений (0 = точно по кривой, 2 = очень мягко)", new AcceptableValueRange<float>(0f, 2f)));

            _oneHandItems = Config.Bind("Hands", "OneHandItems",
                "berry, mushroom, shroom, egg, apple, nut, seed, granola, candy, cookie, marshmallow, honey, pepper, "
                + "shell, stone, compass, flare, dart, banana",
                "Предметы, которые при осмотре берутся в одну (правую) руку: части названий через запятую");
            _oneHandSmall = Config.Bind("Hands", "OneHandSmallItems", true,
                "Брать в одну руку любые маленькие предметы (до 30 см), даже если их нет в списке");

            _swingEnabled = Config.Bind("Swing", "EnableSwing", true,
                "Взмах ножом по ЛКМ (только визуально и только у предметов без своего действия на ЛКМ)");
            SwingItems = Config.Bind("Swing", "SwingItems", "dagger, ritual, knife, sword, blade",
                "Какими предметами можно взмахивать: части названий через запятую");

            ShowPrompt = Config.Bind("Prompt", "ShowPrompt", true,
                "Показывать подсказки «осмотр» и «взмах» в списке действий с предметом");
            PromptText = Config.Bind("Prompt", "PromptText", "осмотр", "Текст подсказки осмотра");
            SwingPromptText = Config.Bind("Prompt", "SwingPromptText", "взмах", "Текст подсказки взмаха");

            // Computed before the try block, so KeyName reflects the configured key even if the
            // rest of the setup throws.
            KeyName = InputReader.FromKeyCode(_key.Value);

            try
            {
                Refs.Init();
                _input = new InputReader(KeyName);
                // Rebuilds the input reader so a new key takes effect at once, and refreshes the
                // prompt key text.
                _key.SettingChanged += (_, __) =>
                {
                    KeyName = InputReader.FromKeyCode(_key.Value);
                    _input = new InputReader(KeyName);
                    InspectPrompt.RefreshKey();
                    Info($"Клавиша осмотра: {_key.Value}");
                };
                _mouse = new MouseReader();
                var harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(HoldForward));
                harmony.PatchAll(typeof(HoldUp));
                harmony.PatchAll(typeof(AnimationItemTransform));
                harmony.PatchAll(typeof(LeftHandIK));
                harmony.PatchAll(typeof(BeforeUnattach));
                // Patched in its own try, so a failure here only loses the prompts and still lets
                // _ready become true.
                try { harmony.PatchAll(typeof(ItemPrompts)); }
                catch (Exception ex) { Error("Подсказки недоступны: " + ex.Message); }
                _ready = true;
                Info($"{Name} {Version} загружен. Клавиша осмотра: {_key.Value}");
            }
            catch (Exception ex)
            {
                Error($"{Name}: не удалось инициализироваться, мод отключён.\n{ex}");
            }
        }

        private void Update()
        {
            // If Awake failed, the plugin stays inert for the whole session.
            if (!_ready) return;
            // Any exception in Tick also runs ResetAll, so the item is not left rotated or with
            // altered physics.
            try { Tick(); }
            catch (Exception ex)
            {
                if (!_errorLogged) { _errorLogged = true; Error($"{Name}: ошибка в Update (дальнейшие не логируются):\n{ex}"); }
                ResetAll();
            }
        }

        private void Tick()
        {
            // Caps dt at 50 ms. After a 0.3 s hitch, the animation and SmoothDamp advance only
            // 0.05 s instead of jumping ahead.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            object character = Refs.LocalCharacter();
            object item = character != null ? Refs.CurrentItem(character) : null;

            // --- Начать осмотр ---
            if (_input.WasPressedThisFrame() && item != null && CanStart(character, item))
            {
                // True when the key is pressed again while the same item is already being
                // inspected.
                bool sameItem = Active && item == InspectedItem;
                InspectedItem = item;
                _anim = PickAnimation(item);
                Active = true;
                // On a repeat press for the same item, the animation does not snap back to time 0.
                // It wraps the angles and blends from the current pose into the pose at LoopStart.
                // A new item starts at time 0 with no bridge.
                if (sameItem)
                {
                    // Wrapping keeps the bridge start between -180 and 180, so the lerp does not
                    // spin through extra turns; 370° becomes 10°.
                    _eul = Wrap(_eul);
                    _bridgeEul = _eul; _bridgePos = _pos;
                    _time = _anim.LoopStart;
                    _bridge = 0f;
                }
                else
                {
                    _time = 0f;
                    _bridge = -1f;
                }
                Stabilizer.Begin(character, item);
                // Whether the item is held one-handed is decided once per start, from the
                // OneHandItems list and the OneHandSmallItems flag.
                Hands.Begin(character, item, ItemStyles.WantsOneHand((Component)item, _oneHandItems.Value, _oneHandSmall.Value));
            }

            // --- Взмах ---
            if (_swingEnabled.Value && _mouse.LeftPressedThisFrame()
                && item != null && CanStart(character, item)
                && ItemStyles.IsSwingItem((Component)item, SwingItems.Value))
            {
                StartSwing(item);
            }

            // Runs every frame, including when no inspection is active.
            Hands.Tick(dt);

            if (!Active) return;

            // --- Осмотр прерван: анимация останавливается, предмет возвращается в исходную позу ---
            if (_anim != null && (item == null || item != InspectedItem || ShouldCancel(character, item)))
            {
                _anim = null;
            }

            // --- Предмет сменился или исчез: выходим сразу, без возврата угла ---
            if (item == null || item != InspectedItem) { ResetAll(); return; }

            // Looping requires both the LoopWhileHeld setting and the key still being held.
            bool held = _loopHold.Value && _input.IsHeld();
            Vector3 euler = Vector3.zero, pos = Vector3.zero;
            float duration;

            if (_anim != null)
            {
                // _time stays at LoopStart while _bridge advances by dt·Speed/0.8. At Speed 1 the
                // bridge takes 0.8 s, at Speed 2 it takes 0.4 s. The target angles are scaled by
                // Intensity; the offsets are not.
                if (_bridge >= 0f)
                {
                    // Доворот до позы первого кадра круга (см. комментарий к _bridge выше).
                    _bridge += dt * _speed.Value / BridgeTime;
                    _anim.Evaluate(_time, out var firstEuler, out var firstPos);
                    float bk = InspectAnim.Smooth(_bridge);
                    euler = Vector3.Lerp(_bridgeEul, firstEuler * _intensity.Value, bk);
                    pos = Vector3.Lerp(_bridgePos, firstPos, bk);
                    // Back to -1, so from the next tick _time advances from LoopStart.
                    if (_bridge >= 1f) _bridge = -1f;
                }
                else
                {
                    _time += dt * _speed.Value;
                    // At the end of a swing, holding the left button chains another swing straight
                    // away; otherwise the swing ends and the angles are wrapped for the return.
                    if (_anim.IsSwing && _time >= _anim.Duration)
                    {
                        if (_swingEnabled.Value && _mouse.LeftHeld())
                            StartSwing(item);
                        else
                        {
                            _anim = null;
                            _eul = Wrap(_eul);
                        }
                        // After a chained swing _time is 0, so this evaluates the first key; when
                        // the swing ended, euler stays zero.
                        if (_anim != null)
                        {
                            _anim.Evaluate(_time, out euler, out pos);
                            euler *= _intensity.Value;
                        }
                    }
                    else if (!_anim.IsSwing && held && _time >= _anim.LoopEnd)
                    {
                        // Клавиша зажата и круг закончился: берём позу конца круга и доворачиваем к началу следующего.
                        _anim.Evaluate(_anim.LoopEnd, out _bridgeEul, out _bridgePos);
                        _bridgeEul = Wrap(_bridgeEul * _intensity.Value);
                        _eul = Wrap(_eul);
                        // Looping skips the move out of rest and the final return. In Classic,
                        // loopFrom 2 gives LoopStart 1.20, and LoopEnd is the second-to-last key
                        // at 5.90.
                        _time = _anim.LoopStart;
                        _bridge = 0f;
                        euler = _bridgeEul; pos = _bridgePos;
                    }
                    else if (_time >= _anim.Duration)
                    {
                        // Past the last key the animation ends; the wrapped angles keep the eased
                        // return to zero from turning the long way around.
                        _anim = null;
                        _eul = Wrap(_eul);
                    }
                    else
                    {
                        _anim.Evaluate(_time, out euler, out pos);
                        euler *= _intensity.Value;
                    }
                }

                // Adds slow Perlin wobble to inspections only, roughly ±1° in pitch, ±1.25° in yaw
                // and ±1° in roll. Envelope fades it in and out; during a bridge it is at full
                // strength.
                if (_anim != null && !_anim.IsSwing)
                {
                    float env = _bridge >= 0f ? 1f : _anim.Envelope(_time);
                    float n = Time.time;
                    euler += env * new Vector3(
                        (Mathf.PerlinNoise(n * 0.35f, 0.1f) - 0.5f) * 2f,
                        (Mathf.PerlinNoise(0.3f, n * 0.3f) - 0.5f) * 2.5f,
                        (Mathf.PerlinNoise(n * 0.25f, 7.7f) - 0.5f) * 2f);
                }
            }
            // Tells the hands to return once the animation is gone, or 0.7 s before its end when
            // the key is not held and no bridge is running.
            if (_anim == null || (!held && _bridge < 0f && _time > _anim.Duration - 0.7f))
                Hands.BeginReturn();

            // Smoothing time is 0.18 s for the return to rest, 0.012 s for swings, and 0.02 +
            // Smoothing·0.1 otherwise; the default 0.3 gives 0.05 s.
            duration = _anim == null ? 0.18f : (_anim.IsSwing ? 0.012f : 0.02f + _smoothing.Value * 0.1f);
            // dt is passed explicitly, so SmoothDamp also uses the clamped step.
            _eul = Vector3.SmoothDamp(_eul, euler, ref _eulVel, duration, Mathf.Infinity, dt);
            _pos = Vector3.SmoothDamp(_pos, pos, ref _posVel, duration, Mathf.Infinity, dt);

            LocalRot = Quaternion.Euler(_eul);
            Vector3 defaultPos = Refs.DefaultPos(item);
            // X moves the item toward the screen centre by a share of its default side offset.
            // With defaultPos.x 0.3, _pos.x 1 and two hands, the offset is -0.27; one-handed it is
            // -0.135. Z is scaled down by TowardFaceScale. With BringToCenter off, only the
            // rotation is applied.
            LocalPos = _bringCloser.Value
                ? new Vector3(-defaultPos.x * (Hands.OneHanded ? 0.45f : 0.9f) * _pos.x, _pos.y,
                              _pos.z * Stabilizer.TowardFaceScale)
                : Vector3.zero;

            // Full reset waits until the animation is over, the hands are idle, and angles and
            // offsets with their velocities are near zero (under about 0.1° and 1 mm), so the
            // return can be seen first.
            if (_anim == null && !Hands.Busy && _eul.sqrMagnitude < 0.01f && _eulVel.sqrMagnitude < 0.01f
                && _pos.sqrMagnitude < 0.000001f && _posVel.sqrMagnitude < 0.000001f)
                ResetAll();
        }

        /// <summary>
        /// Unlike a key-press start, this does not call Hands.Begin; it only stabilizes the item
        /// and restarts the Swing animation at time 0.
        /// </summary>
        private void StartSwing(object item)
        {
            InspectedItem = item;
            Stabilizer.Begin(Refs.LocalCharacter(), item);
            _eul = Wrap(_eul); // забываем длинный накопленный угол, чтобы затухание взмаха сработало
            _anim = InspectAnim.Swing;
            _time = 0;
            _bridge = -1f;
            Active = true;
        }

        /// <summary>
        /// Maps each angle into the range -180 to 180 with DeltaAngle; 350° becomes -10° and 540°
        /// becomes 180°.
        /// </summary>
        private static Vector3 Wrap(Vector3 e) =>
            new Vector3(Mathf.DeltaAngle(0, e.x), Mathf.DeltaAngle(0, e.y), Mathf.DeltaAngle(0, e.z));

        /// <summary>
        /// Undoes the hand and physics changes first, then clears all inspection state and the
        /// published pose.
        /// </summary>
        private void ResetAll()
        {
            Hands.Restore();
            Stabilizer.Restore();
            Active = false;
            InspectedItem = null;
            _anim = null;
            _eul = _eulVel = _pos = _posVel = Vector3.zero;
            _bridge = -1f;
            LocalRot = Quaternion.identity;
            LocalPos = Vector3.zero;
        }

        private InspectAnim PickAnimation(object item)
        {
            string style = _style.Value;
            if (style == "Auto")
            {
                // Auto asks ItemStyles.Choose for a style name and a reason; both are logged at
                // debug level.
                style = ItemStyles.Choose((Component)item, _itemStyles.Value, out var why);
                Log.LogDebug($"{((Component)item).name}: анимация {style} ({why})");
            }

            // The lookup ignores case; "Random" and any unknown name return null and fall through
            // to a random pick.
            var found = InspectAnim.ByName(style);
            if (found != null) return found;

            // Random и любое неизвестное имя.
            int i = UnityEngine.Random.Range(0, InspectAnim.All.Length);
            // On a repeat, shifts by 1 plus a random value from 0 to n-2, wrapped, which lands
            // uniformly on one of the other indices. With 7 animations and i = 3, the result is
            // one of 4..9 mod 7, never 3.
            if (i == _lastStyle) i = (i + 1 + UnityEngine.Random.Range(0, InspectAnim.All.Length - 1)) % InspectAnim.All.Length;
            _lastStyle = i;
            return InspectAnim.All[i];
        }

        /// <summary>
        /// A start is refused unless the cursor is locked, and for the same conditions that cancel
        /// a running inspection.
        /// </summary>
        private static bool CanStart(object character, object item)
        {
            if (Cursor.lockState != CursorLockMode.Locked) return false;
            return !ShouldCancel(character, item);
        }

        /// <summary>
        /// True while the item is in use, when the character data can't be read, or when the
        /// climbing, passed-out, fully-passed-out or dead flag is set.
        /// </summary>
        private static bool ShouldCancel(object character, object item)
        {
            if (Refs.IsUsing(item)) return true;
            var data = Refs.Data(character);
            if (data == null) return true;
            return Refs.GetBool(Refs.F_isClimbing, data)
                || Refs.GetBool(Refs.F_passedOut, data)
                || Refs.GetBool(Refs.F_fullyPassedOut, data)
                || Refs.GetBool(Refs.P_dead, data);
        }
    }

    /// <summary>
    /// На время осмотра отключает у предмета компоненты CenterOfMass, обнуляет смещение центра масс
    /// Rigidbody и отключает столкновения предмета с телом персонажа; Restore возвращает всё как было.
    /// </summary>
    internal static class Stabilizer
    {
        /// <summary>
        /// Drops to 0.3 when the centre of mass sits 15 cm or more from the grip, shrinking the
        /// forward offset Tick applies; otherwise 1.
        /// </summary>
        public static float TowardFaceScale { get; private set; } = 1f;

        private static Rigidbody _rig;
        private static Vector3 _savedCom;
        /// <summary>
        /// Behaviours that Begin turned off and Restore turns back on.
        /// </summary>
        private static Behaviour[] _disabled = new Behaviour[0];
        /// <summary>
        /// Collider pairs this class set to ignore, so Restore re-enables exactly those pairs.
        /// </summary>
        private static readonly List<(Collider, Collider)> _ignored
            = new List<(Collider, Collider)>();

        /// <summary>
        /// Under 2 cm of centre-of-mass offset and with no CenterOfMass behaviour, the rigidbody is
        /// left untouched.
        /// </summary>
        private const float MinOffset = 0.02f;
        private const float TallOffset = 0.15f;
        /// <summary>
        /// Each item name, without "(Clone)", is logged only once.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();

        public static void Begin(object character, object item)
        {
            // Starting again on the same item does nothing, so an already zeroed centre of mass is
            // never saved as the "original". A different item first restores the previous one.
            if (item == null || item == _item) return;
            Restore();
            _item = item;

            var rig = Refs.ItemRig(item);
            // Without a rigidbody, only _item is recorded; TowardFaceScale stays at the 1 that
            // Restore set.
            if (rig == null) return;

            var behaviours = new List<Behaviour>();
            foreach (var mb in ((Component)item).GetComponents<Behaviour>())
                if (mb != null && mb.enabled && mb.GetType().Name == "CenterOfMass") behaviours.Add(mb);

            var com = rig.centerOfMass;
            var name = ((Component)item).name.Replace("(Clone)", "");
            if (_logged.Add(name))
                Plugin.Info($"{name}: центр масс {com} ({com.magnitude:0.000} м от точки хвата), " +
                            $"CenterOfMass: {(behaviours.Count > 0 ? "есть" : "нет")}");

            TowardFaceScale = com.magnitude >= TallOffset ? 0.3f : 1f;
            // Body collisions are ignored even when the centre of mass needs no change.
            IgnoreOwnBody(character, item);

            if (behaviours.Count == 0 && com.magnitude < MinOffset) return; // стабилизировать нечего

            _rig = rig;
            _savedCom = com;
            _disabled = behaviours.ToArray();
            foreach (var b in _disabled) b.enabled = false;
            rig.centerOfMass = Vector3.zero;
        }

        /// <summary>
        /// Отключает столкновения нетриггерных коллайдеров предмета с нетриггерными коллайдерами персонажа
        /// и запоминает эти пары, чтобы Restore включил их обратно.
        /// </summary>
        private static void IgnoreOwnBody(object character, object item)
        {
            // The loops skip disabled or trigger item colliders, trigger body colliders, and pairs
            // already ignored. Pairs ignored elsewhere are therefore never re-enabled by Restore.
            if (character == null) return;
            Collider[] itemColliders = ((Component)item).GetComponentsInChildren<Collider>();
            Collider[] bodyColliders = ((Component)character).GetComponentsInChildren<Collider>();
            foreach (Collider it in itemColliders)
            {
                if (it == null || !it.enabled || it.isTrigger) continue;
                foreach (Collider body in bodyColliders)
                {
                    if (body == null || body.isTrigger) continue;
                    if (Physics.GetIgnoreCollision(it, body)) continue;
                    Physics.IgnoreCollision(it, body, true);
                    _ignored.Add((it, body));
                }
            }
        }

        /// <summary>
        /// Puts back the saved centre of mass, re-enables the behaviours and the recorded collision
        /// pairs, and skips objects Unity reports as destroyed. With nothing saved, only the fields
        /// are reset.
        /// </summary>
        public static void Restore()
        {
            if (_rig != null) _rig.centerOfMass = _savedCom;
            foreach (var b in _disabled) if (b != null) b.enabled = true;
            foreach (var (it, body) in _ignored)
                if (it != null && body != null) Physics.IgnoreCollision(it, body, false);
            _ignored.Clear();
            _rig = null;
            _item = null;
            _disabled = new Behaviour[0];
            TowardFaceScale = 1f;
        }

        private static object _item;
    }

    /// <summary>
    /// Анимация осмотра: ключи со временем в секундах, Euler-углами в градусах и смещением
    /// (X — вбок, Y — вверх, Z — вперёд) до применения Speed и Intensity.
    /// </summary>
    internal sealed class InspectAnim
    {
        /// <summary>
        /// One keyframe: time in seconds, pitch/yaw/roll in degrees, and side/up/forward offset.
        /// The side value is a share that Tick multiplies by the item's default X.
        /// </summary>
        internal struct Key
        {
            public float t;
            public Vector3 euler;
            public Vector3 pos;
            public Key(float t, float pitch, float yaw, float roll, float cx, float up, float fwd)
            {
                this.t = t;
                euler = new Vector3(pitch, yaw, roll);
                pos = new Vector3(cx, up, fwd);
            }
        }

        /// <summary>
        /// Keys are expected in ascending time; every table here starts and ends at the zero pose.
        /// </summary>
        private readonly Key[] _keys;
        public readonly string Name;
        public readonly float LoopStart, LoopEnd;
        public bool IsSwing;
        public float Duration => _keys[_keys.Length - 1].t;

        /// <summary>
        /// LoopStart comes from keys[loopFrom] and LoopEnd from the second-to-last key, so a loop
        /// leaves out the final return to rest.
        /// </summary>
        public InspectAnim(string name, int loopFrom, params Key[] keys)
        {
            Name = name;
            _keys = keys;
            LoopStart = keys[loopFrom].t;
            LoopEnd = keys[keys.Length - 2].t;
        }

        /// <summary>
        /// Scans for the segment that contains t. i stops at Length-2, so times past the end stay
        /// on the last segment, and the clamp in Smooth holds the final pose. For Flip at t = 1.65,
        /// the segment is 1.30–2.00, the fraction is 0.5 and Smooth gives 0.5, so euler is (-31,
        /// -19, -92.5).
        /// </summary>
        public void Evaluate(float t, out Vector3 euler, out Vector3 pos)
        {
            int i = 0;
            while (i < _keys.Length - 2 && t > _keys[i + 1].t) i++;
            var a = _keys[i];
            var b = _keys[i + 1];
            float k = Smooth(Mathf.InverseLerp(a.t, b.t, t));
            euler = Vector3.LerpUnclamped(a.euler, b.euler, k);
            pos = Vector3.LerpUnclamped(a.pos, b.pos, k);
        }

        /// <summary>Плавное появление и затухание.</summary>
        public float Envelope(float t) =>
            Mathf.Clamp01(Mathf.Min(t / 0.5f, (Duration - t) / 0.6f));

        /// <summary>
        /// Smootherstep 6x⁵−15x⁴+10x³ on x clamped to 0..1. It has zero slope at both ends, so
        /// segments join without jolts. Smooth(0.5) = 0.5 and Smooth(0.25) ≈ 0.104.
        /// </summary>
        public static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * x * (x * (x * 6f - 15f) + 10f);
        }

        /// <summary>
        /// Only searches All, so Swing can't be chosen by name or at random.
        /// </summary>
        internal static InspectAnim ByName(string name)
        {
            foreach (var a in All)
                if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        /// <summary>
        /// Classic is the only table that loops from key 2; its first loop pass starts at the t =
        /// 1.20 pose.
        /// </summary>
        private static readonly InspectAnim Classic = new InspectAnim("Classic", 2,
            new Key(0.0f, 0, 0, 0, 0, 0, 0),
            new Key(0.50f, -8, 10, 10, 0.8f, 0.07f, -0.07f),
            new Key(1.20f, -12, -38, -78, 1, 0.10f, -0.12f),
            new Key(1.90f, -15, -40, -84, 1, 0.10f, -0.12f),
            new Key(2.60f, -48, -12, -20, 1, 0.12f, -0.12f),
            new Key(3.20f, -50, -10, -16, 1, 0.12f, -0.12f),
            new Key(4.00f, 8, 38, 84, 1, 0.10f, -0.12f),
            new Key(4.70f, 10, 40, 88, 1, 0.10f, -0.12f),
            new Key(5.35f, 35, 12, 25, 1, 0.09f, -0.11f),
            new Key(5.90f, 32, 10, 22, 1, 0.09f, -0.11f),
            new Key(6.60f, 0, 0, 0, 0, 0, 0));

        private static readonly InspectAnim Flip = new InspectAnim("Flip", 1,
            new Key(0.0f, 0, 0, 0, 0, 0, 0),
            new Key(0.50f, -10, -10, -15, 1, 0.09f, -0.10f),
            new Key(1.30f, -30, -18, -90, 1, 0.11f, -0.12f),
            new Key(2.00f, -32, -20, -95, 1, 0.11f, -0.12f),
            new Key(2.80f, -8, 36, 55, 1, 0.10f, -0.12f),
            new Key(3.50f, -6, 38, 60, 1, 0.10f, -0.12f),
            new Key(4.30f, 38, 10, 10, 1, 0.09f, -0.11f),
            new Key(4.90f, 35, 8, 8, 1, 0.09f, -0.11f),
            new Key(5.50f, 0, 0, 0, 0, 0, 0));

        private static readonly InspectAnim Toss = new InspectAnim("Toss", 1,
            new Key(0.0f, 0, 0, 0, 0, 0, 0),
            new Key(0.70f, -36, 0, 0, 1, 0.11f, -0.12f),
            new Key(1.40f, -38, 4, 3, 1, 0.11f, -0.12f),
            new Key(2.20f, -16, -32, -80, 1, 0.11f, -0.12f),
            new Key(2.90f, -18, -34, -84, 1, 0.11f, -0.12f),
            new Key(3.80f, 10, 32, 80, 1, 0.11f, -0.12f),
            new Key(4.50f, 12, 34, 84, 1, 0.11f, -0.12f),
            new Key(5.20f, 30, 0, 0, 1, 0.10f, -0.11f),
            new Key(5.70f, 28, 2, 2, 1, 0.10f, -0.11f),
            new Key(6.40f, 0, 0, 0, 0, 0, 0));

        private static readonly InspectAnim Gentle = new InspectAnim("Gentle", 1,
            new Key(0.0f, 0, 0, 0, 0, 0, 0),
            new Key(0.9f, -8, -30, -35, 0.8f, 0.06f, -0.07f),
            new Key(1.8f, -10, -32, -38, 0.8f, 0.06f, -0.07f),
            new Key(2.8f, -35, -8, -10, 0.8f, 0.07f, -0.07f),
            new Key(3.5f, -33, -6, -8, 0.8f, 0.07f, -0.07f),
            new Key(4.6f, 6, 22, 88, 0.8f, 0.06f, -0.07f),
            new Key(5.8f, 8, 24, 92, 0.8f, 0.06f, -0.07f),
            new Key(6.8f, 0, 0, 0, 0, 0, 0));

        private static readonly InspectAnim Blade = new InspectAnim("Blade", 1,
            new Key(0.0f, 0, 0, 0, 0, 0, 0),
            new Key(0.9f, 0, -30, -35, 0.6f, 0.04f, 0.03f),
            new Key(1.8f, -2, -32, -38, 0.6f, 0.04f, 0.03f),
            new Key(2.8f, -15, -8, -10, 0.6f, 0.05f, 0.03f),
            new Key(3.5f, -14, -6, -8, 0.6f, 0.05f, 0.03f),
            new Key(4.4f, -30, 20, 88, 0.8f, 0.07f, -0.08f),
            new Key(5.1f, -72, 18, 90, 0.8f, 0.08f, -0.09f),
            new Key(6.1f, -75, 16, 92, 0.8f, 0.08f, -0.09f),
            new Key(7.1f, 0, 0, 0, 0, 0, 0));

        private static readonly InspectAnim Heavy = new InspectAnim("Heavy", 1,
            new Key(0.0f, 0, 0, 0, 0, 0, 0),
            new Key(1.0f, -8, -16, -18, 0.5f, 0.04f, -0.04f),
            new Key(2.0f, -10, -18, -20, 0.5f, 0.04f, -0.04f),
            new Key(3.0f, -20, 0, 0, 0.5f, 0.05f, -0.04f),
            new Key(3.7f, -18, 2, 2, 0.5f, 0.05f, -0.04f),
            new Key(4.7f, 6, 16, 18, 0.5f, 0.04f, -0.04f),
            new Key(5.5f, 8, 18, 20, 0.5f, 0.04f, -0.04f),
            new Key(6.3f, 0, 0, 0, 0, 0, 0));

        private static readonly InspectAnim Lift = new InspectAnim("Lift", 1,
            new Key(0.0f, 0, 0, 0, 0, 0, 0),
            new Key(0.9f, -12, 0, 0, 1, 0.14f, -0.14f),
            new Key(1.8f, -14, 4, 2, 1, 0.15f, -0.15f),
            new Key(2.6f, -10, -22, -30, 1, 0.14f, -0.14f),
            new Key(3.3f, -12, -24, -34, 1, 0.14f, -0.14f),
            new Key(4.2f, -10, 22, 30, 1, 0.14f, -0.14f),
            new Key(4.9f, -12, 24, 34, 1, 0.14f, -0.14f),
            new Key(5.6f, 15, 0, 0, 1, 0.11f, -0.12f),
            new Key(6.1f, 14, 0, 0, 1, 0.11f, -0.12f),
            new Key(6.8f, 0, 0, 0, 0, 0, 0));

        /// <summary>
        /// The order here fixes the indices used by random picks. Swing, below, is kept out and
        /// marked IsSwing, which gives it its own timing, ending and smoothing in Tick and no
        /// noise.
        /// </summary>
        internal static readonly InspectAnim[] All = { Classic, Flip, Toss, Gentle, Lift, Heavy, Blade };

        /// <summary>Взмах по ЛКМ.</summary>
        internal static readonly InspectAnim Swing = new InspectAnim("Swing", 1,
            new Key(0.00f, 0, 0, 0, 0, 0.00f, 0),
            new Key(0.18f, -10, 45, 55, -0.6f, 0.03f, 0),
            new Key(0.30f, -5, 0, 70, 0.8f, 0.01f, 0.14f),
            new Key(0.40f, 0, -40, 70, 1.7f, 0, 0.08f),
            new Key(0.75f, 0, 0, 0, 0, 0, 0))
        { IsSwing = true };
    }
}
