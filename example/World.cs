// The host's part, shared by the example and the tests: builds the game's world from the
// stand-ins, loads the plug-in as BepInEx's chainloader does, starts the game, spawns the local
// player, then runs one command a line at 60 frames a second (not part of the mod).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using PingMaker.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PingMaker.Example
{
    /// <summary>
    /// Holds one run of the game, reached through Current: Start builds it, Execute turns each
    /// script line into input or a change to the world and then advances time, and Show writes what
    /// is on screen as text lines to the same output.
    /// </summary>
    public class World
    {
        /// <summary>
        /// Set to null while an older world shuts down, so the static event handlers print nothing
        /// for that world's last events; otherwise they always write to the newest world.
        /// </summary>
        public static World Current { get; private set; }

        public Camera Camera { get; private set; }
        public Player LocalPlayer { get; private set; }
        private readonly TextWriter m_out;
        private List<BepInEx.BaseUnityPlugin> m_plugins;
        /// <summary>
        /// The player's secondary-attack flag as it was after the previous frame, so Frames reports
        /// only the change from false to true and not every frame the attack lasts.
        /// </summary>
        private bool m_secondaryAttack;

        /// <summary>
        /// Subscribes once per process, and each handler reads Current only when its event fires,
        /// so every new World gets these lines without subscribing again or printing them twice.
        /// </summary>
        static World()
        {
            MessageHud.OnMessage += (type, text) => Current?.Print($"[HUD {type}] {text}");
            AudioSource.OnPlayed += play => Current?.Print($"[звук] {play.Clip.name} громкость {F(play.Volume)} в {V(play.Position)}");
            // A target of 0 is printed as the broadcast word and any other target as its peer id;
            // each argument is formatted by Arg, so a package shows only its size.
            ZRoutedRpc.OnSent += rpc => Current?.Print($"[RPC → {(rpc.Target == 0L ? "всем" : rpc.Target.ToString())}] {rpc.Method} {string.Join(" ", rpc.Args.Select(Arg))}");
            ZRoutedRpc.OnDropped += (method, reason) => Current?.Print($"[сеть] RPC {method} отброшен: {reason}");
        }

        private World(TextWriter output)
        {
            m_out = output;
        }

        /// <summary>
        /// Steps 1 to 3 of the start: the game's world, the loader's part, the game's part. Any
        /// world that ran before is closed first, as quitting the game would.
        /// </summary>
        public static World Start(string playerName, TextWriter output)
        {
            // Current is cleared before EngineLoop.Quit so that messages raised while the old
            // world closes go nowhere; the three window flags are static and would otherwise carry
            // over from the previous run.
            Current = null;
            EngineLoop.Quit();
            InventoryGui.s_visible = StoreGui.s_visible = global::Console.s_visible = false;
            var world = new World(output);
            Current = world;

            // ZNet is added first because ZRoutedRpc and ZDOMan read ZNet.instance.m_localPeerID
            // in their Awake.
            var net = new GameObject("_NetSceneRoot");
            net.AddComponent<ZNet>();
            net.AddComponent<ZRoutedRpc>();
            net.AddComponent<ZDOMan>();
            net.AddComponent<ZNetScene>();
            net.AddComponent<MaterialMan>();

            var ground = new GameObject("Ground");
            // On the terrain layer, 2000 by 2000 and 1 thick, centred half a unit down so that its
            // top face lies at y = 0, where the local player is spawned.
            ground.layer = LayerMask.NameToLayer("terrain");
            var groundBox = ground.AddComponent<BoxCollider>();
            groundBox.center = new Vector3(0f, -0.5f, 0f);
            groundBox.size = new Vector3(2000f, 1f, 2000f);

            var cameraObj = new GameObject("GameCamera");
            world.Camera = cameraObj.AddComponent<Camera>();
            cameraObj.AddComponent<GameCamera>();
            // 1.7 above the origin puts the camera at about eye height over the spawn point.
            cameraObj.transform.position = new Vector3(0f, 1.7f, 0f);

            // The game's UI objects exist before LoadPlugins runs, so they are already there when
            // the plug-in's Awake runs.
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("Menu").AddComponent<Menu>();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("PlayerController").AddComponent<PlayerController>();
            new GameObject("Chat").AddComponent<Chat>();

            // Kept so that the unload command can destroy the plug-ins' GameObjects.
            world.m_plugins = Chainloader.LoadPlugins(typeof(PingMakerPlugin).Assembly);

            // Game is created only after the plug-ins are loaded, and one frame then lets it start
            // before the player is spawned.
            new GameObject("Game").AddComponent<Game>();
            world.Frames(1);

            // The game runs a second before the player acts, as loading into a world takes a while.
            world.LocalPlayer = Player.SpawnLocal(playerName, Vector3.zero);
            world.Frames(60);
            return world;
        }

        public void Print(string line) => m_out.WriteLine(line);

        /// <summary>Runs frames at 60 a second and tells when the player's secondary attack begins.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame();
                // LocalPlayer is null during the frames run before SpawnLocal, and those frames
                // count as no attack.
                bool attack = LocalPlayer != null && LocalPlayer.m_secondaryAttack;
                if (attack && !m_secondaryAttack) Print("[игра] вторичная атака");
                m_secondaryAttack = attack;
            }
        }

        /// <summary>
        /// The first word picks the command; blank lines and lines starting with # are skipped.
        /// Numbers are read with the invariant culture, and a command given too few words throws.
        /// Commands that change something are followed by one frame; wait runs its own frames,
        /// while clipboard, show and unknown commands run none.
        /// </summary>
        public void Execute(string line)
        {
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            // The text after the command word keeps its inner spaces, so labels such as button
            // texts can contain them.
            string rest = line.Trim().Substring(a[0].Length).Trim();
            switch (a[0])
            {
                case "wait":
                    // Seconds become frames at 60 a second: "wait 0.5" runs 30 frames, and "wait
                    // 0.001" rounds to 0, which Math.Max raises to 1.
                    Frames(Math.Max(1, (int)Math.Round(P(a[1]) * 60f)));
                    return;
                case "press":
                case "release":
                    // The key name is matched without regard to case: "press space" holds
                    // KeyCode.Space down until "release space".
                    Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true), a[0] == "press");
                    break;
                case "mouse":
                    Input.mousePosition = new Vector3(P(a[1]), P(a[2]), 0f);
                    break;
                case "aim":
                    // Turns the camera from where it stands toward the given world point.
                    Camera.transform.rotation = Quaternion.LookRotation(new Vector3(P(a[1]), P(a[2]), P(a[3])) - Camera.transform.position);
                    break;
                case "creature":
                    Character.Spawn(a[1], int.Parse(a[2]), new Vector3(P(a[3]), P(a[4]), P(a[5])));
                    break;
                case "kill":
                    Creature(a[1])?.Die();
                    break;
                case "move":
                    var walker = Creature(a[1]);
                    if (walker != null) walker.transform.position = new Vector3(P(a[2]), P(a[3]), P(a[4]));
                    break;
                case "peer":
                    ZNet.instance.SetPeer(a[1], new Vector3(P(a[2]), P(a[3]), P(a[4])));
                    break;
                case "rpc":
                    // Delivers the call as if the named peer had sent it; an unknown name gives
                    // peer id 0. The arguments stay strings here, and Deliver converts them to the
                    // handler's types.
                    ZRoutedRpc.instance.Deliver(ZNet.instance.GetPeerID(a[1]), a[2], a.Skip(3).ToArray<object>());
                    break;
                case "peerping":
                    // peerping name x y z colour [creature]: the colour is hex without its #. With
                    // a sixth word it becomes a creature ping carrying that creature's id, name
                    // and level; when no living creature has that name, nothing is sent.
                    ColorUtility.TryParseHtmlString("#" + a[5], out Color color);
                    var position = new Vector3(P(a[2]), P(a[3]), P(a[4]));
                    var data = new PingPackageData(position, ZDOID.None, PingCategory.World, color, a[1], 20f);
                    if (a.Length > 6)
                    {
                        var creature = Creature(a[6]);
                        if (creature == null) break;
                        data = new PingPackageData(position, creature.GetZDOID(), PingCategory.Creature, color, a[1], 20f, creature.GetHoverName(), creature.GetLevel());
                    }
                    ZRoutedRpc.instance.Deliver(ZNet.instance.GetPeerID(a[1]), NetworkSync.RPC_PING_NAME, data.ToZPackage());
                    break;
                case "zdo":
                    // An unknown name makes Find return a default PlayerInfo whose id equals
                    // ZDOID.None; ZDOMan numbers its objects from 1, so GetZDO returns null and
                    // the notice is printed. A value that parses as an integer is stored as one:
                    // "zdo Bob level 3" sets an int, "zdo Bob title chief" sets a string.
                    var zdo = ZDOMan.instance.GetZDO(ZNet.instance.GetPlayerList().Find(p => p.m_name == a[1]).m_characterID);
                    if (zdo == null) Print("[мир] нет игрока " + a[1]);
                    else if (int.TryParse(a[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) zdo.Set(a[2], number);
                    else zdo.Set(a[2], a[3]);
                    break;
                case "click":
                    Click(rest);
                    break;
                case "slide":
                    // The last space splits the label from the number, so the label may contain
                    // spaces: "slide Ping size 1.5" moves "Ping size" to 1.5.
                    int cut = rest.LastIndexOf(' ');
                    GUI.Slide(rest.Substring(0, cut), P(rest.Substring(cut + 1)));
                    break;
                case "type":
                    GUI.Type(rest);
                    break;
                case "clipboard":
                    GUIUtility.systemCopyBuffer = rest;
                    // Only the clipboard changes, so no frame is run.
                    return;
                case "menu":
                    Menu.SetVisible(!Menu.IsVisible());
                    break;
                case "map":
                    Minimap.SetLargeMapOpen(!Minimap.IsOpen());
                    break;
                case "window":
                    if (a[1] == "inventory") InventoryGui.s_visible = !InventoryGui.s_visible;
                    else if (a[1] == "store") StoreGui.s_visible = !StoreGui.s_visible;
                    else if (a[1] == "chat") Chat.instance.m_hasFocus = !Chat.instance.m_hasFocus;
                    else if (a[1] == "console") global::Console.s_visible = !global::Console.s_visible;
                    else Print("[мир] нет окна " + a[1]);
                    break;
                case "unload":
                    // As the loader unloads a plug-in: its GameObject is destroyed.
                    m_plugins.ForEach(plugin => UnityEngine.Object.Destroy(plugin.gameObject));
                    break;
                case "show":
                    Print(Show());
                    return;
                default:
                    Print("[мир] неизвестная команда: " + a[0]);
                    return;
            }
            // One frame after each command that changes something, so its effect is processed
            // before the next line is read.
            Frames(1);
        }

        /// <summary>
        /// Gives the first living character with that hover name; when there is none it prints a
        /// notice and returns null, and callers then do nothing.
        /// </summary>
        private Character Creature(string name)
        {
            var creature = Character.GetAllCharacters().FirstOrDefault(c => c.GetHoverName() == name && !c.IsDead());
            if (creature == null) Print("[мир] нет существа " + name);
            return creature;
        }

        /// <summary>
        /// A control of the settings window that was drawn last frame, else an active UI button
        /// whose label holds the text.
        /// </summary>
        private void Click(string text)
        {
            // Buttons and toggles of the settings window drawn in the last frame are tried first;
            // only then are the scene's UI buttons searched. In both cases the label only has to
            // contain the text, and the first match wins.
            if (GUI.Drawn.Any(c => (c.Kind == "Button" || c.Kind == "Toggle") && c.Text.Contains(text)))
            {
                GUI.Click(text);
                return;
            }
            // FindObjectsOfTypeAll also returns objects that are inactive, hence the
            // activeInHierarchy check below.
            foreach (var button in Resources.FindObjectsOfTypeAll<Button>())
            {
                if (!button.gameObject.activeInHierarchy) continue;
                // A TextMeshPro label is read before a legacy Text label.
                string label = button.GetComponentInChildren<TMP_Text>()?.text ?? button.GetComponentInChildren<Text>()?.text;
                if (label != null && label.Contains(text))
                {
                    button.onClick.Invoke();
                    return;
                }
            }
            Print("[мир] нет кнопки " + text);
        }

        /// <summary>What a player would see: the mod's canvas, the settings window, the map, the glow, the cursor.</summary>
        public string Show()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== экран {Screen.width}x{Screen.height}, курсор {ZCursor.LockState}{(ZCursor.IsVisible ? ", виден" : ", скрыт")}");
            var ui = PingMaker.UI.PingManagerUI.Instance;
            if (ui != null)
            {
                foreach (var graphic in ui.GetComponentsInChildren<Graphic>())
                {
                    // Graphics that are inactive or under a fully transparent CanvasGroup are left
                    // out.
                    if (!Visible(graphic.transform)) continue;
                    string text = graphic is Text t ? $" \"{t.text}\"" : "";
                    float turn = graphic.transform.rotation.eulerAngles.z;
                    // A rotation is added only when the z angle is over half a degree.
                    sb.AppendLine($"[UI] {Path(graphic.transform)} {V2(ScreenPoint(graphic.transform))}{text} цвет {Hex(graphic.color)}{(Mathf.Abs(turn) > 0.5f ? " поворот " + F(turn) : "")}");
                }
            }
            // The last frame's controls, unless that frame closed the window.
            foreach (var control in PingMaker.UI.PingSettingsGUI.IsOpen ? GUI.Drawn : new List<GUI.Control>())
            {
                // A slider shows its value and a toggle shows [x] or [ ]; other controls show only
                // their text, with line breaks turned into " / ".
                string value = control.Kind == "Slider" ? " = " + F(control.Value) : control.Kind == "Toggle" ? (control.On ? " [x]" : " [ ]") : "";
                sb.AppendLine($"[окно] {control.Kind}: {control.Text?.Replace("\n", " / ")}{value}");
            }
            var map = Minimap.instance;
            if (map != null)
            {
                foreach (var pin in map.m_pins)
                {
                    sb.AppendLine($"[карта] метка \"{pin.m_name}\" в {V(pin.m_pos)} цвет {Hex(pin.m_iconElement.color)}");
                }
                // The player pins are read by reflection because the field is not public.
                var playerPins = (List<Minimap.PinData>)typeof(Minimap).GetField("m_playerPins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
                foreach (var pin in playerPins)
                {
                    sb.AppendLine($"[карта] игрок {pin.m_name} в {V(pin.m_pos)} цвет {Hex(pin.m_iconElement.color)} поворот {F(pin.m_uiElement.rotation.eulerAngles.z)}");
                }
                // The true argument also searches inactive children.
                var marker = map.m_smallMarker.GetComponentInChildren<Image>(true);
                if (marker != null) sb.AppendLine($"[карта] мой маркер цвет {Hex(marker.color)}");
            }
            foreach (var character in Character.GetAllCharacters())
            {
                if (character.IsPlayer()) continue;
                // A glow is listed only when MaterialMan reports an emission colour for that
                // object.
                bool glow = MaterialMan.instance.GetValue(character.gameObject, ShaderProps._EmissionColor, out Color emission);
                sb.AppendLine($"[мир] {character.GetHoverName()} ур.{character.GetLevel()} в {V(character.transform.position)}{(glow ? " свечение " + Hex(emission) : "")}");
            }
            // TrimEnd drops the newline after the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// An object counts as hidden when it is inactive, or when it or any parent has a
        /// CanvasGroup with alpha at or below 0.001.
        /// </summary>
        private static bool Visible(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            for (; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha <= 0.001f) return false;
            }
            return true;
        }

        /// <summary>The mod's overlay canvas is centred on the screen.</summary>
        public static Vector2 ScreenPoint(Transform t) => new Vector2(t.position.x + Screen.width * 0.5f, t.position.y + Screen.height * 0.5f);

        /// <summary>
        /// Joins names with "/" from the object up to the child of the first canvas, or up to the
        /// root: an object C under B under a canvas gives "B/C".
        /// </summary>
        private static string Path(Transform t) => t.parent == null || t.parent.GetComponent<Canvas>() != null ? t.name : Path(t.parent) + "/" + t.name;
        /// <summary>
        /// Invariant culture, so "0.5" always reads with a dot, whatever the machine's locale is.
        /// </summary>
        private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// At most two decimals, with trailing zeros dropped: 1.5 gives "1.5", 2 gives "2" and
        /// 0.333 gives "0.33".
        /// </summary>
        private static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";
        private static string V2(Vector2 v) => $"({F(v.x)}, {F(v.y)})";
        /// <summary>
        /// RGB as hex; the alpha is appended only when it is below 0.999.
        /// </summary>
        private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c) + (c.a < 0.999f ? " α" + F(c.a) : "");
        private static string Arg(object o) => o is ZPackage pkg ? $"ZPackage({pkg.Size()} байт)" : Convert.ToString(o, CultureInfo.InvariantCulture);
    }
}
