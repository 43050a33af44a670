// Stand-in for the game itself (namespaces Pigeon, Pigeon.Movement, Pigeon.UI and its global
// types): the Ouroboros shop and objective, inventory, gear, input, highlighting, the hover
// display, the gear and mission windows, and GameStartup, the one start-up the example and the
// tests call. Plain behaviour computed from what was set up; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Pigeon;
using Pigeon.Movement;
using Pigeon.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[Flags] public enum ModFlags { ClientSide = 1 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class MycoModAttribute : Attribute
{
    public MycoModAttribute(string dependencies, ModFlags flags) { }
}

public enum Rarity { Standard, Rare, Epic, Exotic }
public enum GearType { Weapon, Character }

public sealed class PlayerResource : UnityEngine.Object { }

public struct ResourceCost
{
    public PlayerResource resource;
    public int count;
    public override string ToString() => count + " " + resource.name;
}

public sealed class Upgrade
{
    public string Name;
    public Rarity Rarity;
    public Color Color;
    public int NumberID;
    public bool Skin, Stackable = true;
    public ResourceCost[] Cost = Array.Empty<ResourceCost>();
    public bool IsSkin() => Skin;
    public IEnumerable<ResourceCost> GetOuroborosCost() => Cost;
    public string GetInstanceName(UpgradeInstance instance) => Name;
}

public sealed class GearInfo
{
    public int ID;
    public string APIName;
    public int GridWidth, GridHeight;
    public readonly List<Upgrade> Upgrades = new();
    public bool HasUpgradeGrid => GridWidth > 0;
    public void GetUpgradeGridSize(out int width, out int height) { width = GridWidth; height = GridHeight; }
}

public interface IUpgradable
{
    GearInfo Info { get; }
    GearType GearType { get; }
}

public interface IGear
{
    IUpgradable Prefab { get; }
}

public sealed class Gear : MonoBehaviour, IUpgradable, IGear
{
    public GearInfo Info { get; set; }
    public GearType GearType => GearType.Weapon;
    public IUpgradable Prefab => this;
}

public sealed class UpgradeInfo
{
    public Upgrade Upgrade;
    public readonly List<UpgradeInstance> Instances = new();
    public int TotalInstancesCollected { get; private set; }
    public void SetTotalInstancesCollected(int count) => TotalInstancesCollected = count;
}

public sealed class UpgradeInstance
{
    readonly Dictionary<int, (IUpgradable gear, sbyte x, sbyte y, byte rotation)> placements = new();
    public Upgrade Upgrade { get; }
    public IUpgradable Gear { get; }
    public int InstanceID { get; }
    public bool RemoveAfterMission { get; set; }
    public bool CanStack => Upgrade.Stackable;
    public Material UIMaterial => Global.GetRarity(Upgrade.Rarity).uiMat;
    public bool IsCollected => PlayerData.GetUpgradeInfo(Gear, Upgrade).Instances.Contains(this);

    internal UpgradeInstance(IUpgradable gear, Upgrade upgrade, int id) { Gear = gear; Upgrade = upgrade; InstanceID = id; }

    public void Equip(IUpgradable gear, sbyte x, sbyte y, byte rotation, bool apply, bool playSound) => placements[gear.Info.ID] = (gear, x, y, rotation);
    public void UnequipFromAll() => placements.Clear();
    public bool IsEquipped(IUpgradable gear) => placements.ContainsKey(gear.Info.ID);

    public bool GetPosition(IUpgradable gear, ref sbyte x, ref sbyte y, ref byte rotation)
    {
        if (!placements.TryGetValue(gear.Info.ID, out var place)) return false;
        x = place.x; y = place.y; rotation = place.rotation;
        return true;
    }

    /// <summary>Removes the instance from the inventory; says whether it was there.</summary>
    public bool Destroy()
    {
        UnequipFromAll();
        return PlayerData.GetUpgradeInfo(Gear, Upgrade).Instances.Remove(this);
    }
}

public sealed class PlayerData
{
    public static PlayerData Instance { get; internal set; }
    public enum DuplicateMode { NoDupes, AllowDupes }

    public sealed class GearData { public IUpgradable Gear; }

    public struct FilterResult
    {
        public IUpgradable gear;
        public UpgradeInfo info;
    }

    public sealed class UpgradeFilterParams
    {
        public Rarity rarity;
        public IUpgradable gear;
        public DuplicateMode duplicateMode;
        public bool isTempMissionUpgrade;
        public UpgradeFilterParams(Rarity rarity, IUpgradable gear, DuplicateMode duplicateMode, int minLevel, bool skins)
        { this.rarity = rarity; this.gear = gear; this.duplicateMode = duplicateMode; }
    }

    /// <summary>Walks the instances equipped on one gear.</summary>
    public struct EquippedUpgradeEnumerator
    {
        readonly List<UpgradeInstance> equipped;
        int index;
        public EquippedUpgradeEnumerator(IUpgradable gear, bool includeHidden)
        {
            equipped = Instance.Infos(gear.Info.ID).SelectMany(i => i.Instances).Where(u => u.IsEquipped(gear)).ToList();
            index = -1;
        }
        public UpgradeInstance Upgrade => equipped[index];
        public bool MoveNext() => ++index < equipped.Count;
    }

    static List<FilterResult> upgradeBuffer = new(), upgradeDupeBuffer = new();
    static int nextInstanceId;
    readonly Dictionary<(int gear, Upgrade upgrade), UpgradeInfo> infos = new();
    readonly Dictionary<PlayerResource, int> resources = new();
    public readonly Dictionary<int, GearData> collectedGear = new();

    public static UpgradeInfo GetUpgradeInfo(IUpgradable gear, Upgrade upgrade)
    {
        var key = (gear.Info.ID, upgrade);
        if (!Instance.infos.TryGetValue(key, out var info)) Instance.infos[key] = info = new UpgradeInfo { Upgrade = upgrade };
        return info;
    }

    public static UpgradeInstance CreateUpgradeInstance(IUpgradable gear, Upgrade upgrade, bool collect)
    {
        var instance = new UpgradeInstance(gear, upgrade, ++nextInstanceId);
        if (collect) CollectInstance(instance, 0);
        return instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CollectInstance(UpgradeInstance instance, int source)
    {
        var info = GetUpgradeInfo(instance.Gear, instance.Upgrade);
        info.Instances.Add(instance); info.SetTotalInstancesCollected(info.TotalInstancesCollected + 1);
    }

    /// <summary>
    /// Fills upgradeBuffer with the filter's rarity the player has not collected and, when duplicates
    /// are allowed, upgradeDupeBuffer with the collected ones; then draws one of them by seed.
    /// </summary>
    public static FilterResult FindRandomUpgrade(UpgradeFilterParams filter, bool log, int seed)
    {
        upgradeBuffer.Clear(); upgradeDupeBuffer.Clear();
        var gears = filter.gear != null ? new[] { filter.gear } : Instance.collectedGear.Values.Select(g => g.Gear);
        foreach (var gear in gears)
            foreach (var upgrade in gear.Info.Upgrades.Where(u => u.Rarity == filter.rarity))
            {
                var result = new FilterResult { gear = gear, info = GetUpgradeInfo(gear, upgrade) };
                if (result.info.Instances.Count == 0) upgradeBuffer.Add(result);
                else if (filter.duplicateMode == DuplicateMode.AllowDupes) upgradeDupeBuffer.Add(result);
            }
        var all = upgradeBuffer.Concat(upgradeDupeBuffer).ToList();
        return all.Count == 0 ? default : all[new System.Random(seed).Next(all.Count)];
    }

    internal IEnumerable<UpgradeInfo> Infos(int gear) => infos.Where(i => i.Key.gear == gear).Select(i => i.Value).ToList();

    public int GetResource(PlayerResource resource) => resources.GetValueOrDefault(resource);
    public void AddResource(PlayerResource resource, int count, bool notify) => resources[resource] = GetResource(resource) + count;
    public bool CanAffordCost(List<ResourceCost> cost) => cost.GroupBy(c => c.resource).All(g => GetResource(g.Key) >= g.Sum(c => c.count));

    public bool TryRemoveResources(List<ResourceCost> cost)
    {
        if (!CanAffordCost(cost)) return false;
        foreach (var c in cost) resources[c.resource] -= c.count;
        return true;
    }
}

public static class GearUtil
{
    public static int Reapplied { get; private set; }
    public static void ReapplyUpgrades() => Reapplied++;
}

public sealed class RarityData { public Material collectableMat, uiMat; }
public sealed class CursorData { }

public sealed class Global : IUpgradable
{
    public static Global Instance { get; internal set; }
    internal readonly Dictionary<Rarity, RarityData> rarities = new();
    public GearInfo Info { get; } = new() { ID = 0, APIName = "Global" };
    public GearType GearType => GearType.Character;
    public Color WhiteUIColor = new(.95F, .95F, .92F), RedUIColor = new(.86F, .2F, .2F);
    public HoverInfo.WwiseEvent UnlockLoop = new() { Name = "Play_Unlock_Loop" };
    public Mesh UpgradeEngramMesh;
    public Sprite CheckmarkIcon = new() { name = "Checkmark" }, CrossIcon = new() { name = "Cross" };
    readonly CursorData pointCursor = new();
    public CursorData GetPointCursor() => pointCursor;
    public static RarityData GetRarity(Rarity rarity) => Instance.rarities[rarity];
}

public sealed class MissionManager
{
    public static MissionManager Instance { get; internal set; }
    public T GetObjective<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude).FirstOrDefault();
}

public sealed class DropPod
{
    public static DropPod Instance { get; internal set; }
    public bool IsLaunching { get; set; }
}

public class Mission { }
public sealed class OuroMission : Mission { }
public sealed class MissionData { public Mission Mission; }

public sealed class OuroRoom : MonoBehaviour { }

public sealed class OuroItemPositions : MonoBehaviour
{
    public sealed class ItemPosition
    {
        public Vector3 LocalPosition;
        public Quaternion LocalRotation = Quaternion.identity;
        public void GetGlobalPositionAndRotation(Transform parent, ref Vector3 position, ref Quaternion rotation)
        {
            position = parent.TransformPoint(LocalPosition); rotation = parent.rotation * LocalRotation;
        }
    }

    public ItemPosition[] Positions = Array.Empty<ItemPosition>();
}

public sealed class OuroStoreRoom : MonoBehaviour
{
    private GameObject[] shelves, upgrades;
    private Sprite waypointSprite;

    public bool ShelvesShown => shelves.All(s => s.activeInHierarchy);
    public bool UpgradesShown => upgrades.All(u => u.activeInHierarchy);

    /// <summary>As the prefab: shelves in place, upgrade pedestals hidden until the shop is set up.</summary>
    internal void Build()
    {
        shelves = Children("Shelf", 2, true); upgrades = Children("UpgradePedestal", 3, false);
        waypointSprite = new Sprite { name = "ShopPing" };
    }

    GameObject[] Children(string prefix, int count, bool active) => Enumerable.Range(0, count).Select(i =>
    {
        var child = new GameObject(prefix + i); child.SetActive(active); child.transform.SetParent(transform, false);
        return child;
    }).ToArray();

    /// <summary>The vanilla shop: the room comes up with its shelves and upgrade pedestals.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(OuroObjective objective, OuroItemPositions itemPositions, OuroRoom room, int seed)
    {
        gameObject.SetActive(true);
        foreach (var item in shelves.Concat(upgrades)) item.SetActive(true);
    }
}

public sealed class OuroObjective : MonoBehaviour
{
    public static bool AutoApplyUpgrades;
    private Upgrade gridStealerUpgrade;
    public bool HasEnded, ContinuingToNextLevel;
    public OuroStoreRoom StoreRoom;
    public OuroItemPositions ItemPositions;
    public OuroRoom Room;
    public int Voicelines { get; private set; }

    internal void SetGridStealer(Upgrade upgrade) => gridStealerUpgrade = upgrade;

    /// <summary>The shop appears: the voiceline plays only when asked, then the store room is set up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnShop_ClientRpc(int seed, bool playVoiceline)
    {
        if (playVoiceline) Voicelines++;
        StoreRoom.Setup(this, ItemPositions, Room, seed);
    }
}

public sealed class GameManager
{
    public static GameManager Instance { get; internal set; }
    public OuroGearWindow GearWindow { get; internal set; }

    public void OpenMenu(bool gearWindow)
    {
        GearWindow.gameObject.SetActive(true); GearWindow.Open();
        PlayerInput.IsMenuEnabled = true; PlayerInput.IsPlayerEnabled = false;
        PlayerInput.Controls.Menu.Cancel.Enable();
    }

    public void CloseMenu()
    {
        if (!GearWindow.gameObject.activeSelf) return;
        GearWindow.Close();
        PlayerInput.IsMenuEnabled = false; PlayerInput.IsPlayerEnabled = true;
        PlayerInput.Controls.Menu.Cancel.Disable();
    }
}

public sealed class Highlighter : MonoBehaviour
{
    public static Highlighter Instance { get; internal set; }
    readonly Dictionary<Transform, GameObject> pings = new();
    public object SelectedTarget { get; set; }
    public bool IsSelectedTargetInInteractRange { get; set; }
    public IReadOnlyDictionary<Transform, GameObject> Pings => pings;

    public Transform AddWaypointPing(Transform target, Sprite sprite, Color color)
    {
        RemovePing(target);
        var ping = new GameObject("Ping_" + sprite.name); ping.transform.SetParent(target, false);
        pings[target] = ping;
        return ping.transform;
    }

    public void RemovePing(Transform target)
    {
        if (pings.Remove(target, out var ping)) Destroy(ping);
    }

    /// <summary>The interact press reaches the selected target only while it offers highlighting.</summary>
    void Update()
    {
        if (PlayerInput.IsPlayerEnabled && PlayerInput.Controls.Player.Interact.WasPressedThisFrame() && IsSelectedTargetInInteractRange
            && SelectedTarget is IInteractable target && target.EnableInteractableHighlighting)
            target.Interact(Player.LocalPlayer);
    }
}

public class TargetMesh { }

public interface ISelectable
{
    GameObject gameObject { get; }
    Transform transform { get; }
    string name { get; }
}

public interface IInteractable : ISelectable
{
    bool EnableInteractableHighlighting { get; }
    void Interact(Player player);
}

namespace Pigeon
{
    public static class TextBlocks
    {
        public static int LanguageIndex { get; set; }
    }

    public abstract class HoverInfo : MonoBehaviour
    {
        public sealed class WwiseEvent { public string Name; }

        public struct AnchorParams
        {
            public Vector2 Pivot, Offset;
            public bool GamepadOnly;
        }

        public struct UnlockActionParams
        {
            public float Duration;
            public List<ResourceCost> Cost;
            public InputAction Action;
            public WwiseEvent UnlockLoop;
            public Action OnComplete;
        }

        public virtual bool CenterText => true;
        public virtual object Context => this;
        public virtual bool HasAnchor(out AnchorParams anchor) { anchor = default; return false; }
        public virtual string GetInfo(HoverInfoDisplay display) => string.Empty;
        public virtual bool GetTitle(out string title, out Color color) { title = null; color = Color.white; return false; }
        public virtual bool GetSubtitle(out string subtitle, out Color color) { subtitle = null; color = Color.white; return false; }
        public virtual Color GetOutlineColor(out Material material) { material = null; return Color.white; }
        public virtual bool GetPrimaryBinding(out InputAction binding, out string label) { binding = null; label = null; return false; }
        public virtual bool GetSecondaryBinding(out InputAction binding, out string label) { binding = null; label = null; return false; }
        public virtual bool HasUnlockAction(out UnlockActionParams data) { data = default; return false; }
        public virtual bool CanChangeCursor(out CursorData cursor) { cursor = null; return false; }
        protected virtual void OnDisable() { }
    }
}

namespace Pigeon.UI
{
    /// <summary>The shared hover panel: renders what the shown info answers into Text, and runs its hold action.</summary>
    public sealed class HoverInfoDisplay : MonoBehaviour
    {
        public static HoverInfoDisplay Instance { get; internal set; }
        float held;
        bool completed;
        public HoverInfo SelectedInfo { get; private set; }
        public string Text { get; private set; } = "";
        public bool PointerCursor { get; private set; }

        public void ShowInfo(HoverInfo info) { SelectedInfo = info; held = 0; completed = false; gameObject.SetActive(true); Refresh(); }
        public void Deactivate() { SelectedInfo = null; Text = ""; gameObject.SetActive(false); }

        public void Refresh()
        {
            var info = SelectedInfo;
            if (info == null) return;
            var text = new StringBuilder();
            if (info.GetTitle(out var title, out var titleColor)) text.AppendLine(title + " " + titleColor);
            if (info.GetSubtitle(out var subtitle, out var subtitleColor)) text.AppendLine(subtitle + " " + subtitleColor);
            text.AppendLine(info.GetInfo(this));
            text.AppendLine("Outline " + info.GetOutlineColor(out _));
            if (info.GetPrimaryBinding(out var primary, out var primaryLabel)) text.AppendLine("[" + primary.Key + "] " + primaryLabel);
            if (info.GetSecondaryBinding(out var secondary, out var secondaryLabel)) text.AppendLine("[" + secondary.Key + "] " + secondaryLabel);
            if (info.HasUnlockAction(out var unlock))
                text.AppendLine("Hold [" + unlock.Action.Key + "] " + unlock.Duration + "s: " + string.Join(", ", unlock.Cost));
            PointerCursor = info.CanChangeCursor(out _);
            Text = text.ToString().TrimEnd();
        }

        void Update()
        {
            if (SelectedInfo == null || !SelectedInfo.HasUnlockAction(out var unlock) || !unlock.Action.IsPressed()) { held = 0; completed = false; return; }
            held += Time.deltaTime;
            if (held >= unlock.Duration && !completed) { completed = true; unlock.OnComplete?.Invoke(); }
        }
    }

    public class Menu : MonoBehaviour
    {
        public void Close() { OnClose(); gameObject.SetActive(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnClose() { }
    }

    public sealed class OuroGearWindow : Menu
    {
        public static bool OpenAsUpgradeSelect;
        public static Action<UpgradeInstance> OnUpgradeSelected;
        public readonly List<UpgradeInstance> Listed = new();
        bool refresh;

        internal void Open() { Listed.Clear(); refresh = true; }

        /// <summary>The list is filled in the frame after opening, once the caller has chosen the window's mode.</summary>
        void Update()
        {
            if (!refresh) return;
            refresh = false;
            foreach (var info in PlayerData.Instance.collectedGear.Keys.SelectMany(id => PlayerData.Instance.Infos(id)))
                foreach (var instance in info.Instances) AddUpgrade(instance);
        }

        /// <summary>Vanilla lists only stackable modules.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddUpgrade(UpgradeInstance upgrade)
        {
            if (upgrade.CanStack) Listed.Add(upgrade);
        }

        /// <summary>The player picks a listed module; in upgrade-select mode it goes to the callback and the window closes.</summary>
        public void Pick(UpgradeInstance upgrade)
        {
            if (!OpenAsUpgradeSelect || !Listed.Contains(upgrade)) return;
            OnUpgradeSelected?.Invoke(upgrade);
            GameManager.Instance.CloseMenu();
        }
    }

    public sealed class RectOutline : Behaviour { public float thickness = 1.5F; }

    public sealed class DefaultButton : MonoBehaviour
    {
        public UnityEvent OnHoverEnter = new(), OnHoverExit = new(), OnClickDown = new(), OnClickUp = new();
        public Graphic MainGraphic, SecondaryGraphic;
        public PointerEventData.InputButton LastPressButton { get; private set; }
        public bool IgnoreEvents { get; set; }
        public bool Hovering { get; private set; }
        public Color DefaultColor { get; private set; }
        public void SetDefaultColor(Color color) => DefaultColor = color;

        public void Click(PointerEventData.InputButton button)
        {
            LastPressButton = button;
            if (IgnoreEvents) return;
            OnClickDown.Invoke(); OnClickUp.Invoke();
        }

        public void Hover(bool hovering)
        {
            Hovering = hovering;
            if (hovering && TryGetComponent(out HoverInfo info)) HoverInfoDisplay.Instance.ShowInfo(info);
            else if (!hovering && HoverInfoDisplay.Instance.SelectedInfo != null && HoverInfoDisplay.Instance.SelectedInfo.gameObject == gameObject) HoverInfoDisplay.Instance.Deactivate();
            if (!IgnoreEvents) (hovering ? OnHoverEnter : OnHoverExit).Invoke();
        }
    }

    public sealed class MissionInfoWindow : MonoBehaviour
    {
        private DefaultButton toggleButton;
        public MissionData Mission { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(MissionData mission)
        {
            Mission = mission;
            gameObject.SetActive(true);
            toggleButton.gameObject.SetActive(true);
        }

        /// <summary>Lays the window out as the game's prefab: a panel with the options toggle (label, icon, knob in a track).</summary>
        internal void Build()
        {
            ((RectTransform)transform).sizeDelta = new Vector2(400, 300);
            var toggle = UI("OptionsToggle", transform, 120, 40);
            ((RectTransform)toggle.transform).anchoredPosition = new Vector2(0, -120);
            toggleButton = toggle.AddComponent<DefaultButton>();
            toggle.AddComponent<Image>();
            toggle.AddComponent<RectOutline>();
            UI("Label", toggle.transform, 60, 30).AddComponent<TMPro.TextMeshProUGUI>().text = "Options";
            toggleButton.SecondaryGraphic = UI("Icon", toggle.transform, 20, 20).AddComponent<Image>();
            toggleButton.MainGraphic = UI("Knob", UI("Track", toggle.transform, 60, 24).transform, 20, 20).AddComponent<Image>();
        }

        static GameObject UI(string name, Transform parent, float width, float height)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            ((RectTransform)gameObject.transform).sizeDelta = new Vector2(width, height);
            return gameObject;
        }
    }
}

namespace Pigeon.Movement
{
    public sealed class Character : MonoBehaviour, IUpgradable
    {
        public GearInfo Info { get; set; }
        public GearType GearType => GearType.Character;
    }

    public sealed class Player : MonoBehaviour
    {
        public static Player LocalPlayer { get; internal set; }
        public bool IsAlive { get; set; } = true;
        public Character Character { get; internal set; }
        public IGear[] Gear { get; internal set; }
    }

    public sealed class PlayerLook
    {
        public static Camera LocalUICamera { get; internal set; }
    }

    public sealed class GameControls
    {
        public sealed class PlayerActions { public InputAction Interact = new("Interact", "E"); }
        public sealed class MenuActions { public InputAction Cancel = new("Cancel", "Esc"); }
        public readonly PlayerActions Player = new();
        public readonly MenuActions Menu = new();
    }

    public static class PlayerInput
    {
        public static GameControls Controls { get; internal set; }
        public static bool IsPlayerEnabled { get; internal set; }
        public static bool IsMenuEnabled { get; internal set; }
    }
}
