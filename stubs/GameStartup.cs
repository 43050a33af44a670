// Stand-in for the game's start-up, the one place the example and the tests call: the global
// objects, shaders, sound engine, input, camera and hover display, the local player with gear and
// inventory, and the host's calls that spawn an Ouroboros shop or open the mission window.
using System.Collections.Generic;
using Pigeon.Movement;
using Pigeon.UI;
using Unity.Netcode;
using UnityEngine;

public static class GameStartup
{
    public static PlayerResource Currency { get; private set; }
    public static Gear Rifle { get; private set; }
    public static Character Character { get; private set; }
    public static readonly Dictionary<string, Upgrade> Upgrades = new();

    public static void Start(int currency = 200)
    {
        Engine.Reset(); Upgrades.Clear();
        Shader.Clear();
        Shader.Register("Shader Graphs/PastelObjUV", "_BaseColor", "_Color", "_ShadowColor", "_MainTex", "_SecondaryTex", "_MainTexTile", "_SecondaryTexTile",
            "_MainBlend", "_SunColorIntensity", "_Infection", "_SpecularMap", "_Smoothness", "_Metallic", "_Emission", "_UseEmission", "_EmissionColor");
        Shader.Register("UI/Default", "_Color", "_Stencil", "_StencilOp", "_StencilComp", "_StencilReadMask", "_StencilWriteMask", "_ColorMask");
        AkUnitySoundEngine.Init();
        NetworkManager.Singleton = null;
        OuroGearWindow.OpenAsUpgradeSelect = false; OuroGearWindow.OnUpgradeSelected = null;
        OuroObjective.AutoApplyUpgrades = false; Pigeon.TextBlocks.LanguageIndex = 0;

        var pastel = Shader.Find("Shader Graphs/PastelObjUV");
        var engram = new Mesh { name = "UpgradeEngram", vertices = new[] { new Vector3(-.2F, 0, 0), new Vector3(.2F, 0, 0), new Vector3(0, .6F, 0) } };
        engram.RecalculateBounds();
        Global.Instance = new Global { UpgradeEngramMesh = engram };
        foreach (Rarity rarity in System.Enum.GetValues(typeof(Rarity)))
            Global.Instance.rarities[rarity] = new RarityData { collectableMat = new Material(pastel) { name = rarity + "Collectable" }, uiMat = new Material(Shader.Find("UI/Default")) { name = rarity + "UI" } };

        PlayerInput.Controls = new GameControls(); PlayerInput.Controls.Player.Interact.Enable();
        PlayerInput.IsPlayerEnabled = true; PlayerInput.IsMenuEnabled = false;
        var camera = new GameObject("UICamera").AddComponent<Camera>();
        PlayerLook.LocalUICamera = camera;
        var canvas = new GameObject("Canvas").AddComponent<Canvas>();
        canvas.worldCamera = camera;
        var display = new GameObject("HoverInfoDisplay"); display.transform.SetParent(canvas.transform, false);
        HoverInfoDisplay.Instance = display.AddComponent<HoverInfoDisplay>(); display.SetActive(false);
        Highlighter.Instance = new GameObject("Highlighter").AddComponent<Highlighter>();
        MissionManager.Instance = new MissionManager(); DropPod.Instance = new DropPod();
        var gearWindow = new GameObject("OuroGearWindow"); gearWindow.SetActive(false); gearWindow.transform.SetParent(canvas.transform, false);
        GameManager.Instance = new GameManager { GearWindow = gearWindow.AddComponent<OuroGearWindow>() };

        Currency = new PlayerResource { name = "Ouro" };
        PlayerData.Instance = new PlayerData();
        PlayerData.Instance.AddResource(Currency, currency, false);
        var player = new GameObject("LocalPlayer").AddComponent<Player>();
        Rifle = player.gameObject.AddComponent<Gear>(); Rifle.Info = new GearInfo { ID = 1, APIName = "Rifle", GridWidth = 5, GridHeight = 4 };
        Character = player.gameObject.AddComponent<Character>(); Character.Info = new GearInfo { ID = 100, APIName = "Character", GridWidth = 6, GridHeight = 5 };
        player.Character = Character; player.Gear = new IGear[] { Rifle };
        Player.LocalPlayer = player;
        foreach (var gear in new IUpgradable[] { Global.Instance, Rifle, Character })
            PlayerData.Instance.collectedGear[gear.Info.ID] = new PlayerData.GearData { Gear = gear };

        Add(Rifle, "Sling", Rarity.Standard, 10);
        foreach (var name in new[] { "Hot Barrel", "Quick Bolt", "Slick Stock" }) Add(Rifle, name, Rarity.Rare, 25);
        Add(Rifle, "Long Mag", Rarity.Rare, 25).Stackable = false;
        Add(Rifle, "Gold Finish", Rarity.Rare, 25).Skin = true;
        Add(Rifle, "Overclock", Rarity.Epic, 60);
        Add(Character, "Thick Skin", Rarity.Rare, 25); Add(Character, "Light Step", Rarity.Rare, 25); Add(Character, "Grid Stealer", Rarity.Standard, 10);
        Add(Global.Instance, "Lucky Coin", Rarity.Rare, 25);
    }

    static Upgrade Add(IUpgradable gear, string name, Rarity rarity, int cost)
    {
        var upgrade = new Upgrade { Name = name, Rarity = rarity, NumberID = Upgrades.Count + 1, Color = rarity == Rarity.Rare ? new Color(.2F, .5F, 1) : new Color(.7F, .3F, 1), Cost = new[] { new ResourceCost { resource = Currency, count = cost } } };
        gear.Info.Upgrades.Add(upgrade); Upgrades[name] = upgrade;
        return upgrade;
    }

    /// <summary>Collects a module into the inventory; temporary ones are removed after the mission.</summary>
    public static UpgradeInstance Give(IUpgradable gear, string upgrade, bool temporary)
    {
        var instance = PlayerData.CreateUpgradeInstance(gear, Upgrades[upgrade], true);
        instance.RemoveAfterMission = temporary;
        return instance;
    }

    /// <summary>
    /// An Ouroboros stage with a shop room at the slot (its floor a box collider on layer 0 under
    /// the room), then the objective spawns the shop as the game does.
    /// </summary>
    public static OuroObjective SpawnShop(int seed, Vector3 slot, Vector3 facing)
    {
        var objective = new GameObject("OuroObjective").AddComponent<OuroObjective>();
        objective.SetGridStealer(Upgrades["Grid Stealer"]);
        var room = new GameObject("OuroRoom").AddComponent<OuroRoom>();
        room.transform.SetPositionAndRotation(slot, Quaternion.LookRotation(facing, Vector3.up));
        var floor = new GameObject("Floor"); floor.transform.SetParent(room.transform, false);
        floor.transform.localPosition = new Vector3(0, -1.5F, 0);
        floor.AddComponent<BoxCollider>().size = new Vector3(12, .2F, 12);
        var storeRoom = new GameObject("OuroStoreRoom"); storeRoom.transform.SetParent(room.transform, false); storeRoom.SetActive(false);
        objective.StoreRoom = storeRoom.AddComponent<OuroStoreRoom>(); objective.StoreRoom.Build();
        objective.Room = room;
        objective.ItemPositions = new GameObject("OuroItemPositions").AddComponent<OuroItemPositions>();
        objective.ItemPositions.Positions = new[] { new OuroItemPositions.ItemPosition { LocalPosition = slot } };
        objective.SpawnShop_ClientRpc(seed, true);
        return objective;
    }

    /// <summary>The lobby's mission window, laid out as the game's prefab, opened for a mission.</summary>
    public static MissionInfoWindow OpenMissionWindow(Mission mission)
    {
        var window = Object.FindObjectsByType<MissionInfoWindow>(FindObjectsInactive.Include);
        var current = window.Length > 0 ? window[0] : new GameObject("MissionInfoWindow", typeof(RectTransform)).AddComponent<MissionInfoWindow>();
        if (window.Length == 0) current.Build();
        current.Setup(new MissionData { Mission = mission });
        return current;
    }
}
