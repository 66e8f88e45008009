// Stand-in for Stonewards' scene: the managers the game keeps loaded (game, input, items, audio, notifications,
// menus, shop, emote wheel), a few items and emotes, the two languages, and the players Mirror spawns.
using System.Collections.Generic;
using Ixvano;
using Mirror;
using RPG;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public static class StonewardsScene
{
    /// <summary>Builds the managers, once per process (they are kept across levels).</summary>
    public static void Build()
    {
        var root = new GameObject("Managers");
        Object.DontDestroyOnLoad(root);

        foreach (var code in new[] { "en", "pt-BR" }) LocalizationSettings.AvailableLocales.Locales.Add(Locale.CreateLocale(code));
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[0];

        root.AddComponent<InputManager>();
        var items = root.AddComponent<ItemManager>();
        items.items.Add(Item("ORE_COPPER", "Copper ore", "Minério de cobre", 20, Rarity.Common));
        items.items.Add(Item("ORE_IRON", "Iron ore", "Minério de ferro", 20, Rarity.Uncommon));
        items.items.Add(Item("GEM_RUBY", "Ruby", "Rubi", 10, Rarity.Epic));
        items.items.Add(Item("POTION_HEALTH", "Health potion", "Poção de vida", 5, Rarity.Uncommon));
        items.items.Add(Item("SWORD_STEEL", "Steel sword", "Espada de aço", 1, Rarity.Rare));
        items.items.Add(Item("CROWN_GOLD", "Golden crown", "Coroa de ouro", 1, Rarity.Legendary));

        var audio = root.AddComponent<AudioManager>();
        audio.uiAudioDataSo = ScriptableObject.CreateInstance<NetworkedAudioDataSo>();
        audio.uiAudioDataSo.sounds = new[]
        {
            Sound("UI_BUTTON_HOVER", 0.5f), Sound("UI_BUTTON_SELECTION", 0.8f), Sound("UI_MENU_OPEN", 1f),
        };
        root.AddComponent<NotificationHolder>();
        GameEvents.OnItemCollected += (id, count) =>
        {
            var data = ItemManager.Instance.GetItemDataSoByID(id);
            NotificationHolder.Instance.CreateNotification(new BasicNotification
                { Icon = data != null ? data.itemIcon : null, Description = "+" + count + " " + (data != null ? data.GetLocalizedName() : id) });
        };

        var craft = root.AddComponent<CraftManager>();
        craft.craftMenu = new GameObject("CraftMenu").AddComponent<CraftMenu>();
        craft.craftMenu.transform.SetParent(root.transform);
        var pause = new GameObject("PauseMenu").AddComponent<BaseMenu>();
        pause.InputState = InputManager.InputState.Pause;
        pause.transform.SetParent(root.transform);

        var unlockables = root.AddComponent<UnlockableManager>();
        unlockables.gameUpgradables.Add(new Upgradable { ID = "UPG_HEALTH", Title = "Vitality", Description = "More health.", BasePrice = 100, PriceStep = 100 });
        unlockables.gameUpgradables.Add(new Upgradable { ID = "UPG_MINING", Title = "Mining", Description = "Mine faster.", BasePrice = 150, PriceStep = 50 });
        root.AddComponent<ResourceManager>();
        root.AddComponent<SaveManager>();
        var shop = new GameObject("ShopMenu").AddComponent<ShopMenu>();
        shop.transform.SetParent(root.transform);

        var wheel = new GameObject("EmoteWheel").AddComponent<EmoteWheel>();
        wheel.transform.SetParent(root.transform);
        foreach (var (id, name) in new[] { ("WAVE", "Wave"), ("DANCE", "Dance"), ("CHEER", "Cheer"), ("POINT", "Point"), ("SIT", "Sit") })
            wheel.equippedEmotes.Add(new EmoteData { emoteID = id, displayName = name, icon = Icon("Emote_" + id) });

        var game = root.AddComponent<GameManager>();
        game.IsInitialized = true;
    }

    /// <summary>A player object (Mirror's player prefab), with a filled bag: on the host for a connection, on a
    /// joining machine (conn null) as its local player.</summary>
    public static FirstPersonController SpawnPlayer(NetworkConnectionToClient conn, string name, ulong id, bool local)
    {
        var go = new GameObject("Player " + name);
        Object.DontDestroyOnLoad(go);
        // In Mirror, isLocalPlayer has an internal setter and is set by Mirror when the local
        // player object starts, so it cannot be assigned from game code; this stub's
        // NetworkIdentity lets the flag be set directly, before AddPlayerForConnection runs.
        go.AddComponent<NetworkIdentity>().isLocalPlayer = local;
        var player = go.AddComponent<FirstPersonController>();
        player.playerName = name;
        player.playerID = id;
        go.AddComponent<PlayerStats>();
        go.AddComponent<PlayerEquipment>();
        var inv = go.AddComponent<InventorySystem>();
        inv.player = player;
        inv.Build(12, new Dictionary<int, string> { { 13, "POTION_HEALTH" } });
        inv.AddItem("ORE_COPPER", 15);
        inv.AddItem("ORE_IRON", 25);
        inv.AddItem("SWORD_STEEL", 1);
        inv.AddItem("GEM_RUBY", 3);
        if (conn != null) NetworkServer.AddPlayerForConnection(conn, go);
        if (local) GameManager.Instance.LocalPlayer = player;
        return player;
    }

    private static ItemDataSO Item(string id, string en, string pt, int stack, Rarity rarity)
    {
        var item = ScriptableObject.CreateInstance<ItemDataSO>();
        item.name = id;
        item.itemID = id;
        item.nameEn = en;
        item.namePt = pt;
        item.isStackable = stack > 1;
        item.maxStackSize = stack;
        item.Rarity = rarity;
        item.itemIcon = Icon("Icon_" + id);
        return item;
    }

    private static Sprite Icon(string name)
    {
        var texture = new Texture2D(16, 16) { name = name };
        var sprite = Sprite.Create(texture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static NetworkedAudioData Sound(string id, float volume)
        => new NetworkedAudioData { soundID = id, volume = volume, clips = new[] { AudioClip.Create(id.ToLowerInvariant(), 4410, 1, 44100, false) } };
}
