// The host's part for the LethalCompany plugin: builds the stand-in ship, lets the BepInEx stand-in load
// Backpack.LethalCompany.dll, starts a host lobby, then plays one command a line from standard input.
// Flags: --host PORT, --data DIR (config/ and saves/; default ./run-data), --modmenu, --inpututils (list those mods).
// Commands: wait S | screen | patches | key K | down K | up K | move X Y | press [X Y] | release [X Y] |
//   spawn flashlight|cup|bell|crate | grab | slot N | hands | pack | sounds | preview | room ship|out|elevator | door |
//   die | menu open|close | chat open|close | terminal | type WORDS | leave | credits N | save | load N | fire | wipe |
//   challenge on|off | config KEY VALUE | modmenu | use NAME [= VALUE] | offline | quit
using System;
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
    static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    static int Main(string[] args)
    {
        int port = 7777;
        string data = Path.Combine(Directory.GetCurrentDirectory(), "run-data");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--host") port = int.Parse(args[++i]);
            else if (args[i] == "--data") data = Path.GetFullPath(args[++i]);
            else if (args[i] == "--modmenu") Chainloader.AddPluginInfo("zenlebex.lethalcompany.modmenu", "ModMenu", "1.0.0");
            else if (args[i] == "--inpututils") Chainloader.AddPluginInfo("com.rune580.LethalCompanyInputUtils", "InputUtils", "0.7.0");
        }
        Paths.ConfigPath = Path.Combine(data, "config");
        ES3.Folder = Path.Combine(data, "saves");
        Console.WriteLine($"data folder: {data}");

        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Backpack.LethalCompany.dll"));
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (!nm.StartHost(port)) return 1;
        World.Build(0);
        Host.Step();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (w[0] == "quit") break;
            try { Run(w, line.Trim()); }
            catch (Exception e) { Console.WriteLine($"error: {e.Message}"); }
        }
        nm.Shutdown();
        return 0;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static KeyCode KeyOf(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s.Length == 1 && char.IsDigit(s[0]) ? "Alpha" + s : s, true);

    static void Run(string[] w, string line)
    {
        switch (w[0])
        {
            case "wait": Host.Wait(F(w[1])); break;
            case "screen": Screen(); break;
            case "patches":
                foreach (var m in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + "." + m.Name))
                    Console.WriteLine($"patched: {m.DeclaringType.Name}.{m.Name}");
                break;
            case "key": Host.Key(KeyOf(w[1]), true); Host.Step(); Host.Key(KeyOf(w[1]), false); Host.Step(); break;
            case "down": Host.Key(KeyOf(w[1]), true); Host.Step(); break;
            case "up": Host.Key(KeyOf(w[1]), false); Host.Step(); break;
            case "move": Host.MouseMove(new Vector2(F(w[1]), F(w[2]))); Host.Step(); break;
            case "press": case "release":
                if (w.Length > 2) { Host.MouseMove(new Vector2(F(w[1]), F(w[2]))); Host.Step(); }
                Host.MouseButton(0, w[0] == "press"); Host.Step();
                break;
            case "spawn":
                var eye = Me.gameplayCamera.transform;
                var g = World.Spawn(World.Kinds[w[1].ToLowerInvariant()], eye.position + eye.forward * 1.5f);
                Console.WriteLine($"spawned {g.itemProperties.itemName} #{g.NetworkObjectId}");
                Host.Step();
                break;
            case "grab": Run(new[] { "key", "e" }, line); break;
            case "slot": Me.SwitchToItemSlot(int.Parse(w[1])); Host.Step(); break;
            case "hands": Hands(); break;
            case "pack":
                Console.WriteLine($"pack: tier {Backpack.Pack.Tier}, {Backpack.Pack.Unlocked} unlocked, slots [" +
                                  string.Join(", ", Backpack.Pack.Of(0).Select(id => id == 0 ? "-" : Name(Backpack.Pack.Resolve(id)))) + "]");
                break;
            case "die": Me.DropAllHeldItems(); Me.isPlayerDead = true; Host.Step(); break;
            case "menu": Me.quickMenuManager.isMenuOpen = w[1] == "open"; Host.Step(); break;
            case "chat": Me.isTypingChat = w[1] == "open"; Host.Step(); break;
            case "terminal": case "type":
                var term = UnityEngine.Object.FindObjectOfType<Terminal>(true);
                Me.inTerminalMenu = true;
                term.GetComponent<Canvas>().enabled = true;
                if (w[0] == "type") { term.TypeText(line.Substring(5)); term.OnSubmit(); }
                Host.Step();
                Console.WriteLine("terminal: " + term.screenText.text.Trim().Replace("\n", "\n          ") + $"\n(credits {term.groupCredits})");
                break;
            case "leave":
                Me.inTerminalMenu = false;
                UnityEngine.Object.FindObjectOfType<Terminal>(true).GetComponent<Canvas>().enabled = false;
                Host.Step();
                break;
            case "credits": UnityEngine.Object.FindObjectOfType<Terminal>(true).groupCredits = int.Parse(w[1]); break;
            case "save": GameNetworkManager.Instance.SaveGameValues(); break;
            case "load":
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
                string[] use = line.Substring(4).Split('=');
                var control = ModMenu.MenuApi.Controls.First(c => c.Name == use[0].Trim());
                string why = control.DisabledReason;
                Console.WriteLine("modmenu: " + (why != null ? "disabled: " + why : control.Use(use.Length > 1 ? use[1].Trim() : null) ?? "(no message)"));
                Host.Step();
                break;
            case "config":
                // The player edits the config file; BepInEx reloads it.
                var config = Chainloader.PluginInfos["zenlebex.lethalcompany.backpack"].Instance.Config;
                File.WriteAllLines(config.ConfigFilePath, File.ReadAllLines(config.ConfigFilePath)
                    .Select(l => l.StartsWith(w[1] + " = ") ? w[1] + " = " + w[2] : l));
                config.Reload();
                Host.Step();
                Console.WriteLine("config: " + File.ReadAllLines(config.ConfigFilePath).First(l => l.StartsWith(w[1] + " = ")));
                break;
            case "offline": NetworkManager.Singleton.Shutdown(); Host.Step(); break;
            case "room": Me.SetAllItemsInElevator(w[1] != "out", w[1] == "elevator"); Host.Step(); break;
            case "door": UnityEngine.Object.FindObjectOfType<EntranceTeleport>().TeleportPlayer(); Host.Step(); break;
            case "preview":
                var rig = GameObject.Find("Backpack.Preview");
                if (rig == null) { Console.WriteLine("preview: none"); break; }
                foreach (var t in rig.GetComponentsInChildren<Transform>().Where(t => t.parent == rig.transform && t.name != "Lamp"))
                    Console.WriteLine($"preview: {t.name} layer {t.gameObject.layer} " + string.Join(" ", t.GetComponentsInChildren<MeshFilter>().Select(m => m.sharedMesh.name)) +
                                      string.Join(" ", t.GetComponents<Component>().Select(c => c.GetType().Name).Where(n => n != "Transform")));
                var cam = rig.GetComponentInChildren<Camera>();
                Console.WriteLine($"preview: camera into {cam.targetTexture.width}x{cam.targetTexture.height}, clear {cam.backgroundColor}, " +
                                  $"{rig.GetComponentsInChildren<Light>().Length} lamps, enabled {cam.enabled}");
                break;
            case "sounds":
                Console.WriteLine("sounds: " + string.Join(", ", Host.Played.Select(p => p.ToString())));
                Host.ClearPlayed();
                break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }

    static string Name(GrabbableObject g) => g == null ? "-" : $"{g.itemProperties.itemName} #{g.NetworkObjectId}";

    static void Hands()
    {
        var me = Me;
        Console.WriteLine($"hands: [{string.Join(", ", me.ItemSlots.Select((g, i) => (i == me.currentItemSlot ? "*" : "") + Name(g)))}]" +
                          $" holding {Name(me.currentlyHeldObjectServer)}{(me.currentlyHeldObjectServer is FlashlightItem f && f.isBeingUsed ? " (lit)" : "")}, weight {HUDManager.Instance.weightCounter.text} (carryWeight {me.carryWeight:0.00})" +
                          $"{(me.helmetLight.enabled ? ", helmet light on" : "")}{(me.disableLookInput ? ", look off" : "")}");
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.playerHeldBy == me && !me.ItemSlots.Contains(g)))
            Console.WriteLine($"carried: {Name(g)} pocketed {g.isPocketed}, visible {g.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled)}, " +
                              $"ship {g.isInShipRoom}, elevator {g.isInElevator}, factory {g.isInFactory}" +
                              (g is FlashlightItem l ? $", lit {l.isBeingUsed || l.usingPlayerHelmetLight}" : ""));
    }

    static Rect RectOf(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
    }

    static void Screen()
    {
        Console.WriteLine("--- screen ---");
        foreach (var t in Host.Texts()) Console.WriteLine($"text {t.Rect} {t.Text.Replace("\n", "\\n")}");
        foreach (var go in Host.AllObjects.Where(o => o.activeInHierarchy && o.name.StartsWith("Cell")))
        {
            var model = go.GetComponentsInChildren<RawImage>().FirstOrDefault(r => r.enabled);
            var icon = go.GetComponentsInChildren<Image>().FirstOrDefault(i => i.enabled && i.sprite != null && i.gameObject.name == "Icon");
            Console.WriteLine($"{go.name} {RectOf((RectTransform)go.transform)}" + (model != null ? $" preview {model.uvRect}" : "") +
                              (icon != null ? $" icon {icon.sprite.name}" : ""));
        }
        foreach (var d in Host.Drawn) Console.WriteLine($"gui {d}");
        Console.WriteLine("--- end ---");
    }
}
