// The host's part for the Stonewards plugin: builds the stand-in scene, lets the BepInEx stand-in load
// Backpack.Plugin from Backpack.Stonewards.dll, hosts a Mirror lobby on --host PORT (0: a free port, printed) or
// joins one with --join PORT (--address ADDRESS, localhost unless given) and reads one command a line
// from standard input (see Help). --data DIR holds the BepInEx config folder and Application.persistentDataPath. --no-mod runs without the
// plugin (a player who lacks the mod); --hello VERSION makes the plugin's hello name VERSION (another build of the
// mod); --clash adds another mod's message type whose network id equals the plugin's hello.
// Frames run while no command is waiting, at 60 a second of real time; `wait` runs them as fast as it can when
// this instance is alone, and in real time while another process is in the lobby.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixvano;
using Mirror;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Printed after a malformed command, so a mistyped command shows the whole grammar.
        /// </summary>
        const string Help = @"commands (screen points are as printed: pixels from the top-left):
  wait SECONDS | screen | plugin | quit
  level enter|leave
  wheel open|close | wheel point up|upright|right|downright|down|downleft|left|upleft
  mouse X Y | press left|right [ctrl] | release left|right
  key NAME (tap) | hold NAME SECONDS
  inv | inv add ITEM COUNT | inv select INDEX
  lang pt|en | menu open|close pause|craft
  shop | shop buy INDEX | shop close | gold AMOUNT
  api list | api remove SLOT ITEM COUNT | api local | api watch
  net | disconnect | connect | lag SECONDS";

        /// <summary>
        /// How many notices and sounds have been printed so far. Step prints only the entries past
        /// these counts, so each one is printed once.
        /// </summary>
        static int _notices, _sounds;
        static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// The clock time before which the next real-time frame may not run. Idle stepping and
        /// networked waits share it, so together they stay at 60 frames a second.
        /// </summary>
        static double _frameDue;
        static string _address;
        /// <summary>
        /// Kept so the connect command can join the same lobby again after a disconnect.
        /// </summary>
        static int _port;

        static int Main(string[] args)
        {
            // The reader starts first, so lines typed during start-up are queued rather than lost.
            new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) Lines.Add(read);
                Lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            string join = Arg(args, "--join");
            // A --join port takes the place of --host; with neither, 7777 is used. Hosting on 0
            // lets the server pick a free port.
            _port = int.Parse(join ?? Arg(args, "--host") ?? "7777", CultureInfo.InvariantCulture);
            _address = Arg(args, "--address") ?? "localhost";
            string data = Path.GetFullPath(Arg(args, "--data") ?? "run-data");
            Application.persistentDataPath = data;
            Paths.BepInExRootPath = Path.Combine(data, "BepInEx");
            Paths.ConfigPath = Path.Combine(data, "BepInEx", "config");

            // The network is pumped before every update, so messages received are handled within
            // the frame that follows.
            Host.BeforeUpdate += NetworkLoop.Pump;
            StonewardsScene.Build();
            if (args.Contains("--clash")) AddClashingMessage();
            if (!args.Contains("--no-mod"))
            {
                Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Backpack.Stonewards.dll"));
                // The hello writer the plugin registered is wrapped: each hello sent has its
                // Version replaced with the given text and is then written as before.
                if (Arg(args, "--hello") is string hello)
                {
                    var write = Writer<Backpack.Net.BackpackHelloMsg>.write;
                    Writer<Backpack.Net.BackpackHelloMsg>.write = (w, m) => { m.Version = hello; write(w, m); };
                }
            }
            // The host and the guest join under fixed names and ids; a failed join or host ends
            // the process with exit code 1.
            if (join != null ? !Connect() : !StonewardsLobby.Host(_port, "Host", 76561198000000001UL)) return 1;
            if (join == null) Console.WriteLine("hosting on port " + NetworkServer.Port);
            Step(1);

            // IsCompleted turns true only once input has ended and every queued line has been
            // taken, so no command is dropped.
            while (!Lines.IsCompleted)
            {
                // No command waiting: the game keeps running.
                if (!Lines.TryTake(out var line)) { Step(1, true); continue; }
                var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0 || a[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                if (a[0] == "quit") break;
                // Only format, index and argument errors print the help; any other exception is
                // not caught here.
                try { Run(a); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                { Console.WriteLine("bad command: " + e.Message + "\n" + Help); }
            }
            // The host shuts down its server; a client only disconnects.
            if (NetworkServer.active) NetworkServer.Shutdown();
            else NetworkClient.Disconnect();
            return 0;
        }

        static bool Connect()
        {
            bool ok = StonewardsLobby.Join(_address, _port, "Guest", 76561198000000002UL);
            Console.WriteLine(ok ? $"joined {_address}:{_port}" : $"cannot join {_address}:{_port}");
            return ok;
        }

        // Another mod's message type, named so that its 16-bit network id is BackpackHelloMsg's.
        static void AddClashingMessage()
        {
            // The type lives in a new assembly made at run time. Reading its NetworkMessageId Id
            // beside the plugin's shows whether the two ids are the same.
            var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OtherMod"), AssemblyBuilderAccess.Run).DefineDynamicModule("OtherMod");
            var type = module.DefineType("OtherMod.ChatMsg9009", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout,
                typeof(ValueType), new[] { typeof(NetworkMessage) }).CreateType();
            var id = typeof(NetworkMessageId<>).MakeGenericType(type).GetField("Id").GetValue(null);
            Console.WriteLine($"{type.FullName}: network id {id}, BackpackHelloMsg: {NetworkMessageId<Backpack.Net.BackpackHelloMsg>.Id}");
        }

        static string Arg(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            // Null when the flag is absent or is the last argument, so the caller's default
            // applies.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static FirstPersonController Me => GameManager.Instance.LocalPlayer;

        static void Run(string[] a)
        {
            switch (a[0])
            {
                // Returns before the trailing Step(1): "wait 0.5" runs exactly 30 frames, and
                // "wait 0" runs 1.
                case "wait": Step(Math.Max(1, (int)Math.Round(F(a[1]) * Host.FramesPerSecond))); return;
                case "screen": PrintScreen(); break;
                case "plugin": PluginStatus(); break;
                case "level": if (a[1] == "enter") GameManager.Instance.EnterLevel(); else GameManager.Instance.LeaveLevel(); break;
                case "wheel": Wheel(a); break;
                // Flips y from the top-left origin used in Help to the bottom-up origin of the
                // mouse position; on a 1080-pixel-high screen, y 100 becomes 980.
                case "mouse": Host.MouseMove(new Vector2(F(a[1]), Screen.height - F(a[2]))); break;
                case "press":
                    // With ctrl, the control key stays down until release, so the click counts as
                    // a ctrl-click.
                    if (a.Length > 2 && a[2] == "ctrl") Host.Key(KeyCode.LeftControl, true);
                    Host.MouseButton(a[1] == "right" ? 1 : 0, true);
                    break;
                case "release":
                    Host.MouseButton(a[1] == "right" ? 1 : 0, false);
                    Step(1);
                    // Release lets go of the button first and runs a frame, then lifts LeftControl
                    // whether or not press held it.
                    Host.Key(KeyCode.LeftControl, false);
                    break;
                // Down, one frame, up: with the frame Run adds after each command, the key is seen
                // held for one frame and released in the next.
                case "key": Host.Key(KeyOf(a[1]), true); Step(1); Host.Key(KeyOf(a[1]), false); break;
                case "hold":
                    Host.Key(KeyOf(a[1]), true);
                    Step(Math.Max(1, (int)Math.Round(F(a[2]) * Host.FramesPerSecond)));
                    Host.Key(KeyOf(a[1]), false);
                    break;
                case "inv": Inventory(a); break;
                case "lang":
                    // The first locale whose code starts with the given letters is chosen, so "pt"
                    // selects whichever Portuguese locale comes first.
                    LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales
                        .First(l => l.Identifier.Code.StartsWith(a[1], StringComparison.OrdinalIgnoreCase));
                    break;
                case "menu":
                    // "craft" opens or closes the craft manager's menu; anything else is the menu
                    // object named PauseMenu.
                    BaseMenu menu = a[2] == "craft" ? CraftManager.Instance.craftMenu
                        : UnityEngine.Object.FindObjectsByType<BaseMenu>(FindObjectsSortMode.None).First(m => m.name == "PauseMenu");
                    if (a[1] == "open") menu.Open(); else menu.Close();
                    break;
                case "shop": Shop(a); break;
                case "gold": ResourceManager.Instance.AddMetaCurrency(int.Parse(a[1])); Console.WriteLine("gold: " + ResourceManager.Instance.metaCurrency); break;
                case "api": Api(a); break;
                case "net": Net(); break;
                case "disconnect": NetworkClient.Disconnect(); break;
                case "connect": Connect(); break;
                // The process hangs: no frames, nothing sent or handled.
                case "lag": Thread.Sleep(TimeSpan.FromSeconds(F(a[1]))); break;
                // Unknown commands throw ArgumentException, which the main loop answers with the
                // help text.
                default: throw new ArgumentException(a[0]);
            }
            // Every command except wait ends with one frame, so its effects show before the next
            // command is read.
            Step(1);
        }

        /// <summary>
        /// "esc" and "ctrl" are short names; any other name must match a KeyCode, ignoring case.
        /// </summary>
        static KeyCode KeyOf(string name) => name.ToLowerInvariant() switch
        {
            "esc" => KeyCode.Escape,
            "ctrl" => KeyCode.LeftControl,
            _ => Enum.Parse<KeyCode>(name, true),
        };

        // Another process is in the lobby.
        static bool Networked => NetworkServer.active ? NetworkServer.connections.Count > 1 : NetworkClient.isConnected;

        /// <summary>Runs frames, printing the notices that popped up and the sounds that played; in real time
        /// (60 a second) when paced or networked.</summary>
        static void Step(int frames, bool paced = false)
        {
            for (int i = 0; i < frames; i++)
            {
                if (paced || Networked)
                {
                    double now = Clock.Elapsed.TotalSeconds;
                    if (_frameDue > now) Thread.Sleep(TimeSpan.FromSeconds(_frameDue - now));
                    // The next frame is due one frame after the later of the old due time and now,
                    // so after a stall frames do not burst to catch up. With due at 10.0 s and now
                    // 10.5 s, nothing sleeps and due becomes about 10.517 s.
                    _frameDue = Math.Max(_frameDue, now) + 1.0 / Host.FramesPerSecond;
                }
                Host.Step();
                var shown = NotificationHolder.Instance.Shown;
                for (; _notices < shown.Count; _notices++) Console.WriteLine("[notice] " + shown[_notices].Notification.Description);
                // Prints the notices and sounds added during this frame, then moves the counts
                // past them.
                for (; _sounds < Host.Played.Count; _sounds++) Console.WriteLine("[sound] " + Host.Played[_sounds]);
            }
        }

        /// <summary>
        /// Textures that only frame or decorate the plugin's windows; the screen dump leaves them
        /// out.
        /// </summary>
        static readonly string[] Decor = { "Backpack_UiWindow", "Backpack_UiHeader", "Backpack_UiCard", "Backpack_UiGlow", "Backpack_UiShade" };

        static void PrintScreen()
        {
            Console.WriteLine("== screen " + Screen.width + "x" + Screen.height + ", input " + InputManager.Instance.CurrentInputState
                + ", scene " + GameManager.Instance.SceneType);
            var wheel = UnityEngine.Object.FindObjectOfType<EmoteWheel>();
            // The eight wheel slots are printed only while the wheel is open, each with its emote,
            // icon, opacity and selection.
            if (wheel.IsOpen)
            {
                foreach (var pair in wheel._directionEmoteMap)
                {
                    var e = pair.Value;
                    var icon = e._iconVisual.style.backgroundImage.value.sprite;
                    Console.WriteLine($"wheel {pair.Key}: {(e.Data.IsValid ? e.Data.displayName : "-")} icon {(icon != null ? icon.name : "-")}"
                        + $" opacity {e._visual.style.opacity.value:0.##}{(e.IsSelected ? " selected" : "")}");
                }
                Console.WriteLine("wheel label: " + wheel._emoteLabel.text);
            }
            // Only notices whose display time has not yet run out are listed.
            foreach (var (n, until) in NotificationHolder.Instance.Shown)
                if (until > Time.unscaledTime) Console.WriteLine("notice: " + n.Description);
            foreach (var d in Host.Drawn)
            {
                // Shadows and outlines are the same text in black; frames and glows only decorate.
                if (d.Kind == "Label" && d.Color.r + d.Color.g + d.Color.b < 0.01f) continue;
                if (d.Texture != null && Decor.Contains(d.Texture)) continue;
                var r = d.Rect;
                // Alpha is printed only for draws that are visibly see-through, below 0.99.
                Console.WriteLine($"{d.Kind} ({r.x:0},{r.y:0},{r.width:0},{r.height:0}) {d.Text ?? d.Texture}" + (d.Color.a < 0.99f ? $" (alpha {d.Color.a:0.##})" : ""));
            }
            Console.WriteLine("== end");
        }

        static void PluginStatus()
        {
            // Every message type in the plugin's Backpack.Net namespace. One counts as registered
            // only when both its static writer and its reader are set.
            var net = typeof(Backpack.Plugin).Assembly.GetTypes().Where(t => t.Namespace == "Backpack.Net" && typeof(NetworkMessage).IsAssignableFrom(t));
            foreach (var t in net.OrderBy(t => t.Name))
            {
                bool w = typeof(Writer<>).MakeGenericType(t).GetField("write").GetValue(null) != null;
                bool r = typeof(Reader<>).MakeGenericType(t).GetField("read").GetValue(null) != null;
                Console.WriteLine($"serializer {t.Name}: {(w && r ? "registered" : "missing")}");
            }
            foreach (var m in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + m.Name))
            {
                var info = Harmony.GetPatchInfo(m);
                // Only the prefixes and postfixes owned by the backpack plugin's Harmony id are
                // named, so a method patched only by others prints an empty "by".
                var owners = info.Prefixes.Concat(info.Postfixes).Where(p => p.owner == "tordania.stonewards.backpack")
                    .Select(p => p.PatchMethod.DeclaringType.Name).Distinct();
                Console.WriteLine($"patched {m.DeclaringType.Name}.{m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name))}) by {string.Join(", ", owners)}");
            }
            // The components that sit on the chainloader's manager object, and whether each is
            // active and enabled.
            foreach (var b in Chainloader.ManagerObject.GetComponents<MonoBehaviour>())
                Console.WriteLine($"component {b.GetType().Name}: {(b.isActiveAndEnabled ? "enabled" : "disabled")}");
        }

        static void Net()
        {
            // The host lists each connection id, with the player's name for connections that have
            // a spawned player.
            if (NetworkServer.active)
                Console.WriteLine("net: host, connections " + string.Join(", ", NetworkServer.connections.Values
                    .Select(c => c.connectionId + (c.identity != null ? " " + c.identity.GetComponent<FirstPersonController>().playerName : ""))));
            else Console.WriteLine("net: client, " + (NetworkClient.isConnected ? "connected" : "not connected"));
            // The host lists the server's spawned objects and a client lists its own, each with
            // its asset id in hexadecimal.
            foreach (var identity in (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).Values)
                Console.WriteLine($"spawned {identity.netId}: {identity.name} asset 0x{identity.assetId:X8} ("
                    + string.Join(", ", identity.GetComponents<MonoBehaviour>().Select(b => b.GetType().Name)) + ")");
        }

        static void Wheel(string[] a)
        {
            var wheel = UnityEngine.Object.FindObjectOfType<EmoteWheel>();
            if (a[1] == "open") wheel.Open();
            else if (a[1] == "close") wheel.Close();
            else
            {
                var dirs = new[] { "up", "upright", "right", "downright", "down", "downleft", "left", "upleft" };
                // The direction name's index picks the key at the same position in the wheel's
                // map, and the pointer moves 200 pixels from the screen centre along that key.
                var d = wheel._directionEmoteMap.Keys.ToArray()[Array.IndexOf(dirs, a[2])];
                Host.MouseMove(new Vector2(Screen.width / 2f + d.x * 200f, Screen.height / 2f + d.y * 200f));
            }
        }

        static void Inventory(string[] a)
        {
            var inv = Me.InventorySystem;
            // The item comes before the count: "inv add wood 5" asks for 5 of "wood".
            if (a.Length > 1 && a[1] == "add") Me.CmdForcePickupItem(Me, int.Parse(a[3]), a[2]);
            else if (a.Length > 1 && a[1] == "select") inv.slotSelected = int.Parse(a[2]);
            else
                for (int i = 0; i < inv.InventoryEntries.Count; i++)
                {
                    var e = inv.InventoryEntries[i];
                    var saved = inv.SavedEntries[i];
                    // An entry is unsaved when its saved copy differs in item id or in count.
                    bool same = saved.itemID == e.itemID && saved.count == e.count;
                    Console.WriteLine($"inv {i}{(i == inv.slotSelected ? "*" : "")}: {(e.IsEmpty ? "-" : e.count + "x " + e.itemID)}"
                        + (e.slotParameters.IsForcedItem ? " (for " + e.slotParameters.forcedItemID + ")" : "") + (same ? "" : " (unsaved)"));
                }
        }

        static void Shop(string[] a)
        {
            // The shop is found even while inactive; every shop command except close opens it
            // first.
            var shop = UnityEngine.Object.FindObjectOfType<ShopMenu>(true);
            if (a.Length > 1 && a[1] == "close") { shop.Close(); return; }
            if (!shop.IsOpen) shop.Open();
            // Buys the card at that index among the shop's upgradables; the list printed below
            // shows the indices.
            if (a.Length > 1 && a[1] == "buy") shop.Purchase(shop.upgradables[int.Parse(a[2])]);
            Console.WriteLine("gold: " + ResourceManager.Instance.metaCurrency);
            for (int i = 0; i < shop.upgradables.Count; i++) Console.WriteLine($"card {i}: {shop.CardText(shop.upgradables[i])}");
        }

        /// <summary>
        /// Set after the first "api watch", so the LocalChanged handler is added only once.
        /// </summary>
        static bool _watching;

        // Another mod's side: BackpackApi.
        static void Api(string[] a)
        {
            // Filled by the API calls below with slot, item id and count.
            var items = new List<(int slot, string itemId, int count)>();
            switch (a[1])
            {
                case "list": Print("TryGetItems", Backpack.BackpackApi.TryGetItems(Me, items), items); break;
                case "remove": Console.WriteLine("TryRemove: " + Backpack.BackpackApi.TryRemove(Me, int.Parse(a[2]), a[3], int.Parse(a[4]))); break;
                case "local": Print("TryGetLocalItems", Backpack.BackpackApi.TryGetLocalItems(items), items); break;
                case "watch":
                    if (_watching) break;
                    _watching = true;
                    Backpack.BackpackApi.LocalChanged += () =>
                    {
                        // Each change prints the whole local list again, read fresh through
                        // TryGetLocalItems.
                        var now = new List<(int slot, string itemId, int count)>();
                        Print("LocalChanged", Backpack.BackpackApi.TryGetLocalItems(now), now);
                    };
                    break;
            }
        }

        static void Print(string what, bool ok, List<(int slot, string itemId, int count)> items)
            => Console.WriteLine($"{what}: {ok} [{string.Join(", ", items.Select(i => $"{i.slot}:{i.count}x {i.itemId}"))}]");
    }
}
