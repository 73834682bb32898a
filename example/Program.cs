/*
 * The start: does the loader's part and the game's part around the plug-in. Like the loader it
 * loads the EMP mod (unless --no-emp), creates the plugin with its config file
 * (BepInEx/config/SelroTra.HelldiversTag.cfg under the current folder) and calls Load, later
 * Unload. Like the game it builds a lobby, refreshes each nav marker's name with UpdateName, steps
 * engine frames, runs EMP pulses and destroys one placer. After each step it prints what each
 * marker shows.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using EOSExt.EMP.Impl.Handlers;
using SelroTra.HelldiversTag;
using SNetwork;
using TMPro;
using UnityEngine;

// Both the default for new threads and the current thread use the invariant culture, so "t=0.5s"
// and the plate's :0.### coordinates always print with a dot and the output the tests compare
// stays the same on any machine.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
bool withEmp = !args.Contains("--no-emp");
string configFile = Path.Combine(Paths.ConfigPath, "SelroTra.HelldiversTag.cfg");
Console.WriteLine($"[loader] config {configFile} ({(File.Exists(configFile) ? "read" : "missing: defaults")})");
if (withEmp) LoadEmpMod();
else Console.WriteLine("[loader] EMP mod not loaded (--no-emp)");

ulong nextLookup = 76561198000000001;
// Only Vex gets a native prefix, so its text starts with "BOT ". Newbie is kept out of SNet.Slots,
// so its PlayerSlotIndex is -1.
var lobby = new List<Member>
{
    Join("Dana", new Color(0.2f, 0.6f, 1f, 1f), slotted: true),
    Join("kay", new Color(1f, 0.5f, 0f, 1f), slotted: true),
    Join("Vex", new Color(0.4f, 1f, 0.4f, 1f), slotted: true, prefix: "BOT "),
    Join("Moss", new Color(1f, 0.3f, 0.8f, 1f), slotted: true),
    Join("Newbie", new Color(1f, 1f, 0.3f, 1f), slotted: false),
};
// Dana's agent becomes the local one, so PlayerManager.IsLocalAgent is true only for her placer's
// player.
Player.PlayerManager.LocalAgent = lobby[0].Placer.m_player;

// BasePlugin's constructor already reads the config file, so the file must be in place before this
// line.
var plugin = new Plugin();
plugin.Load();

Step("1. names set by the game, frames run");
SetEmp(true);
Step("2. EMP pulse on");
SetEmp(false);
Step("3. EMP pulse over");
// Destroying the body takes its agent and placer with it at once. The nav marker is a separate
// GameObject and stays, so Moss's line still prints a marker.
UnityEngine.Object.Destroy(lobby[3].Placer.gameObject);
Step("4. Moss's placer destroyed");
SetEmp(true);
Frames();
Console.WriteLine("[loader] Plugin.Unload() during a second pulse");
plugin.Unload();
Step("5. after Unload");
SetEmp(false);

Member Join(string nick, Color color, bool slotted, string prefix = "")
{
    var owner = new SNet_Player { NickName = nick, Lookup = nextLookup++, PlayerColor = color };
    if (slotted) SNet.Slots.SlottedPlayers.Add(owner);
    var body = new GameObject("Player " + nick);
    var agent = body.AddComponent<Player.PlayerAgent>();
    agent.Owner = owner;
    agent.PlayerName = nick;
    var navObject = new GameObject("NavMarker " + nick);
    var nav = navObject.AddComponent<NavMarker>();
    var nameObject = new GameObject("PlayerName");
    // Plate looks for the tag plate under this PlayerName child's transform, where the text lives.
    nameObject.transform.SetParent(navObject.transform, false);
    nav.m_playerNameSubObj = nameObject.AddComponent<NavMarkerComponent>();
    nav.m_playerNameSubObj.m_text = nameObject.AddComponent<TextMeshPro>();
    var placer = body.AddComponent<PlaceNavMarkerOnGO>();
    placer.m_player = agent;
    placer.m_marker = nav;
    placer.m_namePrefix = prefix;
    return new Member(nick, placer, nav);
}

void Frames()
{
    // A destroyed placer equals null through UnityEngine.Object's ==, so Moss gets no UpdateName
    // after step 4.
    foreach (var member in lobby)
        if (member.Placer != null) member.Placer.UpdateName(member.Nick, "HP 100%");
    // Each call runs five 0.1 s frames. Step 1 prints t=0.5s, frame 5, and the extra Frames before
    // Unload puts step 5 at t=3.0s, frame 30.
    for (int i = 0; i < 5; i++) EngineLoop.Step(0.1f);
}

void Step(string title)
{
    Frames();
    Console.WriteLine($"== {title} (t={Time.unscaledTime:0.0}s, frame {Time.frameCount})");
    foreach (var (nick, placer, nav) in lobby)
    {
        TextMeshPro text = nav.m_playerNameSubObj.m_text;
        // Line breaks are printed as a backslash and n, so each marker stays on one output line,
        // which ExampleRun.Marker relies on when it splits on newlines.
        Console.WriteLine($"{nick,-7}{(placer == null ? "placer destroyed; " : "")}marker {(nav.gameObject.activeSelf ? "shown" : "hidden")}; " +
            $"text \"{text.text.Replace("\n", "\\n")}\"; shows \"{Shown(text)}\"; plate {Plate(text)}");
    }
}

// Rebuilds what the marker shows from textInfo: a line break becomes '/', visible characters and
// spaces stay, and other hidden characters become '_'. All visible, "Dana", a break, "HP 100%"
// gives "Dana/HP 100%".
static string Shown(TextMeshPro text)
{
    var shown = new System.Text.StringBuilder();
    TMP_TextInfo info = text.textInfo;
    for (int i = 0; i < info.characterCount; i++)
    {
        TMP_CharacterInfo glyph = info.characterInfo[i];
        shown.Append(glyph.character == '\n' ? '/' : glyph.isVisible || glyph.character == ' ' ? glyph.character : '_');
    }
    return shown.ToString();
}

// Each part prints as on or off, its rectangle as centre minus and plus half its scale, and its
// colour. A part at (1, 0.5) with scale (2, 1) prints (0,0)-(2,1).
static string Plate(TextMeshPro text)
{
    Transform plate = text.transform.Find("HelldiversTagPlate");
    if (plate == null) return "none";
    var parts = new List<string>();
    for (int i = 0; i < plate.childCount; i++)
    {
        Transform part = plate.GetChild(i);
        SpriteRenderer sprite = part.GetComponent<SpriteRenderer>();
        Vector3 p = part.localPosition, s = part.localScale;
        Color c = sprite.color;
        parts.Add($"{(sprite.enabled ? "on" : "off")} ({p.x - s.x / 2:0.###},{p.y - s.y / 2:0.###})-({p.x + s.x / 2:0.###},{p.y + s.y / 2:0.###}) " +
            $"#{Hex(c.r)}{Hex(c.g)}{Hex(c.b)}{Hex(c.a)}");
    }
    return "[" + string.Join(" | ", parts) + $"] order {plate.GetChild(0).GetComponent<SpriteRenderer>().sortingOrder}";
}

// Clamps, then rounds to the nearest byte: 0.5 gives 127.5 + 0.5 = 128, printed 80, and 1.2 clamps
// to FF.
static string Hex(float channel) => ((int)(Math.Clamp(channel, 0f, 1f) * 255f + 0.5f)).ToString("X2");

void SetEmp(bool emped)
{
    if (!withEmp) return;
    Console.WriteLine($"[game] EMP pulse {(emped ? "starts" : "ends")}");
    Pulse(emped);
}

// The EMP mod's types are touched only in these two, so --no-emp never loads its assembly.
[MethodImpl(MethodImplOptions.NoInlining)]
static void LoadEmpMod() => Console.WriteLine($"[loader] EMP mod loaded: {EMPPlayerHudHandler.Instance.GetType().Assembly.GetName().Name}");

[MethodImpl(MethodImplOptions.NoInlining)]
static void Pulse(bool emped) => EMPPlayerHudHandler.Instance.SetEMPed(emped);

record Member(string Nick, PlaceNavMarkerOnGO Placer, NavMarker Nav);
