using System;
using System.Collections.Generic;

using UnityEngine;

using Backpack.Client;
using Backpack.Game;
using Backpack.Net;
using Ixvano;

namespace Backpack.UI;

// The backpack screen, drawn with IMGUI over the game: the backpack grid on top and the player's own
// inventory under it. Slots drag between the two grids and within the backpack; right-drag takes one
// of a stack. Select mode marks backpack stacks to discard, and the discard confirms, because it
// throws away for real.
internal class BackpackWindow : MonoBehaviour
{
    public static BackpackWindow Instance;

    private const int Columns = 6;
    private const float SlotSize = 80f;
    private const float Gap = 8f;
    private const float PanelWidth = 620f;
    private const float DiscardMarkSize = 24f;
    private const float ConfirmWidth = 460f;
    private const int ConfirmListLines = 4;
    private const float DragThreshold = 6f;   // pixels of mouse travel before a press becomes a drag
    private const int MaxInventoryTiles = 48;
    private bool _open;
    private float _openedAt;

    /// <summary>
    /// Ceiling division with a floor of one row. 13 tiles give (13 + 5) / 6 = 3 rows, and 0 tiles
    /// still give 1.
    /// </summary>
    private static int Rows(int tiles) { return Mathf.Max(1, (tiles + Columns - 1) / Columns); }
    /// <summary>
    /// Rows of slot plus gap, minus the trailing gap. 12 tiles give 2 * 88 - 8 = 168.
    /// </summary>
    private static float GridHeight(int tiles) { return Rows(tiles) * (SlotSize + Gap) - Gap; }

    private void Awake() { Instance = this; }

    public void OpenFromWheel()
    {
        if (_open || !BackpackClient.InMatch)
            return;

        // The window opens with a local backpack, or with networking on, a host that has the mod,
        // and a compatible server.
        if (!LocalBackpack.Active && !(BackpackNet.NetworkingEnabled && BackpackClient.HostHasMod && BackpackNet.ServerCompatible))
        {
            // On the host with networking turned off, the backpack is off. In every other case it
            // is treated as still arriving.
            Notices.Show(Mirror.NetworkServer.active && !BackpackNet.NetworkingEnabled
                ? Lang.T("A mochila está desligada (veja o log).", "The backpack is off (check the log).")
                : Lang.T("A mochila ainda está chegando.", "The backpack is still on its way."));
            return;
        }

        Open();
    }

    private void Open()
    {
        if (_open || InputManager.Instance == null)
            return;

        _open = true;
        _openedAt = Time.unscaledTime;
        _status = null;
        ResetSelection();
        ResetDrag();
        // Update closes the window as soon as the game leaves this state.
        InputManager.Instance.SetState(InputManager.InputState.GeneralMenu, true);
    }

    public void Close(bool restoreInput = true)
    {
        if (!_open)
            return;

        _open = false;
        ResetSelection();
        ResetDrag();
        // The drag grabbed the cursor. Let go, or it's left hovering the last thing under it.
        if (GUIUtility.hotControl != 0)
            GUIUtility.hotControl = 0;
        // Passing false leaves the input state for the caller to set.
        if (restoreInput)
            InputGuard.RestoreGameplay();
    }

    public bool IsOpen => _open;

    // A short message under the grids, shown for three seconds.
    public void ShowStatus(string text)
    {
        _status = text;
        _statusUntil = Time.unscaledTime + 3f;
    }

    private string _status;
    private float _statusUntil;
    private Side _hoverSide;
    private int _hoverSlot = -1;

    // Discarding. Marked slots remember the item they were marked for, so a rebuild that moves or
    // empties a slot drops the mark instead of handing you a different item behind your click.
    private readonly Dictionary<int, string> _selected = new Dictionary<int, string>();
    private readonly Dictionary<int, string> _confirm = new Dictionary<int, string>();
    /// <summary>
    /// Reused scratch list for Prune, so a prune allocates nothing.
    /// </summary>
    private readonly List<int> _dropped = new List<int>();
    private int _knownRevision = -1;
    private bool _selectMode;
    private bool _confirmOpen;

    // Drag and drop. The source is recorded on the press and only becomes a drag once the mouse has
    // actually moved, so a stray click doesn't throw a slot around. 1 is the right button, 0 the left:
    // left takes the whole stack, right takes one.
    private Side _dragSide;
    private int _dragSlot = -1;
    private string _dragId;
    private int _dragCount;
    private int _dragAmount;
    private int _dragButton;
    private Vector2 _dragStart;
    private bool _dragging;

    // Everything the drop hit-testing needs, in fixed arrays so nothing is allocated per frame.
    private readonly Rect[] _backpackRects = new Rect[Plugin.MaxSlots];
    private int _backpackRectCount;
    private readonly Rect[] _inventoryRects = new Rect[MaxInventoryTiles];
    private int _inventoryRectCount;

    // The inventory index each inventory rect stands for.
    private readonly int[] _inventorySlots = new int[MaxInventoryTiles];

    /// <summary>
    /// These lists are reused between sends and copied to arrays only when a message goes out.
    /// </summary>
    private readonly List<int> _sendSlots = new List<int>();
    private readonly List<string> _sendIds = new List<string>();
    private readonly List<int> _sendCounts = new List<int>();

    // Strings the page asks for on every single frame, rebuilt only when their values change.
    private CachedText _usedText;
    private CachedText _hoverText;
    private string _hoverId;
    private CachedText _selectedText;
    private CachedText _discardText;
    private CachedText _confirmTitle;
    private string _confirmTitleId;
    private CachedText _confirmMore;

    private void ResetSelection()
    {
        _selectMode = false;
        _selected.Clear();
        _confirm.Clear();
        _confirmOpen = false;
    }

    private void Update()
    {
        if (!_open)
            return;

        // Leaving the menu state or the match closes the window from outside.
        if (InputManager.Instance == null || InputManager.Instance.CurrentInputState != InputManager.InputState.GeneralMenu || !BackpackClient.InMatch)
        {
            Close();
            return;
        }

        // A drag ends wherever the button comes up, even off the window. Letting go with nothing under
        // the cursor just drops it back.
        if (_dragSlot >= 0 && !Input.GetMouseButton(_dragButton) && !Input.GetMouseButtonUp(_dragButton))
            ResetDrag();

        // Keys are ignored for a moment after opening.
        if (Time.unscaledTime - _openedAt <= 0.3f)
            return;

        // Esc and Tab back out one step at a time: the drag, the confirm, select mode, then the window.
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))
        {
            if (_dragSlot >= 0)
                ResetDrag();
            else if (_confirmOpen)
                CloseConfirm();
            else if (_selectMode)
                LeaveSelectMode();
            else
                Close();
        }
    }

    private void OnGUI()
    {
        if (!_open)
            return;

        // A lower depth draws on top of other OnGUI callers.
        GUI.depth = -1000;

        // Until the server state arrives, the slot count comes from the local save.
        var slots = BackpackClient.HasState ? BackpackClient.State.Slots : BackpackSave.Slots;

        // The player's inventory, without its first two entries.
        var inv = LocalInventory();
        // Two entries are skipped, and the rest is capped at MaxInventoryTiles to fit the fixed
        // rect arrays. This pairs with tile = Plugin.FirstInventorySlot + i below.
        var invCount = inv != null ? Mathf.Clamp(inv.InventoryEntries.Count - Plugin.FirstInventorySlot, 0, MaxInventoryTiles) : 0;
        var panelHeight = PanelHeight(slots, invCount);

        // A quick ease on the way in.
        var t = Mathf.Clamp01((Time.unscaledTime - _openedAt) / 0.16f);
        // Cubic ease-out over 0.16 seconds. Halfway (t = 0.5) it is already at 0.875.
        var eased = 1f - (1f - t) * (1f - t) * (1f - t);

        // One scaled space for the window: every position and size in here is in design pixels, and
        // the matrix carries them to whatever the screen is.
        var scale = Ui.WindowScale(PanelWidth, panelHeight, 16f);
        var appScale = scale * Mathf.Lerp(0.96f, 1f, eased);

        var matrix = GUI.matrix;
        var color = GUI.color;
        GUI.matrix = Matrix4x4.Scale(new Vector3(appScale, appScale, 1f));
        GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.2f, 1f, eased)); // whole-window opacity fade
        try
        {
            // These are screen size in design pixels, because the matrix scales everything drawn.
            var width = Screen.width / appScale;
            var height = Screen.height / appScale;

            Ui.BeginWindow();
            EnsureStyles();

            var panel = new Rect((width - PanelWidth) / 2f, (height - panelHeight) / 2f, PanelWidth, panelHeight);
            DrawWindow(panel, slots, inv, invCount);

            Ui.EndWindow(width, height);
        }
        catch (Exception ex)
        {
            // One failing frame is logged once under this key. The finally block still restores
            // the matrix and colour, so the game's own GUI isn't drawn scaled or faded.
            Ui.LogOnce("janela", ex);
        }
        finally
        {
            GUI.matrix = matrix;
            GUI.color = color;
        }
    }

    private static float BackpackCardTop => 156f;
    private static float PanelHeight(int slots, int invCount)
    {
        // This must add up the same gaps DrawWindow lays out: grid card padding 28, gap 10,
        // inventory label 34, inventory card padding 28, gap 12, footer 56, bottom margin 22. For
        // example, 12 backpack slots and an empty inventory give 156 + 168 + 28 + 10 + 34 + 80 +
        // 28 + 12 + 56 + 22 = 594.
        return BackpackCardTop + GridHeight(slots) + 28f + 10f + 34f + GridHeight(invCount) + 28f + 12f + 56f + 22f;
    }

    private void DrawWindow(Rect panel, int slots, InventorySystem inv, int invCount)
    {
        var hasState = BackpackClient.HasState;
        var ids = hasState ? BackpackClient.State.ItemIds : null;
        var counts = hasState ? BackpackClient.State.Counts : null;
        // The backpack hit-test array holds 12 rects, so the count is clamped to that before
        // anything indexes it.
        slots = Mathf.Clamp(slots, 0, Plugin.MaxSlots);

        // Anything that arrived since last time may have moved or emptied a slot, so marks and a drag
        // that no longer match what's there are dropped.
        if (_knownRevision != BackpackClient.Revision)
        {
            _knownRevision = BackpackClient.Revision;
            Prune(_selected, ids);
            Prune(_confirm, ids);
            if (_confirmOpen && _confirm.Count == 0)
                CloseConfirm();
            // Only backpack drags are checked. An inventory drag's source isn't part of the
            // backpack state.
            if (_dragSide == Side.Backpack && _dragSlot >= 0 && BackpackId(ids, _dragSlot) != _dragId)
                ResetDrag();
        }

        // While the confirm is up, clicks and scrolling outside it never reach the tiles behind it.
        if (_confirmOpen)
        {
            var confirm = ConfirmRect(panel, _confirm.Count);
            var blocked = Event.current;
            // This runs before any tile is drawn. Once used, the event reaches the tiles as Used,
            // so nothing behind the confirm reacts.
            if (blocked.type == EventType.MouseDown || blocked.type == EventType.ScrollWheel)
            {
                if (!confirm.Contains(blocked.mousePosition))
                    blocked.Use();
            }
        }

        // Cleared every event. DrawSlot sets it again for whichever slot is under the cursor.
        _hoverSide = Side.None;
        _hoverSlot = -1;

        Ui.Window(panel);

        // Header.
        var header = new Rect(panel.x + 12f, panel.y + 12f, panel.width - 24f, 68f);
        Ui.Header(header);
        Ui.Sprite(new Rect(header.x + 14f, header.y + 10f, 44f, 44f), PixelArt.Backpack);
        Ui.Label(new Rect(header.x + 68f, header.y + 2f, 300f, 60f), Lang.T("Mochila", "Backpack"), Ui.TitleStyle, Ui.Title);

        var close = new Rect(header.xMax - 64f, header.y + 10f, 52f, header.height - 20f);
        if (Ui.Button(close, null, ButtonKind.Red, true, icon: PixelArt.Icon(UiIcon.Close), tooltip: Lang.T("Fechar (Esc)", "Close (Esc)")))
        {
            Close();
            // The window is closed mid-draw, so the rest of this event is skipped.
            return;
        }

        // Used / total slots.
        var used = CountUsed(ids, counts, slots);
        var usedKey = CachedText.Key(used, slots);
        var usedText = _usedText.Needs(usedKey) ? _usedText.Set(usedKey, used + " / " + slots) : _usedText.Text;

        var usedPill = new Rect(close.x - 12f - 130f, header.y + 10f, 130f, header.height - 20f);
        Ui.Inset(usedPill);
        Ui.Icon(new Rect(usedPill.x + 10f, usedPill.y + 10f, 28f, 28f), PixelArt.Icon(UiIcon.Slots));
        Ui.Label(new Rect(usedPill.x + 44f, usedPill.y - 1f, usedPill.width - 54f, usedPill.height), usedText, Ui.H3, used >= slots ? Ui.Bad : Ui.Text, TextAnchor.MiddleCenter);

        // Tools.
        var toolbar = new Rect(panel.x + DiscardMarkSize, panel.y + 92f, panel.width - 48f, 52f);
        DrawToolbar(toolbar, ids, counts, slots);

        // The backpack grid.
        var gridX = panel.x + DiscardMarkSize;
        var gridW = panel.width - 48f;
        var gridCard = new Rect(gridX, panel.y + BackpackCardTop, gridW, GridHeight(slots) + 28f);
        Ui.Card(gridCard);

        // Stored for the drop test.
        _backpackRectCount = slots;
        // Fewer than six slots are centered as a narrower grid. For 4 slots the width is 344, so
        // in a 572-wide card the grid starts 114 in.
        var gridLeft = GridLeft(gridCard, Mathf.Min(slots, Columns));

        for (var i = 0; i < slots; i++)
        {
            var slot = new Rect(gridLeft + (i % Columns) * (SlotSize + Gap), gridCard.y + 14f + (i / Columns) * (SlotSize + Gap), SlotSize, SlotSize);
            _backpackRects[i] = slot;

            DrawSlot(Side.Backpack, i, slot, BackpackId(ids, i), BackpackCount(counts, ids, i), null);
        }

        // The player's own inventory, from its third entry on.
        var y = gridCard.yMax + 10f;
        Ui.Label(new Rect(gridX + 6f, y, 300f, 30f), Lang.T("Inventário", "Inventory"), Ui.Body, Ui.Muted);
        var inventoryCard = new Rect(gridX, y + 34f, gridW, GridHeight(invCount) + 28f);
        Ui.Card(inventoryCard);
        _inventoryRectCount = invCount;
        // At least one column is assumed, so an empty inventory doesn't produce a negative width.
        var inventoryLeft = GridLeft(inventoryCard, Mathf.Min(Mathf.Max(invCount, 1), Columns));

        for (var i = 0; i < invCount; i++)
        {
            // The inventory index is passed to DrawSlot as the slot's home, and _inventorySlots
            // maps each rect back to it.
            var tile = Plugin.FirstInventorySlot + i;
            // inv is never null here: invCount is 0 whenever inv is null.
            var entry = inv.InventoryEntries[tile];

            var slot = new Rect(inventoryLeft + (i % Columns) * (SlotSize + Gap), inventoryCard.y + 14f + (i / Columns) * (SlotSize + Gap), SlotSize, SlotSize);
            _inventoryRects[i] = slot;
            _inventorySlots[i] = tile;

            DrawSlot(Side.Inventory, tile, slot, entry.IsEmpty ? null : entry.itemID, entry.IsEmpty ? 0 : entry.count, entry.slotParameters.IsForcedItem ? entry.slotParameters.forcedItemID : null);
        }

        if (inv == null)
        {
            // No inventory to read yet.
            Ui.Label(inventoryCard, "...", Ui.Body, Ui.Dim, TextAnchor.MiddleCenter);
        }

        DrawFooter(new Rect(panel.x + 26f, inventoryCard.yMax + 12f, panel.width - 52f, 56f), ids, counts, inv, hasState);

        // After the grids, so the drop test sees where they were this frame.
        HandleDrag(ids, counts, inv);

        // Drawn last so it covers the whole window, including the footer.
        if (_confirmOpen)
            DrawConfirm(panel, ConfirmRect(panel, _confirm.Count), ids, counts);
    }

    // Centers a grid of `columns` within a card, at least 14 in from its left edge.
    private static float GridLeft(Rect card, int columns)
    {
        // Zero columns would give a width of -Gap.
        var width = columns * SlotSize + (columns - 1) * Gap;
        return card.x + Mathf.Max(14f, (card.width - width) / 2f);
    }

    // ---- Indexed backpack ids ----

    private static string BackpackId(string[] ids, int i)
    {
        // An empty string counts as an empty slot, and so does an index outside the array.
        return ids == null || i < 0 || i >= ids.Length || string.IsNullOrEmpty(ids[i]) ? null : ids[i];
    }

    private static int BackpackCount(int[] counts, string[] ids, int i)
    {
        // A slot with no id counts as 0, whatever counts holds for it.
        return BackpackId(ids, i) == null || counts == null || i >= counts.Length ? 0 : counts[i];
    }

    private static int CountUsed(string[] ids, int[] counts, int slots)
    {
        var used = 0;
        for (var i = 0; i < slots; i++)
            if (BackpackCount(counts, ids, i) > 0)
                used++;
        return used;
    }

    // ---- Who you are, right now ----

    // Your inventory as the game built it, or null while there is none yet.
    private static InventorySystem LocalInventory()
    {
        var player = Match.LocalPlayer;
        var inv = player != null ? player.InventorySystem : null;
        // An inventory whose entry list isn't built yet is also treated as none.
        return inv != null && inv.InventoryEntries != null ? inv : null;
    }

    // Sort and Select; in select mode, Select all, Clear and Cancel.
    private void DrawToolbar(Rect r, string[] ids, int[] counts, int slots)
    {
        var any = CountUsed(ids, counts, slots) > 0;
        if (!_selectMode)
        {
            if (Ui.Button(new Rect(r.x, r.y, 190f, 52f), Lang.T("Organizar", "Sort"), ButtonKind.Blue, any, icon: PixelArt.Icon(UiIcon.Slots)))
                SendSimple(BackpackAction.Sort);

            if (Ui.Button(new Rect(r.x + 198f, r.y, 190f, 52f), Lang.T("Selecionar", "Select"), ButtonKind.Dark, any, icon: PixelArt.Icon(UiIcon.Check)))
                EnterSelectMode();

            return;
        }
        if (Ui.Button(new Rect(r.x, r.y, 176f, 52f), Lang.T("Selecionar tudo", "Select all"), ButtonKind.Blue, any, PixelArt.Icon(UiIcon.Check), null, true))
            SelectAll(ids, counts, slots);

        if (Ui.Button(new Rect(r.x + 184f, r.y, 176f, 52f), Lang.T("Limpar seleção", "Clear"), ButtonKind.Dark, _selected.Count > 0, PixelArt.Icon(UiIcon.Back), null, true))
            _selected.Clear();

        if (Ui.Button(new Rect(r.x + 368f, r.y, 140f, 52f), Lang.T("Cancelar", "Cancel"), ButtonKind.Red, true, PixelArt.Icon(UiIcon.Close), "Esc", true))
            LeaveSelectMode();
    }

    // The line under the grids: the selection summary and discard button in select mode, otherwise
    // the status, the hovered item, or a hint.
    private void DrawFooter(Rect footer, string[] ids, int[] counts, InventorySystem inv, bool hasState)
    {
        if (_selectMode)
        {
            var summaryArea = new Rect(footer.x, footer.y, footer.width - 230f - 12f, footer.height);

            CountSelection(counts, out var stacks, out var items);
            var summaryKey = CachedText.Key(stacks, items);
            var summaryText = _selectedText.Needs(summaryKey) ? _selectedText.Set(summaryKey, stacks == 0 ? Lang.T("Nenhuma pilha marcada", "No stacks marked") : Lang.T(string.Format("{0} {1}  ·  {2} {3}", stacks, stacks == 1 ? "pilha marcada" : "pilhas marcadas", items, items == 1 ? "item" : "itens"), string.Format("{0} {1}  ·  {2} {3}", stacks, stacks == 1 ? "stack marked" : "stacks marked", items, items == 1 ? "item" : "items"))) : _selectedText.Text;
            Ui.Label(new Rect(summaryArea.x, summaryArea.y, summaryArea.width, 32f), summaryText, Ui.Body, stacks > 0 ? Ui.Warn : Ui.Muted);

            var hovered = HoverLine(ids, counts, inv, out var hoverColor, out _);
            if (hovered != null)
                Ui.Label(new Rect(summaryArea.x, summaryArea.y + 30f, summaryArea.width, 26f), hovered, Ui.Small, hoverColor);

            var discardText = _discardText.Needs(stacks) ? _discardText.Set(stacks, Lang.T(string.Format("Jogar fora ({0})", stacks), string.Format("Discard ({0})", stacks))) : _discardText.Text;
            if (Ui.Button(new Rect(footer.xMax - 230f, footer.y + 2f, 230f, 54f), discardText, ButtonKind.Red, stacks > 0, icon: PixelArt.Icon(UiIcon.Close)))
                AskDiscardSelection();

            return;
        }
        if (_status != null && Time.unscaledTime < _statusUntil)
        {
            Ui.Label(new Rect(footer.x, footer.y + 12f, footer.width, 32f), _status, Ui.Body, Ui.Warn);
            return;
        }

        // What the cursor is on, and how rare it is to find. The rarity is spelled out under its
        // colour too.
        var line = HoverLine(ids, counts, inv, out var rarityColor, out var data);
        if (line != null)
        {
            Ui.Label(new Rect(footer.x, footer.y, footer.width, 32f), line, Ui.Body, rarityColor);
            Ui.Label(new Rect(footer.x, footer.y + 30f, footer.width, 26f), data != null ? ItemInfo.RarityName(data.Rarity) : "", Ui.Small, Ui.WithAlpha(rarityColor, 0.8f));
            return;
        }

        Ui.Label(new Rect(footer.x, footer.y + 12f, footer.width, 30f), hasState ? Lang.T("Botão direito: arrasta 1  ·  Ctrl + clique: marcar", "Right click: drag 1  ·  Ctrl + click: mark") : Lang.T("Carregando a mochila...", "Loading the backpack..."), Ui.Small, Ui.Dim);
    }

    // One line for whatever the cursor rests on.
    private string HoverLine(string[] ids, int[] counts, InventorySystem inv, out Color color, out ItemDataSO data)
    {
        color = Ui.Text;
        data = null;
        string id = null;
        var count = 0;

        if (_hoverSide == Side.Backpack)
        {
            id = BackpackId(ids, _hoverSlot);
            count = BackpackCount(counts, ids, _hoverSlot);
        }
        else if (_hoverSide == Side.Inventory && inv != null && _hoverSlot >= 0 && _hoverSlot < inv.InventoryEntries.Count)
        {
            var entry = inv.InventoryEntries[_hoverSlot];
            id = entry.IsEmpty ? null : entry.itemID;
            count = entry.IsEmpty ? 0 : entry.count;
        }

        if (id == null || count <= 0)
            return null;

        // The side and slot are folded into one key, so backpack 3 is 1003 and inventory 5 is
        // 2005. The id is compared as well, because the same slot and count can hold a different
        // item.
        var key = CachedText.Key((byte)_hoverSide * 1000 + _hoverSlot, count);
        if (_hoverText.Needs(key) || _hoverId != id)
        {
            _hoverId = id;
            _hoverText.Set(key, ItemInfo.Name(id) + "  x" + count);
        }

        data = ItemInfo.Get(id);
        if (data != null)
            color = ItemInfo.RarityColor(data.Rarity);

        return _hoverText.Text;
    }

    // The small discard button in a hovered backpack slot's top-right corner.
    private static Rect DiscardMarkRect(Rect slot)
    {
        return new Rect(slot.xMax - DiscardMarkSize - 3f, slot.y + 3f, DiscardMarkSize, DiscardMarkSize);
    }

    // One slot. `side` and `index` are the tile's home: a backpack index, or an inventory's own index.
    // `id` is null for an empty tile.
    private void DrawSlot(Side side, int index, Rect r, string id, int count, string forcedId)
    {
        var occupied = id != null && count > 0;
        // While the confirm is open no slot counts as hovered, so nothing is marked, dragged or
        // described.
        var hover = Ui.MouseOver(r) && !_confirmOpen;
        if (hover)
        {
            _hoverSide = side;
            _hoverSlot = index;
        }

        var marked = side == Side.Backpack && occupied && _selected.ContainsKey(index);
        // The corner discard button appears only outside select mode and while no press or drag is
        // pending.
        var discardMark = side == Side.Backpack && occupied && hover && !_selectMode && _dragSlot < 0;

        // Input is read before the slot is drawn. Only an occupied slot can be marked or dragged.
        var ev = Event.current;
        // The checks run in order. A mark press (select mode, or Ctrl+left in the backpack) comes
        // first. Then the discard corner, so pressing it never starts a drag. Only then does a
        // drag begin. Using the event keeps the press from reaching anything drawn later.
        if (occupied && hover && ev.type == EventType.MouseDown)
        {
            if (ev.button == 0 || ev.button == 1)
            {
                if (side == Side.Backpack && (_selectMode || (ev.button == 0 && ev.control)))
                    ToggleSelected(index, id);
                else if (!_selectMode && discardMark && ev.button == 0 && Ui.MouseOver(DiscardMarkRect(r)))
                    AskDiscardOne(index, id);
                else if (!_selectMode)
                    BeginDrag(side, index, id, count, ev.button, ev.mousePosition);
                ev.Use();
            }
        }

        // Everything below this line only paints. Input has already been handled above.
        if (ev.type != EventType.Repaint)
            return;

        var lifted = _dragging && _dragSide == side && _dragSlot == index;
        // The glow only shows on slots that Drop would act on: any backpack slot, or an inventory
        // slot when the drag came from the backpack. Inventory-to-inventory never lights up.
        if (_dragging && hover && !lifted && (side == Side.Backpack || _dragSide == Side.Backpack))
            Ui.Glow(new Rect(r.x - 16f, r.y - 16f, r.width + 32f, r.height + 32f), new Color(1f, 0.85f, 0.45f, 0.45f));
        else if (marked)
            Ui.Glow(new Rect(r.x - 14f, r.y - 14f, r.width + 28f, r.height + 28f), new Color(1f, 0.42f, 0.32f, 0.38f));
        else if (hover && occupied && _dragSlot < 0)
            Ui.Glow(new Rect(r.x - 14f, r.y - 14f, r.width + 28f, r.height + 28f), new Color(1f, 0.85f, 0.45f, 0.3f));

        if (!occupied)
        {
            // Empty, but reserved for an item: a faint icon of what belongs there.
            Ui.Inset(r);

            var forcedItem = forcedId != null ? ItemInfo.Get(forcedId) : null;
            if (forcedItem != null && forcedItem.itemIcon != null)
                Ui.SpriteFit(new Rect(r.x + 18f, r.y + 18f, r.width - 36f, r.height - 36f), forcedItem.itemIcon, 0.25f);
        }
        else
        {
            Ui.ItemSlot(r, id, lifted ? 0.35f : 1f);

            // An item missing from the catalog shows its raw id so the slot isn't blank.
            if (ItemInfo.Get(id) == null)
                Ui.Label(new Rect(r.x + 6f, r.y, r.width - 12f, r.height), id, Ui.Tiny, Ui.Text, TextAnchor.MiddleCenter);

            // The count sits bottom-right with a dark outline behind it, so it reads against any icon.
            if (count > 1)
                Ui.Outlined(new Rect(r.x + 4f, r.yMax - 32f, r.width - 12f, 28f), Txt.Int(count), _countStyle, lifted ? Ui.Dim : Color.white);
        }

        // A slot that's part of what you're about to throw away is marked, so you can see it before
        // you click through to the confirmation.
        if (marked)
        {
            var badge = new Rect(r.x + 3f, r.y + 3f, DiscardMarkSize, DiscardMarkSize);
            Ui.Solid(badge, new Color(0.84f, 0.24f, 0.2f, 0.95f));
            Ui.Icon(new Rect(badge.x + 2f, badge.y, badge.width - 4f, badge.height), PixelArt.Icon(UiIcon.Check), Color.white);
        }

        // The discard button, on a hovered backpack slot outside select mode and while nothing is dragged.
        if (discardMark)
        {
            var mark = DiscardMarkRect(r);
            var over = Ui.MouseOver(mark);
            Ui.Solid(mark, over ? new Color(0.9f, 0.27f, 0.22f, 0.98f) : new Color(0.22f, 0.07f, 0.07f, 0.85f));
            Ui.Icon(new Rect(mark.x + 5f, mark.y + 5f, mark.width - 10f, mark.height - 10f), PixelArt.Icon(UiIcon.Close), over ? Color.white : Ui.Bad);
        }
    }

    // ---- Dragging ------------------------------------------------------------

    private void BeginDrag(Side side, int slot, string id, int count, int button, Vector2 mouse)
    {
        _dragSide = side;
        _dragSlot = slot;
        _dragId = id;
        _dragCount = count;
        // The right button takes one of a stack; the left takes it all.
        _dragAmount = button == 1 ? 1 : count;
        _dragButton = button;
        _dragStart = mouse;
        _dragging = false; // not a drag until it actually moves
    }

    // Called once per open frame, after the grids have drawn, so the drop test sees where they were
    // this frame.
    private void HandleDrag(string[] ids, int[] counts, InventorySystem inv)
    {
        if (_dragSlot < 0)
            return;

        var ev = Event.current;

        switch (ev.type)
        {
            case EventType.MouseDrag:
                // The distance is compared squared: 6 pixels means more than 36.
                if (!_dragging && (ev.mousePosition - _dragStart).sqrMagnitude > DragThreshold * DragThreshold)
                    _dragging = true;
                ev.Use();
                break;

            case EventType.MouseUp:
                // Only the button that started the press ends it. A press that never moved past
                // the threshold is a click and sends nothing.
                if (ev.button == _dragButton)
                {
                    if (_dragging)
                        Drop(ev.mousePosition, ids, inv);
                    ResetDrag();
                    ev.Use();
                }
                break;

            case EventType.Repaint:
                if (_dragging)
                {
                    var mouse = ev.mousePosition;
                    var ghost = new Rect(mouse.x - 34f, mouse.y - 34f, 68f, 68f);
                    var dragged = ItemInfo.Get(_dragId);
                    if (dragged != null && dragged.itemIcon != null)
                        Ui.SpriteFit(ghost, dragged.itemIcon, 0.9f);
                    else
                        Ui.Icon(ghost, PixelArt.Icon(UiIcon.Sword), 0.6f); // not in the catalog

                    if (_dragAmount > 1)
                        Ui.Outlined(new Rect(ghost.x, ghost.yMax - 26f, ghost.width, 26f), Txt.Int(_dragAmount), _countStyle, Color.white);
                }
                break;
        }
    }

    // Works out which grid the button came up on, if either, and asks the server to move the slot.
    // Dropping onto the slot you took it from, off both grids, or from the inventory onto the
    // inventory, does nothing and costs nothing.
    private void Drop(Vector2 m, string[] ids, InventorySystem inv)
    {
        var target = Side.None;
        var targetSlot = -1;

        // The backpack is tested first, and both loops stop at the first hit, so a point inside
        // two rects goes to the backpack.
        for (var i = 0; i < _backpackRectCount && target == Side.None; i++)
        {
            if (_backpackRects[i].Contains(m))
            {
                target = Side.Backpack;
                targetSlot = i;
            }
        }
        for (var i = 0; i < _inventoryRectCount && target == Side.None; i++)
        {
            if (_inventoryRects[i].Contains(m))
            {
                target = Side.Inventory;
                // This sends the inventory's own index (grid position + 2), not the grid position.
                targetSlot = _inventorySlots[i];
            }
        }

        // Dropping back on the source slot sends nothing.
        if (target == Side.None || (target == _dragSide && targetSlot == _dragSlot))
            return;

        BackpackAction action;
        string targetId;

        if (_dragSide == Side.Inventory && target == Side.Backpack)
        {
            action = BackpackAction.Store;
            targetId = BackpackId(ids, targetSlot);
        }
        else if (_dragSide == Side.Backpack && target == Side.Inventory)
        {
            action = BackpackAction.Take;
            targetId = InventoryId(inv, targetSlot);
        }
        else if (_dragSide == Side.Backpack && target == Side.Backpack)
        {
            action = BackpackAction.Move;
            targetId = BackpackId(ids, targetSlot);
        }
        else
        {
            return;
        }

        // Along with the slots, the message carries the ids the client saw at both ends ("" for an
        // empty target). Count is the whole stack, and Amount is how much was dragged from it.
        BackpackClient.Send(new BackpackActionMsg { Action = action, From = _dragSlot, To = targetSlot, ItemId = _dragId, Count = _dragCount, ToItemId = targetId ?? "", Amount = _dragAmount });
        GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.5f);
    }

    private static string InventoryId(InventorySystem inv, int slot)
    {
        if (inv == null || slot < 0 || slot >= inv.InventoryEntries.Count)
            return null;

        var entry = inv.InventoryEntries[slot];
        return entry.IsEmpty ? null : entry.itemID;
    }

    private void ResetDrag()
    {
        // _dragSlot < 0 is what marks no drag. The other drag fields are overwritten by the next
        // BeginDrag.
        _dragSide = Side.None;
        _dragSlot = -1;
        _dragId = null;
        _dragging = false;
    }

    // ---- Discarding -----------------------------------------------------------

    private void EnterSelectMode()
    {
        _selectMode = true;
        _selected.Clear();
        ResetDrag();
    }

    private void LeaveSelectMode()
    {
        _selectMode = false;
        _selected.Clear();
    }

    private void ToggleSelected(int slot, string id)
    {
        // A Ctrl+click outside select mode lands here, so marking one stack switches select mode
        // on.
        _selectMode = true;
        // Remove returns false when the slot wasn't marked, so one call either unmarks it or marks
        // it.
        if (!_selected.Remove(slot))
            _selected[slot] = id;

        GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.5f);
    }

    private void SelectAll(string[] ids, int[] counts, int slots)
    {
        for (var i = 0; i < slots; i++)
        {
            var id = BackpackId(ids, i);
            if (id != null && BackpackCount(counts, ids, i) > 0)
                _selected[i] = id;
        }
    }

    // Drops every mark whose slot no longer holds what it was marked for.
    private void Prune(Dictionary<int, string> map, string[] ids)
    {
        if (map.Count == 0)
            return;

        // Keys are collected first and removed afterwards, because a Dictionary can't be changed
        // while it is being enumerated.
        _dropped.Clear();
        foreach (var entry in map)
        {
            if (BackpackId(ids, entry.Key) != entry.Value)
                _dropped.Add(entry.Key);
        }
        for (var i = 0; i < _dropped.Count; i++)
            map.Remove(_dropped[i]);

        _dropped.Clear();
    }

    private void CountSelection(int[] counts, out int stacks, out int items)
    {
        stacks = _selected.Count;
        items = 0;
        if (counts == null)
            return;

        // Slots outside the counts array add nothing.
        foreach (var entry in _selected)
            if (entry.Key >= 0 && entry.Key < counts.Length)
                items += counts[entry.Key];
    }

    private void AskDiscardOne(int slot, string id)
    {
        // A single discard from the corner button replaces whatever was pending in the confirm.
        // The selection itself is left untouched.
        _confirm.Clear();
        _confirm[slot] = id;
        _confirmOpen = true;
        GameSounds.PlayUi("UI_BUTTON_SELECTION", 0.5f);
    }

    private void AskDiscardSelection()
    {
        if (_selected.Count == 0)
            return;

        _confirm.Clear();
        // This is a copy, so the confirm doesn't change if the selection is edited or cleared.
        foreach (var entry in _selected)
            _confirm[entry.Key] = entry.Value;

        _confirmOpen = true;
    }

    private void CloseConfirm()
    {
        _confirm.Clear();
        _confirmOpen = false;
    }

    // The box that asks. Compact on purpose: it floats over the middle of the window, which stays up
    // behind it, dimmed.
    private static Rect ConfirmRect(Rect panel, int stacks)
    {
        // A single stack is 288 high. Several stacks get 262 plus 26 per listed line, capped at 5
        // lines. So 3 stacks give 340, and 10 stacks give 392.
        var h = stacks > 1 ? 262f + Mathf.Min(stacks, ConfirmListLines + 1) * 26f : 288f;
        return new Rect(panel.x + (panel.width - ConfirmWidth) / 2f, panel.y + (panel.height - h) / 2f, ConfirmWidth, h);
    }

    private void DrawConfirm(Rect panel, Rect card, string[] ids, int[] counts)
    {
        Ui.Solid(panel, new Color(0.02f, 0.03f, 0.05f, 0.76f));
        Ui.Window(card);

        var x = card.x + 26f;
        var w = card.width - 52f;

        Ui.Label(new Rect(x, card.y + 14f, w, 46f), Lang.T("Jogar fora?", "Discard?"), Ui.H1, Ui.Bad, TextAnchor.MiddleCenter);

        CountConfirm(counts, out var stacks, out var items);

        var at = card.y + 70f;
        if (stacks == 1)
        {
            foreach (var entry in _confirm)
            {
                var n = BackpackCount(counts, ids, entry.Key);
                var item = ItemInfo.Get(entry.Value);
                var titleColor = item != null ? ItemInfo.RarityColor(item.Rarity) : Ui.Text;

                // The id is compared as well, because the same slot and count can hold a different item.
                var titleKey = CachedText.Key(entry.Key, n);
                var titleText = _confirmTitle.Needs(titleKey) || _confirmTitleId != entry.Value ? _confirmTitle.Set(titleKey, n + "x " + ItemInfo.Name(entry.Value)) : _confirmTitle.Text;
                _confirmTitleId = entry.Value;
                Ui.Label(new Rect(x, at, w, 44f), titleText, Ui.H2, titleColor, TextAnchor.MiddleCenter);

                // Under the name, so the colour above it isn't doing the telling on its own.
                Ui.Label(new Rect(x, at + 44f, w, 28f), item != null ? ItemInfo.RarityName(item.Rarity) : "", Ui.Small, Ui.WithAlpha(titleColor, 0.8f), TextAnchor.MiddleCenter);
                break;
            }

            // 80 covers the 44-pixel title and the 28-pixel rarity line under it.
            at += SlotSize;
        }
        else
        {
            // A null id marks this summary, whose key can equal a single stack's slot and count.
            var titleKey = CachedText.Key(stacks, items);
            var titleText = _confirmTitle.Needs(titleKey) || _confirmTitleId != null ? _confirmTitle.Set(titleKey, Lang.T(string.Format("{0} pilhas  ·  {1} {2}", stacks, items, items == 1 ? "item" : "itens"), string.Format("{0} stacks  ·  {1} {2}", stacks, items, items == 1 ? "item" : "items"))) : _confirmTitle.Text;
            _confirmTitleId = null;
            Ui.Label(new Rect(x, at, w, 40f), titleText, Ui.H2, Ui.Warn, TextAnchor.MiddleCenter);
            at += 44f;

            var shown = 0;
            var hidden = 0;
            foreach (var entry in _confirm)
            {
                // The list stays within ConfirmListLines + 1 lines. With exactly 5 stacks all five
                // are listed, because an "and more" line would take the same space. With 6 or
                // more, four are listed and the rest are counted.
                if (shown >= ConfirmListLines && _confirm.Count > ConfirmListLines + 1)
                {
                    hidden++;
                    continue;
                }

                var n = BackpackCount(counts, ids, entry.Key);
                var item = ItemInfo.Get(entry.Value);
                Ui.Label(new Rect(x, at, w, 26f), n + "x " + ItemInfo.Name(entry.Value), Ui.Small, item != null ? ItemInfo.RarityColor(item.Rarity) : Ui.Text, TextAnchor.MiddleCenter);
                at += 26f;
                shown++;
            }

            if (hidden > 0)
            {
                var moreText = _confirmMore.Needs(hidden) ? _confirmMore.Set(hidden, Lang.T(string.Format("e mais {0}...", hidden), string.Format("and {0} more...", hidden))) : _confirmMore.Text;
                Ui.Label(new Rect(x, at, w, 26f), moreText, Ui.Small, Ui.Muted, TextAnchor.MiddleCenter);
                at += 26f;
            }

            at += 6f;
        }

        Ui.Label(new Rect(x, at, w, 46f), Lang.T("Somem de vez, não caem no chão.", "Gone for good, not dropped on the ground."), Ui.SmallWrap, Ui.Muted, TextAnchor.UpperCenter);

        var buttonY = card.yMax - 76f;
        if (Ui.Button(new Rect(card.x + 22f, buttonY, 190f, 58f), Lang.T("Cancelar", "Cancel"), ButtonKind.Dark, true, icon: PixelArt.Icon(UiIcon.Back)))
        {
            CloseConfirm();
            return;
        }
        if (Ui.Button(new Rect(card.xMax - 212f, buttonY, 190f, 58f), Lang.T("Jogar fora", "Discard"), ButtonKind.Red, stacks > 0, icon: PixelArt.Icon(UiIcon.Close)))
            SendDiscard(ids, counts);
    }

    private void CountConfirm(int[] counts, out int stacks, out int items)
    {
        stacks = _confirm.Count;
        items = 0;
        if (counts == null)
            return;

        foreach (var entry in _confirm)
            if (entry.Key >= 0 && entry.Key < counts.Length)
                items += counts[entry.Key];
    }

    // ---- Styles, built once because GUIStyle construction isn't free every frame ----

    private GUIStyle _countStyle;
    private Font _countFont;

    private void EnsureStyles()
    {
        // Rebuilt when the game font changes, so the counters pick it up once it's loaded.
        if (_countStyle != null && _countFont == Ui.GameFont)
            return;

        _countFont = Ui.GameFont;
        _countStyle = new GUIStyle(Ui.H3) { alignment = TextAnchor.LowerRight };
    }

    // ---- Sending ---------------------------------------------------------------

    private static void SendSimple(BackpackAction action)
    {
        BackpackClient.Send(new BackpackActionMsg { Action = action, ItemId = "", ToItemId = "" });
    }

    // Only stacks that still hold what was marked are sent; the server decides against whatever it
    // holds when the message lands.
    private void SendDiscard(string[] ids, int[] counts)
    {
        _sendSlots.Clear();
        _sendIds.Clear();
        _sendCounts.Clear();

        foreach (var entry in _confirm)
        {
            var slot = entry.Key;
            var id = BackpackId(ids, slot);
            var n = BackpackCount(counts, ids, slot);
            // Each mark is checked again against the state as it is now. A slot that changed or
            // emptied since it was marked is left out rather than sent.
            if (id == null || id != entry.Value || n <= 0)
                continue;

            _sendSlots.Add(slot);
            _sendIds.Add(id);
            _sendCounts.Add(n);
        }

        // The confirm and select mode close even when nothing is left to send.
        CloseConfirm();
        LeaveSelectMode();
        if (_sendSlots.Count == 0)
            return;

        // The three arrays are parallel: entry i of each describes the same slot.
        BackpackClient.Send(new BackpackActionMsg { Action = BackpackAction.Discard, ItemId = "", ToItemId = "", Slots = _sendSlots.ToArray(), ItemIds = _sendIds.ToArray(), Counts = _sendCounts.ToArray() });
    }

    private enum Side : byte
    {
        None,
        Backpack,
        Inventory,
    }
}
