// Stand-in for the game's items: GrabbableObject, FlashlightItem, Item, AllItemsList, ScanNodeProperties.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public float weight = 1f;
    public bool twoHanded, isScrap;
    public int creditsWorth, minValue, maxValue;
    public Sprite itemIcon;
    public Vector3 restingRotation;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class ScanNodeProperties : MonoBehaviour { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, isPocketed, hasHitGround, heldByPlayerOnServer, isBeingUsed;
    public bool isInFactory, isInElevator, isInShipRoom;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public float fallTime;
    public int scrapValue;

    protected virtual void LateUpdate()
    {
        // Only the position follows the holder here; the game's item also copies the holder's
        // rotation and applies its offsets.
        if (parentObject != null) transform.position = parentObject.position;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }

    public void SetScrapValue(int setValueTo)
    {
        // Only the field changes here; the game's version also writes the value into the item's
        // scan node.
        scrapValue = setValueTo;
    }

    public virtual void EquipItem()
    {
        isPocketed = false;
        EnableItemMeshes(true);
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
    }

    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        heldByPlayerOnServer = false;
        playerHeldBy = null;
        fallTime = 0f;
        EnableItemMeshes(true);
        EnablePhysics(true);
    }

    public virtual void UseItemOnClient(bool buttonDown = true)
    {
        // The game's version checks battery and cooldown, runs ItemActivate and syncs through the
        // server; this stub only flips isBeingUsed.
        isBeingUsed = !isBeingUsed;
    }
}

public class FlashlightItem : GrabbableObject
{
    public bool usingPlayerHelmetLight;
    public Light flashlightBulb, flashlightBulbGlow;

    public override void UseItemOnClient(bool buttonDown = true)
    {
        base.UseItemOnClient(buttonDown);
        flashlightBulb.enabled = flashlightBulbGlow.enabled = isBeingUsed;
    }

    /// <summary>A lit flashlight put away keeps shining from the player's helmet.</summary>
    public override void PocketItem()
    {
        base.PocketItem();
        if (!isBeingUsed || playerHeldBy == null) return;
        flashlightBulb.enabled = flashlightBulbGlow.enabled = false;
        usingPlayerHelmetLight = true;
        playerHeldBy.pocketedFlashlight = this;
        if (playerHeldBy.helmetLight != null) playerHeldBy.helmetLight.enabled = true;
    }

    public override void EquipItem()
    {
        base.EquipItem();
        if (usingPlayerHelmetLight && playerHeldBy != null)
        {
            usingPlayerHelmetLight = false;
            playerHeldBy.pocketedFlashlight = null;
            if (playerHeldBy.helmetLight != null) playerHeldBy.helmetLight.enabled = false;
        }
        flashlightBulb.enabled = flashlightBulbGlow.enabled = isBeingUsed;
    }
}
