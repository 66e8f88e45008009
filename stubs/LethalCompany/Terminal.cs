// Stand-in for the game's terminal (Terminal, TerminalNode) and HUD (HUDManager).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int playSyncedClip = -1;
}

public class Terminal : NetworkBehaviour
{
    public const int StartingCredits = 60;
    public TMP_InputField screenText;
    public int textAdded, groupCredits = StartingCredits, numberOfItemsInDropship;
    public TerminalNode currentNode;
    /// <summary>The words the terminal knows, each with the node it shows.</summary>
    public readonly Dictionary<string, TerminalNode> words = new Dictionary<string, TerminalNode>();
    public TerminalNode unknownWordNode;

    /// <summary>The node for what was typed after the last output, or null for a word it does not know.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        string typed = text.Substring(text.Length - Mathf.Clamp(textAdded, 0, text.Length));
        string[] said = new string(typed.Where(c => !char.IsPunctuation(c)).ToArray()).ToLowerInvariant()
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Only an exact first word matches here; the game's terminal also matches keywords with
        // their verbs and shortened words.
        return said.Length > 0 && words.TryGetValue(said[0], out var node) ? node : null;
    }

    /// <summary>Enter pressed: the answer to the typed line replaces or follows the screen text.</summary>
    public void OnSubmit()
    {
        LoadNewNode(ParsePlayerSentence() ?? unknownWordNode);
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = (node.clearPreviousText ? "" : screenText.text + "\n") + "\n\n" + node.displayText;
        textAdded = 0;
    }

    public void TypeText(string s)
    {
        screenText.text += s;
        textAdded += s.Length;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        if (IsServer) Rpc.ToClients("LC.Credits", w => { w.WriteValueSafe(newGroupCredits); w.WriteValueSafe(numItemsInShip); });
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI weightCounter, chatText, tipsPanelHeader, tipsPanelBody;
    public Image[] itemSlotIcons;
    private float _tipUntil;

    private void Awake() { Instance = this; }

    private void Update()
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me != null && weightCounter != null)
            weightCounter.text = Mathf.RoundToInt(Mathf.Clamp(me.carryWeight - 1f, 0f, 100f) * 105f) + " lb";
        if (tipsPanelHeader != null && tipsPanelHeader.gameObject.activeSelf && Time.time > _tipUntil)
        {
            tipsPanelHeader.gameObject.SetActive(false);
            tipsPanelBody.gameObject.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // isWarning, useSave and prefsKey are ignored, so every call shows the tip; in the game,
        // useSave shows a tip only once per saved key.
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
        tipsPanelHeader.gameObject.SetActive(true);
        tipsPanelBody.gameObject.SetActive(true);
        _tipUntil = Time.time + 5f;
        Debug.Log($"[Tip] {headerText}: {bodyText}");
    }
}
