using System.IO;
using Xunit;

namespace Backpack.Tests
{
    /// <summary>The LC plugin, loaded by the chainloader in examples/LethalCompany and played through stdin.</summary>
    public class LethalCompanyTests
    {
        static string Run(ExampleRun run, string script, string flags = "") =>
            run.Run("LethalCompany", "--host 0 " + flags, script + "\nquit\n");

        static string Play(string script, string flags = "")
        {
            using var run = new ExampleRun();
            return Run(run, script, flags);
        }

        // Screen points of the panel at 1920x1080: cell i's centre, the UNPACK button, a point past the panel.
        static string At(int cell) => $"{633 + 118 * (cell % 4)} {656 - 118 * (cell / 4)}";
        const string Unpack = "690 205", Outside = "1600 600";
        static string Click(int cell) => $"press {At(cell)}\nrelease\n";
        static string Hold(string kind) => $"spawn {kind}\ngrab\nwait 0.2\n";

        // What the last `screen` printed.
        static string LastScreen(string o) => o.Substring(o.LastIndexOf("--- screen ---"));

        [Fact]
        public void Boots_patches_the_game_and_ticks()
        {
            using var run = new ExampleRun();
            string o = Run(run, "wait 1\npatches\nscreen");
            Assert.Contains("[Info   :Backpack] Backpack 0.1.0 loaded.", o);
            Assert.Contains("[Info   :Backpack] Backpack: messages registered.", o);   // the runner's Update
            Assert.Contains("patched: PlayerControllerB.BeginGrabObject", o);
            Assert.Contains("patched: Terminal.ParsePlayerSentence", o);
            Assert.Contains("patched: StartOfRound.SyncAlreadyHeldObjectsServerRpc", o);
            Assert.Contains("PACK 0/4", o);   // the panel the runner made keeps the HUD counter
            string cfg = run.File("config/zenlebex.lethalcompany.backpack.cfg");
            foreach (string key in new[] { "MissingMod = Kick", "HelloSeconds = 15", "VerboseLog = false", "AutoStow = true",
                "Sounds = true", "HudCounter = true", "PanelKey = <Keyboard>/b", "QuickStowKey = <Keyboard>/x",
                "Row2 = 150", "Row3 = 300", "Row4 = 450" })
                Assert.Contains(key, cfg);
        }

        [Fact]
        public void An_edited_config_takes_effect_at_the_next_start()
        {
            using var run = new ExampleRun();
            Run(run, "wait 0.1");
            string path = Path.Combine(run.Dir, "config/zenlebex.lethalcompany.backpack.cfg");
            File.WriteAllText(path, File.ReadAllText(path).Replace("HudCounter = true", "HudCounter = false"));
            string o = Run(run, "wait 1\nscreen");
            Assert.DoesNotContain("PACK 0/4", o);
            Assert.Contains("HudCounter = false", run.File("config/zenlebex.lethalcompany.backpack.cfg"));
        }
    
        [Fact]
        public void B_opens_the_panel_which_swallows_item_input_and_closes_for_menus()
        {
            string o = Play(Hold("flashlight") + "spawn cup\nkey b\ngrab\nkey g\nwait 0.2\nhands\nscreen\n" +
                            "menu open\nscreen\nmenu close\nkey b\nterminal\nleave\nscreen\nkey b\nkey b\nhands\nscreen");
            Assert.Contains("hands: [*Flashlight #1004, -, -, -] holding Flashlight #1004, weight 5 lb (carryWeight 1.05), look off", o);
            string open = o.Substring(o.IndexOf("--- screen ---"));
            Assert.Contains("BACKPACK  0/4", open);
            Assert.Contains("Hand: Flashlight", open);
            Assert.Contains("Pack row 1", open);
            Assert.Contains("Row 2: 150 credits", open);
            Assert.Contains("Row 4: 450 credits", open);
            Assert.Contains("Locked. Buy row 2 at the terminal: BUY BACKPACK", open);   // the tip under the mouse
            Assert.Contains("Cell15 (x:935.00, y:250.00, width:104.00, height:104.00)", open);
            string[] screens = o.Split("--- screen ---");
            Assert.DoesNotContain("BACKPACK", screens[2]);   // the quick menu closed it
            Assert.DoesNotContain("BACKPACK", screens[3]);   // the terminal closed it
            Assert.DoesNotContain("BACKPACK", screens[4]);   // B again
            Assert.DoesNotContain("look off", o.Substring(o.LastIndexOf("hands: ")));   // closing gave the look back
        }

        [Fact]
        public void A_click_stows_takes_and_swaps_after_the_zip_and_the_stowed_item_hides()
        {
            string o = Play(Hold("flashlight") + "press\nrelease\nkey b\n" + Click(0) + "wait 0.3\nhands\nwait 0.3\nhands\nsounds\nscreen\n" +
                            "key b\n" + Hold("cup") + "key b\n" + Click(0) + "wait 0.6\nhands\nscreen");
            string[] hands = o.Split("hands: ");
            Assert.StartsWith("[*Flashlight #1004, -, -, -] holding Flashlight #1004 (lit)", hands[1]);   // still zipping
            Assert.StartsWith("[*-, -, -, -] holding -, weight 5 lb", hands[2]);
            Assert.Contains("carried: Flashlight #1004 pocketed True, visible False, ship True, elevator False, factory False, lit False", hands[2]);
            Assert.DoesNotContain("helmet light on", hands[2]);
            Assert.Contains("sounds: Backpack.Zip on ItemAudio at 0.8, Backpack.Thump on ItemAudio at 0.7", o);
            Assert.Contains("BACKPACK  1/4", o);
            Assert.StartsWith("[*Flashlight #1004, -, -, -] holding Flashlight #1004, weight 10 lb", hands[3]);   // swapped with the cup
            Assert.Contains("carried: Tin cup #1005 pocketed True, visible False", hands[3]);
            Assert.Contains("Tin cup", LastScreen(o));
        }

        [Fact]
        public void X_stows_into_the_first_free_slot_and_the_hud_counts()
        {
            string o = Play(Hold("cup") + Hold("bell") + "key x\nwait 0.6\nslot 0\nkey x\nwait 0.6\npack\nscreen");
            Assert.Contains("pack: tier 0, 4 unlocked, slots [Brass bell #1005, Tin cup #1004, -,", o);
            Assert.Contains("PACK 2/4", LastScreen(o));
        }

        [Fact]
        public void Drags_move_inside_the_pack_and_drop_out_and_unpack_empties_it()
        {
            string o = Play(Hold("cup") + "key x\nwait 0.6\n" + Hold("bell") + "key x\nwait 0.6\nkey b\n" +
                            $"press {At(0)}\nmove {At(0)}\nmove {At(2)}\nrelease\nwait 0.1\npack\n" +
                            $"press {At(2)}\nmove {Outside}\nwait 0.1\nscreen\nrelease\nwait 0.1\npack\nsounds\nscreen\n" +
                            $"press {Unpack}\nwait 0.5\nrelease\npack\npress {Unpack}\nwait 1.1\nrelease\npack\nhands\nscreen");
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, Brass bell #1005, Tin cup #1004, -,", o);
            Assert.Contains("Release: drop Tin cup", o);
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, Brass bell #1005, -, -,", o);
            Assert.Contains("Backpack.Clank on ItemAudio", o);
            Assert.Contains("Dropped Tin cup", o);
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, Brass bell #1005, -, -,", o.Substring(o.IndexOf($"press {Unpack}")));   // 0.5 s is too short
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, -, -, -,", o);
            Assert.Contains("hands: [*-, -, -, -] holding -, weight 0 lb", o);
            Assert.Contains("Unpacked at your feet", LastScreen(o));
        }

        [Fact]
        public void AutoStow_frees_a_hand_for_a_pickup_with_four_full_hands()
        {
            string o = Play(Hold("cup") + Hold("bell") + Hold("flashlight") + Hold("cup") + "spawn bell\ngrab\nwait 1\nhands\npack");
            Assert.Contains("hands: [Tin cup #1004, Brass bell #1005, Flashlight #1006, *Brass bell #1008]", o);
            Assert.Contains("pack: tier 0, 4 unlocked, slots [Tin cup #1007, -,", o);
        }

        [Fact]
        public void Sounds_off_in_the_config_silences_the_pack()
        {
            using var run = new ExampleRun();
            Run(run, "wait 0.1");
            string path = Path.Combine(run.Dir, "config/zenlebex.lethalcompany.backpack.cfg");
            File.WriteAllText(path, File.ReadAllText(path).Replace("Sounds = true", "Sounds = false"));
            string o = Run(run, Hold("cup") + "key x\nwait 0.6\npack\nsounds");
            Assert.Contains("slots [Tin cup #1004,", o);
            Assert.Contains("sounds: \n", o.Replace("\r", ""));
        }

        [Fact]
        public void Previews_build_the_rig_and_copy_each_stowed_model()
        {
            string o = Play(Hold("flashlight") + "key x\nwait 0.6\nkey b\nwait 0.1\npreview\nscreen");
            Assert.Contains("preview: camera into 640x640, clear RGBA(0.157, 0.102, 0.063, 1.000), 32 lamps, enabled True", o);
            Assert.Contains("preview: Volume layer 31 Volume", o);
            Assert.Contains("preview: Slot0 layer 31 Flashlight mesh", o);
            Assert.Contains("Cell0 (x:581.00, y:604.00, width:104.00, height:104.00) preview (x:0.00, y:0.75, width:0.25, height:0.25)", o);
        }

        [Fact]
        public void Stowed_items_follow_the_player_through_rooms_and_doors()
        {
            string o = Play(Hold("cup") + "key x\nwait 0.6\nroom out\ndoor\nwait 0.1\nhands");
            Assert.Contains("carried: Tin cup #1004 pocketed True, visible False, ship False, elevator False, factory True", o);
        }

        [Fact]
        public void Refusals_show_in_the_status_line()
        {
            string o = Play("key b\n" + Click(0) + "screen\n" + Click(4) + "screen\nkey b\nkey x\nkey b\nscreen\nkey b\n" +
                            Hold("crate") + "key b\n" + Click(0) + "screen\nkey b\nslot 1\n" + Hold("cup") + "key x\nwait 0.6\n" +
                            "key b\n" + $"press {At(0)}\nmove {At(0)}\nmove {At(5)}\nrelease\nscreen\nkey b\n" +
                            Hold("cup") + "key x\nwait 0.6\n" + Hold("cup") + "key x\nwait 0.6\n" + Hold("cup") + "key x\nwait 0.6\n" +
                            Hold("cup") + "key x\nkey b\nscreen");
            string[] screens = o.Split("--- screen ---");
            Assert.Contains("Nothing to stow", screens[1]);
            Assert.Contains("Row 2 is locked: $150 at the terminal", screens[2]);
            Assert.Contains("Nothing in your hand", screens[3]);
            Assert.Contains("Too big for the pack", screens[4]);
            Assert.Contains("Row 2 is locked", screens[5]);
            Assert.Contains("BACKPACK  4/4", screens[6]);
            Assert.Contains("Pack full", screens[6]);
        }
    
        [Fact]
        public void The_terminal_shows_and_sells_pack_rows()
        {
            string o = Play("type backpack\ntype buy backpack\ncredits 500\ntype buy backpack\ntype deny\ntype backpack buy\ntype c\n" +
                            "type help\nleave\nkey b\nscreen");
            Assert.Contains("* Row 1: 4 pack slots // free  [OWNED]", o);
            Assert.Contains("* Row 2: 8 pack slots // $150  <- next", o);
            Assert.Contains("You have 4 pack slots. Type BUY BACKPACK for the next row.", o);
            Assert.Contains("terminal: You can't afford it: row 2 costs $150, you have $60.", o);
            Assert.Contains("Total cost of item: $150.", o);
            Assert.Contains("terminal: Cancelled order.", o);
            Assert.Contains("terminal: Ordered backpack row 2! Everyone has 8 pack slots now. Your new balance is $350.\n(credits 350)", o.Replace("\r", ""));
            Assert.Contains("terminal: >STORE", o);   // the game's own word
            Assert.Contains("Pack row 2", LastScreen(o));
            Assert.Contains("BACKPACK  0/8", LastScreen(o));
        }

        [Fact]
        public void Prices_follow_the_config_while_hosting()
        {
            string o = Play("config Row2 99\nconfig Row3 200000\ntype backpack");
            Assert.Contains("* Row 2: 8 pack slots // $99  <- next", o);
            Assert.Contains("* Row 3: 12 pack slots // $100000", o);
        }

        [Fact]
        public void The_tier_is_saved_with_the_ship_and_cleared_by_firing_and_wiping()
        {
            using var run = new ExampleRun();
            string o = Run(run, "credits 500\ntype buy backpack\ntype confirm\nsave\nfire\npack\nload 1\npack\n" +
                                "wipe\nload 1\npack\nchallenge on\ncredits 500\ntype buy backpack\ntype confirm\nsave\nload 1\npack");
            string[] packs = o.Replace("\r", "").Split("\npack: tier ");
            Assert.StartsWith("0,", packs[1]);   // fired
            Assert.StartsWith("1,", packs[2]);   // loaded
            Assert.StartsWith("0,", packs[3]);   // wiped
            Assert.StartsWith("0,", packs[4]);   // a challenge file neither saves nor loads it
            Assert.Contains("Backpack_Tier=0", run.File("saves/LCSaveFile1"));
        }

        [Fact]
        public void The_mod_menu_sets_the_tier_fills_the_pack_and_says_why_not()
        {
            string o = Play("modmenu\nuse Backpack tier = 1\nuse Fill my pack with test scrap\npack\nmodmenu\nuse Fill my pack with test scrap\n" +
                            "use Reset tier\npack\noffline\nmodmenu", "--modmenu");
            Assert.Contains("modmenu: [Backpack] Backpack tier (choice: 0 (4 slots) | 1 (8 slots) | 2 (12 slots) | 3 (16 slots))", o);
            Assert.Contains("modmenu: backpack tier 1 (8 pack slots)", o);
            Assert.Contains("modmenu: filled 8 pack slot(s) with scrap", o);
            Assert.Contains("modmenu: [Backpack] Fill my pack with test scrap (button) disabled: pack is full", o);
            Assert.Contains("modmenu: disabled: pack is full", o);
            Assert.Contains("modmenu: backpack tier reset to 0", o);
            Assert.Contains("Backpack: Player0 dropped 4 item(s) (unpack or locked rows)", o);
            Assert.Contains("modmenu: [Backpack] Reset tier (button) disabled: not in a game", o);
            Assert.Contains("modmenu: [Backpack] Sync overlay (toggle, off)", o);
            Assert.DoesNotContain("modmenu:", Play("modmenu"));   // without ModMenu in the plugin list nothing registers
        }

        [Fact]
        public void The_sync_overlay_compares_each_slot_with_the_hosts_last_state()
        {
            string o = Play(Hold("cup") + "key x\nwait 0.6\nuse Sync overlay = on\nwait 0.1\nscreen\n" +
                            "use Fill my pack with test scrap\nwait 0.1\nscreen", "--modmenu");
            string[] screens = o.Split("--- screen ---");
            Assert.Contains(" 0: 1004 | host 1004", screens[1]);
            Assert.Contains("12 (locked): 0 | host 0", screens[1]);
            Assert.Contains("in sync", screens[1]);
            Assert.Contains(" 1: 1005 | host 0", screens[2]);
            Assert.Contains("3 slot(s) differ", screens[2]);
        }

        [Fact]
        public void With_InputUtils_the_keys_come_from_its_actions_not_the_config()
        {
            using var run = new ExampleRun();
            Run(run, "wait 0.1");
            string path = Path.Combine(run.Dir, "config/zenlebex.lethalcompany.backpack.cfg");
            File.WriteAllText(path, File.ReadAllText(path).Replace("PanelKey = <Keyboard>/b", "PanelKey = <Keyboard>/p"));
            Assert.Contains("BACKPACK  0/4", Run(run, "key p\nscreen"));
            string o = Run(run, "key p\nscreen\nkey b\nscreen", "--inpututils");
            Assert.DoesNotContain("BACKPACK", o.Split("--- screen ---")[1]);
            Assert.Contains("BACKPACK  0/4", o.Split("--- screen ---")[2]);
        }

        [Fact]
        public void Buying_is_refused_when_it_cannot_go_through_and_a_smaller_tier_moves_or_drops_items()
        {
            string o = Play("credits 5000\ntype buy backpack\nuse Backpack tier = 2\ntype confirm\nuse Backpack tier = 3\ntype buy backpack\n" +
                            "leave\nuse Backpack tier = 1\n" + Hold("cup") + "key b\n" + Click(5) + "wait 0.6\nkey b\n" +
                            Hold("bell") + "key b\n" + Click(6) + "wait 0.6\nkey b\n" + Hold("cup") + "key x\nwait 0.6\npack\n" +
                            "use Backpack tier = 0\npack\noffline\ntype buy backpack", "--modmenu");
            Assert.Contains("terminal: The crew's backpack changed meanwhile. Type BUY BACKPACK again.", o);
            Assert.Contains("terminal: Every backpack row is already bought.", o);
            Assert.Contains("pack: tier 1, 8 unlocked, slots [Tin cup #1006, -, -, -, -, Tin cup #1004, Brass bell #1005, -,", o);
            Assert.Contains("pack: tier 0, 4 unlocked, slots [Tin cup #1006, Tin cup #1004, Brass bell #1005, -, -,", o);
            Assert.Contains("terminal: Not in a game.", o);
        }
    }
}
