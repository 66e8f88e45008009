// Stand-in for Stonewards' emote wheel: eight slices (UIElements visuals) around a centre label, a direction map,
// selection by the gamepad stick or the mouse offset from the screen centre, and the chosen emote played on close.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>An emote the player has put on the wheel.</summary>
public struct EmoteData
{
    public string emoteID;
    public string displayName;
    public Sprite icon;

    public bool IsValid => !string.IsNullOrEmpty(emoteID);
}

public class EmoteWheel : MonoBehaviour
{
    public class Emote
    {
        public readonly VisualElement _visual = new VisualElement();
        public readonly VisualElement _iconVisual = new VisualElement();
        public bool IsSelected;
        private EmoteData _data;

        public EmoteData Data
        {
            get => _data;
            set
            {
                _data = value;
                _visual.style.opacity = value.IsValid ? 1f : 0.35f;
                _iconVisual.style.backgroundImage = value.IsValid ? new StyleBackground(value.icon) : new StyleBackground();
            }
        }

        public void Select(bool _Selected) => IsSelected = _Selected;
    }

    public Emote _emoteUp, _emoteUpRight, _emoteRight, _emoteDownRight, _emoteDown, _emoteDownLeft, _emoteLeft, _emoteUpLeft;
    public Dictionary<Vector2Int, Emote> _directionEmoteMap;
    public float _minSelectionSqrDistance = 40f * 40f;
    public Emote _selectedEmote;
    public readonly Label _emoteLabel = new Label();
    /// <summary>The emotes the player equipped, clockwise from the top.</summary>
    public readonly List<EmoteData> equippedEmotes = new List<EmoteData>();
    public bool IsOpen { get; private set; }

    private void Awake()
    {
        _emoteUp = new Emote(); _emoteUpRight = new Emote(); _emoteRight = new Emote(); _emoteDownRight = new Emote();
        _emoteDown = new Emote(); _emoteDownLeft = new Emote(); _emoteLeft = new Emote(); _emoteUpLeft = new Emote();
        _directionEmoteMap = new Dictionary<Vector2Int, Emote>
        {
            { new Vector2Int(0, 1), _emoteUp }, { new Vector2Int(1, 1), _emoteUpRight }, { new Vector2Int(1, 0), _emoteRight },
            { new Vector2Int(1, -1), _emoteDownRight }, { new Vector2Int(0, -1), _emoteDown }, { new Vector2Int(-1, -1), _emoteDownLeft },
            { new Vector2Int(-1, 0), _emoteLeft }, { new Vector2Int(-1, 1), _emoteUpLeft },
        };
    }

    public Emote[] Slices => new[] { _emoteUp, _emoteUpRight, _emoteRight, _emoteDownRight, _emoteDown, _emoteDownLeft, _emoteLeft, _emoteUpLeft };

    public void Open()
    {
        if (IsOpen) return;
        IsOpen = true;
        OnEmoteWheelOpened();
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        PlaySelectedEmote();
    }

    private void Update()
    {
        if (IsOpen) SelectEmote();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEmotes()
    {
        var slices = Slices;
        for (int i = 0; i < slices.Length; i++)
            slices[i].Data = i < equippedEmotes.Count ? equippedEmotes[i] : default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEmoteWheelOpened()
    {
        RefreshEmotes();
        foreach (var s in Slices) s.Select(false);
        _selectedEmote = null;
        _emoteLabel.text = "";
    }

    /// <summary>Each frame while open: the stick, or else the mouse offset from the centre, picks a slice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectEmote()
    {
        Vector2 d = InputManager.PlayerInputActions.EmoteWheel.ControllerLook.ReadValue<Vector2>();
        if (d == Vector2.zero && Mouse.current != null)
        {
            Vector2 pos = Mouse.current.position.ReadValue();
            var mouse = new Vector2(pos.x - Screen.width / 2f, pos.y - Screen.height / 2f);
            d = mouse.sqrMagnitude < _minSelectionSqrDistance ? Vector2.zero : mouse.normalized;
        }
        if (d == Vector2.zero) return;
        _directionEmoteMap.TryGetValue(new Vector2Int(Mathf.RoundToInt(d.x), Mathf.RoundToInt(d.y)), out var slice);
        foreach (var s in Slices) s.Select(s == slice);
        _selectedEmote = slice != null && slice.Data.IsValid ? slice : null;
        _emoteLabel.text = _selectedEmote != null ? _selectedEmote.Data.displayName : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySelectedEmote()
    {
        if (_selectedEmote == null) return;
        Debug.Log("Emote: " + _selectedEmote.Data.emoteID);
        _selectedEmote = null;
    }
}
