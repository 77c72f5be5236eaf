// Stand-in for the DOTween tweening package (DG.Tweening): tweens really run each frame (every
// ease is linear), with delays, loops, sequences, OnComplete, Kill, DOKill on a target, punches
// and shakes. Like the package's safe mode, a tween whose target is gone or whose setter throws is
// killed with a warning.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InOutCirc, InBack, OutBack, InOutBack, OutElastic, InOutQuad, OutQuad }
    public enum LoopType { Restart, Yoyo, Incremental }
    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal object target;
        internal float duration;
        internal float delay;
        internal float elapsed;
        internal int loops = 1;
        internal int completedLoops;
        internal LoopType loopType;
        internal bool killed;
        internal bool begun;
        internal bool childCompleted;
        internal Sequence parent;
        internal TweenCallback onComplete;
        internal Ease ease = Ease.Unset;

        internal abstract void begin();
        internal abstract void apply(float progress);


        public void Kill(bool complete = false)
        {
            if (killed) { return; }
            if (complete)
            {
                if (!begun) { begun = true; begin(); }
                apply(1);
                killed = true;
                if (onComplete != null) { onComplete(); }
            }
            killed = true;
        }


        internal void update(float dt)
        {
            if (killed) { return; }
            if (target is UnityEngine.Object && (UnityEngine.Object) target == null) { killed = true; return; }
            if (delay > 0)
            {
                delay -= dt;
                if (delay > 0) { return; }
                dt = -delay;
                delay = 0;
            }
            if (!begun) { begun = true; begin(); }
            elapsed += dt;
            while (!killed)
            {
                if (duration > 0 && elapsed < duration)
                {
                    goTo(elapsed / duration);
                    break;
                }
                goTo(1);
                completedLoops++;
                if (loops >= 0 && completedLoops >= loops)
                {
                    killed = true;
                    if (onComplete != null) { onComplete(); }
                    return;
                }
                if (duration <= 0) { break; }
                elapsed -= duration;
                restartLoop();
            }
        }

        private void goTo(float progress)
        {
            apply(loopType == LoopType.Yoyo && completedLoops % 2 == 1 ? 1 - progress : progress);
        }

        internal virtual void restartLoop() { }
    }

    public class Tweener : Tween
    {
        internal Action starter;
        internal Action<float> applier;

        internal override void begin() { if (starter != null) { starter(); } }
        internal override void apply(float progress) { applier(progress); }
    }

    public sealed class Sequence : Tween
    {
        internal readonly List<KeyValuePair<float, Tween>> children = new List<KeyValuePair<float, Tween>>();

        internal void add(float at, Tween tween)
        {
            DOTween.tweens.Remove(tween);
            tween.parent = this;
            children.Add(new KeyValuePair<float, Tween>(at, tween));
            duration = Math.Max(duration, at + tween.delay + tween.duration * Math.Max(1, tween.loops));
        }

        internal void append(Tween tween) { add(duration, tween); }

        internal override void begin() { }

        internal override void apply(float progress)
        {
            float time = progress * duration;
            foreach (KeyValuePair<float, Tween> child in children.ToArray())
            {
                Tween tween = child.Value;
                float local = time - child.Key - tween.delay;
                if (tween.killed || local < 0) { continue; }
                if (!tween.begun) { tween.begun = true; tween.begin(); }
                float childDuration = tween.duration * Math.Max(1, tween.loops);
                float childTime = Math.Min(local, childDuration);
                int loop = tween.duration > 0 ? Math.Min((int) (childTime / tween.duration), Math.Max(1, tween.loops) - 1) : 0;
                float loopProgress = tween.duration > 0 ? Mathf.Clamp01((childTime - loop * tween.duration) / tween.duration) : 1;
                tween.apply(tween.loopType == LoopType.Yoyo && loop % 2 == 1 ? 1 - loopProgress : loopProgress);
                if (local >= childDuration && !tween.childCompleted)
                {
                    tween.childCompleted = true;
                    if (tween.onComplete != null) { tween.onComplete(); }
                }
            }
        }

        internal override void restartLoop()
        {
            foreach (KeyValuePair<float, Tween> child in children) { child.Value.childCompleted = false; }
        }

        internal void killChildren() { foreach (KeyValuePair<float, Tween> child in children) { child.Value.killed = true; } }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> tweens = new List<Tween>();

        internal static T add<T>(T tween) where T : Tween { tweens.Add(tween); return tween; }

        internal static Tweener create(object target, float duration, Action starter, Action<float> applier)
        {
            return add(new Tweener { target = target, duration = duration, starter = starter, applier = applier });
        }

        public static Sequence Sequence() { return add(new Sequence()); }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            float start = 0;
            return create(null, duration, () => start = getter(), p => setter(start + (endValue - start) * p));
        }
        public static Tweener To(DOSetter<float> setter, float startValue, float endValue, float duration)
        {
            return create(null, duration, null, p => setter(startValue + (endValue - startValue) * p));
        }
        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            Vector2 start = Vector2.zero;
            return create(null, duration, () => start = getter(), p => setter(start + (endValue - start) * p));
        }
        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            Vector3 start = Vector3.zero;
            return create(null, duration, () => start = getter(), p => setter(start + (endValue - start) * p));
        }
        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            Color start = Color.white;
            return create(null, duration, () => start = getter(), p => setter(Color.Lerp(start, endValue, p)));
        }

        /// <summary>Random offsets of the given strength around the start value, fading out if asked.</summary>
        public static Tweener Shake(DOGetter<Vector3> getter, DOSetter<Vector3> setter, float duration, float strength, int vibrato = 10, float randomness = 90, bool ignoreZAxis = true, bool fadeOut = true)
        {
            Vector3 start = Vector3.zero;
            return create(null, duration, () => start = getter(), p =>
            {
                if (p >= 1) { setter(start); return; }
                // The vibrato and randomness arguments are ignored and a new random direction is
                // drawn on every update, whereas DOTween uses vibrato for how many shakes happen
                // over the duration.
                Vector3 direction = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), ignoreZAxis ? 0 : UnityEngine.Random.Range(-1f, 1f)).normalized;
                setter(start + direction * strength * (fadeOut ? 1 - p : 1));
            });
        }

        public static int Kill(object target, bool complete = false)
        {
            int count = 0;
            foreach (Tween tween in tweens.ToArray())
            {
                if (tween.target != null && tween.target.Equals(target) && !tween.killed)
                {
                    tween.Kill(complete);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// This clears the list without marking any tween killed and returns nothing, while
        /// DOTween's KillAll kills the tweens and returns how many it killed.
        /// </summary>
        public static void KillAll() { tweens.Clear(); }

        internal static void update(float dt)
        {
            foreach (Tween tween in tweens.ToArray())
            {
                try
                {
                    tween.update(dt);
                }
                catch (Exception e)
                {
                    tween.killed = true;
                    Debug.LogWarning("DOTween safe mode: a tween was killed: " + e.Message);
                }
                if (tween.killed)
                {
                    tweens.Remove(tween);
                    if (tween is Sequence) { ((Sequence) tween).killChildren(); }
                }
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween { t.loops = loops; t.loopType = loopType; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static Sequence Append(this Sequence s, Tween t) { s.append(t); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.add(atPosition, t); return s; }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            Vector2 start = Vector2.zero;
            // The snapping argument is ignored here, as in DOMoveY, DOLocalMoveY and DOLocalJump;
            // DOTween rounds the values to integers when it is true.
            return DOTween.create(target, duration, () => start = target.anchoredPosition, p => target.anchoredPosition = start + (endValue - start) * p);
        }
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = Vector3.zero;
            return DOTween.create(target, duration, () => start = target.localScale, p => target.localScale = start + (endValue - start) * p);
        }
        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            float start = 0;
            return DOTween.create(target, duration, () => start = target.position.y, p =>
            {
                Vector3 position = target.position;
                position.y = start + (endValue - start) * p;
                target.position = position;
            });
        }
        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            float start = 0;
            return DOTween.create(target, duration, () => start = target.localPosition.y, p =>
            {
                Vector3 position = target.localPosition;
                position.y = start + (endValue - start) * p;
                target.localPosition = position;
            });
        }
        /// <summary>Moves to the end value on an arc of the given height.</summary>
        public static Tweener DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            // DOTween's DOLocalJump returns a Sequence, not a Tweener as this one does.
            Vector3 start = Vector3.zero;
            return DOTween.create(target, duration, () => start = target.localPosition, p =>
            {
                float jump = Mathf.Abs(Mathf.Sin(p * Mathf.PI * numJumps)) * jumpPower;
                target.localPosition = start + (endValue - start) * p + Vector3.up * jump;
            });
        }
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            Vector3 start = Vector3.zero;
            // Fast here interpolates Euler angles directly rather than taking the shortest path as
            // DOTween's Fast mode does, and WorldAxisAdd is treated as an add about local axes.
            bool add = mode == RotateMode.LocalAxisAdd || mode == RotateMode.WorldAxisAdd;
            return DOTween.create(target, duration, () => start = target.localEulerAngles, p =>
                target.localEulerAngles = start + (add ? endValue : endValue - start) * p);
        }
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            Vector3 start = Vector3.zero;
            // The elasticity argument is ignored here and in DOPunchRotation, though DOTween uses
            // it to set how far the punch swings back past the start value.
            return DOTween.create(target, duration, () => start = target.localScale, p =>
                target.localScale = start + punch * (Mathf.Sin(p * Mathf.PI * Math.Max(1, vibrato)) * (1 - p)));
        }
        public static Tweener DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            Vector3 start = Vector3.zero;
            return DOTween.create(target, duration, () => start = target.localEulerAngles, p =>
                target.localEulerAngles = start + punch * (Mathf.Sin(p * Mathf.PI * Math.Max(1, vibrato)) * (1 - p)));
        }
        public static Tweener DOFade(this UnityEngine.UI.Graphic target, float endValue, float duration)
        {
            return fade(target, endValue, duration, () => target.color, color => target.color = color);
        }
        public static Tweener DOFade(this Material target, float endValue, float duration)
        {
            return fade(target, endValue, duration, () => target.color, color => target.color = color);
        }
        private static Tweener fade(object target, float endValue, float duration, Func<Color> get, Action<Color> set)
        {
            float start = 0;
            return DOTween.create(target, duration, () => start = get().a, p =>
            {
                Color color = get();
                color.a = start + (endValue - start) * p;
                set(color);
            });
        }
        public static Tweener DOFade(this AudioSource target, float endValue, float duration)
        {
            float start = 0;
            return DOTween.create(target, duration, () => start = target.volume, p => target.volume = start + (endValue - start) * p);
        }
        public static int DOKill(this Component target, bool complete = false) { return DOTween.Kill(target, complete); }
        public static int DOKill(this Material target, bool complete = false) { return DOTween.Kill(target, complete); }
    }
}
