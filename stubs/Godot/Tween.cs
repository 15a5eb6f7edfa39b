// Stand-in for the Godot 4 engine's C# API (tweens).
// Steps run one after another over the frames; a property takes its final value when its time is
// up, without easing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot
{
    public class Tween : GodotObject
    {
        public enum TransitionType
        {
            Sine,
            Cubic,
            Back,
        }

        public enum EaseType
        {
            In,
            Out,
            InOut,
        }

        /// <summary>Fires once, when every step is done (never for endless loops).</summary>
        public event Action Finished;

        private readonly List<List<Tweener>> _steps = new List<List<Tweener>>();
        private bool _parallel;
        private bool _valid = true;
        private int _loops = 1;
        private int _loop;
        private int _index;
        private double _elapsed;

        /// <summary>0 repeats for ever.</summary>
        public Tween SetLoops(int loops = 0)
        {
            _loops = loops;
            return this;
        }

        /// <summary>The next tweener runs together with the previous step.</summary>
        public Tween Parallel()
        {
            _parallel = true;
            return this;
        }

        public PropertyTweener TweenProperty(GodotObject target, string property, Variant finalValue, double duration) =>
            Append(new PropertyTweener(target, property, finalValue, duration));

        public Tweener TweenCallback(Callable callback) => Append(new Tweener(0d, () => callback.Call()));

        public Tweener TweenInterval(double time) => Append(new Tweener(time, null));

        public void Kill() => _valid = false;

        public bool IsValid() => _valid;

        private T Append<T>(T tweener) where T : Tweener
        {
            if (_parallel && _steps.Count > 0)
                _steps[_steps.Count - 1].Add(tweener);
            else
                _steps.Add(new List<Tweener> { tweener });
            _parallel = false;
            return tweener;
        }

        internal void Step(double delta)
        {
            while (_valid && _index < _steps.Count)
            {
                List<Tweener> step = _steps[_index];
                _elapsed += delta;
                foreach (Tweener tweener in step.ToArray())
                {
                    if (_valid)
                        tweener.Advance(_elapsed);
                }
                double length = step.Max(t => t.End);
                if (_elapsed < length)
                    return;

                // The time left over from this step carries on into the next one.
                delta = _elapsed - length;
                _elapsed = 0d;
                step.ForEach(t => t.Done = false);
                _index++;
                if (_index == _steps.Count && (_loops == 0 || ++_loop < _loops))
                    _index = 0;
            }
            if (!_valid)
                return;
            _valid = false;
            Finished?.Invoke();
        }
    }

    /// <summary>One part of a step: waits Delay + Duration, then runs its action once.</summary>
    public class Tweener
    {
        protected double Delay;
        private readonly double _duration;
        private readonly Action _action;
        internal bool Done;

        internal Tweener(double duration, Action action)
        {
            _duration = duration;
            _action = action;
        }

        internal double End => Delay + _duration;

        internal void Advance(double elapsed)
        {
            if (Done || elapsed < End)
                return;
            Done = true;
            _action?.Invoke();
        }
    }

    public class PropertyTweener : Tweener
    {
        internal PropertyTweener(GodotObject target, string property, Variant finalValue, double duration)
            : base(duration, () => Apply(target, property, finalValue))
        {
        }

        /// <summary>Sets "name", or a part of it such as "modulate:a" or "position:x".</summary>
        private static void Apply(GodotObject target, string property, Variant value)
        {
            string[] parts = property.Split(':');
            if (parts.Length == 1)
            {
                target.Set(property, value);
                return;
            }
            object whole = target.Get(parts[0]).Obj;
            PropertyInfo part = whole.GetType().GetProperty(GodotObject.Pascal(parts[1]));
            part.SetValue(whole, value.As(part.PropertyType));
            target.Set(parts[0], new Variant(whole));
        }

        public PropertyTweener SetTrans(Tween.TransitionType trans) => this;

        public PropertyTweener SetEase(Tween.EaseType ease) => this;

        public PropertyTweener SetDelay(double delay)
        {
            Delay = delay;
            return this;
        }
    }
}
