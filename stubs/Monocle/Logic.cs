// Stand-in for the host engine (Monocle): coroutines, state machines, tweens, easing and maths helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Monocle {
    /// <summary>
    /// Components that run coroutines, state machines and timed tweens off Engine.DeltaTime, plus
    /// easing curves and maths helpers. StateMachine drives each state's coroutine through a
    /// Coroutine it owns.
    /// </summary>
    public class Coroutine : Component {
        public bool RemoveOnComplete;
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;
        private bool replaced;
        private bool running;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
            RemoveOnComplete = removeOnComplete;
            enumerators.Push(functionCall);
        }

        public Coroutine(bool removeOnComplete = true) : base(false, false) {
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update() {
            if (waitTimer > 0f) {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            // Unlike Monocle's Coroutine, which takes one step per update, this loop carries on in
            // the same update through finished and newly nested routines until one yields a wait
            // or another value.
            while (enumerators.Count > 0) {
                IEnumerator now = enumerators.Peek();
                running = true;
                bool more = now.MoveNext();
                running = false;
                if (replaced) {
                    // The routine was replaced or cancelled from inside itself: it never resumes.
                    replaced = false;
                    return;
                }
                if (!more) {
                    enumerators.Pop();
                    continue;
                }
                if (now.Current is IEnumerator nested) {
                    enumerators.Push(nested);
                    continue;
                }
                if (now.Current is float seconds) {
                    waitTimer = seconds;
                } else if (now.Current is int whole) {
                    waitTimer = whole;
                }
                return;
            }
            Active = false;
            if (RemoveOnComplete) {
                RemoveSelf();
            }
        }

        public void Replace(IEnumerator functionCall) {
            Cancel();
            enumerators.Push(functionCall);
            Active = true;
        }

        public void Cancel() {
            replaced = running;
            enumerators.Clear();
            waitTimer = 0f;
            Active = false;
        }
    }

    public class StateMachine : Component {
        public bool Locked;
        private int state = -1;
        private readonly Func<int>[] updates;
        private readonly Func<IEnumerator>[] coroutines;
        private readonly Action[] begins;
        private readonly Action[] ends;
        private readonly Coroutine currentCoroutine = new Coroutine(false);

        public StateMachine(int maxStates = 10) : base(true, false) {
            updates = new Func<int>[maxStates];
            coroutines = new Func<IEnumerator>[maxStates];
            begins = new Action[maxStates];
            ends = new Action[maxStates];
        }

        public void SetCallbacks(int state, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null) {
            updates[state] = onUpdate;
            coroutines[state] = coroutine;
            begins[state] = begin;
            ends[state] = end;
        }

        public int State {
            get => state;
            set {
                if (Locked || state == value) {
                    return;
                }
                int previous = state;
                state = value;
                if (previous >= 0) {
                    ends[previous]?.Invoke();
                }
                begins[state]?.Invoke();
                if (coroutines[state] != null) {
                    currentCoroutine.Replace(coroutines[state]());
                } else {
                    currentCoroutine.Cancel();
                }
            }
        }

        public override void Added(Entity entity) {
            base.Added(entity);
            if (entity.Scene != null) {
                Start();
            }
        }

        public override void EntityAdded(Scene scene) {
            Start();
        }

        private void Start() {
            if (state == -1) {
                State = 0;
            }
        }

        public override void Update() {
            if (state < 0) {
                return;
            }
            if (updates[state] != null) {
                State = updates[state]();
            }
            if (currentCoroutine.Active) {
                currentCoroutine.Update();
            }
        }
    }

    public class Tween : Component {
        /// <summary>
        /// Only these two modes exist here, while Monocle also has looping and yoyo modes.
        /// </summary>
        public enum TweenMode { Persist, Oneshot }

        public TweenMode Mode;
        public Ease.Easer Easer;
        public float Duration;
        public float TimeLeft;
        public float Percent;
        public float Eased;
        public Action<Tween> OnUpdate;
        public Action<Tween> OnComplete;

        private Tween() : base(false, false) {
        }

        public static Tween Create(TweenMode mode, Ease.Easer easer = null, float duration = 1f, bool start = false) {
            Tween tween = new Tween { Mode = mode, Easer = easer, Duration = duration };
            if (start) {
                tween.Start();
            }
            return tween;
        }

        public void Start() {
            TimeLeft = Duration;
            Percent = 0f;
            Eased = Easer?.Invoke(0f) ?? 0f;
            Active = true;
        }

        public void Stop() {
            Active = false;
        }

        public override void Update() {
            TimeLeft -= Engine.DeltaTime;
            Percent = Duration <= 0f ? 1f : MathHelper.Clamp(1f - TimeLeft / Duration, 0f, 1f);
            Eased = Easer?.Invoke(Percent) ?? Percent;
            OnUpdate?.Invoke(this);
            if (TimeLeft <= 0f) {
                Active = false;
                OnComplete?.Invoke(this);
                if (Mode == TweenMode.Oneshot) {
                    RemoveSelf();
                }
            }
        }
    }

    public static class Ease {
        public delegate float Easer(float t);

        public static readonly Easer SineInOut = t => (float)(-(Math.Cos(Math.PI * t) - 1.0) / 2.0);
        public static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = t => 1f - (1f - t) * (1f - t) * (1f - t);
    }

    public static class Calc {
        /// <summary>
        /// Seeded with a fixed number, so every run draws the same sequence, while Monocle's
        /// Calc.Random is unseeded.
        /// </summary>
        public static Random Random = new Random(2023);

        public static float Approach(float val, float target, float maxMove) {
            return val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);
        }

        public static float Clamp(float value, float min, float max) => MathHelper.Clamp(value, min, max);

        public static float Angle(Vector2 from, Vector2 to) => (float)Math.Atan2(to.Y - from.Y, to.X - from.X);

        public static Vector2 AngleToVector(float angle, float length) => new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * length;

        public static Vector2 Perpendicular(Vector2 vector) => new Vector2(-vector.Y, vector.X);

        public static Vector2 Abs(Vector2 vector) => new Vector2(Math.Abs(vector.X), Math.Abs(vector.Y));

        public static float NextAngle(this Random random) => (float)(random.NextDouble() * Math.PI * 2.0);

        public static T Choose<T>(this Random random, T a, T b) => random.Next(2) == 0 ? a : b;

        public static Vector2 SafeNormalize(this Vector2 vector) => SafeNormalize(vector, 1f);

        public static Vector2 SafeNormalize(this Vector2 vector, float length) {
            return vector == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vector) * length;
        }

        public static Color HexToColor(this string hex) {
            int value = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
            return new Color((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }

        public static Vector2 ClosestTo(this List<Vector2> list, Vector2 to) {
            Vector2 best = list[0];
            foreach (Vector2 v in list) {
                if (Vector2.DistanceSquared(v, to) < Vector2.DistanceSquared(best, to)) {
                    best = v;
                }
            }
            return best;
        }
    }
}
