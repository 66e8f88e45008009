/*
 * Builds a pack window on its own screen-space overlay canvas and runs its input and drawing each
 * frame. Create builds the whole widget tree once and leaves it hidden until Open. Update ticks
 * local state and a HUD counter cloned from the game's weight meter on every frame. While the
 * panel is open, Update turns the real or test cursor into clicks, drags, floor drops or a
 * one-second unpack hold, then redraws every cell from the pack's slot ids. Actions go out as
 * requests to Pack and Local, which also supply the messages shown. Open saves the player's look
 * input and cursor state, Close restores them, and Update closes the panel whenever the player can
 * no longer use it.
 */
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Backpack;

// The pack window: a 4x4 grid built entirely in code on one canvas. One click swaps with the held item; a drag moves it inside the
// grid or, dragged past the panel, drops it on the floor.
internal class Panel : MonoBehaviour
{
    /// <summary>
    /// Set by Create; IsOpenNow checks it for null so callers can ask before any panel exists.
    /// </summary>
    internal static Panel Instance;

    // Screen space, 1080p height, pixels at scale 1.
    private const float Cell = 104f, Gap = 14f, GridW = 458f, GridH = 458f;
    /// <summary>
    /// Height of the root's bottom edge above the screen bottom, in reference units.
    /// </summary>
    const float GridBottom = 250f;
    /// <summary>
    /// Width kept to the right of the grid for the row labels; it also widens the background and
    /// the hint line.
    /// </summary>
    const float LabelW = 420f;

    /// <summary>
    /// CellBack takes its value from Preview.Clear. The rich-text hex codes in the tips (#cdA578,
    /// #ff5a46) are the same values as Tan and Red.
    /// </summary>
    static readonly Color Orange = new Color32(255, 128, 40, 255), OrangeDim = new Color32(150, 80, 30, 255),
                          Cream = new Color32(240, 226, 205, 255), Tan = new Color32(205, 165, 120, 255),
                          Grey = new Color32(120, 116, 110, 255), Back = new Color32(92, 58, 32, 238),
                          CellBack = Preview.Clear, CellHover = new Color32(255, 190, 120, 40),
                          LockedBack = new Color32(52, 40, 30, 235), LockedLine = new Color32(110, 88, 66, 255),
                          Red = new Color32(255, 90, 70, 255), Fill = new Color32(255, 128, 40, 90),
                          TipBack = new Color32(64, 40, 22, 248), DropTint = new Color32(255, 90, 70, 70);

    /// <summary>
    /// _back is the background rectangle, and leaving it during a drag counts as dragging out.
    /// _canvasRect converts the cursor into canvas coordinates for the tip and the ghost.
    /// </summary>
    RectTransform _root, _canvasRect, _unpack, _tip, _ghost, _back;
    TMP_FontAsset _font;
    TextMeshProUGUI _title, _hint, _hand, _status, _unpackText, _tipText, _hud, _ghostText;
    Image _unpackFill, _ghostIcon;
    RawImage _ghostModel;
    RectTransform _ghostNote;
    /// <summary>
    /// Indexed by slot number, one entry per Pack.Slots, in the order Build creates them.
    /// </summary>
    readonly List<CellUi> _cells = new List<CellUi>();
    /// <summary>
    /// Four rows are assumed here, in Build and in Redraw.
    /// </summary>
    readonly TextMeshProUGUI[] _rowLabels = new TextMeshProUGUI[4];

    /// <summary>
    /// True only while a drag is under way and the cursor is outside _back.
    /// </summary>
    bool _outside;
    /// <summary>
    /// -1 means no cell. _press is the cell under the cursor when the button went down, and it
    /// stays -1 if the press landed elsewhere.
    /// </summary>
    int _hover = -1, _press = -1;
    Vector2 _pressAt;
    bool _dragging, _unpackHeld;   // unpack is a button to hold, not a drag
    /// <summary>
    /// The look-input value from before Open, so that Close puts back whatever was there instead of
    /// forcing it off.
    /// </summary>
    bool _lookWasDisabled;
    float _unpackStart;

    internal static bool IsOpenNow => Instance != null && Instance.IsOpen;
    internal bool IsOpen { get; private set; }

    /// <summary>
    /// Each call makes a new canvas object and points Instance at its panel.
    /// </summary>
    internal static void Create()
    {
        GameObject host = new GameObject("Backpack.Canvas");
        // The canvas survives scene loads and is hidden from the hierarchy and never saved with a
        // scene.
        DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        Canvas canvas = host.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 800 draws this canvas over overlay canvases with a lower sorting order.
        canvas.sortingOrder = 800;
        CanvasScaler scaler = host.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match of 0.5 takes the geometric mean of the width and height ratios. At 2560x1440
        // both ratios are 1.333, so the scale is 1.333. At 3840x1080 the ratios are 2 and 1, which
        // gives a scale of about 1.414.
        scaler.matchWidthOrHeight = 0.5f;
        Instance = host.AddComponent<Panel>();
        Instance._canvasRect = (RectTransform)host.transform;
        // Build leaves the root inactive, so nothing shows until Open.
        Instance.Build();
    }

    // Test seam: play-mode checks drive the panel through its own input handling with a fake cursor and a fake button.
    internal static Vector2? TestCursor;   // a point in screen space
    internal static bool TestButton;
    /// <summary>
    /// TestButton as it was on the previous frame, so Mouse can derive press and release edges from
    /// the fake button.
    /// </summary>
    bool _testWasDown;

    /// <summary>
    /// Does nothing when the panel is already open or there is no local player.
    /// </summary>
    internal void Open()
    {
        if (IsOpen) return;
        PlayerControllerB me = Local.Me;
        if (me == null) return;
        // FindFont runs again here because the terminal or HUD it reads may not have existed when
        // Build ran. Text is only re-fonted when a different font turns up.
        TMP_FontAsset f = FindFont();
        if (f != null && f != _font) SetFont(f);
        IsOpen = true;
        _root.gameObject.SetActive(true);
        // Saved before being overwritten so Close can restore it.
        _lookWasDisabled = me.disableLookInput;
        me.disableLookInput = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Clears press, drag and hold state left over from the last time the panel was open.
        _press = -1; _dragging = false; _unpackHeld = false;
        Net.SendAsk();
        Redraw();
    }

    internal void Close()
    {
        // Does nothing when the panel is already closed. The tip and the ghost sit outside the
        // root, so they are hidden separately.
        if (!IsOpen) return;
        IsOpen = false;
        _root.gameObject.SetActive(false);
        _tip.gameObject.SetActive(false);
        _ghost.gameObject.SetActive(false);
        PlayerControllerB me = Local.Me;
        // With no local player, the saved look state is not restored.
        if (me != null) me.disableLookInput = _lookWasDisabled;
        // Give the cursor back to the game unless a menu or the terminal still needs it.
        bool menuUp = me != null && me.quickMenuManager != null && me.quickMenuManager.isMenuOpen;
        if (!menuUp && (me == null || !me.inTerminalMenu))
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    /// <summary>
    /// Local.Tick and the HUD counter run every frame, even while the panel is closed.
    /// </summary>
    void Update()
    {
        Local.Tick();
        UpdateHud();
        if (!IsOpen) { Preview.Tick(false, null, 0); return; }
        PlayerControllerB me = Local.Me;
        // Any of these states closes the panel at once, before input is read: no player, offline,
        // player not controlled or dead, terminal, chat, or the quick menu.
        if (me == null || !Net.Online || !me.isPlayerControlled || me.isPlayerDead || me.inTerminalMenu ||
            me.isTypingChat || (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen)) { Close(); return; }
        // Reapplied every frame rather than only in Open, so look input stays off and the cursor
        // stays free for as long as the panel is open.
        me.disableLookInput = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Mouse();
        // -1 tells Preview that no cell is hovered.
        Preview.Spin = _dragging ? -1 : _hover;   // nothing turns while a drag is under way
        Preview.Tick(true, Pack.Of(Net.LocalIdx), Pack.Unlocked);
        // Redraw runs after Mouse so this frame's hover, press and drag state appear in the same
        // frame.
        Redraw();
    }

    // Where a panel spot sits on the real screen, for a test's fake cursor: -2 is a point past the panel's right edge,
    // any other negative the unpack button.
    internal Vector2 ScreenPointOf(int i)
    {
        // A point 120 units right of the background's right edge, at its vertical centre. It lies
        // outside _back, so a drag released there counts as a drop onto the floor.
        if (i == -2) return RectTransformUtility.WorldToScreenPoint(null, _back.TransformPoint(new Vector3(_back.rect.xMax + 120f, _back.rect.center.y, 0f)));
        // Any index from 0 up must be a valid cell index.
        RectTransform rt = i < 0 ? _unpack : _cells[i].Rt;
        return RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
    }

    /// <summary>
    /// Reads cursor position and button edges. In the test path, a frame where TestButton goes from
    /// false to true yields clicked once, and a frame where it goes from true to false yields
    /// released once.
    /// </summary>
    void Mouse()
    {
        Vector2 screen; bool down, clicked, released;
        if (TestCursor.HasValue)
        {
            screen = TestCursor.Value;
            down = TestButton;
            clicked = down && !_testWasDown;
            released = !down && _testWasDown;
            _testWasDown = down;
        }
        else
        {
            UnityEngine.InputSystem.Mouse m = UnityEngine.InputSystem.Mouse.current;
            // With no mouse device, the whole frame's input is skipped and the previous hover
            // stays.
            if (m == null) return;
            screen = m.position.ReadValue();
            down = m.leftButton.isPressed;
            clicked = m.leftButton.wasPressedThisFrame;
            released = m.leftButton.wasReleasedThisFrame;
        }
        // The first cell containing the point wins. Cells are separated by 14-unit gaps, so at
        // most one can match.
        _hover = -1;
        for (int i = 0; i < _cells.Count; i++)
            if (RectTransformUtility.RectangleContainsScreenPoint(_cells[i].Rt, screen, null)) { _hover = i; break; }
        bool onUnpack = RectTransformUtility.RectangleContainsScreenPoint(_unpack, screen, null);
        _outside = _dragging && !RectTransformUtility.RectangleContainsScreenPoint(_back, screen, null);

        if (clicked)
        {
            // A press that lands on no cell leaves _press at -1, so its release neither clicks nor
            // drops.
            _press = _hover; _pressAt = screen; _dragging = false;
            // Unpack begins a hold, so it cannot fire by accident.
            if (onUnpack) { _unpackHeld = true; _unpackStart = Time.time; }
        }
        // The 12-pixel threshold is in screen pixels, so small jitter still counts as a click.
        // Presses on locked slots never start a drag.
        if (_press >= 0 && down && !_dragging && (screen - _pressAt).magnitude > 12f &&
            _press < Pack.Unlocked)
            if (Pack.Of(Net.LocalIdx)[_press] != 0) _dragging = true;   // an empty cell keeps its press; only a real item follows the cursor
        if (released)
        {
            if (_press >= 0)
            {
                // A drag released on its own cell, or inside the background but off the grid, does
                // nothing. A drag released on a locked cell reaches Drop, which refuses it.
                if (_dragging) { if (_outside) DropOut(_press); else if (_hover >= 0 && _hover != _press) Drop(_press, _hover); }
                else if (_hover == _press) Click(_press);
            }
            // Every release clears all press and hold state, whatever it did.
            _press = -1; _dragging = false; _unpackHeld = false; _outside = false;
        }
        // A hold that wanders off the button or lets go cancels.
        if (_unpackHeld && (!onUnpack || !down)) _unpackHeld = false;
        // Fires once after one second of continuous hold on the button, because _unpackHeld is
        // cleared before the request.
        if (_unpackHeld && Time.time - _unpackStart >= 1f)
        {
            _unpackHeld = false;
            if (Pack.RequestUnpack()) Local.Say("Unpacked at your feet");
            else Local.Say(Pack.Count(Net.LocalIdx) == 0 ? "The pack is empty" : Pack.LocalBlocker(Local.Me) ?? "Can't unpack now");
        }

        Vector2 local;
        // The tip and the ghost are anchored at the canvas centre, so this canvas-local point can
        // serve directly as their anchoredPosition.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screen, null, out local);
        _ghost.gameObject.SetActive(_dragging);
        if (_dragging)
        {
            _ghost.anchoredPosition = local;
            // The dragged item is resolved from the press slot, which stays fixed for the whole
            // drag.
            GrabbableObject dragged = Pack.Resolve(Pack.Of(Net.LocalIdx)[_press]);
            bool modelled = Preview.Ok;
            _ghostModel.enabled = modelled;
            if (modelled) { _ghostModel.texture = Preview.Texture; _ghostModel.uvRect = Preview.UvOf(_press); }
            // The item icon is a fallback, used only when Preview has no rendered model.
            _ghostIcon.sprite = modelled || dragged == null ? null : dragged.itemProperties.itemIcon;
            _ghostIcon.enabled = _ghostIcon.sprite != null;
            _ghostNote.gameObject.SetActive(_outside);
            if (_outside)
            {
                _ghostText.text = "Release: drop " + (dragged != null ? dragged.itemProperties.itemName : "it");
                // The note is sized to the text width plus 20 units of padding.
                _ghostNote.sizeDelta = new Vector2(_ghostText.preferredWidth + 20, 34);
            }
        }
        // No tooltip is shown during a drag.
        string tip = _dragging ? null : TipFor(_hover);
        _tip.gameObject.SetActive(tip != null);
        if (tip != null)
        {
            _tipText.text = tip;
            // The tip is at least 220 units wide: text 150 wide gives 220, and text 300 wide gives
            // 328. It sits 22 units right of and 18 units below the cursor.
            _tip.sizeDelta = new Vector2(Mathf.Max(220f, _tipText.preferredWidth + 28f), _tipText.preferredHeight + 20f);
            _tip.anchoredPosition = local + new Vector2(22f, -18f);
        }
    }

    /// <summary>
    /// A click swaps the pack slot with the hand's current item slot. Local handles the exchange.
    /// </summary>
    void Click(int slot)
    {
        PlayerControllerB me = Local.Me;
        if (me == null) return;
        Local.BeginSwap(me.currentItemSlot, slot);
    }

    // Dropping onto the floor is its own request.
    void DropOut(int slot)
    {
        // The item is resolved before the request so its name can still be shown after it has left
        // the pack.
        GrabbableObject g = Pack.Resolve(Pack.Of(Net.LocalIdx)[slot]);
        if (Pack.RequestDropOne(slot)) Local.Say("Dropped " + (g != null ? g.itemProperties.itemName : "it"));
        else Local.Say(Pack.LocalBlocker(Local.Me) ?? "Can't drop that now");
    }

    // Reorders inside the pack; locked rows refuse.
    void Drop(int from, int to)
    {
        // Row numbers are one-based. With a RowSize of 4, target slot 9 reports row 3.
        if (to >= Pack.Unlocked) { Local.Say($"Row {to / Pack.RowSize + 1} is locked"); return; }
        if (!Pack.RequestMove(from, to)) Local.Say(Pack.LocalBlocker(Local.Me) ?? "Can't move that now");
    }

    /// <summary>
    /// The checks run in order: no cell, locked slot, empty slot (which depends on the hand), then
    /// a full item card.
    /// </summary>
    string TipFor(int slot)
    {
        if (slot < 0) return null;
        if (slot >= Pack.Unlocked) return $"<color=#cdA578>Locked.</color> Buy row {slot / Pack.RowSize + 1} at the terminal: BUY BACKPACK";
        PlayerControllerB me = Local.Me;
        GrabbableObject g = Pack.Resolve(Pack.Of(Net.LocalIdx)[slot]);
        // The hand slot is bounds-checked so a missing or out-of-range current slot reads as an
        // empty hand.
        GrabbableObject hand = me != null && me.currentItemSlot >= 0 && me.currentItemSlot < me.ItemSlots.Length
            ? me.ItemSlots[me.currentItemSlot] : null;
        // An empty slot's tip says what a click would do with the held item, or warns that a
        // two-handed item will not fit.
        if (g == null) return hand == null ? "Empty" : hand.itemProperties.twoHanded ? $"<color=#ff5a46>{hand.itemProperties.itemName} is too big for the pack</color>"
                                                                                     : $"Empty\n<color=#cdA578>Click: stow your {hand.itemProperties.itemName}</color>";
        var sb = new StringBuilder();
        sb.Append("<b>").Append(g.itemProperties.itemName).Append("</b>\n");
        sb.Append("<color=#ffb060>").Append(PriceText(g, longForm: true)).Append("</color>    ");
        sb.Append("Weight ").Append(Lb(g.itemProperties.weight)).Append(" lb\n");
        sb.Append("<color=#cdA578>").Append(hand == null ? "Click: take into your hand"
            : hand.itemProperties.twoHanded ? "Two-handed item in your hand" : "Click: swap with your " + hand.itemProperties.itemName)
          .Append("\nDrag: move in the pack    Drag out: drop it</color>");
        return sb.ToString();
    }

    // "345 cr" in the grid, "Value 345 credits" in the tip, and nothing at all where there is no sale price.
    static string PriceText(GrabbableObject g, bool longForm)
    {
        // Scrap shows its scrapValue, even when that is 0. Other items show creditsWorth, and zero
        // or less shows "No value", or nothing in the grid.
        if (g.itemProperties.isScrap) return longForm ? $"Value {g.scrapValue} credits" : $"{g.scrapValue} cr";
        int c = g.itemProperties.creditsWorth;
        return c > 0 ? longForm ? $"Store price {c} credits" : $"{c} cr" : longForm ? "No value" : "";
    }

    // Pounds as the game counts them: the weight above 1, times 105.
    static int Lb(float weight) => Mathf.RoundToInt(Mathf.Clamp(weight - 1f, 0f, 100f) * 105f);

    /// <summary>
    /// Rebuilds every label and cell from the current pack ids, hand, pending action and input
    /// state. It runs each frame while the panel is open, and once from Open.
    /// </summary>
    void Redraw()
    {
        PlayerControllerB me = Local.Me;
        int idx = Net.LocalIdx;
        // Slot-indexed item ids, where 0 marks an empty slot.
        ulong[] ids = Pack.Of(idx);
        int count = Pack.Count(idx);
        _title.text = $"BACKPACK  <color=#{ColorUtility.ToHtmlStringRGB(Cream)}>{count}/{Pack.Unlocked}</color>";
        string blocked = Pack.LocalBlocker(me);
        GrabbableObject hand = me != null && me.currentItemSlot >= 0 && me.currentItemSlot < me.ItemSlots.Length
            ? me.ItemSlots[me.currentItemSlot] : null;
        _hand.text = hand == null ? "Hand: empty" : "Hand: " + hand.itemProperties.itemName + (hand.itemProperties.twoHanded ? "  <color=#ff5a46>(too big for the pack)</color>" : "");
        // Status priority: a pending action first, then any blocker other than "busy", then a
        // timed message until StatusUntil. "Stowing..." shows for a quick stow, or when the hand
        // holds an item and the target slot is empty.
        _status.text = Local.Busy ? (Local.Pending == Local.Kind.QuickStow || (hand != null && ids[Local.PendingSlot] == 0) ? "Stowing..." : "Taking out...")
                     : blocked != null && blocked != "busy" ? $"<color=#ff5a46>{blocked}</color>"
                     : Time.time < Local.StatusUntil ? Local.Status : "";
        for (int i = 0; i < _cells.Count; i++)
        {
            CellUi c = _cells[i];
            bool unlocked = i < Pack.Unlocked;
            // Ids in locked slots are never resolved, so those cells always draw empty.
            GrabbableObject g = unlocked ? Pack.Resolve(ids[i]) : null;
            bool hover = i == _hover && !_dragging;
            bool beingDragged = _dragging && i == _press;    // the source stays put and ghosts out, so the grid never rearranges under the cursor
            // The cell under the cursor during a drag, excluding the source cell.
            bool target = _dragging && i == _hover && i != _press;
            // Locked cells never show a preview model, even when Preview is ready.
            bool modelled = Preview.Ok && unlocked;
            c.Bg.color = unlocked ? CellBack : LockedBack;
            c.Model.enabled = modelled;
            if (modelled)
            {
                c.Model.texture = Preview.Texture;
                c.Model.uvRect = Preview.UvOf(i);
                c.Model.color = beingDragged ? new Color(1, 1, 1, 0.3f) : Color.white;
            }
            // While the item is dragged outside, the source cell takes the red drop tint instead
            // of the hover tint.
            c.Tint.enabled = unlocked && (hover || target || (beingDragged && _outside));
            c.Tint.color = beingDragged && _outside ? DropTint : CellHover;
            // Outline priority: locked first, then drop target, then filled or hovered, then dim.
            c.Line.effectColor = !unlocked ? LockedLine : target ? Cream : (g != null || hover) ? Orange : OrangeDim;
            c.Icon.sprite = modelled || g == null ? null : g.itemProperties.itemIcon;
            c.Icon.enabled = c.Icon.sprite != null;
            c.Icon.color = beingDragged ? new Color(1, 1, 1, 0.3f) : Color.white;
            c.Name.text = g != null ? g.itemProperties.itemName : "";
            c.Name.color = beingDragged ? Grey : Cream;
            c.Price.text = g != null ? PriceText(g, false) : "";
            // Lock text is always cleared. Locked state shows only through the background and
            // outline colours.
            c.Lock.text = "";
            bool busyHere = Local.Busy && Local.PendingSlot == i;
            c.Progress.gameObject.SetActive(busyHere);
            // The progress bar fills from the bottom by Local.Progress, on the cell of the pending
            // action only.
            if (busyHere) c.Progress.fillAmount = Local.Progress;
        }
        for (int r = 0; r < 4; r++)
        {
            // Row r counts as owned when r is no more than Tier. With Tier 1, rows 1 and 2 read
            // "Pack row" and row 3 shows Prices[1]. A Tier below 0 would read Prices[-1] for row
            // 1.
            bool got = r <= Pack.Tier;
            _rowLabels[r].text = got ? $"Pack row {r + 1}" : $"Row {r + 1}: {Pack.Prices[r - 1]} credits";
            _rowLabels[r].color = got ? Tan : Grey;
        }
        // The fill goes from 0 to 1 over the one-second hold: 0.5 s held fills half the button.
        _unpackFill.fillAmount = _unpackHeld ? Mathf.Clamp01(Time.time - _unpackStart) : 0f;
        _unpackText.text = count == 0 ? "<color=#787470>UNPACK (hold 1 s)</color>" : "UNPACK (hold 1 s)";
    }

    /// <summary>
    /// The counter is cloned the first time the HUD and its weight meter exist. Until then _hud
    /// stays null and nothing is drawn.
    /// </summary>
    void UpdateHud()
    {
        HUDManager hud = HUDManager.Instance;
        if (_hud == null && hud != null && hud.weightCounter != null) MakeHud(hud);
        if (_hud == null) return;
        PlayerControllerB me = Local.Me;
        // Shown only where the host runs the mod too, while the panel is closed and the weight meter is up.
        bool show = !IsOpen && Plugin.HudCounter.Value && Net.Online && me != null &&
                    me.isPlayerControlled && !me.isPlayerDead && (Net.IsHost || Hello.HostHasMod) && hud.weightCounter.gameObject.activeInHierarchy;
        // Active state and text are only assigned when they change.
        if (_hud.gameObject.activeSelf != show) _hud.gameObject.SetActive(show);
        if (!show) return;
        string text = $"PACK {Pack.Count(Net.LocalIdx)}/{Pack.Unlocked}";
        if (_hud.text != text) _hud.text = text;
        // Copies the meter's alpha so the counter fades in and out with it.
        _hud.alpha = hud.weightCounter.alpha;
        PlaceHud(hud.weightCounter);
    }

    // Sits the counter on the weight meter's centre line, just past its right edge. The two share a parent, so their anchored positions
    // and the drawn extents of their text are directly comparable. This measures again each time rather than trusting a remembered offset.
    void PlaceHud(TextMeshProUGUI src)
    {
        RectTransform sr = (RectTransform)src.transform, hr = (RectTransform)_hud.transform;
        // Placement is skipped while either text is empty, since its bounds would say nothing
        // about where the glyphs sit.
        if (src.textInfo == null || src.textInfo.characterCount == 0) return;
        // Forces a fresh layout so textBounds reflect this frame's text.
        _hud.ForceMeshUpdate();
        if (_hud.textInfo == null || _hud.textInfo.characterCount == 0) return;
        Bounds sb = src.textBounds, hb = _hud.textBounds;
        float gap = src.fontSize * 0.6f;
        // If the meter text ends at x 80, its font size is 30 (a gap of 18) and the counter text
        // starts at 0, the counter moves 98 units right of the meter's anchored position. Vertical
        // centres are lined up the same way.
        hr.anchoredPosition = sr.anchoredPosition + new Vector2(sb.max.x + gap - hb.min.x, sb.center.y - hb.center.y);
    }

    void MakeHud(HUDManager hud)
    {
        TextMeshProUGUI src = hud.weightCounter;
        // Cloning under the same parent keeps the meter's style and layout space, which PlaceHud
        // relies on.
        GameObject go = Instantiate(src.gameObject, src.transform.parent, false);
        go.name = "BackpackCounter";
        foreach (Animator a in go.GetComponentsInChildren<Animator>()) Destroy(a);   // the copy must not replay the original's animations
        _hud = go.GetComponent<TextMeshProUGUI>();
        _hud.text = "";
        _hud.enableWordWrapping = false;
        _hud.alignment = TextAlignmentOptions.MidlineLeft;
        // The counter is 80% of the meter's font size, with word wrap off so it stays on one line.
        _hud.fontSize = src.fontSize * 0.8f;
    }

    // ---- construction -----------------------------------------------------

    void Build()
    {
        _font = FindFont();
        // Anchored at the bottom centre of the screen, shifted left of centre.
        _root = Rect("Root", transform, new Vector2(GridW, GridH), Vector2.zero);
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0f); _root.pivot = new Vector2(0.5f, 0f);
        // The root's bottom-left cell sits 150 units left of centre and 250 units up.
        _root.anchoredPosition = new Vector2(-150f, GridBottom);

        // The background is 918 by 658 units. Its top-left corner is at (-20, 568) from the root's
        // bottom-left, so it reaches down to -90 and covers the unpack button and the status line
        // below the grid.
        _back = Rect("Back", _root, new Vector2(GridW + LabelW + 40, GridH + 200), new Vector2(-20, GridH + 110), true);
        _back.anchorMin = _back.anchorMax = new Vector2(0f, 0f); _back.pivot = new Vector2(0f, 1f);
        Img(_back, Back);
        Outline(_back, OrangeDim, 2f);

        _title = Text(_root, "", 34f, Orange, new Vector2(0, GridH + 92), new Vector2(GridW, 44), FontStyles.Bold);
        _hint = Text(_root, "Click: swap with your hand    Drag: move    Drag out: drop    [B] close    Walk, don't look", 17f, Tan, new Vector2(0, GridH + 50), new Vector2(GridW + LabelW, 26));
        _hand = Text(_root, "", 20f, Cream, new Vector2(0, GridH + 22), new Vector2(GridW + LabelW, 28));

        for (int i = 0; i < Pack.Slots; i++)
        {
            int row = i / Pack.RowSize, col = i % Pack.RowSize;
            // Cells step by Cell+Gap = 118, and four cells with three gaps make 458 = GridW. With
            // RowSize 4, slot 5 is row 1, column 1, with its top-left at (118, 340).
            RectTransform c = Rect("Cell" + i, _root, new Vector2(Cell, Cell), new Vector2(col * (Cell + Gap), GridH - row * (Cell + Gap)), true);
            c.anchorMin = c.anchorMax = new Vector2(0f, 0f); c.pivot = new Vector2(0f, 1f);
            // Children are added in drawing order: model, tint, price, icon, name, lock, then
            // progress, which draws over all of them.
            var ui = new CellUi { Rt = c, Bg = Img(c, CellBack) };
            ui.Line = Outline(c, OrangeDim, 3f);
            RectTransform m = Rect("Model", c, new Vector2(Cell, Cell), Vector2.zero, true);
            ui.Model = m.gameObject.AddComponent<RawImage>();
            ui.Model.raycastTarget = false;
            ui.Model.enabled = false;
            RectTransform t = Rect("Tint", c, new Vector2(Cell, Cell), Vector2.zero, true);
            ui.Tint = t.gameObject.AddComponent<Image>();
            ui.Tint.sprite = WhiteSprite();
            ui.Tint.raycastTarget = false;
            ui.Tint.enabled = false;
            ui.Price = Text(c, "", 15f, Orange, new Vector2(4, -4), new Vector2(Cell - 8, 20));
            ui.Price.alignment = TextAlignmentOptions.TopRight;
            // The icon is 62 units square, inset 21 units from the left and 10 from the top.
            RectTransform ir = Rect("Icon", c, new Vector2(Cell - 42, Cell - 42), new Vector2(21, -10), true);
            ui.Icon = ir.gameObject.AddComponent<Image>();
            ui.Icon.preserveAspect = true;
            ui.Icon.raycastTarget = false;
            ui.Name = Text(c, "", 15f, Cream, new Vector2(4, -Cell + 26), new Vector2(Cell - 8, 22));
            ui.Name.alignment = TextAlignmentOptions.Center;
            ui.Lock = Text(c, "", 15f, Grey, new Vector2(4, -Cell + 64), new Vector2(Cell - 8, 22));
            RectTransform pr = Rect("Progress", c, new Vector2(Cell, Cell), Vector2.zero, true);
            ui.Progress = pr.gameObject.AddComponent<Image>();
            ui.Progress.color = Fill;
            ui.Progress.type = Image.Type.Filled;
            ui.Progress.fillMethod = Image.FillMethod.Vertical;
            ui.Progress.fillOrigin = (int)Image.OriginVertical.Bottom;
            ui.Progress.sprite = WhiteSprite();
            ui.Progress.raycastTarget = false;
            // Hidden until a pending action targets this cell.
            pr.gameObject.SetActive(false);
            _cells.Add(ui);
        }

        for (int r = 0; r < 4; r++)
        {
            // Labels are centred on their row: row 0 runs from y 420 down to 390, against the
            // row's centre at 406.
            _rowLabels[r] = Text(_root, "", 22f, Tan, new Vector2(GridW + 26, GridH - r * (Cell + Gap) - Cell / 2 + Gap), new Vector2(LabelW - 30, 30));
            _rowLabels[r].rectTransform.anchorMin = _rowLabels[r].rectTransform.anchorMax = new Vector2(0f, 0f);
        }

        // One hold-to-use button under the grid.
        _unpack = Rect("Unpack", _root, new Vector2(230, 46), new Vector2(0, -22), true);
        _unpack.anchorMin = _unpack.anchorMax = new Vector2(0f, 0f); _unpack.pivot = new Vector2(0f, 1f);
        Img(_unpack, CellBack);
        Outline(_unpack, Orange, 2f);
        // Horizontal fill grows left to right as the hold time builds.
        RectTransform uf = Rect("Fill", _unpack, new Vector2(230, 46), Vector2.zero, true);
        _unpackFill = uf.gameObject.AddComponent<Image>();
        _unpackFill.color = Fill;
        _unpackFill.type = Image.Type.Filled;
        _unpackFill.fillMethod = Image.FillMethod.Horizontal;
        _unpackFill.sprite = WhiteSprite();
        _unpackFill.raycastTarget = false;
        _unpackText = Text(_unpack, "", 20f, Cream, new Vector2(Gap, -10), new Vector2(210, 28));
        // Placed from x 250, just right of the 230-wide unpack button.
        _status = Text(_root, "", 20f, Orange, new Vector2(250, -32), new Vector2(628, 28));   // at the panel's foot
        _status.rectTransform.anchorMin = _status.rectTransform.anchorMax = new Vector2(0f, 0f);

        // The tip and the ghost hang off the canvas, not the root, so their positions are in the
        // same canvas-local space Mouse computes.
        _tip = Rect("Tip", transform, new Vector2(300, 90), Vector2.zero, true);
        _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f); _tip.pivot = new Vector2(0f, 1f);
        Img(_tip, TipBack);
        Outline(_tip, Orange, 2f);
        // No wrapping and free overflow let preferredWidth and preferredHeight measure the whole
        // text, which Mouse uses to size the box.
        _tipText = Text(_tip, "", 19f, Cream, new Vector2(Gap, -10), new Vector2(520, 100));
        _tipText.enableWordWrapping = false;
        _tipText.overflowMode = TextOverflowModes.Overflow;
        _tip.gameObject.SetActive(false);

        // The ghost is centred on the cursor.
        _ghost = Rect("Ghost", transform, new Vector2(Cell, Cell), Vector2.zero, true);
        _ghost.anchorMin = _ghost.anchorMax = new Vector2(0.5f, 0.5f); _ghost.pivot = new Vector2(0.5f, 0.5f);
        RectTransform gmr = Rect("Model", _ghost, new Vector2(Cell, Cell), Vector2.zero, true);
        _ghostModel = gmr.gameObject.AddComponent<RawImage>();
        _ghostModel.raycastTarget = false;
        Outline(gmr, Orange, 2f);
        RectTransform gr = Rect("Icon", _ghost, new Vector2(Cell - 34, Cell - 34), new Vector2(17, -17), true);
        _ghostIcon = gr.gameObject.AddComponent<Image>();
        _ghostIcon.preserveAspect = true;
        _ghostIcon.raycastTarget = false;
        // The note hangs just below the ghost and appears only while the drag is outside the
        // panel.
        _ghostNote = Rect("Note", _ghost, new Vector2(300, 34), new Vector2(0, -Cell - 6), true);
        Img(_ghostNote, TipBack);
        Outline(_ghostNote, Red, 2f);
        _ghostText = Text(_ghostNote, "", 19f, Cream, new Vector2(10, -4), new Vector2(400, 26));
        _ghostNote.gameObject.SetActive(false);
        _ghost.gameObject.SetActive(false);

        _root.gameObject.SetActive(false);
    }

    // ---- small helpers ----------------------------------------------------

    static Sprite _white;

    /// <summary>
    /// Built once and shared by every image. The fill bars need a sprite for the Filled type to
    /// take effect.
    /// </summary>
    static Sprite WhiteSprite()
    {
        if (_white != null) return _white;
        var tex = new Texture2D(4, 4);
        var px = new Color[16];
        for (int i = 0; i < 16; i++) px[i] = Color.white;
        tex.SetPixels(px);
        tex.Apply();
        _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        return _white;
    }

    // The in-game font: the terminal's, else the chat's, else TMP's default.
    static TMP_FontAsset FindFont()
    {
        // A scene-wide search, so it runs only in Build and Open, not every frame.
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null && terminal.screenText != null && terminal.screenText.textComponent != null)
            return terminal.screenText.textComponent.font;
        if (HUDManager.Instance != null && HUDManager.Instance.chatText != null)
            return HUDManager.Instance.chatText.font;
        return TMP_Settings.defaultFontAsset;
    }

    /// <summary>
    /// Re-fonts every text under the root, the tip and the ghost, inactive ones included. The HUD
    /// counter keeps the game's font.
    /// </summary>
    void SetFont(TMP_FontAsset f)
    {
        _font = f;
        foreach (TextMeshProUGUI t in _root.GetComponentsInChildren<TextMeshProUGUI>(true)) t.font = f;
        foreach (TextMeshProUGUI t in _tip.GetComponentsInChildren<TextMeshProUGUI>(true)) t.font = f;
        foreach (TextMeshProUGUI t in _ghost.GetComponentsInChildren<TextMeshProUGUI>(true)) t.font = f;
    }

    /// <summary>
    /// With topLeft, the rect anchors and pivots at the parent's top-left, so positive y in pos
    /// moves up and content below the top takes negative y.
    /// </summary>
    static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 pos, bool topLeft = false)
    {
        RectTransform rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rt.SetParent(parent, false);
        if (topLeft) { rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1); }
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    static Image Img(Transform t, Color c)
    {
        Image i = t.gameObject.AddComponent<Image>();
        i.color = c;
        i.raycastTarget = false;
        return i;
    }

    /// <summary>
    /// The offset goes w right and w down. With useGraphicAlpha off, the outline stays opaque even
    /// where the graphic's own colour is transparent, such as a clear cell background. Each caller
    /// adds a graphic to the object before calling this.
    /// </summary>
    static Outline Outline(Transform t, Color c, float w)
    {
        Outline o = t.gameObject.AddComponent<Outline>();
        o.effectColor = c;
        o.effectDistance = new Vector2(w, -w);
        o.useGraphicAlpha = false;
        return o;
    }

    /// <summary>
    /// Text placed directly on the root anchors to its bottom-left, so y counts up from the grid's
    /// bottom. Text on any other parent anchors to that parent's top-left.
    /// </summary>
    TextMeshProUGUI Text(Transform parent, string s, float size, Color c, Vector2 pos, Vector2 box,
                         FontStyles style = FontStyles.Normal)
    {
        RectTransform rt = Rect("Text", parent, box, pos, true);
        rt.anchorMin = rt.anchorMax = parent == _root ? new Vector2(0, 0) : new Vector2(0, 1);
        rt.pivot = new Vector2(0f, 1f);
        TextMeshProUGUI tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
        if (_font != null) tmp.font = _font;
        tmp.text = s;
        tmp.fontSize = size;
        tmp.color = c;
        tmp.fontStyle = style;
        tmp.enableWordWrapping = false;
        // Overflowing text is cut with an ellipsis rather than wrapped.
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.raycastTarget = false;
        tmp.richText = true;
        return tmp;
    }

    /// <summary>
    /// Handles to one cell's widgets, kept so Redraw can update them without searching the
    /// hierarchy.
    /// </summary>
    class CellUi
    {
        public RectTransform Rt;
        public Image Bg, Icon, Progress, Tint;
        public RawImage Model;
        public Outline Line;
        public TextMeshProUGUI Name, Lock, Price;
    }
}
