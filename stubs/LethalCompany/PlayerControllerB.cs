// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): four hand slots and a utility slot,
// grabbing by a ray from the camera, dropping, switching slots, carry weight and the input handlers. A grab
// and a death happen on every machine (Rpc).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public bool isPlayerControlled, isPlayerDead, isTypingChat, inTerminalMenu, disableLookInput;
        public bool isGrabbingObjectAnimation, inSpecialInteractAnimation, activatingItem, performingEmote;
        public bool isInsideFactory, isInElevator, isInHangarShipRoom, twoHanded;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;
        public FlashlightItem pocketedFlashlight;
        public int currentItemSlot;
        public float carryWeight = 1f, grabDistance = 3f, grabObjectAnimationTime = 0.1f;
        public Camera gameplayCamera;
        public Transform localItemHolder, serverItemHolder;
        public Light helmetLight;
        public AudioSource itemAudio, movementAudio;
        public QuickMenuManager quickMenuManager;
        private int _grabDone;   // the frame the grab ends (in frames: the same length however long the game has run)

        /// <summary>This machine's player from now on; a joining client then asks the host who holds what.</summary>
        public void BecomeLocalPlayer()
        {
            isPlayerControlled = true;
            gameplayCamera.enabled = true;
            BindInput();
            GameNetworkManager.Instance.localPlayerController = this;
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && !IsServer)
                StartOfRound.Instance.SyncAlreadyHeldObjectsServerRpc((int)NetworkManager.Singleton.LocalClientId);
        }

        /// <summary>The local player's controls (the game's default bindings).</summary>
        public void BindInput()
        {
            var input = new InputActionMap("Player");
            input.AddAction("Interact", InputActionType.Button, "<Keyboard>/e").performed += Interact_performed;
            input.AddAction("Discard", InputActionType.Button, "<Keyboard>/g").performed += Discard_performed;
            InputAction use = input.AddAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton");
            use.performed += ActivateItem_performed;
            use.canceled += ActivateItem_canceled;
            input.AddAction("Emote1", InputActionType.Button, "<Keyboard>/1").performed += Emote1_performed;
            input.AddAction("ScrollMouse", InputActionType.Button, "<Keyboard>/tab").performed += ScrollMouse_performed;
            input.Enable();
        }

        private void Update()
        {
            if (isGrabbingObjectAnimation && Time.frameCount >= _grabDone) isGrabbingObjectAnimation = false;
        }

        private bool Busy => !isPlayerControlled || isPlayerDead || inTerminalMenu || isTypingChat ||
                             (quickMenuManager != null && quickMenuManager.isMenuOpen);

        /// <summary>Grabs the prop the camera looks at into the current slot, or the first free one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (Busy || isGrabbingObjectAnimation || twoHanded || gameplayCamera == null) return;
            var ray = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (!Physics.Raycast(ray, out RaycastHit hit, grabDistance, 1073742656) || hit.collider.gameObject.layer == 8 ||
                hit.collider.tag != "PhysicsProp") return;
            var g = hit.collider.GetComponent<GrabbableObject>();
            if (g == null || !g.grabbable || g.isHeld || g.isPocketed) return;
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0) return;
            isGrabbingObjectAnimation = true;
            _grabDone = Time.frameCount + Mathf.RoundToInt(grabObjectAnimationTime * Host.FramesPerSecond);
            // Here the grab happens at once and is then announced to the other machines; in the
            // game, the client first asks the server through GrabObjectServerRpc.
            Hold(g, slot);
            int index = (int)playerClientId;
            Rpc.ToOthers("LC.Grab", w => { w.WriteValueSafe(index); w.WriteValueSafe(g.NetworkObjectId); w.WriteValueSafe(slot); });
        }

        /// <summary>Another machine's player grabbed an item: this machine's copy of that player takes it.</summary>
        public void GrabbedElsewhere(GrabbableObject g, int slot)
        {
            if (g != null && !g.isHeld) Hold(g, slot);
        }

        private void Hold(GrabbableObject g, int slot)
        {
            g.isHeld = true;
            g.hasHitGround = false;
            g.playerHeldBy = this;
            g.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            g.EnablePhysics(false);
            g.heldByPlayerOnServer = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
            carryWeight = Mathf.Clamp(carryWeight + (g.itemProperties.weight - 1f), 1f, 10f);
            SwitchToItemSlot(slot, g);
        }

        /// <summary>Selects a hand slot (filling it first when an item is given) and holds what is in it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            GrabbableObject now = slot >= 0 && slot < ItemSlots.Length ? ItemSlots[slot] : slot == 50 ? ItemOnlySlot : null;
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != now && currentlyHeldObjectServer.playerHeldBy == this)
                currentlyHeldObjectServer.PocketItem();
            currentlyHeldObjectServer = now;
            twoHanded = now != null && now.itemProperties.twoHanded;
            if (now != null) now.EquipItem();
            var hud = HUDManager.Instance;
            if (fillSlotWithItem != null && hud != null && IsOwner && slot < hud.itemSlotIcons.Length)
            {
                hud.itemSlotIcons[slot].sprite = fillSlotWithItem.itemProperties.itemIcon;
                hud.itemSlotIcons[slot].enabled = true;
            }
        }

        /// <summary>Puts an item down at the target and frees the slot it was in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropHeldItem(GrabbableObject itemToDrop, bool itemsFall, bool disconnecting, Vector3 playerPosition,
            Vector3 targetPosition, Vector3 targetRotation, Vector3 cameraPosition, Vector3 cameraRotation, bool droppedInShip, bool droppedInElevator)
        {
            // Unlike the game, this stub ignores itemsFall, disconnecting and the player and
            // camera positions: the item is set straight at targetPosition with no fall.
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != itemToDrop) continue;
                ItemSlots[i] = null;
                var hud = HUDManager.Instance;
                if (hud != null && IsOwner && i < hud.itemSlotIcons.Length) hud.itemSlotIcons[i].enabled = false;
            }
            if (ItemOnlySlot == itemToDrop) ItemOnlySlot = null;
            if (currentlyHeldObjectServer == itemToDrop) { currentlyHeldObjectServer = null; twoHanded = false; }
            itemToDrop.parentObject = null;
            itemToDrop.transform.position = targetPosition;
            itemToDrop.transform.eulerAngles = targetRotation;
            itemToDrop.isInShipRoom = droppedInShip;
            itemToDrop.isInElevator = droppedInElevator;
            itemToDrop.isInFactory = isInsideFactory;
            itemToDrop.DiscardItem();
        }

        /// <summary>The local player dies: the hands empty on every machine.</summary>
        public void Die()
        {
            DiedElsewhere();
            int index = (int)playerClientId;
            Rpc.ToOthers("LC.Died", w => w.WriteValueSafe(index));
        }

        public void DiedElsewhere()
        {
            if (isPlayerDead) return;
            DropAllHeldItems();
            isPlayerDead = true;
            Debug.Log($"{playerUsername} died");
        }

        /// <summary>Death or leaving: every hand item goes down at the player's feet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool setInShip = false, bool setInElevator = false,
            Vector3 syncedPlayerPosition = default, Vector3 syncedPlayerCamPosition = default, Vector3 syncedPlayerCamRotation = default)
        {
            Vector3 at = syncedPlayerPosition != default ? syncedPlayerPosition : transform.position;
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] != null)
                    DropHeldItem(ItemSlots[i], itemsFall, disconnecting, at, at + new Vector3(0.3f * i, 0.2f, 0.4f), Vector3.zero,
                        syncedPlayerCamPosition, syncedPlayerCamRotation, isInHangarShipRoom, isInElevator);
            if (ItemOnlySlot != null)
                DropHeldItem(ItemOnlySlot, itemsFall, disconnecting, at, at, Vector3.zero, syncedPlayerCamPosition, syncedPlayerCamRotation, isInHangarShipRoom, isInElevator);
            carryWeight = 1f;
        }

        /// <summary>Drops the item in hand where the player stands (the G key).</summary>
        public void DiscardHeldObject()
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return;
            carryWeight = Mathf.Clamp(carryWeight - (g.itemProperties.weight - 1f), 1f, 10f);
            Vector3 at = transform.position + transform.forward * 0.5f;
            // This drop stays on this machine and puts the item half a unit ahead; the game's
            // discard throws the item to the floor and syncs it through a server RPC.
            DropHeldItem(g, true, false, transform.position, at, Vector3.zero, gameplayCamera != null ? gameplayCamera.transform.position : at,
                Vector3.zero, isInHangarShipRoom, isInElevator);
        }

        /// <summary>The player moved between rooms: the hand items take the room's flags.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAllItemsInElevator(bool inShipRoom, bool inElevator)
        {
            isInHangarShipRoom = inShipRoom;
            isInElevator = inElevator;
            foreach (var g in ItemSlots)
                if (g != null) SetItemInElevator(inShipRoom, inElevator, g);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            // Only the two flags are set here; the game's version also counts scrap newly brought
            // into the ship room as collected.
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!Busy) BeginGrabObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (!Busy) DiscardHeldObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (Busy || currentlyHeldObjectServer == null) return;
            activatingItem = true;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_canceled(InputAction.CallbackContext context)
        {
            activatingItem = false;
        }

        // The item uses, inspecting and the second emote exist for the plugin's patches: no stand-in item has them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemSecondaryUse_performed(InputAction.CallbackContext context) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemTertiaryUse_performed(InputAction.CallbackContext context) { }

        /// <summary>Next hand slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            if (!Busy && !twoHanded) SwitchToItemSlot((currentItemSlot + 1) % ItemSlots.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InspectItem_performed(InputAction.CallbackContext context) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Emote1_performed(InputAction.CallbackContext context)
        {
            if (!Busy && currentlyHeldObjectServer == null) performingEmote = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Emote2_performed(InputAction.CallbackContext context) { }
    }
}
