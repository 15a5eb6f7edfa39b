// Stand-in for the Godot 4 engine's C# API (scene tree, nodes, controls, input and audio players).
// Nothing is drawn and no sound comes out; the tree, its callbacks and the node state work.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public class Node : GodotObject
    {
        public string Name { get; set; } = "";

        private readonly List<Node> _children = new List<Node>();
        private Node _parent;
        private SceneTree _tree;
        private bool _ready;

        public virtual void _Ready()
        {
        }

        public virtual void _Process(double delta)
        {
        }

        public virtual void _UnhandledInput(InputEvent @event)
        {
        }

        /// <summary>
        /// The node's parent is overwritten without removing it from a former parent's children, so
        /// it can end up listed under two nodes. Godot refuses to add a node that already has a
        /// parent and reports an error.
        /// </summary>
        public void AddChild(Node node)
        {
            node._parent = this;
            _children.Add(node);
            if (_tree != null)
                node.EnterTree(_tree);
        }

        public void RemoveChild(Node node)
        {
            _children.Remove(node);
            node._parent = null;
            node.ExitTree();
        }

        public void MoveChild(Node node, int toIndex)
        {
            _children.Remove(node);
            _children.Insert(toIndex, node);
        }

        public int GetIndex() => _parent?._children.IndexOf(this) ?? 0;

        public Node GetParent() => _parent;

        /// <summary>
        /// Only a direct child whose Name equals the whole string is found, and a child of another
        /// type gives null. Godot reads the string as a node path, so relative paths such as "A/B"
        /// or ".." and absolute paths resolve there but find nothing here.
        /// </summary>
        public T GetNodeOrNull<T>(string name) where T : Node => _children.Find(c => c.Name == name) as T;

        public SceneTree GetTree() => _tree;

        public Viewport GetViewport() => _tree?.Root;

        public Tween CreateTween() => _tree.CreateTween();

        /// <summary>This node and all below it, parents before children.</summary>
        internal IEnumerable<Node> SelfAndDescendants()
        {
            yield return this;
            foreach (Node child in _children.ToArray())
            {
                foreach (Node node in child.SelfAndDescendants())
                    yield return node;
            }
        }

        internal void EnterTree(SceneTree tree)
        {
            _tree = tree;
            foreach (Node child in _children.ToArray())
                child.EnterTree(tree);
            if (_ready)
                return;
            _ready = true;
            _Ready();
        }

        private void ExitTree()
        {
            _tree = null;
            foreach (Node child in _children)
                child.ExitTree();
        }
    }

    /// <summary>Runs the frames: _Process on every node, then the tweens; and hands on key presses.</summary>
    public class SceneTree
    {
        public Viewport Root { get; } = new Viewport();

        public bool Quitting { get; private set; }

        private readonly List<Tween> _tweens = new List<Tween>();

        public SceneTree()
        {
            Root.EnterTree(this);
        }

        /// <summary>
        /// Only Quitting is raised, which ends the command-reading loop, and the exit code is
        /// ignored. Godot ends the main loop after the current frame and exits the process with
        /// that code.
        /// </summary>
        public void Quit(int exitCode = 0)
        {
            Quitting = true;
        }

        internal Tween CreateTween()
        {
            var tween = new Tween();
            _tweens.Add(tween);
            return tween;
        }

        public void ProcessFrame(double delta)
        {
            foreach (Node node in Root.SelfAndDescendants().ToList())
                node._Process(delta);
            foreach (Tween tween in _tweens.ToArray())
                tween.Step(delta);
            _tweens.RemoveAll(t => !t.IsValid());
        }

        public void PushUnhandledInput(InputEvent @event)
        {
            // Every node receives the event, in reverse of tree order, and nothing can stop it. In
            // Godot the order is the same, but propagation stops once a node marks the input as
            // handled.
            foreach (Node node in Root.SelfAndDescendants().Reverse().ToList())
                node._UnhandledInput(@event);
        }
    }

    public class Viewport : Node
    {
        /// <summary>
        /// The size is fixed at 1500 by 1040. In Godot the root viewport's size follows the window
        /// and changes when the window is resized.
        /// </summary>
        public Vector2 Size { get; } = new Vector2(1500f, 1040f);

        public ViewportTexture GetTexture() => new ViewportTexture((int)Size.X, (int)Size.Y);
    }

    public class CanvasLayer : Node
    {
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;

        public Color Modulate { get; set; } = Colors.White;

        /// <summary>Shown only where every CanvasItem above is visible too.</summary>
        public bool IsVisibleInTree()
        {
            for (Node node = this; node != null; node = node.GetParent())
            {
                if (node is CanvasItem item && !item.Visible)
                    return false;
            }
            return true;
        }

        public Rect2 GetViewportRect() => new Rect2(Vector2.Zero, GetViewport().Size);
    }

    public class Node2D : CanvasItem
    {
        public Vector2 Position { get; set; }

        public Vector2 Scale { get; set; } = Vector2.One;
    }

    public class Control : CanvasItem
    {
        public enum LayoutPreset
        {
            FullRect,
        }

        public enum MouseFilterEnum
        {
            Ignore,
        }

        public Vector2 Position { get; set; }

        public Vector2 Size { get; set; }

        public Vector2 Scale { get; set; } = Vector2.One;

        public Vector2 PivotOffset { get; set; }

        public MouseFilterEnum MouseFilter { get; set; }

        public bool ClipContents { get; set; }

        // Anchors and theme overrides change only how things are laid out and drawn, and nothing
        // is drawn here.
        public void SetAnchorsPreset(LayoutPreset preset)
        {
        }

        public void AddThemeFontSizeOverride(string name, int fontSize)
        {
        }

        public void AddThemeColorOverride(string name, Color color)
        {
        }

        public void AddThemeConstantOverride(string name, int constant)
        {
        }
    }

    public enum HorizontalAlignment
    {
        Center,
    }

    public class TextServer
    {
        public enum AutowrapMode
        {
            WordSmart,
        }
    }

    public class Label : Control
    {
        public string Text { get; set; } = "";

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public TextServer.AutowrapMode AutowrapMode { get; set; }
    }

    public class RichTextLabel : Control
    {
        public string Text { get; set; } = "";

        public bool BbcodeEnabled { get; set; }

        public bool FitContent { get; set; }

        public bool ScrollActive { get; set; }

        /// <summary>Nothing is laid out, so the content has no measured height.</summary>
        public int GetContentHeight() => 0;
    }

    public class TextureRect : Control
    {
        public enum StretchModeEnum
        {
            KeepAspectCentered,
            KeepAspectCovered,
        }

        public enum ExpandModeEnum
        {
            IgnoreSize,
        }

        public Texture2D Texture { get; set; }

        public StretchModeEnum StretchMode { get; set; }

        public ExpandModeEnum ExpandMode { get; set; }
    }

    public class ColorRect : Control
    {
        public Color Color { get; set; } = Colors.White;
    }

    public class ReferenceRect : Control
    {
        public Color BorderColor { get; set; }

        public float BorderWidth { get; set; }

        public bool EditorOnly { get; set; }
    }

    public class AudioStreamPlayer : Node
    {
        public AudioStream Stream { get; set; }

        public string Bus { get; set; } = "Master";

        public float VolumeDb { get; set; }

        public bool Playing { get; private set; }

        // No sound comes out, so a stream never reaches its end.
#pragma warning disable CS0067
        public event Action Finished;
#pragma warning restore CS0067

        public void Play() => Playing = true;

        public void Stop() => Playing = false;
    }

    public class InputEvent : GodotObject
    {
    }

    public class InputEventKey : InputEvent
    {
        public Key Keycode { get; set; }

        public bool Pressed { get; set; }

        public bool Echo { get; set; }
    }

    public enum Key
    {
        Enter,
        KpEnter,
        Space,
        Escape,
        F2,
        L,
        S,
        Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        Kp0, Kp1, Kp2, Kp3, Kp4, Kp5, Kp6, Kp7, Kp8, Kp9,
    }

    public enum MouseButton
    {
        Left = 1,
    }
}
