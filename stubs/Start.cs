// Stands in for what Godot's main scene does: it puts Main, with the map add-on's stand-in as its
// child ProvinceMap2D_Main, in the scene tree. Then it reads commands from standard input, one a
// line, and prints the screen after each, until the input ends or the game quits.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Godot;

var start = new Start();
Console.WriteLine(start.Screen());
string line;
while (!start.Tree.Quitting && (line = Console.ReadLine()) != null)
{
    start.Run(line);
    Console.WriteLine(start.Screen());
}

public class Start
{
    public const double FrameSeconds = 1d / 60d;

    public SceneTree Tree { get; } = new SceneTree();

    public Main Main { get; } = new Main();

    public ProvinceMap2D Map { get; } = new ProvinceMap2D { Name = "ProvinceMap2D_Main" };

    public Start()
    {
        Main.AddChild(Map);
        Tree.Root.AddChild(Main);
    }

    /// <summary>A key name (Enter, S, F2, Key1, Kp1 …) or a digit, "click NAME [BUTTON]" or "wait SECONDS".</summary>
    public void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        if (words[0] == "click" && words.Length >= 2)
            Click(words[1], words.Length > 2 ? long.Parse(words[2]) : 1);
        else if (words[0] == "wait" && words.Length == 2)
            Wait(double.Parse(words[1], CultureInfo.InvariantCulture));
        else
            Key(words[0]);
    }

    /// <summary>One key press, pressed and not echo.</summary>
    public void Key(string name)
    {
        if (name.Length == 1 && char.IsDigit(name[0]))
            name = "Key" + name;
        if (!Enum.TryParse(name, out Key key) || !Enum.IsDefined(key))
        {
            Console.Error.WriteLine("不明なキー: " + name);
            return;
        }
        Tree.PushUnhandledInput(new InputEventKey { Keycode = key, Pressed = true });
    }

    /// <summary>A click with the mouse button (1 is the left) on the map region of the territory.</summary>
    public void Click(string territoryName, long button = 1)
    {
        if (!Map.ClickTerritory(territoryName, button))
            Console.Error.WriteLine("地図に領地がありません: " + territoryName);
    }

    /// <summary>Frames of 1/60 s for that long.</summary>
    public void Wait(double seconds)
    {
        int frames = (int)Math.Round(seconds / FrameSeconds);
        for (int i = 0; i < frames; i++)
            Tree.ProcessFrame(FrameSeconds);
    }

    /// <summary>The text of the visible labels (BBCode tags left out), the visible textures and the playing streams.</summary>
    public string Screen()
    {
        var sb = new StringBuilder("==== 画面 ====\n");
        foreach (Node node in Tree.Root.SelfAndDescendants())
        {
            if (node is CanvasItem item && !item.IsVisibleInTree())
                continue;
            if (node is Label label && label.Text.Length > 0)
                sb.Append(label.Text.TrimEnd('\n')).Append('\n');
            else if (node is RichTextLabel rich && rich.Text.Length > 0)
                sb.Append(Regex.Replace(rich.Text, @"\[/?[a-z_]+(=[^\]]*)?\]", "").TrimEnd('\n')).Append('\n');
            else if (node is TextureRect rect && rect.Texture != null)
                sb.Append("[画像] ").Append(rect.Texture.ResourcePath).Append('\n');
            else if (node is AudioStreamPlayer player && player.Playing && player.Stream != null)
                sb.Append("[再生中] ").Append(player.Stream.ResourcePath).Append('\n');
        }
        return sb.ToString();
    }
}
