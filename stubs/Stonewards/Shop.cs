// Stand-in for Stonewards' meta shop (namespace Ixvano): ShopMenu with its upgradables, UnlockableManager,
// IUpgradable/IUnlockable, UnlockableCategory, UpgradableData, ResourceManager (gold), SaveManager and
// SaveBackupManager; and MyBox.Singleton<T>.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace MyBox
{
    public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance => _instance != null ? _instance : (_instance = FindObjectOfType<T>());

        protected virtual void Awake() => _instance = this as T;
    }
}

namespace Ixvano
{
    public enum UnlockableCategory { Upgrades }

    public interface IUnlockable
    {
        string ID { get; }
        bool Unlockable { get; }
        string GetLocalizedTitle();
        string GetLocalizedDescription();
    }

    public interface IUpgradable : IUnlockable
    {
        int MaxLevel { get; }
        int GetMetaCurrencyCost(int nextLevel);
    }

    /// <summary>A saved level of one upgradable.</summary>
    public class UpgradableData
    {
        public string ID;
        public int Level;
        public bool Acquired;
    }

    /// <summary>A plain game upgradable: a title, a base price growing by a step per level.</summary>
    public class Upgradable : IUpgradable
    {
        public string ID { get; set; }
        public string Title;
        public string Description;
        public int BasePrice, PriceStep;
        public int MaxLevel { get; set; } = 5;
        public bool Unlockable => true;
        public int GetMetaCurrencyCost(int nextLevel) => BasePrice + PriceStep * (nextLevel - 1);
        public string GetLocalizedTitle() => Title;
        public string GetLocalizedDescription() => Description;
    }

    public class UnlockableManager : MonoBehaviour
    {
        public static UnlockableManager Instance;
        public List<UpgradableData> upgradableDatas = new List<UpgradableData>();
        public readonly List<IUpgradable> gameUpgradables = new List<IUpgradable>();
        private readonly HashSet<string> _purchasable = new HashSet<string>();

        private void Awake() => Instance = this;

        private static UpgradableData Find(string id, List<UpgradableData> datas)
        {
            if (datas != null) foreach (var d in datas) if (d.ID == id) return d;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetUpgradableLevel(IUpgradable _Upgradable, List<UpgradableData> _UpgradableDatas)
            => Find(_Upgradable.ID, _UpgradableDatas)?.Level ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetUpgradableLevel(IUpgradable _Upgradable) => GetUpgradableLevel(_Upgradable, upgradableDatas);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsItemAcquired(IUnlockable _Unlockable) => IsItemAcquired(_Unlockable, upgradableDatas);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsItemAcquired(IUnlockable _Unlockable, List<UpgradableData> _UpgradableDatas)
            => Find(_Unlockable.ID, _UpgradableDatas)?.Acquired ?? false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsItemPurchasable(IUnlockable _Unlockable) => _Unlockable.Unlockable && _purchasable.Contains(_Unlockable.ID);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetObjectPurchasable(IUnlockable _Unlockable, bool _Purchasable)
        {
            if (_Purchasable) _purchasable.Add(_Unlockable.ID);
            else _purchasable.Remove(_Unlockable.ID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AcquireObject(IUnlockable _Unlockable)
        {
            var d = Find(_Unlockable.ID, upgradableDatas);
            if (d == null) upgradableDatas.Add(d = new UpgradableData { ID = _Unlockable.ID });
            d.Acquired = true;
        }

        /// <summary>Buys the next level: takes the gold, raises the level, saves.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LevelUpUpgradable(IUpgradable _Upgradable)
        {
            int level = GetUpgradableLevel(_Upgradable);
            if (level >= _Upgradable.MaxLevel) return;
            int price = _Upgradable.GetMetaCurrencyCost(level + 1);
            if (!ResourceManager.HasMoney(price)) return;
            ResourceManager.Instance.RemoveMetaCurrency(price);
            AcquireObject(_Upgradable);
            Find(_Upgradable.ID, upgradableDatas).Level = level + 1;
            MyBox.Singleton<SaveManager>.Instance.TrySave(SaveBackupManager.BackupReason.Normal);
        }
    }

    /// <summary>The shop's upgrades page.</summary>
    public class ShopMenu : BaseMenu
    {
        public List<IUpgradable> upgradables = new List<IUpgradable>();

        public override void Open()
        {
            InitUnlockablesAndUpgradables();
            base.Open();
        }

        /// <summary>Fills the page with the game's upgradables (once each) and makes them purchasable.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitUnlockablesAndUpgradables()
        {
            var manager = UnlockableManager.Instance;
            foreach (var u in manager.gameUpgradables)
            {
                if (!upgradables.Contains(u)) upgradables.Add(u);
                manager.SetObjectPurchasable(u, true);
            }
        }

        /// <summary>The card as the page shows it: title, level, next price, description.</summary>
        public string CardText(IUpgradable u)
        {
            var manager = UnlockableManager.Instance;
            int level = manager.GetUpgradableLevel(u);
            var sb = new StringBuilder();
            sb.Append(u.GetLocalizedTitle()).Append(" | level ").Append(level).Append('/').Append(u.MaxLevel);
            sb.Append(level >= u.MaxLevel ? " | max" : " | " + u.GetMetaCurrencyCost(level + 1) + " gold");
            if (!manager.IsItemAcquired(u)) sb.Append(" | not acquired");
            if (!manager.IsItemPurchasable(u)) sb.Append(" | locked");
            sb.Append(" | ").Append(u.GetLocalizedDescription().Replace("\n", " / "));
            return sb.ToString();
        }

        /// <summary>The card's buy button.</summary>
        public void Purchase(IUpgradable u)
        {
            if (UnlockableManager.Instance.IsItemPurchasable(u)) UnlockableManager.Instance.LevelUpUpgradable(u);
        }
    }

    public class ResourceManager : MonoBehaviour
    {
        public static ResourceManager Instance;
        public int metaCurrency;

        private void Awake() => Instance = this;

        public static bool HasMoney(int _Amount) => Instance != null && Instance.metaCurrency >= _Amount;

        public void RemoveMetaCurrency(int _Amount) => metaCurrency = Mathf.Max(0, metaCurrency - _Amount);

        public void AddMetaCurrency(int _Amount) => metaCurrency += _Amount;
    }

    public class SaveBackupManager
    {
        public enum BackupReason { Normal }
    }

    /// <summary>The game's meta save (gold and upgrade levels) in a text file under the persistent data folder.</summary>
    public class SaveManager : MyBox.Singleton<SaveManager>
    {
        public bool TrySave(SaveBackupManager.BackupReason _Reason)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("gold=").Append(ResourceManager.Instance != null ? ResourceManager.Instance.metaCurrency : 0).Append('\n');
                if (UnlockableManager.Instance != null)
                    foreach (var d in UnlockableManager.Instance.upgradableDatas) sb.Append(d.ID).Append('=').Append(d.Level).Append('\n');
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(Path.Combine(Application.persistentDataPath, "save.txt"), sb.ToString());
                Debug.Log("Game saved (" + _Reason + ").");
                return true;
            }
            catch (IOException) { return false; }
        }
    }
}
