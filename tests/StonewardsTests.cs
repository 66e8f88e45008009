/*
 * Drives the backpack plugin end to end by feeding text scripts to an example host through
 * ExampleRun and searching the output it captures. Scripts are assembled from the shared constants
 * and helpers below, which turn backpack slots and inventory entries into screen positions; Slots
 * writes the slot-count file before a run starts. Each "screen" command dumps the visible UI, so
 * tests split the output on "== screen" and index the dumps in script order, with index 0 holding
 * everything before the first dump. Log lines, API listings and the save file are checked as the
 * run left them.
 */
using System.IO;
using Xunit;

namespace Backpack.Tests
{
    /// <summary>The SW plugin, played through examples/Stonewards as the host.</summary>
    public class StonewardsTests
    {
        /// <summary>
        /// The whole run's output comes back as one string, which every assertion in a test
        /// searches.
        /// </summary>
        static string Run(ExampleRun run, string script) => run.Run("Stonewards", "--host 0", script);

        // The window's layout (1920x1080, one backpack row): backpack slot i and inventory entry e (2..13) centres.
        internal const string Enter = "level enter\nwait 1\n";
        /// <summary>
        /// Opening the wheel, pointing down-left and closing it picks the backpack slice; the last
        /// wait gives the window time to appear.
        /// </summary>
        internal const string OpenWindow = "wheel open\nwheel point downleft\nwait 0.1\nwheel close\nwait 0.5\n";
        /// <summary>
        /// Every click and drag ends with a 0.3 s wait, so the next command sees the result.
        /// </summary>
        internal static string Click(int x, int y) => $"mouse {x} {y}\npress left\nrelease left\nwait 0.3\n";
        internal static string Drag((int x, int y) from, (int x, int y) to, string button = "left")
            => $"mouse {from.x} {from.y}\npress {button}\nmouse {to.x} {to.y}\nrelease {button}\nwait 0.3\n";
        /// <summary>
        /// Cells are 80 wide with an 8 gap, so a row is slots * 88 - 8 wide, centred in a 572-wide
        /// band starting at x 674. With 3 slots the row is 256 wide, which puts slot 0 at 674 + 158
        /// + 40 = 872 and slot 1 at 960; integer division drops any half pixel.
        /// </summary>
        internal static (int, int) Bp(int slots, int i) => (674 + (572 - (slots * 88 - 8)) / 2 + 40 + 88 * i, 453);
        /// <summary>
        /// Entries run six to a row from entry 2: entry 8 starts the second row at (740, 693), and
        /// entry 13 ends it at (1180, 693).
        /// </summary>
        internal static (int, int) Inv(int entry) => (740 + 88 * ((entry - 2) % 6), 605 + 88 * ((entry - 2) / 6));
        /// <summary>
        /// Holding F for 0.7 s stows the selected entry; the hold-F test shows that 0.3 s is too
        /// short.
        /// </summary>
        internal static string Stow(int entry) => $"inv select {entry}\nhold f 0.7\n";

        /// <summary>
        /// The directory is created first because WriteAllText does not create it; the shop tests
        /// read this same file back after a purchase.
        /// </summary>
        static void Slots(ExampleRun run, string body)
        {
            Directory.CreateDirectory(Path.Combine(run.Dir, "TordaNia"));
            System.IO.File.WriteAllText(Path.Combine(run.Dir, "TordaNia", "mochila.txt"), body);
        }

        [Fact]
        public void Start_RegistersSerializers_AppliesPatches_AndTicks()
        {
            using var run = new ExampleRun();
            Slots(run, "espacos=5\n");
            // The slot count in the load message is the 5 read from the file written just above.
            var o = Run(run, "plugin\nlevel enter\nwait 1\nquit\n");
            Assert.Contains("Backpack v1.1.0 carregado. 5 espaços na mochila.", o);
            foreach (var msg in new[] { "Hello", "HelloAck", "State", "Action", "Notice" })
                Assert.Contains($"serializer Backpack{msg}Msg: registered", o);
            foreach (var patch in new[] { "NetworkClientRegisterPatch", "NetworkServerRegisterPatch", "EmoteWheelPatch", "ShopPatch",
                         "LocalBackpackCollectedPatch", "BackpackBaseMenuHandleInputPatch" })
                Assert.Contains("by " + patch, o);
            // The server saw the level, the client said hello over the handlers the patches registered, the host answered.
            Assert.Contains("Backpack: partida nova; mochilas vazias.", o);
            Assert.Contains("Backpack: o host confirmou o protocolo 3.", o);
            Assert.Contains("Backpack: Host entrou com 5 espaços.", o);
        }
    
        [Fact]
        public void EmoteWheel_OffersTheBackpackInAMatch_AndOpensTheWindow()
        {
            using var run = new ExampleRun();
            var o = Run(run, "wheel open\nscreen\nwheel close\n" + Enter + "wheel open\nwheel point up\nwait 0.1\nwheel close\n"
                + "wheel open\nwheel point downleft\nwait 0.1\nscreen\nwheel close\nwait 0.5\nmouse 1220 289\nwait 0.6\nscreen\n"
                + "mouse 740 605\npress left\nmouse 900 500\nkey esc\nrelease left\nwait 0.2\nscreen\nkey tab\nwait 0.1\nscreen\n"
                + OpenWindow + "level leave\nwait 0.1\nscreen\nquit\n");
            // screens[1] is outside the match, [2] the wheel inside it, [3] the open window, [4]
            // after Esc during a drag, [5] after Tab, and [6] after leaving the match.
            var screens = o.Split("== screen");
            // Outside a match the wheel is the game's own; in one its first empty slice is the backpack.
            Assert.Contains("wheel (-1, -1): - icon - opacity 0.35", screens[1]);
            Assert.Contains("Emote: WAVE", o);
            Assert.Contains("wheel (-1, -1): - icon Backpack_WheelIcon opacity 0.85 selected", screens[2]);
            Assert.Contains("wheel label: Backpack", screens[2]);
            // Choosing the backpack slice plays no emote: WAVE is the only one.
            Assert.Equal(2, o.Split("Emote: ").Length);
            Assert.Contains("input GeneralMenu", screens[3]);
            foreach (var text in new[] { ") Backpack", ") 0 / 2", ") Sort", ") Select", ") Inventory", ") Right click: drag 1  ·  Ctrl + click: mark",
                         "Backpack_Icon_Close", "Icon_POTION_HEALTH (alpha 0.25)" })
                Assert.Contains(text, screens[3]);
            Assert.Contains(") Close (Esc)", screens[3]);
            // Esc first drops the drag, then Tab backs out of the window; leaving the match closes it too.
            Assert.Contains("input GeneralMenu", screens[4]);
            Assert.Contains(") 0 / 2", screens[4]);
            Assert.Contains("input Game,", screens[5]);
            Assert.DoesNotContain(") Backpack", screens[5]);
            Assert.Contains("input Game, scene Lobby", screens[6]);
            Assert.DoesNotContain(") Backpack", screens[6]);
        }

        [Fact]
        public void Drag_StoresTakesMoves_AndShowsRefusals()
        {
            using var run = new ExampleRun();
            Slots(run, "espacos=3\n");
            // Left drags move a whole stack and right drags one item: 15 copper go to slot 0 and 1
            // iron to slot 1. One more iron onto the copper is refused, and so is moving the
            // copper into the potion-only entry 13.
            var o = Run(run, Enter + OpenWindow
                + Drag(Inv(2), Bp(3, 0)) + Drag(Inv(3), Bp(3, 1), "right") + "api list\n"
                + Drag(Inv(3), Bp(3, 0), "right") + "screen\nwait 3\n"
                + Drag(Bp(3, 0), Inv(13)) + "screen\nwait 3\n"
                + Drag(Bp(3, 1), Bp(3, 2)) + Drag(Bp(3, 0), Inv(8)) + "api list\ninv\nquit\n");
            Assert.Contains("TryGetItems: True [0:15x ORE_COPPER, 1:1x ORE_IRON]", o);
            var screens = o.Split("== screen");
            Assert.Contains(") Slot taken.", screens[1]);
            Assert.Contains(") That item doesn't go in that slot.", screens[2]);
            // After slot 1 moves to slot 2 and slot 0 goes back to entry 8, entry 3 holds 20 - 1 =
            // 19 iron.
            Assert.Contains("TryGetItems: True [2:1x ORE_IRON]", o);
            Assert.Contains("inv 3: 19x ORE_IRON", o);
            Assert.Contains("inv 8: 15x ORE_COPPER", o);
            Assert.DoesNotContain("(unsaved)", o);
        }

        [Fact]
        public void Sort_PutsStackablesAndRarerFirst()
        {
            using var run = new ExampleRun();
            Slots(run, "espacos=4\n");
            // Stowing entries 5, 2, 3 and 6 fills the four slots in that order, as the first
            // listing shows.
            var o = Run(run, Enter + Stow(5) + Stow(2) + Stow(3) + Stow(6) + "api list\n" + OpenWindow + Click(769, 361) + "api list\nquit\n");
            Assert.Contains("TryGetItems: True [0:1x SWORD_STEEL, 1:15x ORE_COPPER, 2:20x ORE_IRON, 3:3x GEM_RUBY]", o);
            // After sorting, the single sword goes last; among the stacks, ruby comes first, then
            // iron, then copper.
            Assert.Contains("TryGetItems: True [0:3x GEM_RUBY, 1:20x ORE_IRON, 2:15x ORE_COPPER, 3:1x SWORD_STEEL]", o);
        }

        [Fact]
        public void Discard_CornerButton_CtrlClick_SelectAll_AndConfirm()
        {
            using var run = new ExampleRun();
            Slots(run, "espacos=3\n");
            var (x0, y0) = Bp(3, 0);
            // Slots 0, 1 and 2 receive 15 copper, 20 iron and 3 ruby, 38 items in all; hovering
            // slot 0 shows its corner button, 25 px right of and above the slot's centre.
            var o = Run(run, Enter + Stow(2) + Stow(3) + Stow(6) + OpenWindow
                + $"mouse {x0} {y0}\nwait 0.1\n" + Click(x0 + 25, y0 - 25) + "screen\n" + Click(847, 637)
                + $"mouse {x0} {y0}\npress left ctrl\nrelease left\nwait 0.3\nscreen\n"
                + Click(762, 361) + Click(1129, 788) + "screen\n" + Click(1073, 663) + "api list\n"
                // The same slot and count holding another item: the confirm names the new one.
                + Drag(Inv(5), (x0, y0)) + $"mouse {x0} {y0}\nwait 0.1\n" + Click(x0 + 25, y0 - 25) + Click(1073, 637)
                + "inv add CROWN_GOLD 1\n" + Drag(Inv(2), (x0, y0)) + $"mouse {x0} {y0}\nwait 0.1\n" + Click(x0 + 25, y0 - 25) + "screen\nquit\n");
            var screens = o.Split("== screen");
            Assert.Contains(") Discard?", screens[1]);
            Assert.Contains(") 15x Copper ore", screens[1]);
            Assert.Contains(") 1 stack marked  ·  15 items", screens[2]);
            Assert.Contains(") Discard (1)", screens[2]);
            // With every stack marked, the summary adds 15 + 20 + 3 = 38 items.
            Assert.Contains(") 3 stacks  ·  38 items", screens[3]);
            Assert.Contains(") 3x Ruby", screens[3]);
            Assert.Contains("Backpack: Host jogou fora 3 pilhas (38 itens) da mochila.", o);
            Assert.Contains("TryGetItems: True []", o);
            // The second discard, of the sword dragged in from entry 5, is logged by item and
            // count rather than as stacks.
            Assert.Contains("Backpack: Host jogou fora 1x SWORD_STEEL da mochila.", o);
            // The last confirm is opened on the same slot holding the crown, and it names the
            // crown.
            Assert.Contains(") 1x Golden crown", screens[4]);
        }

        [Fact]
        public void HoldF_StoresTheSelectedStack_WithNoticeAndSound()
        {
            using var run = new ExampleRun();
            // A 0.3 s hold stores nothing. With the default two slots, entry 4's 5 iron starts
            // slot 0, entry 3 tops it up to 20, and the sword takes slot 1; after that, entry 6
            // finds no room.
            var o = Run(run, Enter + "inv select 4\nhold f 0.3\napi list\n" + Stow(4) + Stow(3) + Stow(5)
                + "api list\n" + Stow(6) + Stow(6) + "wait 3\n" + Stow(6) + "quit\n");
            Assert.Contains("TryGetItems: True []", o);
            Assert.Contains("[notice] 5x Iron ore", o);
            Assert.Contains("[sound] ui_button_selection", o);
            Assert.Contains("TryGetItems: True [0:20x ORE_IRON, 1:1x SWORD_STEEL]", o);
            // A full backpack says so; the same notice within 3 s is dropped.
            Assert.Equal(3, o.Split("[notice] Backpack is full.").Length);
        }

        [Fact]
        public void InputGuard_AGameMenuOverTheWindow_ReturnsToGameplay()
        {
            using var run = new ExampleRun();
            var o = Run(run, Enter + OpenWindow + "menu open pause\nwait 0.2\nscreen\nmenu close pause\nwait 0.5\nscreen\nquit\n");
            var screens = o.Split("== screen");
            // The pause menu takes the input and the backpack window is gone; closing the menu
            // returns to gameplay rather than to the window.
            Assert.Contains("input Pause,", screens[1]);
            Assert.DoesNotContain(") Backpack", screens[1]);
            Assert.Contains("input Game,", screens[2]);
        }

        [Fact]
        public void Language_FollowsTheGamesLocale_InTheOpenWindow()
        {
            using var run = new ExampleRun();
            var (x, y) = Bp(2, 0);
            var o = Run(run, Enter + Stow(3) + OpenWindow + $"mouse {x} {y}\nwait 0.3\nscreen\nlang pt\nwait 0.1\nscreen\nquit\n");
            var screens = o.Split("== screen");
            // Hovering slot 0 shows the stack's name, count and rarity; after "lang pt" the same
            // open window redraws in Portuguese without being reopened.
            Assert.Contains(") Iron ore  x20", screens[1]);
            Assert.Contains(") Uncommon", screens[1]);
            foreach (var text in new[] { ") Mochila", ") Organizar", ") Selecionar", ") Inventário", ") Minério de ferro  x20", ") Incomum" })
                Assert.Contains(text, screens[2]);
        }
    
        [Fact]
        public void Shop_ListsTheCardOnce_AndBuysSlots()
        {
            using var run = new ExampleRun();
            // The shop is opened, closed and opened again before two purchases are made with 1000
            // gold.
            var o = Run(run, "shop\nshop close\nshop\ngold 1000\nshop buy 2\nshop buy 2\nquit\n");
            // Opened twice, the shop still holds one backpack card, after the game's two.
            Assert.Contains("card 2: Backpack | level 0/10 | 200 gold | Hold B in a run to open. / Slots: 2 → 3\n", o);
            Assert.DoesNotContain("card 3:", o);
            // Prices climb from 200 to 350 and then 500, so 1000 - 200 - 350 = 450 gold remain;
            // the level counts slots beyond the base two, so 4 slots is level 2.
            Assert.Contains("Backpack: comprado o 3º espaço da mochila por 200 gold.", o);
            Assert.Contains("Backpack: comprado o 4º espaço da mochila por 350 gold.", o);
            Assert.Contains("card 2: Backpack | level 2/10 | 500 gold | Hold B in a run to open. / Slots: 4 → 5", o);
            Assert.Contains("gold: 450", o);
            Assert.Contains("Game saved (Normal).", o);
            // The purchase is saved to the slot file in the same "espacos=" format that Slots
            // writes.
            Assert.Equal("espacos=4\n", run.File("TordaNia/mochila.txt"));
        }

        [Fact]
        public void Shop_Refuses_WithoutGold_AtTwelve_AndWhenTheFileCantBeWritten()
        {
            using (var run = new ExampleRun())
            {
                // With no gold the purchase does nothing, and the slot file is never created.
                var o = Run(run, "shop buy 2\nquit\n");
                Assert.DoesNotContain("comprado", o);
                Assert.False(System.IO.File.Exists(Path.Combine(run.Dir, "TordaNia", "mochila.txt")));
            }
            using (var run = new ExampleRun())
            {
                // 12 slots is level 10/10 and shows as max; the gold printed just before the card
                // listing stays at 5000.
                Slots(run, "espacos=12\n");
                var o = Run(run, "gold 5000\nshop buy 2\nquit\n");
                Assert.Contains("card 2: Backpack | level 10/10 | max | Hold B in a run to open. / Slots: 12\n", o);
                Assert.Contains("gold: 5000\ncard", o);
            }
            using (var run = new ExampleRun())
            {
                // A file is given the directory's name, so the slot file can't be written; the
                // purchase is refused, the 300 gold is kept, and the game is not saved.
                System.IO.File.WriteAllText(Path.Combine(run.Dir, "TordaNia"), "");
                var o = Run(run, "gold 300\nshop buy 2\nquit\n");
                Assert.Contains("Backpack: não deu para gravar", o);
                Assert.Contains("gold: 300\ncard", o);
                Assert.DoesNotContain("Game saved", o);
            }
        }

        [Fact]
        public void BoughtSlots_ReachTheBackpack_InTheNextMatch()
        {
            using var run = new ExampleRun();
            // Slots bought between matches take effect at the next entry: 2 before the purchase, 3
            // after.
            var o = Run(run, Enter + "level leave\ngold 200\nshop buy 2\nshop close\n" + Enter + OpenWindow + "screen\nquit\n");
            Assert.Contains("Backpack: Host entrou com 2 espaços.", o);
            Assert.Contains("Backpack: Host entrou com 3 espaços.", o);
            Assert.Contains(") 0 / 3", o.Split("== screen")[1]);
        }

        [Fact]
        public void Api_ListsRemovesExactly_AndWatchesTheLocalBackpack()
        {
            using var run = new ExampleRun();
            // Removing 25 from a stack of 20, or naming the wrong item id, fails and changes
            // nothing; only a count the slot actually holds, 5, succeeds and leaves 15.
            var o = Run(run, "api list\napi local\napi watch\n" + Enter + Stow(3)
                + "api remove 0 ORE_IRON 25\napi remove 0 GEM_RUBY 5\napi list\napi remove 0 ORE_IRON 5\nwait 0.2\napi list\napi local\n"
                + "level leave\nwait 0.2\napi local\nquit\n");
            // Before a match there is nothing to answer.
            Assert.StartsWith("TryGetItems: False []\n> api local\nTryGetLocalItems: False []", o.Substring(o.IndexOf("TryGetItems")));
            Assert.Contains("LocalChanged: True [0:20x ORE_IRON]", o);
            Assert.Contains("TryRemove: False\n> api remove 0 GEM_RUBY 5\nTryRemove: False\n> api list\nTryGetItems: True [0:20x ORE_IRON]", o);
            Assert.Contains("TryRemove: True", o);
            Assert.Contains("LocalChanged: True [0:15x ORE_IRON]", o);
            Assert.Contains("TryGetItems: True [0:15x ORE_IRON]", o);
            Assert.Contains("TryGetLocalItems: True [0:15x ORE_IRON]", o);
            // Leaving the match clears the local view, and the listeners hear it.
            Assert.Contains("LocalChanged: False []", o);
            // Carriage returns are stripped first, so the ending matches whatever line endings the
            // output uses.
            Assert.EndsWith("TryGetLocalItems: False []\n> quit\n", o.Replace("\r", ""));
        }

        [Fact]
        public void SaveFile_LaterLineWins_OthersIgnored_Clamped()
        {
            using var run = new ExampleRun();
            // The last "espacos" line, trimmed of spaces, gives 40, which is clamped to 12, the
            // same maximum the shop stops at.
            Slots(run, "espacos=4\nnome=x\nespacos=abc\n  espacos = 40 \n");
            Assert.Contains("Backpack v1.1.0 carregado. 12 espaços na mochila.", Run(run, "quit\n"));
        }
    }
}
