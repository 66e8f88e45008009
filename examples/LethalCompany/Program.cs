// The host's part for the LethalCompany plugin: builds the stand-in ship, lets the BepInEx stand-in load
// Backpack.LethalCompany.dll, starts a host lobby (or joins one), then plays one command a line from standard input.
// Flags: --host PORT (0: any free port, printed), --join PORT [--address HOST] (default localhost), --no-mod (runs
//   without the plugin: a player who lacks the mod), --data DIR (config/ and saves/; default ./run-data),
//   --modmenu, --inpututils (list those mods).
// Time: frames are 1/60 s of game time. While online the game keeps stepping in real time between commands, and
//   `wait S` takes S real seconds once other machines are in the lobby (a lone host waits at once).
// Commands: wait S | screen | patches | key K | down K | up K | move X Y | press [X Y] | release [X Y] |
//   spawn flashlight|cup|bell|crate | grab | slot N | hands [PLAYER] | pack [PLAYER] | sounds | preview |
//   room ship|out|elevator | door | die | menu open|close | chat open|close | terminal | type WORDS | leave |
//   credits N (this machine only) | save | load N | fire | wipe | challenge on|off | config KEY VALUE | modmenu |
//   use NAME [= VALUE] | land | takeoff | despawn ID | lag S (no frames: a hitch) | hello VERSION (says hello as
//   that version of the mod) | req swap|move|drop|unpack A B [EXPECT] (a raw pack request to the host, unchecked here) |
//   offline (leaves the lobby) | quit
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// The local player as the game network manager records it; spawn, slot, die, menu, chat,
    /// terminal and room all act on this player.
    /// </summary>
    static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    static NetworkManager Nm => NetworkManager.Singleton;
    // Other machines are in the lobby: waits take real time so their messages come and go.
    static bool Paced => Nm.IsListening && (!Nm.IsServer || Nm.ConnectedClientsIds.Count > 1);

    static int Main(string[] args)
    {
        // A join of -1 means no --join was given, so the process hosts; the host port stays 7777
        // unless --host gives another, and 0 lets the network manager pick one.
        int port = 7777, join = -1;
        bool mod = true;
        string address = "localhost";
        string data = Path.Combine(Directory.GetCurrentDirectory(), "run-data");
        // Each flag that takes a value reads it by advancing i, so the loop never treats that
        // value as a flag of its own.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--host") port = int.Parse(args[++i]);
            else if (args[i] == "--join") join = int.Parse(args[++i]);
            else if (args[i] == "--address") address = args[++i];
            else if (args[i] == "--no-mod") mod = false;
            else if (args[i] == "--data") data = Path.GetFullPath(args[++i]);
            else if (args[i] == "--modmenu") Chainloader.AddPluginInfo("zenlebex.lethalcompany.modmenu", "ModMenu", "1.0.0");
            else if (args[i] == "--inpututils") Chainloader.AddPluginInfo("com.rune580.LethalCompanyInputUtils", "InputUtils", "0.7.0");
        }
        // Both the config and the saves live under the data folder, so a host and a joiner given
        // different --data folders keep their files apart.
        Paths.ConfigPath = Path.Combine(data, "config");
        ES3.Folder = Path.Combine(data, "saves");
        Console.WriteLine($"data folder: {data}");

        // The plugin is loaded before the network manager and the world are created, so anything
        // it hooks on them is in place when they appear.
        if (mod) Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Backpack.LethalCompany.dll"));
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (join >= 0)
        {
            // A failed start ends the process with exit code 1 before any world is built.
            if (!nm.StartClient(address, join)) return 1;
            // An empty DisconnectReason means the connection ended without a reason being given;
            // it is reported as the host being gone.
            nm.OnClientDisconnectCallback += _ => Console.WriteLine("disconnected: " + (nm.DisconnectReason != "" ? nm.DisconnectReason : "the host is gone"));
        }
        else
        {
            if (!nm.StartHost(port)) return 1;
            // With --host 0, nm.Port is the port that was actually bound, so the joiner can be
            // pointed at it.
            Console.WriteLine($"hosting on port {nm.Port}");
            // A client's `spawn`: the host spawns the item where that player looks.
            nm.CustomMessagingManager.RegisterNamedMessageHandler("Example.Spawn", (from, r) =>
            {
                // The fields are read in the order the client's spawn command writes them: the
                // kind's name, then the position. The kind must be a key of World.Kinds.
                r.ReadValueSafe(out string kind); r.ReadValueSafe(out Vector3 at);
                var item = World.Spawn(World.Kinds[kind], at);
                Console.WriteLine($"spawned {item.itemProperties.itemName} #{item.NetworkObjectId} for client {from}");
            });
        }
        World.Build(join >= 0 ? -1 : 0);
        // One frame runs so the new world settles before the first command is read.
        Host.Step();

        // Console.ReadLine blocks, so a background thread fills this queue and the main loop stays
        // free to step frames. Being a background thread, it does not keep the process alive after
        // quit.
        var lines = new BlockingCollection<string>();
        new System.Threading.Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        // The clock time in seconds at which the next idle frame is due.
        double due = 0;
        while (true)
        {
            // Waits for a line only until the next frame is due. With due at 0.050 s and 0.040 s
            // elapsed, it waits 10 ms; once past due, the timeout is 0 and it returns at once.
            if (!lines.TryTake(out string line, (int)Math.Max(0, (due - clock.Elapsed.TotalSeconds) * 1000)))
            {
                // Input has ended and nothing is left in the queue, so the loop ends the same way
                // quit does.
                if (lines.IsCompleted) break;
                // Online, the game runs on while the player idles (the host takes in joiners, hellos time out).
                if (nm.IsListening) Host.Step();
                // due moves on from its own last value, not from now. After a slow frame it lags
                // behind the clock, and the next timeouts are 0 until the frames have caught up.
                due += 1.0 / Host.FramesPerSecond;
                continue;
            }
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Empty lines and lines starting with # are skipped without echo, so command scripts
            // can hold comments.
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (w[0] == "quit") break;
            // A failing command prints its message and the loop goes on with the next line.
            try { Run(w, line.Trim()); }
            catch (Exception e) { Console.WriteLine($"error: {e.Message}"); }
            // After a command, idle frames start again one frame from now, so the time the command
            // took is not made up with a burst of frames.
            due = clock.Elapsed.TotalSeconds + 1.0 / Host.FramesPerSecond;
        }
        nm.Shutdown();
        return 0;
    }

    /// <summary>
    /// Uses the invariant culture, so "0.5" parses the same under any system locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// A single digit becomes its Alpha key, so "1" gives KeyCode.Alpha1. Other names are matched
    /// case-insensitively, so "e" gives KeyCode.E.
    /// </summary>
    static KeyCode KeyOf(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s.Length == 1 && char.IsDigit(s[0]) ? "Alpha" + s : s, true);

    static void Run(string[] w, string line)
    {
        switch (w[0])
        {
            case "wait": Wait(F(w[1])); break;
            // Sleeps the main thread without stepping, so no frames run and no network messages
            // are handled for that time.
            case "lag": System.Threading.Thread.Sleep((int)(F(w[1]) * 1000)); break;
            case "screen": Screen(); break;
            case "patches":
                // Sorted by type and method name so the list comes out in the same order on every
                // run.
                foreach (var m in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + "." + m.Name))
                    Console.WriteLine($"patched: {m.DeclaringType.Name}.{m.Name}");
                break;
            // Down, one frame, up, one frame: the game sees the key held for exactly one frame.
            case "key": Host.Key(KeyOf(w[1]), true); Host.Step(); Host.Key(KeyOf(w[1]), false); Host.Step(); break;
            case "down": Host.Key(KeyOf(w[1]), true); Host.Step(); break;
            case "up": Host.Key(KeyOf(w[1]), false); Host.Step(); break;
            case "move": Host.MouseMove(new Vector2(F(w[1]), F(w[2]))); Host.Step(); break;
            case "press": case "release":
                // With coordinates, the pointer moves and a frame runs before the button changes,
                // so the press or release lands at the new position.
                if (w.Length > 2) { Host.MouseMove(new Vector2(F(w[1]), F(w[2]))); Host.Step(); }
                Host.MouseButton(0, w[0] == "press"); Host.Step();
                break;
            case "spawn":
                var eye = Me.gameplayCamera.transform;
                // The item appears 1.5 units in front of the player's camera.
                Vector3 at = eye.position + eye.forward * 1.5f;
                if (Nm.IsListening && !Nm.IsServer)
                {
                    // The host spawns it; it arrives here like any networked object.
                    var had = Nm.SpawnManager.SpawnedObjects.Keys.ToList();
                    using (var msg = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
                    {
                        msg.WriteValueSafe(w[1].ToLowerInvariant()); msg.WriteValueSafe(at);
                        Nm.CustomMessagingManager.SendNamedMessage("Example.Spawn", NetworkManager.ServerClientId, msg);
                    }
                    // Except is evaluated lazily, so every Any() below sees the spawned objects as
                    // they are after the latest frame.
                    var fresh = Nm.SpawnManager.SpawnedObjects.Keys.Except(had);
                    // Gives up after 180 frames, three seconds at 60 frames a second.
                    for (int i = 0; i < 180 && !fresh.Any(); i++) Wait(1f / Host.FramesPerSecond);
                    // Null when nothing new arrived or the new object has no GrabbableObject,
                    // which prints "nothing came".
                    var spawned = fresh.Select(id => Nm.SpawnManager.SpawnedObjects[id].GetComponent<GrabbableObject>()).FirstOrDefault();
                    Console.WriteLine(spawned != null ? $"spawned {Name(spawned)}" : "spawn: nothing came");
                    break;
                }
                // The host, or a machine that is not online, spawns the item itself.
                var g = World.Spawn(World.Kinds[w[1].ToLowerInvariant()], at);
                Console.WriteLine($"spawned {g.itemProperties.itemName} #{g.NetworkObjectId}");
                Host.Step();
                break;
            case "grab": Run(new[] { "key", "e" }, line); break;
            case "slot": Me.SwitchToItemSlot(int.Parse(w[1])); Host.Step(); break;
            case "hands": Hands(w.Length > 1 ? StartOfRound.Instance.allPlayerScripts[int.Parse(w[1])] : Me); break;
            case "pack":
                // With no player given, the local player's own pack is shown. A slot id of 0
                // prints as "-"; any other id is resolved to its item.
                int who = w.Length > 1 ? int.Parse(w[1]) : (int)Me.playerClientId;
                Console.WriteLine($"pack: tier {Backpack.Pack.Tier}, {Backpack.Pack.Unlocked} unlocked, slots [" +
                                  string.Join(", ", Backpack.Pack.Of(who).Select(id => id == 0 ? "-" : Name(Backpack.Pack.Resolve(id)))) + "]");
                break;
            case "die": Me.Die(); Host.Step(); break;
            case "land": StartOfRound.Instance.OnShipLandedMiscEvents(); Host.Step(); break;
            case "takeoff": StartOfRound.Instance.ShipLeave(); Host.Step(); break;
            // Accepts the id with or without the # that Name prints, so "#12" and "12" name the
            // same object.
            case "despawn": Nm.SpawnManager.SpawnedObjects[ulong.Parse(w[1].TrimStart('#'))].Despawn(); Host.Step(); break;
            case "req":
                // The op name is matched case-insensitively; any of A, B and EXPECT left out is
                // sent as 0.
                Backpack.Net.SendReq((Backpack.Pack.Op)Enum.Parse(typeof(Backpack.Pack.Op), w[1], true), w.Length > 2 ? int.Parse(w[2]) : 0,
                                     w.Length > 3 ? int.Parse(w[3]) : 0, w.Length > 4 ? ulong.Parse(w[4]) : 0);
                Host.Step();
                break;
            case "hello":
                using (var msg = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
                {
                    msg.WriteValueSafe(w[1]);
                    // Sends only the version string under the plugin's hello message name, so the
                    // host answers as if this player ran that version.
                    Nm.CustomMessagingManager.SendNamedMessage("Backpack.Hello", NetworkManager.ServerClientId, msg);
                }
                Host.Step();
                break;
            // Menu and chat only set the player's flags; the next frame shows how the game and the
            // plugin react.
            case "menu": Me.quickMenuManager.isMenuOpen = w[1] == "open"; Host.Step(); break;
            case "chat": Me.isTypingChat = w[1] == "open"; Host.Step(); break;
            case "terminal": case "type":
                // The true argument lets the search find the terminal while it is inactive.
                var term = UnityEngine.Object.FindObjectOfType<Terminal>(true);
                Me.inTerminalMenu = true;
                term.GetComponent<Canvas>().enabled = true;
                // Substring(5) drops the command word and its space, so "type buy pack" types "buy
                // pack".
                if (w[0] == "type") { term.TypeText(line.Substring(5)); term.OnSubmit(); }
                Host.Step();
                // Later lines of the screen text are indented by ten spaces, so they line up after
                // "terminal: ".
                Console.WriteLine("terminal: " + term.screenText.text.Trim().Replace("\n", "\n          ") + $"\n(credits {term.groupCredits})");
                break;
            case "leave":
                Me.inTerminalMenu = false;
                UnityEngine.Object.FindObjectOfType<Terminal>(true).GetComponent<Canvas>().enabled = false;
                Host.Step();
                break;
            // Only this machine's terminal value changes, and no frame runs.
            case "credits": UnityEngine.Object.FindObjectOfType<Terminal>(true).groupCredits = int.Parse(w[1]); break;
            case "save": GameNetworkManager.Instance.SaveGameValues(); break;
            case "load":
                // The number picks the save file by name, so "load 2" reads LCSaveFile2.
                GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile" + w[1];
                StartOfRound.Instance.SetTimeAndPlanetToSavedSettings();
                break;
            case "fire": StartOfRound.Instance.ResetShip(); break;
            case "wipe": GameNetworkManager.Instance.ResetSavedGameValues(); break;
            case "challenge": StartOfRound.Instance.isChallengeFile = w[1] == "on"; break;
            case "modmenu":
                foreach (var c in ModMenu.MenuApi.Controls)
                    Console.WriteLine($"modmenu: [{c.Tab}] {c.Name} ({c.Kind}{(c.Options != null ? ": " + string.Join(" | ", c.Options) : "")}" +
                                      $"{(c.Value != null ? ", " + c.Value() : "")}){(c.DisabledReason != null ? " disabled: " + c.DisabledReason : "")}");
                break;
            case "use":
                // Substring(4) drops "use "; the name is the text before any '='. "use Sort = on"
                // uses control "Sort" with "on", and without '=' the value passed is null.
                string[] use = line.Substring(4).Split('=');
                // First throws when no control has that name, and the main loop prints it as an
                // error.
                var control = ModMenu.MenuApi.Controls.First(c => c.Name == use[0].Trim());
                string why = control.DisabledReason;
                // A disabled control is not used; its reason is printed instead. A null message
                // from Use prints as "(no message)".
                Console.WriteLine("modmenu: " + (why != null ? "disabled: " + why : control.Use(use.Length > 1 ? use[1].Trim() : null) ?? "(no message)"));
                Host.Step();
                break;
            case "config":
                // The player edits the config file; BepInEx reloads it.
                var config = Chainloader.PluginInfos["zenlebex.lethalcompany.backpack"].Instance.Config;
                // Rewrites only the line that begins with "KEY = "; every other line is kept. A
                // key not in the file changes nothing here, and the line printed below then
                // throws.
                File.WriteAllLines(config.ConfigFilePath, File.ReadAllLines(config.ConfigFilePath)
                    .Select(l => l.StartsWith(w[1] + " = ") ? w[1] + " = " + w[2] : l));
                // The plugin reads its settings again from the edited file.
                config.Reload();
                Host.Step();
                Console.WriteLine("config: " + File.ReadAllLines(config.ConfigFilePath).First(l => l.StartsWith(w[1] + " = ")));
                break;
            case "offline": NetworkManager.Singleton.Shutdown(); Host.Step(); break;
            // "ship" moves the player's items into the ship room, "elevator" sets both flags, and
            // "out" clears both.
            case "room": Me.SetAllItemsInElevator(w[1] != "out", w[1] == "elevator"); Host.Step(); break;
            case "door": UnityEngine.Object.FindObjectOfType<EntranceTeleport>().TeleportPlayer(); Host.Step(); break;
            case "preview":
                var rig = GameObject.Find("Backpack.Preview");
                if (rig == null) { Console.WriteLine("preview: none"); break; }
                // Only direct children of the rig are listed, leaving out the lamp; each line
                // gives the meshes under the child and its own components other than Transform.
                foreach (var t in rig.GetComponentsInChildren<Transform>().Where(t => t.parent == rig.transform && t.name != "Lamp"))
                    Console.WriteLine($"preview: {t.name} layer {t.gameObject.layer} " + string.Join(" ", t.GetComponentsInChildren<MeshFilter>().Select(m => m.sharedMesh.name)) +
                                      string.Join(" ", t.GetComponents<Component>().Select(c => c.GetType().Name).Where(n => n != "Transform")));
                var cam = rig.GetComponentInChildren<Camera>();
                Console.WriteLine($"preview: camera into {cam.targetTexture.width}x{cam.targetTexture.height}, clear {cam.backgroundColor}, " +
                                  $"{rig.GetComponentsInChildren<Light>().Length} lamps, enabled {cam.enabled}");
                break;
            case "sounds":
                Console.WriteLine("sounds: " + string.Join(", ", Host.Played.Select(p => p.ToString())));
                // The list is cleared after printing, so the next sounds command shows only what
                // played since.
                Host.ClearPlayed();
                break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }

    /// <summary>
    /// A null object, such as an empty slot, prints as "-".
    /// </summary>
    static string Name(GrabbableObject g) => g == null ? "-" : $"{g.itemProperties.itemName} #{g.NetworkObjectId}";

    static void Wait(float seconds)
    {
        // Alone, Host.Wait runs the game time without waiting in real time.
        if (!Paced) { Host.Wait(seconds); return; }
        // Seconds are rounded to whole frames, never fewer than one: 0.5 s is 30 frames and 0.001
        // s is 1.
        int frames = Math.Max(1, (int)Math.Round(seconds * Host.FramesPerSecond));
        var clock = Stopwatch.StartNew();
        for (int i = 1; i <= frames; i++)
        {
            Host.Step();
            // Frame i should end i/60 s after the start. When a frame finishes early it sleeps the
            // difference; a late frame does not sleep, so the later frames catch up.
            int ahead = (int)(i * 1000.0 / Host.FramesPerSecond - clock.Elapsed.TotalMilliseconds);
            if (ahead > 0) System.Threading.Thread.Sleep(ahead);
        }
    }

    static void Hands(PlayerControllerB me)
    {
        // A star marks the selected slot. The local player's weight is the HUD text; for other
        // players it is worked out from carryWeight, so 1.20 gives round(0.20 × 105) = 21 lb.
        Console.WriteLine($"hands: [{string.Join(", ", me.ItemSlots.Select((g, i) => (i == me.currentItemSlot ? "*" : "") + Name(g)))}]" +
                          $" holding {Name(me.currentlyHeldObjectServer)}{(me.currentlyHeldObjectServer is FlashlightItem f && f.isBeingUsed ? " (lit)" : "")}, weight {(me == Me ? HUDManager.Instance.weightCounter.text : Mathf.RoundToInt((me.carryWeight - 1f) * 105f) + " lb")} (carryWeight {me.carryWeight:0.00})" +
                          $"{(me.helmetLight.enabled ? ", helmet light on" : "")}{(me.disableLookInput ? ", look off" : "")}{(me.performingEmote ? ", emoting" : "")}");
        // Objects this player holds that sit in none of their slots.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.playerHeldBy == me && !me.ItemSlots.Contains(g)))
            Console.WriteLine($"carried: {Name(g)} pocketed {g.isPocketed}, visible {g.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled)}, " +
                              $"ship {g.isInShipRoom}, elevator {g.isInElevator}, factory {g.isInFactory}" +
                              (g is FlashlightItem l ? $", lit {l.isBeingUsed || l.usingPlayerHelmetLight}" : ""));
    }

    static Rect RectOf(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        // GetWorldCorners gives the corners in the order bottom-left, top-left, top-right,
        // bottom-right, so corners 0 and 2 span the rectangle.
        return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
    }

    static void Screen()
    {
        Console.WriteLine("--- screen ---");
        foreach (var t in Host.Texts()) Console.WriteLine($"text {t.Rect} {t.Text.Replace("\n", "\\n")}");
        // Only active objects whose names start with "Cell" are listed, each with its rectangle,
        // its enabled preview image and its icon, if it has them.
        foreach (var go in Host.AllObjects.Where(o => o.activeInHierarchy && o.name.StartsWith("Cell")))
        {
            var model = go.GetComponentsInChildren<RawImage>().FirstOrDefault(r => r.enabled);
            var icon = go.GetComponentsInChildren<Image>().FirstOrDefault(i => i.enabled && i.sprite != null && i.gameObject.name == "Icon");
            Console.WriteLine($"{go.name} {RectOf((RectTransform)go.transform)}" + (model != null ? $" preview {model.uvRect}" : "") +
                              (icon != null ? $" icon {icon.sprite.name}" : ""));
        }
        // Immediate-mode GUI draws recorded for the last frame, after the texts and cells.
        foreach (var d in Host.Drawn) Console.WriteLine($"gui {d}");
        Console.WriteLine("--- end ---");
    }
}
