// Stand-in for the Godot 4 engine's C# API (objects, variants, signals, math and logging).
// The engine is not on these machines; this plain managed replacement holds only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot
{
    /// <summary>
    /// An engine object. Get, Set and Call take snake_case names and reach the PascalCase members
    /// of the object; signals are connected and emitted by name.
    /// </summary>
    public class GodotObject
    {
        private readonly Dictionary<string, List<Callable>> _signals = new Dictionary<string, List<Callable>>();

        internal static string Pascal(string snake)
        {
            return string.Concat(snake.Split('_').Select(w => w.Length == 0 ? "" : char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }

        public Variant Get(string property)
        {
            PropertyInfo info = GetType().GetProperty(Pascal(property));
            return info == null ? default : new Variant(info.GetValue(this));
        }

        public void Set(string property, Variant value)
        {
            PropertyInfo info = GetType().GetProperty(Pascal(property));
            info?.SetValue(this, value.As(info.PropertyType));
        }

        public Variant Call(string method, params Variant[] args)
        {
            MethodInfo info = GetType().GetMethod(Pascal(method));
            if (info == null)
            {
                GD.PrintErr($"メソッドがありません: {GetType().Name}.{method}");
                return default;
            }
            ParameterInfo[] parameters = info.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                values[i] = i < args.Length ? args[i].As(parameters[i].ParameterType) : parameters[i].DefaultValue;
            return new Variant(info.Invoke(this, values));
        }

        /// <summary>
        /// Any signal name is accepted, and connecting the same callable again stores it again, so
        /// one emit calls it twice. Godot reports an error for a signal the object does not declare
        /// and for a repeated connection, and returns an error code instead of Ok.
        /// </summary>
        public Error Connect(string signal, Callable callable)
        {
            if (!_signals.TryGetValue(signal, out List<Callable> list))
                _signals[signal] = list = new List<Callable>();
            list.Add(callable);
            return Error.Ok;
        }

        public Error EmitSignal(string signal, params Variant[] args)
        {
            if (_signals.TryGetValue(signal, out List<Callable> list))
            {
                foreach (Callable callable in list.ToArray())
                    callable.Call(args);
            }
            return Error.Ok;
        }
    }

    /// <summary>Any value that crosses between the game and the engine.</summary>
    public readonly struct Variant
    {
        public readonly object Obj;

        internal Variant(object obj)
        {
            Obj = obj;
        }

        internal object As(Type type)
        {
            if (type == typeof(Variant))
                return this;
            if (Obj == null || type.IsInstanceOfType(Obj))
                return Obj;
            return Convert.ChangeType(Obj, type);
        }

        public GodotObject AsGodotObject() => Obj as GodotObject;
        public Collections.Array AsGodotArray() => Obj as Collections.Array;
        public Vector2[] AsVector2Array() => Obj as Vector2[];
        public Vector2 AsVector2() => (Vector2)Obj;
        public string AsString() => Obj?.ToString() ?? "";

        public static implicit operator Variant(int value) => new Variant(value);
        public static implicit operator Variant(long value) => new Variant(value);
        public static implicit operator Variant(float value) => new Variant(value);
        public static implicit operator Variant(string value) => new Variant(value);
        public static implicit operator Variant(GodotObject value) => new Variant(value);
        public static implicit operator Variant(Vector2 value) => new Variant(value);
        public static implicit operator Variant(Vector2[] value) => new Variant(value);
        public static implicit operator Variant(Color value) => new Variant(value);
    }

    /// <summary>A method to call later, with Variant arguments converted to its parameters.</summary>
    public readonly struct Callable
    {
        private readonly Delegate _delegate;

        private Callable(Delegate target)
        {
            _delegate = target;
        }

        public static Callable From(Action action) => new Callable(action);

        public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new Callable(action);

        public void Call(params Variant[] args)
        {
            ParameterInfo[] parameters = _delegate.Method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                values[i] = args[i].As(parameters[i].ParameterType);
            _delegate.DynamicInvoke(values);
        }
    }

    public enum Error
    {
        Ok,
        FileNotFound,
        FileCantOpen,
    }

    public enum PropertyHint
    {
        Range,
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        /// <summary>
        /// The hint and hint string are dropped in this stub. In Godot they set how the exported
        /// member is edited in the inspector, such as a slider limited to a range.
        /// </summary>
        public ExportAttribute(PropertyHint hint, string hintString)
        {
        }
    }

    public record struct Vector2(float X, float Y)
    {
        public static readonly Vector2 Zero = new Vector2(0f, 0f);
        public static readonly Vector2 One = new Vector2(1f, 1f);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.X / s, a.Y / s);
    }

    public record struct Rect2(Vector2 Position, Vector2 Size);

    public record struct Color(float R, float G, float B, float A = 1f)
    {
        /// <summary>Moves each channel toward white by amount (0..1).</summary>
        public Color Lightened(float amount) =>
            new Color(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

        public string ToHtml(bool includeAlpha = true)
        {
            string Hex(float c) => ((int)Math.Round(Math.Clamp(c, 0f, 1f) * 255f)).ToString("x2");
            return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : "");
        }
    }

    public static class Colors
    {
        public static readonly Color White = new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int RoundToInt(float value) => (int)Math.Round(value);
    }

    public static class Time
    {
        public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false)
        {
            DateTime now = utc ? DateTime.UtcNow : DateTime.Now;
            return now.ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");
        }
    }

    public static class GD
    {
        public static void Print(string what) => Console.WriteLine(what);
        public static void PrintErr(string what) => Console.Error.WriteLine(what);
        public static void PushWarning(string what) => Console.Error.WriteLine("WARNING: " + what);
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    }
}

namespace Godot.Collections
{
    public class Array : List<Variant>
    {
    }
}
