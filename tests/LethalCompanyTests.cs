/*
 * Plays the LethalCompany example through stdin commands (spawn, grab, key, press/move/release,
 * screen, pack, hands, type, use and others) and asserts on the lines it prints. Single-process
 * tests run the example as host 0 and end every script with quit. Config tests run it once so that
 * it writes its config file, rewrite one line, and run it again in the same folder. The network
 * tests start a live host, read the port it prints, and join clients that each use their own data
 * subfolder, syncing on WaitFor markers. The assertions expect spawned items to be numbered from
 * 1004 in spawn order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Backpack.Tests
{
    /// <summary>The LC plugin, loaded by the chainloader in examples/LethalCompany and played through stdin.</summary>
    public class LethalCompanyTests
    {
        /// <summary>
        /// Puts "--host 0" before any extra flags and appends quit, so the example exits once the
        /// script is done instead of running until the timeout.
        /// </summary>
        static string Run(ExampleRun run, string script, string flags = "") =>
            run.Run("LethalCompany", "--host 0 " + flags, script + "\nquit\n");

        static string Play(string script, string flags = "")
        {
            // One-off run in a throwaway folder, so no config or save carries over between tests.
            using var run = new ExampleRun();
            return Run(run, script, flags);
        }

        // Screen points of the panel at 1920x1080: cell i's centre, the UNPACK button, a point past the panel.
        internal static string At(int cell) => $"{633 + 118 * (cell % 4)} {656 - 118 * (cell / 4)}";
        internal const string Unpack = "690 205", Outside = "1600 600";
        /// <summary>
        /// Click(5) presses at "751 538" (633+118·1, 656−118·1). Cells run four to a row, and each
        /// further row sits 118 points lower on the y axis.
        /// </summary>
        internal static string Click(int cell) => $"press {At(cell)}\nrelease\n";
        /// <summary>
        /// The 0.2 s wait lets the grab finish, so the item is in hand before the next command.
        /// </summary>
        internal static string Hold(string kind) => $"spawn {kind}\ngrab\nwait 0.2\n";

        // What the last `screen` printed.
        static string LastScreen(string o) => o.Substring(o.LastIndexOf("--- screen ---"));

        // A first start writes the config file; the player then edits one line of it.
        static void EditConfig(ExampleRun run, string line, string edited)
        {
            // This first start only writes the default config. The edit takes effect at the next
            // Run in the same folder.
            Run(run, "wait 0.1");
            string path = Path.Combine(run.Dir, "config/zenlebex.lethalcompany.backpack.cfg");
            // Replace needs the exact text of the line. If that text is missing, the file stays as
            // it was and the test's later assertions fail.
            File.WriteAllText(path, File.ReadAllText(path).Replace(line, edited));
        }

        [Fact]
        public void Boots_patches_the_game_and_ticks()
        {
            using var run = new ExampleRun();
            // The wait gives the plugin a second of frames to load, register and apply its patches
            // before patches and screen report on them.
            string o = Run(run, "wait 1\npatches\nscreen");
            Assert.Contains("[Info   :Backpack] Backpack 0.1.0 loaded.", o);
            Assert.Contains("[Info   :Backpack] Backpack: messages registered.", o);   // the runner's Update
            Assert.Contains("patched: PlayerControllerB.BeginGrabObject", o);
            Assert.Contains("patched: Terminal.ParsePlayerSentence", o);
            Assert.Contains("patched: StartOfRound.SyncAlreadyHeldObjectsServerRpc", o);
            Assert.Contains("PACK 0/4", o);   // the panel the runner made keeps the HUD counter
            // The default config is written on the first start. These are the expected default
            // values.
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
            EditConfig(run, "HudCounter = true", "HudCounter = false");
            // The second start reads the edited file, so the HUD counter is no longer drawn.
            string o = Run(run, "wait 1\nscreen");
            Assert.DoesNotContain("PACK 0/4", o);
            Assert.Contains("HudCounter = false", run.File("config/zenlebex.lethalcompany.backpack.cfg"));
        }
    
        [Fact]
        public void B_opens_the_panel_which_swallows_item_input_and_closes_for_menus()
        {
            // The script opens the panel, presses 1 and closes it. It presses 1 again with the
            // panel closed, then tries grab and g with the panel open. After that it opens the
            // quick menu, the terminal and B twice, taking a screen after each.
            string o = Play("key b\nkey 1\nkey b\nhands\nkey 1\nhands\n" + Hold("flashlight") + "spawn cup\nkey b\ngrab\nkey g\nwait 0.2\nhands\nscreen\n" +
                            "menu open\nscreen\nmenu close\nkey b\nterminal\nleave\nscreen\nkey b\nkey b\nhands\nscreen");
            // This hands line is taken with the panel open: the grab of the cup did nothing and
            // looking is off.
            Assert.Contains("hands: [*Flashlight #1004, -, -, -] holding Flashlight #1004, weight 5 lb (carryWeight 1.05), look off", o);
            string open = o.Substring(o.IndexOf("--- screen ---"));
            Assert.Contains("BACKPACK  0/4", open);
            Assert.Contains("Hand: Flashlight", open);
            Assert.Contains("Pack row 1", open);
            Assert.Contains("Row 2: 150 credits", open);
            Assert.Contains("Row 4: 450 credits", open);
            Assert.Contains("Locked. Buy row 2 at the terminal: BUY BACKPACK", open);   // the tip under the mouse
            Assert.Contains("Cell15 (x:935.00, y:250.00, width:104.00, height:104.00)", open);
            // After the split, piece 1 is the open panel, 2 follows the quick menu, 3 follows
            // leaving the terminal, and 4 follows pressing B twice.
            string[] screens = o.Split("--- screen ---");
            Assert.DoesNotContain("BACKPACK", screens[2]);   // the quick menu closed it
            Assert.DoesNotContain("BACKPACK", screens[3]);   // the terminal closed it
            Assert.DoesNotContain("BACKPACK", screens[4]);   // B again
            Assert.DoesNotContain("look off", o.Substring(o.LastIndexOf("hands: ")));   // closing gave the look back
            string[] hands = o.Split("hands: ");
            Assert.DoesNotContain("emoting", hands[1]);   // the emote key pressed in the panel did nothing
            Assert.Contains("emoting", hands[2]);         // the same key with the panel closed
        }

        [Fact]
        public void A_click_stows_takes_and_swaps_after_the_zip_and_the_stowed_item_hides()
        {
            // The bare press/release lights the flashlight. The two 0.3 s waits after the click
            // sample hands in the middle of the zip and after the stow.
            string o = Play(Hold("flashlight") + "press\nrelease\nkey b\n" + Click(0) + "wait 0.3\nhands\nwait 0.3\nhands\nsounds\nscreen\n" +
                            "key b\n" + Hold("cup") + "key b\n" + Click(0) + "wait 0.6\nhands\nscreen");
            string[] hands = o.Split("hands: ");
            Assert.StartsWith("[*Flashlight #1004, -, -, -] holding Flashlight #1004 (lit)", hands[1]);   // still zipping
            // The weight stays at 5 lb with an empty hand, so stowed items still count toward it.
            Assert.StartsWith("[*-, -, -, -] holding -, weight 5 lb", hands[2]);
            // The stowed flashlight stays carried and pocketed but is hidden and switched off.
            Assert.Contains("carried: Flashlight #1004 pocketed True, visible False, ship True, elevator False, factory False, lit False", hands[2]);
            Assert.DoesNotContain("helmet light on", hands[2]);
            Assert.Contains("sounds: Backpack.Zip on ItemAudio at 0.8, Backpack.Thump on ItemAudio at 0.7", o);
            Assert.Contains("BACKPACK  1/4", o);
            // Clicking the occupied cell 0 while holding the cup swaps the two: the flashlight
            // comes back to the hand and the cup goes into the cell.
            Assert.StartsWith("[*Flashlight #1004, -, -, -] holding Flashlight #1004, weight 10 lb", hands[3]);   // swapped with the cup
            Assert.Contains("carried: Tin cup #1005 pocketed True, visible False", hands[3]);
            Assert.Contains("Tin cup", LastScreen(o));
        }

        [Fact]
        public void X_stows_into_the_first_free_slot_and_the_hud_counts()
        {
            // The bell is grabbed last and so is selected. The first X stows it into slot 0; then
            // slot 0 selects the cup and the second X puts it in the next free slot, 1.
            string o = Play(Hold("cup") + Hold("bell") + "key x\nwait 0.6\nslot 0\nkey x\nwait 0.6\npack\nscreen");
            Assert.Contains("pack: tier 0, 4 unlocked, slots [Brass bell #1005, Tin cup #1004, -,", o);
            Assert.Contains("PACK 2/4", LastScreen(o));
        }

        [Fact]
        public void Drags_move_inside_the_pack_and_drop_out_and_unpack_empties_it()
        {
            // The script drags cell 0 to cell 2, then drags cell 2 outside the panel and takes a
            // screen before releasing. It then holds UNPACK for 0.5 s and for 1.1 s.
            string o = Play(Hold("cup") + "key x\nwait 0.6\n" + Hold("bell") + "key x\nwait 0.6\nkey b\n" +
                            $"press {At(0)}\nmove {At(0)}\nmove {At(2)}\nrelease\nwait 0.1\npack\n" +
                            $"press {At(2)}\nmove {Outside}\nwait 0.1\nscreen\nrelease\nwait 0.1\npack\nsounds\nscreen\n" +
                            $"press {Unpack}\nwait 0.5\nrelease\npack\npress {Unpack}\nwait 1.1\nrelease\npack\nhands\nscreen");
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, Brass bell #1005, Tin cup #1004, -,", o);
            // Shown while the drag is still held outside the panel, before the release drops the
            // cup.
            Assert.Contains("Release: drop Tin cup", o);
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, Brass bell #1005, -, -,", o);
            Assert.Contains("Backpack.Clank on ItemAudio", o);
            Assert.Contains("Dropped Tin cup", o);
            // Searching only after the first UNPACK press shows that the 0.5 s hold left the bell
            // in place.
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, Brass bell #1005, -, -,", o.Substring(o.IndexOf($"press {Unpack}")));   // 0.5 s is too short
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, -, -, -,", o);
            Assert.Contains("hands: [*-, -, -, -] holding -, weight 0 lb", o);
            Assert.Contains("Unpacked at your feet", LastScreen(o));
        }

        [Fact]
        public void AutoStow_frees_a_hand_for_a_pickup_with_four_full_hands()
        {
            // With four hands full and the fourth selected, grabbing the new bell stows the
            // selected cup #1007 into pack slot 0, and bell #1008 takes its hand slot.
            string o = Play(Hold("cup") + Hold("bell") + Hold("flashlight") + Hold("cup") + "spawn bell\ngrab\nwait 1\nhands\npack");
            Assert.Contains("hands: [Tin cup #1004, Brass bell #1005, Flashlight #1006, *Brass bell #1008]", o);
            Assert.Contains("pack: tier 0, 4 unlocked, slots [Tin cup #1007, -,", o);
        }

        [Fact]
        public void Sounds_off_in_the_config_silences_the_pack()
        {
            using var run = new ExampleRun();
            EditConfig(run, "Sounds = true", "Sounds = false");
            string o = Run(run, Hold("cup") + "key x\nwait 0.6\npack\nsounds");
            Assert.Contains("slots [Tin cup #1004,", o);
            // An empty list after "sounds: " means the stow played nothing.
            Assert.Contains("sounds: \n", o.Replace("\r", ""));
        }

        [Fact]
        public void Previews_build_the_rig_and_copy_each_stowed_model()
        {
            string o = Play(Hold("flashlight") + "key x\nwait 0.6\nkey b\nwait 0.1\npreview\nscreen");
            Assert.Contains("preview: camera into 640x640, clear RGBA(0.157, 0.102, 0.063, 1.000), 32 lamps, enabled True", o);
            Assert.Contains("preview: Volume layer 31 Volume", o);
            Assert.Contains("preview: Slot0 layer 31 Flashlight mesh", o);
            // Cell 0 shows the 0.25×0.25 tile at the top left (UV y 0.75) of the shared 640x640
            // preview texture.
            Assert.Contains("Cell0 (x:581.00, y:604.00, width:104.00, height:104.00) preview (x:0.00, y:0.75, width:0.25, height:0.25)", o);
        }

        [Fact]
        public void Stowed_items_follow_the_player_through_rooms_and_doors()
        {
            // The player leaves the ship and goes through a door. The stowed cup's flags must
            // follow, from ship to factory.
            string o = Play(Hold("cup") + "key x\nwait 0.6\nroom out\ndoor\nwait 0.1\nhands");
            Assert.Contains("carried: Tin cup #1004 pocketed True, visible False, ship False, elevator False, factory True", o);
        }

        [Fact]
        public void Refusals_show_in_the_status_line()
        {
            // Screens in order: a click with an empty hand, a click on cell 4 (row 2), X with
            // nothing held, the crate clicked into cell 0, a drag into locked cell 5, and X on a
            // fifth cup. Slot 1 is selected first because the crate stays in slot 0.
            string o = Play("key b\n" + Click(0) + "screen\n" + Click(4) + "screen\nkey b\nkey x\nkey b\nscreen\nkey b\n" +
                            Hold("crate") + "key b\n" + Click(0) + "screen\nkey b\nslot 1\n" + Hold("cup") + "key x\nwait 0.6\n" +
                            "key b\n" + $"press {At(0)}\nmove {At(0)}\nmove {At(5)}\nrelease\nscreen\nkey b\n" +
                            Hold("cup") + "key x\nwait 0.6\n" + Hold("cup") + "key x\nwait 0.6\n" + Hold("cup") + "key x\nwait 0.6\n" +
                            Hold("cup") + "key x\nkey b\nscreen");
            string[] screens = o.Split("--- screen ---");
            Assert.Contains("Nothing to stow", screens[1]);
            // Cell 4 is the first cell of row 2, which is locked at tier 0.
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
            // Buys with the starting $60, then at $500 buys, denies, buys again with "backpack
            // buy" and confirms with c. Afterwards it checks that help shows the game's own store
            // word.
            string o = Play("type backpack\ntype buy backpack\ncredits 500\ntype buy backpack\ntype deny\ntype backpack buy\ntype c\n" +
                            "type help\nleave\nkey b\nscreen");
            Assert.Contains("* Row 1: 4 pack slots // free  [OWNED]", o);
            Assert.Contains("* Row 2: 8 pack slots // $150  <- next", o);
            Assert.Contains("You have 4 pack slots. Type BUY BACKPACK for the next row.", o);
            Assert.Contains("terminal: You can't afford it: row 2 costs $150, you have $60.", o);
            Assert.Contains("Total cost of item: $150.", o);
            Assert.Contains("terminal: Cancelled order.", o);
            // The $350 balance is $500 less the $150 price of row 2.
            Assert.Contains("terminal: Ordered backpack row 2! Everyone has 8 pack slots now. Your new balance is $350.\n(credits 350)", o.Replace("\r", ""));
            Assert.Contains("terminal: >STORE", o);   // the game's own word
            Assert.Contains("Pack row 2", LastScreen(o));
            Assert.Contains("BACKPACK  0/8", LastScreen(o));
        }

        [Fact]
        public void Prices_follow_the_config_while_hosting()
        {
            // A host can change prices while running. The printed price of 200000 is expected to
            // come out capped at 100000.
            string o = Play("config Row2 99\nconfig Row3 200000\ntype backpack");
            Assert.Contains("* Row 2: 8 pack slots // $99  <- next", o);
            Assert.Contains("* Row 3: 12 pack slots // $100000", o);
        }

        [Fact]
        public void The_tier_is_saved_with_the_ship_and_cleared_by_firing_and_wiping()
        {
            using var run = new ExampleRun();
            // Buying sets tier 1, save stores it and fire clears it. Load brings back 1, wipe
            // clears it again, and in challenge mode a bought tier is neither saved nor loaded.
            string o = Run(run, "credits 500\ntype buy backpack\ntype confirm\nsave\nfire\npack\nload 1\npack\n" +
                                "wipe\nload 1\npack\nchallenge on\ncredits 500\ntype buy backpack\ntype confirm\nsave\nload 1\npack");
            // Carriage returns are removed before the split, so piece 1 is the first pack line and
            // each later piece is the next one.
            string[] packs = o.Replace("\r", "").Split("\npack: tier ");
            Assert.StartsWith("0,", packs[1]);   // fired
            Assert.StartsWith("1,", packs[2]);   // loaded
            Assert.StartsWith("0,", packs[3]);   // wiped
            Assert.StartsWith("0,", packs[4]);   // a challenge file neither saves nor loads it
            // The save file still holds tier 0 at the end, because the challenge purchase was not
            // written.
            Assert.Contains("Backpack_Tier=0", run.File("saves/LCSaveFile1"));
        }

        [Fact]
        public void The_mod_menu_sets_the_tier_fills_the_pack_and_says_why_not()
        {
            // The --modmenu flag puts ModMenu in the plugin list, so the Backpack entries
            // register. Offline at the end shows the reset button disabled outside a game.
            string o = Play("modmenu\nuse Backpack tier = 1\nuse Fill my pack with test scrap\npack\nmodmenu\nuse Fill my pack with test scrap\n" +
                            "use Reset tier\npack\noffline\nmodmenu", "--modmenu");
            Assert.Contains("modmenu: [Backpack] Backpack tier (choice: 0 (4 slots) | 1 (8 slots) | 2 (12 slots) | 3 (16 slots))", o);
            Assert.Contains("modmenu: backpack tier 1 (8 pack slots)", o);
            Assert.Contains("modmenu: filled 8 pack slot(s) with scrap", o);
            Assert.Contains("modmenu: [Backpack] Fill my pack with test scrap (button) disabled: pack is full", o);
            Assert.Contains("modmenu: disabled: pack is full", o);
            Assert.Contains("modmenu: backpack tier reset to 0", o);
            // Going from tier 1 to tier 0 drops the 4 scrap items that sat in row 2, now locked;
            // the 4 in row 1 stay.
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
            // Slot 0 holds the cup both locally and on the host. Locked slot 12 is empty on both
            // sides.
            Assert.Contains(" 0: 1004 | host 1004", screens[1]);
            Assert.Contains("12 (locked): 0 | host 0", screens[1]);
            Assert.Contains("in sync", screens[1]);
            // Fill puts scrap into the three free slots of row 1 locally. The host's last state
            // does not have them yet, so slots 1–3 differ.
            Assert.Contains(" 1: 1005 | host 0", screens[2]);
            Assert.Contains("3 slot(s) differ", screens[2]);
        }

        [Fact]
        public void With_InputUtils_the_keys_come_from_its_actions_not_the_config()
        {
            using var run = new ExampleRun();
            // Both runs share one folder, so the edited key applies to both. The second run adds
            // --inpututils, so B opens the panel and the edited P does not.
            EditConfig(run, "PanelKey = <Keyboard>/b", "PanelKey = <Keyboard>/p");
            Assert.Contains("BACKPACK  0/4", Run(run, "key p\nscreen"));
            string o = Run(run, "key p\nscreen\nkey b\nscreen", "--inpututils");
            Assert.DoesNotContain("BACKPACK", o.Split("--- screen ---")[1]);
            Assert.Contains("BACKPACK  0/4", o.Split("--- screen ---")[2]);
        }

        [Fact]
        public void Buying_is_refused_when_it_cannot_go_through_and_a_smaller_tier_moves_or_drops_items()
        {
            // The tier is changed to 2 between BUY and CONFIRM, so the order is refused. At tier 3
            // there is nothing left to buy. Later, items placed in cells 5 and 6 at tier 1 must
            // move when the tier drops to 0.
            string o = Play("credits 5000\ntype buy backpack\nuse Backpack tier = 2\ntype confirm\nuse Backpack tier = 3\ntype buy backpack\n" +
                            "leave\nuse Backpack tier = 1\n" + Hold("cup") + "key b\n" + Click(5) + "wait 0.6\nkey b\n" +
                            Hold("bell") + "key b\n" + Click(6) + "wait 0.6\nkey b\n" + Hold("cup") + "key x\nwait 0.6\npack\n" +
                            "use Backpack tier = 0\npack\noffline\ntype buy backpack", "--modmenu");
            Assert.Contains("terminal: The crew's backpack changed meanwhile. Type BUY BACKPACK again.", o);
            Assert.Contains("terminal: Every backpack row is already bought.", o);
            Assert.Contains("pack: tier 1, 8 unlocked, slots [Tin cup #1006, -, -, -, -, Tin cup #1004, Brass bell #1005, -,", o);
            // Dropping to tier 0 moves the items in cells 5 and 6 into the free unlocked slots 1
            // and 2, after the cup already in slot 0.
            Assert.Contains("pack: tier 0, 4 unlocked, slots [Tin cup #1006, Tin cup #1004, Brass bell #1005, -, -,", o);
            Assert.Contains("terminal: Not in a game.", o);
        }
    
        [Fact]
        public void The_host_checks_each_pack_request_against_what_it_sees()
        {
            // VerboseLog makes the host log refusals. The cup is stowed into pack slot 0 and the
            // crate #1005 lands in hand slot 0, so the req lines hit an empty pack, bad and locked
            // slots, a wrong expected id, a two-handed item, an empty slot and a dead player.
            string o = Play("config VerboseLog true\nreq unpack\n" + Hold("cup") + "key x\nwait 0.6\n" + Hold("crate") +
                            "req move 0 9\nreq swap 0 4 1005\nreq swap 0 1 999\nreq swap 0 1 1005\nreq drop 1\nreq drop 0 0 77\ndie\nreq unpack");
            foreach (string why in new[] { "unpack from player 0: pack empty", "Move(0,9) from player 0: bad slots",
                "Swap(0,4) from player 0: pack slot locked", "Swap(0,1) from player 0: hand slot 0 holds 1005, asker saw 999",
                "Swap(0,1) from player 0: two-handed", "drop of slot 1 from player 0: slot empty",
                "drop of slot 0 from player 0: slot 0 holds 1004, asker saw 77", "unpack from player 0: player not alive" })
                Assert.Contains("Backpack: refused " + why, o);
        }
    }

    /// <summary>Two or three example processes in one lobby: a host on a free loopback port and players joining it.</summary>
    public class LethalCompanyNetTests
    {
        /// <summary>
        /// All processes share one ExampleRun folder, each with its own data subfolder. Disposing
        /// the lobby kills them all before that folder is deleted.
        /// </summary>
        sealed class Lobby : IDisposable
        {
            readonly ExampleRun _run = new ExampleRun();
            readonly List<ExampleRun.Live> _live = new List<ExampleRun.Live>();
            readonly string _port;
            public readonly ExampleRun.Live Host;

            public Lobby(string hostScript)
            {
                // With port 0 the host prints the port it got. The first WaitFor consumes the
                // prefix, so the second returns just the number up to the newline, which Trim
                // removes.
                Host = Start("host", "--host 0");
                Host.WaitFor("hosting on port ");
                _port = Host.WaitFor("\n").Trim();
                Do(Host, hostScript);
            }

            public ExampleRun.Live Join(string name, string flags = "") => Start(name, $"--join {_port} --address 127.0.0.1 {flags}");

            ExampleRun.Live Start(string name, string args)
            {
                // A --data argument naming the process's own subfolder is added after the one
                // ExampleRun.Start puts in.
                var p = _run.Start("LethalCompany", $"{args} --data \"{Path.Combine(_run.Dir, name)}\"");
                _live.Add(p);
                return p;
            }

            public void Dispose()
            {
                foreach (var p in _live) p.Dispose();
                _run.Dispose();
            }
        }

        // Plays a script and returns what it printed.
        static string Do(ExampleRun.Live p, string script)
        {
            // The trailing "wait 0" echoes as "> wait 0", which marks the end of the script, so
            // the returned text covers everything the script printed.
            p.Send(script + "\nwait 0");
            return p.WaitFor("> wait 0\n");
        }

        static string Hold(string kind) => LethalCompanyTests.Hold(kind);
        static string At(int cell) => LethalCompanyTests.At(cell);

        [Fact]
        public void A_modded_joiner_says_hello_and_a_silent_one_is_kicked_with_the_reason()
        {
            // HelloSeconds is set to 5 so that the silent joiner is kicked within the test's
            // waits.
            using var lobby = new Lobby("config HelloSeconds 5");
            var a = lobby.Join("a");
            a.WaitFor("Backpack: the host has Backpack 0.1.0");
            lobby.Host.WaitFor("Backpack: client 1 said hello (0.1.0)");
            var b = lobby.Join("b", "--no-mod");
            b.WaitFor("disconnected: This lobby uses Backpack 0.1. Install it from Thunderstore.");
            lobby.Host.WaitFor("Backpack: kicking client 2: sent no hello in 5 s");
            // Player2 is the --no-mod joiner, so its kick reaches the modded player as a
            // departure.
            a.WaitFor("Player2 left the ship");   // the modded player stays
        }

        [Fact]
        public void Under_Warn_a_silent_joiner_or_another_version_locks_the_pack_for_everyone()
        {
            using var lobby = new Lobby("config MissingMod Warn\nconfig HelloSeconds 5");
            var a = lobby.Join("a");
            a.WaitFor("Backpack: the host has Backpack 0.1.0");
            Do(a, "config VerboseLog true");
            var b = lobby.Join("b", "--no-mod");
            lobby.Host.WaitFor("[Tip] Backpack locked: A player joined without Backpack 0.1 (sent no hello in 5 s).");
            a.WaitFor("Backpack: full state, tier 0, locked True");
            b.Send("hello 0.1.7");
            // 0.1.7 is accepted against host 0.1.0, while 0.2.0 locks the pack again.
            lobby.Host.WaitFor("Backpack: client 2 said hello (0.1.7)");   // only major.minor counts
            b.Send("hello 0.2.0");
            lobby.Host.WaitFor("[Tip] Backpack locked: A player joined without Backpack 0.1 (has Backpack 0.2.0, the host 0.1.0).");
            string o = Do(a, "type buy backpack\nleave\nkey b\nscreen");
            Assert.Contains("terminal: Backpack is locked for this lobby.", o);
            Assert.Contains("Backpack locked for this lobby", o.Substring(o.IndexOf("--- screen ---")));
            // Reading the host's whole output at the end checks that the lock and the version
            // changes threw nothing along the way.
            Assert.DoesNotContain("Exception", lobby.Host.Output);
        }

        [Fact]
        public void The_clients_pack_goes_through_the_host_and_both_see_the_same()
        {
            using var lobby = new Lobby("config VerboseLog true");
            var a = lobby.Join("a", "--modmenu");
            a.WaitFor("Backpack: the host has Backpack 0.1.0");
            Do(a, "config VerboseLog true\n" + Hold("cup"));
            a.Send("key b");
            // Opening the panel asks the host for the full state, so the "> key b" echo comes
            // before the reply.
            Assert.Contains("> key b", a.WaitFor("Backpack: full state"));   // opening asks
            a.Send(LethalCompanyTests.Click(0));
            a.WaitFor("Backpack: state p1 [1004,");
            a.Send("key b\n" + Hold("bell") + "key x");
            a.WaitFor("Backpack: state p1 [1004,1005,");
            a.Send($"key b\npress {At(1)}\nmove {At(1)}\nmove {At(3)}\nrelease");
            // Dragging cell 1 to cell 3 is confirmed by the host's state broadcast before the test
            // goes on.
            a.WaitFor("Backpack: state p1 [1004,0,0,1005,");
            string o = Do(a, "pack\nhands");
            string both = "pack: tier 0, 4 unlocked, slots [Tin cup #1004, -, -, Brass bell #1005, -,", hidden = "carried: Tin cup #1004 pocketed True, visible False";
            Assert.Contains(both, o);
            Assert.Contains(hidden, o);
            o = Do(lobby.Host, "pack 1\nhands 1");
            Assert.Contains(both, o);
            Assert.Contains(hidden, o);

            // The host hitches; the second drag-out of slot 0 reaches it after the first one emptied the slot.
            lobby.Host.Send("lag 1.5");
            lobby.Host.WaitFor("> lag 1.5");
            string drag = $"press {At(0)}\nmove {LethalCompanyTests.Outside}\nrelease\n";
            a.Send(drag + drag);
            lobby.Host.WaitFor("Backpack: refused drop of slot 0 from player 1: slot empty");
            a.WaitFor("Backpack: state p1 [0,0,0,1005,");
            // The 1.2 s hold is longer than the 1.1 s that unpacks in the single-process test.
            a.Send($"pack\nuse Sync overlay = on\nwait 0.1\nscreen\npress {LethalCompanyTests.Unpack}\nwait 1.2\nrelease");
            o = a.WaitFor("Backpack: state p1 [0,0,0,0,");
            o += Do(a, "pack");
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, -, -, Brass bell #1005, -,", o);
            Assert.Contains("in sync", o);
            Assert.Contains("Backpack: Player1 dropped 1 item(s) (unpack or locked rows) [1005]", o);
            Assert.Contains("pack: tier 0, 4 unlocked, slots [-, -, -, -, -,", Do(lobby.Host, "pack 1"));
        }

        [Fact]
        public void A_client_buys_a_row_at_the_hosts_price_and_a_refusal_gives_its_credits_back()
        {
            // The host's Row2 price of 120 and credits of 600 overrule the client's own 150 and
            // 500.
            using var lobby = new Lobby("config Row2 120\ncredits 600");
            var a = lobby.Join("a");
            a.WaitFor("Backpack: the host has Backpack 0.1.0");
            a.Send("config VerboseLog true\ncredits 500\ntype backpack\ntype buy backpack\ntype confirm");
            string o = a.WaitFor("Backpack: full state, tier 1");   // after the host's credits
            o += Do(a, "terminal");
            Assert.Contains("* Row 2: 8 pack slots // $120  <- next", o);   // the host's price, not this client's 150
            // The client shows 500 − 120 = 380 at once. The next terminal line shows the host's
            // synced 600 − 120 = 480.
            Assert.Contains("Your new balance is $380.\n(credits 380)", o);   // at once
            Assert.Contains("(credits 480)", o.Substring(o.LastIndexOf("> terminal")));   // the host's credits, synced
            lobby.Host.WaitFor("Backpack: client 1 bought row 2 for $120; credits now 480");
            // Row 3 now costs $250 against $10 of credits, so the client's next order is refused
            // by the host and its credits go back to 10.
            Do(lobby.Host, "config Row3 250\ncredits 10");
            a.WaitFor("Backpack: full state, tier 1");   // the host's new price
            a.Send("type buy backpack\ntype confirm");
            o = a.WaitFor("[Tip] Backpack: Backpack row not bought: Not enough credits ($10 of $250).");
            o += Do(a, "terminal");
            Assert.Contains("Total cost of item: $250.", o);
            Assert.Contains("[Tip] Backpack: Backpack row not bought: Not enough credits ($10 of $250).", o);
            Assert.Contains("(credits 10)", o.Substring(o.LastIndexOf("> terminal")));
        }

        [Fact]
        public void Dying_or_leaving_spills_the_pack_everywhere_and_the_host_clears_gone_items()
        {
            using var lobby = new Lobby(Hold("cup") + "key x\nwait 0.6");
            var a = lobby.Join("a");
            a.WaitFor("Backpack: the host has Backpack 0.1.0");
            a.Send("config VerboseLog true\n" + Hold("bell") + "key x");
            a.WaitFor("Backpack: state p1 [1005,");
            a.Send(Hold("cup") + "key x");
            a.WaitFor("Backpack: state p1 [1005,1006,");
            lobby.Host.Send("despawn 1006");
            // Despawning item 1006 on the host clears slot 1 in player 1's pack, and the client's
            // state follows.
            lobby.Host.WaitFor("Backpack: p1 slot 1: item 1006 is gone; clearing");
            a.WaitFor("Backpack: state p1 [1005,0,");
            Assert.Contains("slots [Brass bell #1005, -, -, -,", Do(a, "pack"));
            lobby.Host.Send("die");
            // The host's own death spills its stowed cup #1004, and both sides log and play it.
            string spill = "Backpack: Player0 spilled 1 pack item(s) (drop, fall True) [1004]";
            lobby.Host.WaitFor(spill);
            a.WaitFor(spill);
            Assert.Contains("Backpack.Clank on ItemAudio", Do(a, "sounds"));
            Assert.Contains("Backpack.Clank on ItemAudio", Do(lobby.Host, "sounds"));
            a.Send("offline");
            // A disconnect spills the client's bell under the reason "disconnect".
            lobby.Host.WaitFor("Backpack: Player1 spilled 1 pack item(s) (disconnect, fall True) [1005]");
            Assert.DoesNotContain("Clank", Do(lobby.Host, "sounds"));
        }

        [Fact]
        public void A_joiner_gets_the_pack_after_the_held_items_and_again_at_landing_and_takeoff()
        {
            using var lobby = new Lobby("config VerboseLog true\n" + Hold("bell") + "key x\nwait 0.6\n" + Hold("cup"));
            var a = lobby.Join("a");
            // Only the held cup is synced by the vanilla path. The stowed bell goes in the pack
            // state that follows.
            lobby.Host.WaitFor("Synced 1 held object(s) to client 1");   // the cup; the stowed bell is left out
            lobby.Host.WaitFor("Backpack: sent the pack state to joining client 1 (stowed items kept out of the vanilla held-item sync)");
            a.WaitFor("Backpack: the host has Backpack 0.1.0");
            // "hands 0" prints the host's hands as this client sees them.
            string o = Do(a, "hands 0\n" + Hold("cup") + Hold("bell"));
            Assert.Contains("hands: [*Tin cup #1005, -, -, -] holding Tin cup #1005", o);
            Assert.Contains("carried: Brass bell #1004 pocketed True, visible False", o);
            a.Send("offline");
            lobby.Host.WaitFor("Player1 left the ship");
            var b = lobby.Join("b");
            // The new joiner takes player slot 1, whose selected hand slot had been left at 1 and
            // is reset to 0.
            lobby.Host.WaitFor("Backpack: player 1 joined; hand slot 1 -> 0");   // a had left it on slot 1
            b.WaitFor("Backpack: the host has Backpack 0.1.0");
            Do(b, "config VerboseLog true");
            lobby.Host.Send("land");
            // Landing and takeoff each make the host resend the full pack state, which the joiner
            // then receives.
            lobby.Host.WaitFor("Backpack: resync at landing");
            b.WaitFor("Backpack: full state");
            lobby.Host.Send("takeoff");
            lobby.Host.WaitFor("Backpack: resync at takeoff");
            b.WaitFor("Backpack: full state");
        }
    }
}
