/*
 * The example: starts a world with the plug-in loaded (GameHost) and reads lines from standard
 * input until its end. A line is one of the player's actions below, or else a line of the game's
 * console. Everything the game would show is printed: console output, messages, hover text, map
 * pins, the destination list and the player's position.
 *
 *   dotnet run --project example [world radius in metres]
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Each word before a bar is a case in Run, and any other line goes to the game's console, as
    /// the last entry says.
    /// </summary>
    private const string Help =
        "build <piece> <x> <z> | walk <x> <z> | hover | use [alt] | name <text> | pins | pin <n> | list | press <n>\n" +
        "escape | map | step <frames> | set <section> <key> <value> | pos | help | any console line (pm_help)";

    public static void Main(string[] args)
    {
        // Invariant culture makes a radius like 12000.5 parse the same in every locale. This parse
        // sits outside the loop's try, so a bad argument ends the program before the world starts.
        float radius = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 10000f;
        Player player = GameHost.StartWorld(radius);
        // The terminal and the message hud get printing callbacks before any command runs, so
        // every later output reaches standard output.
        Terminal.instance.m_onOutput = text => Console.WriteLine("console: " + text);
        MessageHud.instance.m_onMessage = (type, text) => Console.WriteLine((type == MessageHud.MessageType.Center ? "centre: " : "corner: ") + text);
        Console.WriteLine("World of radius " + radius + " m started. " + Help);
        Position(player);

        string line;
        // ReadLine gives null only at the end of input, which ends the program, so a piped script
        // runs to its last line.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped, so a script file can hold its own
            // comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A missing word (index out of range) or a bad number (format error) in any command is
            // reported here, and the loop goes on with the next line.
            try
            {
                Run(player, line);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Run(Player player, string line)
    {
        // The trimmed line is never empty here, so words[0] always exists; with empty entries
        // removed, runs of spaces count as one separator.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "help":
                Console.WriteLine(Help);
                return;
            case "build":
                Console.WriteLine(player.BuildAt(words[1], F(words[2]), F(words[3])) ? "built " + words[1] : "not built");
                GameHost.Step(2);
                return;
            case "walk":
                player.MoveTo(F(words[1]), F(words[2]));
                // 60 frames of 1/30 s give the move two seconds of game time before the position
                // is printed.
                GameHost.Step(60);
                Position(player);
                return;
            case "hover":
                // The hoverable is looked up through the parents, so hovering a child collider
                // still finds the hoverable on its owner.
                Hoverable hover = player.GetHoverObject()?.GetComponentInParent<Hoverable>();
                Console.WriteLine(hover != null ? "hover: " + Localization.instance.Localize(hover.GetHoverText()) : "nothing to hover");
                return;
            case "use":
                // "use alt" makes the third argument true; any other second word leaves it false.
                Console.WriteLine(player.Interact(player.GetHoverObject(), false, words.Length > 1 && words[1] == "alt") ? "used" : "nothing used");
                GameHost.Step(2);
                if (TextInput.instance.IsVisible()) Console.WriteLine("text input: " + TextInput.instance.m_topic);
                ShowList();
                return;
            case "name":
                // "name " is five characters, so the rest of the line is the text, inner spaces
                // included; "name" alone submits an empty text.
                TextInput.instance.Submit(line.Length > 5 ? line.Substring(5) : "");
                GameHost.Step(2);
                return;
            case "pins":
                var pins = Minimap.instance.GetPins();
                // A pin whose UI element exists but is inactive is marked hidden; a pin with no UI
                // element is shown without the mark.
                for (int i = 0; i < pins.Count; i++)
                    Console.WriteLine($"pin {i}: {pins[i].m_type} '{pins[i].m_name}' at {pins[i].m_pos.x:0} {pins[i].m_pos.z:0}" + (pins[i].m_uiElement != null && !pins[i].m_uiElement.gameObject.activeSelf ? " (hidden)" : ""));
                Console.WriteLine("map: " + Minimap.instance.m_mode);
                return;
            case "pin":
                // The index counts in the order "pins" prints; an index out of range throws and is
                // reported by Main.
                Minimap.PinData pin = Minimap.instance.GetPins()[int.Parse(words[1])];
                // The pointer is set on the pin's screen point first, because the simulated left
                // click acts at the pointer position.
                ZInput.pointerPosition = Minimap.instance.WorldToScreenPoint(pin.m_pos);
                Minimap.instance.OnMapLeftClick();
                Travel(player);
                return;
            case "list":
                ShowList();
                return;
            case "press":
                // The index matches "list button n" as ShowList prints it. With no list open,
                // Buttons gives an empty array, so any index throws.
                Buttons()[int.Parse(words[1])].onClick.Invoke();
                Travel(player);
                return;
            case "escape":
            case "map":
                // Escape and map share one path; only the pressed key's name differs.
                ZInput.Press(words[0] == "escape" ? "Escape" : "Map");
                GameHost.Step(2);
                Console.WriteLine("map: " + Minimap.instance.m_mode + ", list " + (ListRoot() != null ? "open" : "closed"));
                return;
            case "step":
                GameHost.Step(int.Parse(words[1]));
                return;
            case "set":
                // The section may have spaces ("Portal Monument"): the key is the first word that
                // completes a bound entry, and the rest is the value.
                var config = GameHost.Plugin.GetComponent<PortalMonuments.PortalMonuments>().Config;
                // For "set Portal Monument Key 5", k = 2 tries section "Portal" with key
                // "Monument" and fails. k = 3 tries "Portal Monument" with key "Key", which
                // matches, so the value is "5".
                for (int k = 2; k < words.Length; k++)
                {
                    string section = string.Join(" ", words.Skip(1).Take(k - 1));
                    if (!config.ContainsKey(section, words[k])) continue;
                    config[section, words[k]].SetSerializedValue(string.Join(" ", words.Skip(k + 1)));
                    // The value read back after setting shows any clamping to the entry's
                    // acceptable range.
                    Console.WriteLine($"{section}.{words[k]} = {config[section, words[k]].BoxedValue}");
                    GameHost.Step(2);
                    return;
                }
                Console.WriteLine("no such setting");
                return;
            case "pos":
                Position(player);
                return;
            default:
                // Only lines that match no case above reach the console.
                Terminal.instance.TryRunCommand(line);
                GameHost.Step(2);
                return;
        }
    }

    /// Frames run until the teleport (with its dust) has ended.
    private static void Travel(Player player)
    {
        // Two frames run first, so a teleport started by the click is under way before the wait
        // checks for its end.
        GameHost.Step(2);
        // 600 frames are 20 s at 1/30 s. A false result (time ran out) is ignored, and the
        // position is printed anyway.
        GameHost.RunUntil(() => !player.IsTeleporting() && !PortalMonuments.MonumentDust.Active, 600);
        Position(player);
    }

    /// <summary>
    /// The list is found by the name MonumentListUI.Show gives its root; this is null while no list
    /// is open.
    /// </summary>
    private static GameObject ListRoot() => GameObject.Find("PortalMonumentsList");

    private static Button[] Buttons() => ListRoot()?.GetComponentsInChildren<Button>() ?? new Button[0];

    private static void ShowList()
    {
        GameObject root = ListRoot();
        if (root == null) return;
        // Texts that are not under a button are the title, the hints and the status line.
        foreach (Text text in root.GetComponentsInChildren<Text>().Where(t => t.GetComponentInParent<Button>() == null))
            Console.WriteLine("list: " + text.text);
        Button[] buttons = Buttons();
        for (int i = 0; i < buttons.Length; i++)
            Console.WriteLine($"list button {i}: " + string.Join(" / ", buttons[i].GetComponentsInChildren<Text>().Select(t => t.text)));
    }

    private static void Position(Player player)
    {
        Vector3 p = player.transform.position;
        // x and z are printed rounded to whole metres, followed by the biome at that point.
        Console.WriteLine($"player at {p.x:0} {p.z:0} ({WorldGenerator.instance.GetBiome(p)})");
    }
}
