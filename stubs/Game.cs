// Stand-in for the game itself (global namespace): menu pages and buttons, the run flow (levels,
// shop, arena, game over), stats and saves, players and health, extraction points, the tutorial,
// and GameStandIn, the boot entry that builds the scene the host program starts from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// GameStandIn.Boot builds the canvases, the menu page templates and the managers, and every level
/// change then goes through RunManager.SetRunLevel. For the main menu it opens the Main page. For
/// any other level it closes the menus, builds a fresh level object with its extraction points and
/// player avatars, sends guests the level by RPC when hosting, and saves in single player outside
/// the tutorial. StatsManager finds its upgrade dictionaries by reflection in Start, and PunManager
/// raises levels in, and merges synced levels into, those same dictionaries.
/// </summary>
public enum MenuPageIndex { Main, Saves }

public class MenuManager : MonoBehaviour
{
    [Serializable]
    public class MenuPages
    {
        public MenuPageIndex menuPageIndex;
        public GameObject menuPage;
    }

    public static MenuManager instance;
    public List<MenuPages> menuPages = new List<MenuPages>();
    private MenuPage currentMenuPage;
    private string currentMenuID = string.Empty;
    private RectTransform currentMenuIDTransform;
    private readonly List<MenuPage> openPages = new List<MenuPage>();

    internal MenuPage CurrentPage => currentMenuPage;
    internal string CurrentMenuID => currentMenuID;

    private void Awake() => instance = this;

    internal void SetCurrentMenuID(string menuID, RectTransform selection)
    {
        currentMenuID = menuID ?? string.Empty;
        currentMenuIDTransform = selection;
    }

    /// <summary>
    /// Instantiates the entry's template under MenuHolder. On top, the pages below stay open and
    /// active and the new page remembers the current one; otherwise every open page closes first.
    /// </summary>
    public MenuPage PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop = false)
    {
        MenuPages entry = menuPages.Find(e => e != null && e.menuPageIndex == menuPageIndex && e.menuPage != null);
        if (entry == null) return null;
        MenuPage under = currentMenuPage;
        if (!addedPageOnTop) PageCloseAll();
        GameObject pageObject = Instantiate(entry.menuPage, MenuHolder.instance.transform);
        MenuPage page = pageObject.GetComponent<MenuPage>();
        page.pageUnderThisPage = addedPageOnTop ? under : null;
        openPages.Add(page);
        PageSetCurrent(menuPageIndex, page);
        return page;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PageSetCurrent(MenuPageIndex menuPageIndex, MenuPage menuPage)
    {
        currentMenuPage = menuPage;
        SetCurrentMenuID(string.Empty, null);
    }

    public void PageClose(MenuPageIndex menuPageIndex)
    {
        MenuPage page = openPages.FindLast(p => p != null && p.menuPageIndex == menuPageIndex);
        if (page == null) return;
        ClosePage(page);
    }

    /// <summary>Makes the page that was current when this one opened on top current again.</summary>
    public void PageReactivatePageUnderThisPage(MenuPage menuPage)
    {
        MenuPage under = menuPage != null ? menuPage.pageUnderThisPage : null;
        if (under != null && openPages.Contains(under))
        {
            under.gameObject.SetActive(true);
            PageSetCurrent(under.menuPageIndex, under);
        }
    }

    public void PageCloseAll()
    {
        foreach (MenuPage page in openPages.ToArray()) ClosePage(page);
        openPages.Clear();
    }

    public int HighestOpenPriority()
    {
        int highest = 0;
        foreach (MenuPage page in openPages)
            if (page != null && page.interactionPriority > highest) highest = page.interactionPriority;
        return highest;
    }

    private void ClosePage(MenuPage page)
    {
        openPages.Remove(page);
        if (page == null) return;
        page.closing = true;
        if (currentMenuPage == page)
        {
            currentMenuPage = null;
            SetCurrentMenuID(string.Empty, null);
        }
        page.onPageEnd?.Invoke();
        Destroy(page.gameObject);
    }
}

public class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;
    private void Awake() => instance = this;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    private void Awake() => instance = this;
}

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    public TextMeshProUGUI menuHeader;
    public string menuHeaderName = string.Empty;
    public bool disableIntroAnimation;
    public bool disableOutroAnimation;
    public UnityEvent onPageEnd;
    public int interactionPriority;
    internal MenuPage pageUnderThisPage;
    internal bool closing;

    public bool isInteractable => !closing && isActiveAndEnabled;

    private void Start()
    {
        if (menuHeader != null) menuHeader.text = menuHeaderName;
    }
}

public class MenuPageMain : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // The main menu starts with no button hovered.
        if (MenuManager.instance != null) MenuManager.instance.SetCurrentMenuID(string.Empty, null);
    }
}

public class MenuPageSaves : MonoBehaviour
{
    /// <summary>Creates a new save and starts a new run on the first level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewGame()
    {
        StatsManager.instance.SaveFileCreate();
        RunManager.instance.ResetProgress();
        RunManager.instance.RunStart();
    }

    /// <summary>Continues the current save (the newest one) where it was saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLoadGame()
    {
        StatsManager.instance.LoadGame(StatsManager.instance.saveFileCurrent);
        RunManager.instance.RunStart();
    }

    internal static void OnCurrentPage(bool newGame)
    {
        MenuPage page = MenuManager.instance != null ? MenuManager.instance.CurrentPage : null;
        MenuPageSaves saves = page != null ? page.GetComponent<MenuPageSaves>() : null;
        if (saves == null) return;
        if (newGame) saves.OnNewGame();
        else saves.OnLoadGame();
    }
}

public class MenuSelectableElement : Selectable
{
    public MenuPage parentPage;
    public RectTransform rectTransform;
    public string menuID = string.Empty;

    private void Awake()
    {
        if (rectTransform == null) rectTransform = transform as RectTransform;
        if (parentPage == null) parentPage = GetComponentInParent<MenuPage>();
        if (string.IsNullOrEmpty(menuID)) menuID = SemiFunc.MenuGetSelectableID(gameObject);
    }
}

public class MenuSelectionBox : MonoBehaviour
{
    public AnimationCurve pulsateInCurve;
    public AnimationCurve pulsateOutCurve;
}

public class MenuButtonPopUp : MonoBehaviour { }

public class MenuButton : MonoBehaviour
{
#pragma warning disable CS0169, CS0649 // Some are set only from outside, by reflection.
    private Button button;
    private TextMeshProUGUI buttonText;
    private bool disabled;
    private bool hovering;
    private float hoverTimer;
    private bool clicked;
    private float clickTimer;
    private MenuButtonPopUp menuButtonPopUp;
    private string buttonTextString = string.Empty;
    private MenuSelectableElement menuSelectableElement;
    private bool customColors;
    private Color colorNormal = Color.white;
    private Color colorHover = Color.white;
    private Color colorClick = Color.white;
    public bool doButtonEffect = true;
    public bool doHoverEffect = true;
    public bool resizeButton = true;
    private bool customHoverArea;
    private RectTransform rectTransform;
    private RectTransform rectTransformSelection;
    private MenuPage parentPage;
#pragma warning restore CS0169, CS0649

    private void Awake()
    {
        if (button == null) button = GetComponent<Button>();
        if (menuSelectableElement == null) menuSelectableElement = GetComponentInChildren<MenuSelectableElement>(true);
        if (buttonText == null) buttonText = GetComponentInChildren<TextMeshProUGUI>(true);
        if (rectTransform == null) rectTransform = transform as RectTransform;
        if (rectTransformSelection == null && menuSelectableElement != null)
            rectTransformSelection = menuSelectableElement.transform as RectTransform;
        if (parentPage == null) parentPage = GetComponentInParent<MenuPage>();
        if (string.IsNullOrEmpty(buttonTextString) && buttonText != null) buttonTextString = buttonText.text;
        if (buttonText != null) buttonText.text = buttonTextString;
    }

    private void Update()
    {
        RegisterHover();
        MenuManager manager = MenuManager.instance;
        string id = menuSelectableElement != null ? menuSelectableElement.menuID : null;
        bool hovered = manager != null && !string.IsNullOrEmpty(id) && manager.CurrentMenuID == id;
        if (hovered && !hovering) OnHoverStart();
        else if (!hovered && hovering) OnHoverEnd();
        if (hovering) hoverTimer += Time.unscaledDeltaTime;
        if (clicked && (clickTimer -= Time.unscaledDeltaTime) <= 0f) clicked = false;
        if (hovering && !disabled && SemiFunc.InputUIClick()) OnSelect();
        if (buttonText != null && doHoverEffect)
            buttonText.color = !customColors ? (hovering ? new Color(1f, 0.55f, 0.1f, 1f) : Color.white)
                : clicked ? colorClick : hovering ? colorHover : colorNormal;
    }

    /// <summary>Sets the manager's current ID while the pointer is over this button on the current page, clears it when it leaves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterHover()
    {
        MenuManager manager = MenuManager.instance;
        if (manager == null || menuSelectableElement == null || rectTransformSelection == null) return;
        string id = menuSelectableElement.menuID;
        bool inside = parentPage != null && manager.CurrentPage == parentPage && parentPage.isInteractable &&
                      manager.HighestOpenPriority() <= parentPage.interactionPriority &&
                      rectTransformSelection.gameObject.activeInHierarchy && SemiFunc.UIMouseInside(rectTransformSelection);
        if (inside) manager.SetCurrentMenuID(id, rectTransformSelection);
        else if (manager.CurrentMenuID == id) manager.SetCurrentMenuID(string.Empty, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHoverStart()
    {
        hovering = true;
        hoverTimer = 0f;
    }

    private void OnHoverEnd()
    {
        hovering = false;
        hoverTimer = 0f;
    }

    private void OnSelect()
    {
        clicked = true;
        clickTimer = 0.2f;
        if (button != null && button.interactable) button.onClick.Invoke();
    }
}

public static class SemiFunc
{
    public static bool RunIsLevel()
    {
        RunManager run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelCurrent.kind == Level.Kind.Normal;
    }

    public static bool IsLevelShop(Level level) => level != null && level.kind == Level.Kind.Shop;
    public static bool IsLevelArena(Level level) => level != null && level.kind == Level.Kind.Arena;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>True in single player, or when the RPC came from the master client.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !IsMultiplayer() || (info.Sender != null && info.Sender == PhotonNetwork.MasterClient);

    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? player.steamID : null;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance != null ? GameDirector.instance.PlayerList : null;

    /// <summary>A left press that began this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputUIClick() => Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;

    public static string MenuGetSelectableID(GameObject gameObject) => gameObject.name + "#" + gameObject.GetInstanceID();

    /// <summary>The pointer in HUD canvas units from its bottom-left corner.</summary>
    public static Vector2 UIMousePosToUIPos()
    {
        Mouse mouse = Mouse.current;
        RectTransform hud = HUDCanvas.instance != null ? HUDCanvas.instance.GetComponent<RectTransform>() : null;
        if (mouse == null || hud == null) return Vector2.zero;
        Vector2 size = hud.rect.size;
        return new Vector2(mouse.screenPosition.x * size.x / Screen.width, mouse.screenPosition.y * size.y / Screen.height);
    }

    internal static bool UIMouseInside(RectTransform rect)
    {
        if (Mouse.current == null || HUDCanvas.instance == null) return false;
        RectTransform hud = HUDCanvas.instance.GetComponent<RectTransform>();
        Vector2 ui = UIMousePosToUIPos() + hud.rect.min;
        Vector3 local = rect.InverseTransformPoint(hud.TransformPoint(new Vector3(ui.x, ui.y, 0f)));
        Rect r = rect.rect;
        return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
    }
}

public class StatsManager : MonoBehaviour
{
    private sealed class SaveFile
    {
        internal int levelsCompleted;
        internal SortedDictionary<string, Dictionary<string, int>> dictionaries;
    }

    public static StatsManager instance;
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeMapPlayerCount = new Dictionary<string, int>();
    private SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries =
        new SortedDictionary<string, Dictionary<string, int>>();
    public bool statsSynced;
    /// <summary>The save in use; saves are kept in memory for the life of the process.</summary>
    public string saveFileCurrent = string.Empty;
    private readonly Dictionary<string, SaveFile> saveFiles = new Dictionary<string, SaveFile>();

    internal SortedDictionary<string, Dictionary<string, int>> Dictionaries => dictionaryOfDictionaries;

    private void Awake() => instance = this;

    /// <summary>Lists every player dictionary of this class by its field name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (field.FieldType == typeof(Dictionary<string, int>))
                dictionaryOfDictionaries[field.Name] = (Dictionary<string, int>)field.GetValue(this);
    }

    /// <summary>A new run empties every dictionary.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        foreach (Dictionary<string, int> dictionary in dictionaryOfDictionaries.Values) dictionary.Clear();
    }

    public void SaveFileCreate() => saveFileCurrent = "SAVE_" + (saveFiles.Count + 1);

    public bool SaveFileExists(string fileName) => fileName != null && saveFiles.ContainsKey(fileName);

    /// <summary>Saves a copy of every dictionary (the ones others added too) and the floor count.</summary>
    public void SaveGame(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return;
        saveFiles[fileName] = new SaveFile
        {
            levelsCompleted = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0,
            dictionaries = Copy(dictionaryOfDictionaries)
        };
    }

    /// <summary>Refills in place every dictionary the save holds; one the save lacks keeps its values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        if (fileName == null || !saveFiles.TryGetValue(fileName, out SaveFile save)) return;
        saveFileCurrent = fileName;
        foreach (KeyValuePair<string, Dictionary<string, int>> pair in dictionaryOfDictionaries)
        {
            if (!save.dictionaries.TryGetValue(pair.Key, out Dictionary<string, int> saved)) continue;
            pair.Value.Clear();
            foreach (KeyValuePair<string, int> entry in saved) pair.Value[entry.Key] = entry.Value;
        }
        if (RunManager.instance != null) RunManager.instance.levelsCompleted = save.levelsCompleted;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPlayerMaxHealth(string steamID)
    {
        return playerUpgradeHealth.TryGetValue(steamID, out int level) ? 20 * level : 0;
    }

    public void SetPlayerHealth(string steamID, int health, bool saveToFile)
    {
        playerHealth[steamID] = health;
        if (saveToFile && !SemiFunc.IsMultiplayer()) SaveGame(saveFileCurrent);
    }

    /// <summary>Gives a new player a 0 entry in each upgrade dictionary where it has none.</summary>
    internal void PlayerAdd(string steamID)
    {
        foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (field.Name.StartsWith("playerUpgrade", StringComparison.Ordinal) &&
                field.GetValue(this) is Dictionary<string, int> dictionary && !dictionary.ContainsKey(steamID))
                dictionary[steamID] = 0;
    }

    internal static SortedDictionary<string, Dictionary<string, int>> Copy(SortedDictionary<string, Dictionary<string, int>> source)
    {
        var copy = new SortedDictionary<string, Dictionary<string, int>>();
        foreach (KeyValuePair<string, Dictionary<string, int>> pair in source)
            copy[pair.Key] = new Dictionary<string, int>(pair.Value);
        return copy;
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private PhotonView photonView;
    /// <summary>How many times the master pushed every dictionary to the others.</summary>
    public int syncAllDictionariesDeltaCount;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerHealth(string _steamID)
    {
        Upgrade(StatsManager.instance.playerUpgradeHealth, _steamID);
        // A health upgrade raises the live player's max HP by 20 and heals those 20.
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            if (avatar != null && avatar.steamID == _steamID) avatar.GetPlayerHealth().MaxHealthAdd(20);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerEnergy(string _steamID) => Upgrade(StatsManager.instance.playerUpgradeStamina, _steamID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerGrabStrength(string _steamID) => Upgrade(StatsManager.instance.playerUpgradeStrength, _steamID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerGrabRange(string _steamID) => Upgrade(StatsManager.instance.playerUpgradeRange, _steamID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerCrouchRest(string _steamID) => Upgrade(StatsManager.instance.playerUpgradeCrouchRest, _steamID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerSprintSpeed(string _steamID) => Upgrade(StatsManager.instance.playerUpgradeSpeed, _steamID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradePlayerExtraJump(string _steamID) => Upgrade(StatsManager.instance.playerUpgradeExtraJump, _steamID);

    private static void Upgrade(Dictionary<string, int> dictionary, string steamID)
    {
        dictionary.TryGetValue(steamID, out int level);
        dictionary[steamID] = level + 1;
    }

    /// <summary>The master sends every dictionary to the other clients.</summary>
    public void SyncAllDictionariesDelta()
    {
        syncAllDictionariesDeltaCount++;
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
            photonView.RPC(nameof(ReceiveSyncData), RpcTarget.Others, StatsManager.Copy(StatsManager.instance.Dictionaries), true);
    }

    /// <summary>Merges the received entries; the final chunk marks the stats as synced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveSyncData(SortedDictionary<string, Dictionary<string, int>> data, bool finalChunk)
    {
        SortedDictionary<string, Dictionary<string, int>> dictionaries = StatsManager.instance.Dictionaries;
        foreach (KeyValuePair<string, Dictionary<string, int>> pair in data)
        {
            if (!dictionaries.TryGetValue(pair.Key, out Dictionary<string, int> target)) continue;
            foreach (KeyValuePair<string, int> entry in pair.Value) target[entry.Key] = entry.Value;
        }
        if (finalChunk) StatsManager.instance.statsSynced = true;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string steamID;
    public PhotonView photonView;
    private PlayerHealth playerHealth;

    public PlayerHealth GetPlayerHealth() => playerHealth;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
    }

    private void Start()
    {
        if (photonView == null || photonView.IsMine) instance = this;
        GameDirector.instance.PlayerList.Add(this);
        AddToStatsManager();
        StartCoroutine(LateStart());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddToStatsManager() => StatsManager.instance.PlayerAdd(steamID);

    /// <summary>A frame after spawning: max HP from the upgrades, current HP from the save or 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator LateStart()
    {
        yield return null;
        int maxHealth = 100 + StatsManager.instance.GetPlayerMaxHealth(steamID);
        int health = StatsManager.instance.playerHealth.TryGetValue(steamID, out int saved) && saved > 0 ? saved : 100;
        playerHealth.HealthSetUp(Math.Min(health, maxHealth), maxHealth);
    }

    private void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }
}

public class PlayerHealth : MonoBehaviour
{
    private int health;
    private int maxHealth;
    private bool healthSet;
    private PhotonView photonView;

    public int Health => health;
    public int MaxHealth => maxHealth;

    private void Awake() => photonView = GetComponent<PhotonView>();

    internal void HealthSetUp(int current, int max)
    {
        maxHealth = max;
        health = current;
        healthSet = true;
    }

    internal void MaxHealthAdd(int amount)
    {
        if (!healthSet) return;
        maxHealth += amount;
        if (health > 0) health = Math.Min(maxHealth, health + amount);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || health <= 0) return;
        health = Math.Min(maxHealth, health + healAmount);
    }

    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurtEffect)
    {
        maxHealth = healthMax;
        health = Math.Min(healthNew, healthMax);
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Complete }

    public int haulGoal;
    /// <summary>The value brought in; what exceeds the goal becomes the surplus on completion.</summary>
    public int haulCurrent;
    private bool stateStart;
    private State currentState = State.Idle;
    private int haulSurplus;
    private bool isShop;
#pragma warning disable CS0169 // The tax return is not modelled: always false, read by others.
    private bool taxReturn;
#pragma warning restore CS0169

    public bool IsComplete => currentState == State.Complete;

    internal void SetUp(bool shop) => isShop = shop;

    public void StateSet(State state)
    {
        if (currentState == state) return;
        currentState = state;
        stateStart = true;
        if (state == State.Complete) haulSurplus = Math.Max(0, haulCurrent - haulGoal);
    }

    private void Update()
    {
        if (currentState == State.Complete) StateComplete();
    }

    /// <summary>Runs every frame in the Complete state; stateStart marks its first frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateComplete()
    {
        if (!stateStart) return;
        stateStart = false;
    }
}

public class Level
{
    public enum Kind { MainMenu, Tutorial, Normal, Shop, Arena }

    public string name;
    public Kind kind;

    public Level(string name, Kind kind)
    {
        this.name = name;
        this.kind = kind;
    }

    public override string ToString() => name;
}

public class TutorialDirector : MonoBehaviour
{
    public static TutorialDirector instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => instance = this;
}

public class RunManagerPUN : MonoBehaviour
{
    public PhotonView photonView;

    private void Awake() => photonView = GetComponent<PhotonView>();

    /// <summary>A guest takes the level, floor count and game-over state the master sent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver, PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        RunManager run = RunManager.instance;
        Level level = run.LevelFind(_levelName);
        if (level == null) return;
        run.levelsCompleted = _levelsCompleted;
        run.SetGameOver(_gameOver);
        run.SetRunLevel(level);
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public Level levelCurrent;
    public Level levelMainMenu = new Level("Level - Main Menu", Level.Kind.MainMenu);
    public Level levelTutorial = new Level("Level - Tutorial", Level.Kind.Tutorial);
    public Level levelShop = new Level("Level - Shop", Level.Kind.Shop);
    public Level levelArena = new Level("Level - Arena", Level.Kind.Arena);
    public List<Level> levels = new List<Level>
    {
        new Level("Level - Warehouse", Level.Kind.Normal),
        new Level("Level - Harbor", Level.Kind.Normal),
        new Level("Level - Observatory", Level.Kind.Normal)
    };
    /// <summary>Set by a level change until the next frame; a second change meanwhile is ignored.</summary>
    private bool restarting;
    private bool gameOver;
    private GameObject levelRoot;

    private void Awake()
    {
        instance = this;
        levelCurrent = levelMainMenu;
    }

    private void Update() => restarting = false;

    internal void SetGameOver(bool value) => gameOver = value;

    internal Level LevelFind(string levelName)
    {
        foreach (Level level in new[] { levelMainMenu, levelTutorial, levelShop, levelArena })
            if (level.name == levelName) return level;
        return levels.Find(l => l.name == levelName);
    }

    /// <summary>
    /// Where a level change leads: a cleared level to the shop (one more floor), the shop to the
    /// next level, a failed level to the arena, a failed arena to game over and a new run.
    /// </summary>
    internal Level NextLevel(bool completedLevel, bool levelFailed, ref int completed, out bool over)
    {
        over = false;
        switch (levelCurrent.kind)
        {
            case Level.Kind.Normal when levelFailed:
                return levelArena;
            case Level.Kind.Normal when completedLevel:
                completed++;
                return levelShop;
            case Level.Kind.Normal:
                return levelCurrent;
            case Level.Kind.Arena when levelFailed:
                over = true;
                completed = 0;
                return levels[0];
            default:
                return levels[completed % levels.Count];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        if (restarting || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        restarting = true;
        int completed = levelsCompleted;
        Level next = NextLevel(_completedLevel, _levelFailed, ref completed, out bool over);
        gameOver = over;
        // Each player's current HP carries over to the next level.
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            if (avatar != null && avatar.GetPlayerHealth().Health > 0)
                StatsManager.instance.SetPlayerHealth(avatar.steamID, avatar.GetPlayerHealth().Health, false);
        levelsCompleted = completed;
        if (over) StatsManager.instance.RunStartStats();
        SetRunLevel(next);
    }

    public void ResetProgress()
    {
        levelsCompleted = 0;
        gameOver = false;
        StatsManager.instance.RunStartStats();
    }

    /// <summary>Starts (or continues) the run on the level for the current floor count.</summary>
    public void RunStart() => SetRunLevel(levels[levelsCompleted % levels.Count]);

    public void StartTutorial() => SetRunLevel(levelTutorial);

    /// <summary>Back to the main menu; in a room this leaves it first.</summary>
    public void LeaveToMainMenu()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        if (levelCurrent != levelMainMenu || MenuManager.instance.CurrentPage == null) SetRunLevel(levelMainMenu);
    }

    /// <summary>Loads a level: the main menu opens Main; other levels close the menus and spawn their players and objects.</summary>
    internal void SetRunLevel(Level level)
    {
        levelCurrent = level;
        // The old level unloads: nothing in it runs any more.
        if (levelRoot != null)
        {
            levelRoot.SetActive(false);
            Destroy(levelRoot);
        }
        levelRoot = null;
        GameDirector.instance.PlayerList.Clear();
        PlayerAvatar.instance = null;
        if (level.kind == Level.Kind.MainMenu)
        {
            MenuManager.instance.PageOpen(MenuPageIndex.Main, false);
            return;
        }
        MenuManager.instance.PageCloseAll();
        levelRoot = new GameObject(level.name);
        if (level.kind == Level.Kind.Tutorial) Child<TutorialDirector>("Tutorial Director");
        for (int i = 0; i < (level.kind == Level.Kind.Normal ? 3 : level.kind == Level.Kind.Shop ? 1 : 0); i++)
            Child<ExtractionPoint>("Extraction Point " + (i + 1)).SetUp(level.kind == Level.Kind.Shop);
        if (!SemiFunc.IsMultiplayer()) SpawnAvatar(null, GameStandIn.LocalSteamID);
        else
        {
            foreach (Player player in PhotonNetwork.PlayerList) SpawnAvatar(player, GameStandIn.SteamIDOf(player));
            if (PhotonNetwork.IsMasterClient)
                GetComponent<RunManagerPUN>().photonView.RPC(nameof(RunManagerPUN.UpdateLevelRPC), RpcTarget.Others,
                    level.name, levelsCompleted, gameOver);
        }
        if (!SemiFunc.IsMultiplayer() && level.kind != Level.Kind.Tutorial)
            StatsManager.instance.SaveGame(StatsManager.instance.saveFileCurrent);
    }

    private T Child<T>(string name) where T : Component
    {
        var child = new GameObject(name);
        child.transform.SetParent(levelRoot.transform, false);
        return child.AddComponent<T>();
    }

    private void SpawnAvatar(Player owner, string steamID)
    {
        var avatar = new GameObject("Player Avatar " + steamID);
        avatar.transform.SetParent(levelRoot.transform, false);
        avatar.AddComponent<PhotonView>().Owner = owner;
        avatar.AddComponent<PlayerHealth>();
        avatar.AddComponent<PlayerAvatar>().steamID = steamID;
    }

    /// <summary>A guest starts clean: the master's stats arrive with its sync. In a level, players who are new get an avatar.</summary>
    private void OnJoinedRoom()
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            StatsManager.instance.RunStartStats();
            StatsManager.instance.statsSynced = false;
        }
        if (levelRoot == null || levelCurrent.kind == Level.Kind.Tutorial) return;
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            if (player.IsLocal) continue;
            string steamID = GameStandIn.SteamIDOf(player);
            if (!GameDirector.instance.PlayerList.Exists(a => a != null && a.steamID == steamID)) SpawnAvatar(player, steamID);
        }
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            if (avatar != null && avatar.steamID == GameStandIn.LocalSteamID) avatar.photonView.Owner = PhotonNetwork.LocalPlayer;
    }

    /// <summary>Leaving a room returns to the main menu.</summary>
    private void OnLeftRoom()
    {
        StatsManager.instance.statsSynced = false;
        if (levelCurrent != levelMainMenu) SetRunLevel(levelMainMenu);
    }
}

/// <summary>
/// Stand-in only: builds the scene (canvases, menu holder and page templates, managers) and offers
/// the player's actions, each going through the game's own methods as the real game would.
/// </summary>
public static class GameStandIn
{
    public const string LocalSteamID = "76561190000000001";

    public static string SteamIDOf(Player player) => player == null || player.IsLocal ? LocalSteamID : player.UserId;

    public static void Boot()
    {
        GameObject hud = MakeCanvas("HUD Canvas");
        hud.AddComponent<HUDCanvas>();
        GameObject menuCanvas = MakeCanvas("Menu Canvas");
        RectTransform holder = UI("Menu Holder", menuCanvas.transform);
        Stretch(holder);
        holder.gameObject.AddComponent<MenuHolder>();

        var templates = new GameObject("Menu Page Templates");
        templates.SetActive(false);
        var menu = new GameObject("Menu Manager").AddComponent<MenuManager>();
        menu.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = MenuPageIndex.Main, menuPage = MainTemplate(templates.transform) });
        menu.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = MenuPageIndex.Saves, menuPage = SavesTemplate(templates.transform) });
        new GameObject("Stats Manager").AddComponent<StatsManager>();
        new GameObject("Pun Manager", typeof(PhotonView)).AddComponent<PunManager>();
        new GameObject("Run Manager", typeof(PhotonView), typeof(RunManagerPUN)).AddComponent<RunManager>();
        new GameObject("Game Director").AddComponent<GameDirector>();
    }

    public static void OpenMainMenu() => RunManager.instance.LeaveToMainMenu();

    /// <summary>SINGLEPLAYER opens the saves page, whose new-game choice starts a run.</summary>
    public static void NewGame() => MenuManager.instance.PageOpen(MenuPageIndex.Saves, false).GetComponent<MenuPageSaves>().OnNewGame();

    public static void LoadGame() => MenuManager.instance.PageOpen(MenuPageIndex.Saves, false).GetComponent<MenuPageSaves>().OnLoadGame();

    public static void StartTutorial() => RunManager.instance.StartTutorial();

    /// <summary>Completes the next open extraction point of the level with the given haul; false when there is none.</summary>
    public static bool Extract(int haulGoal, int surplus)
    {
        foreach (ExtractionPoint point in Resources.FindObjectsOfTypeAll<ExtractionPoint>())
        {
            if (point == null || !point.gameObject.activeInHierarchy || point.IsComplete) continue;
            point.haulGoal = haulGoal;
            point.haulCurrent = haulGoal + surplus;
            point.StateSet(ExtractionPoint.State.Complete);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ends the level cleared or failed. The master (or single player) changes it itself; for a
    /// guest this stands in for the master, whose level update arrives as its RPC.
    /// </summary>
    public static void EndLevel(bool completed, bool failed)
    {
        RunManager run = RunManager.instance;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            run.ChangeLevel(completed, failed);
            return;
        }
        int count = run.levelsCompleted;
        Level next = run.NextLevel(completed, failed, ref count, out bool over);
        SendFromMaster(run.GetComponent<RunManagerPUN>().photonView, nameof(RunManagerPUN.UpdateLevelRPC), next.name, count, over);
    }

    /// <summary>The master starts its run: a guest is sent the first level of the current floor count.</summary>
    public static void MasterStartsRun(int levelsCompleted)
    {
        RunManager run = RunManager.instance;
        SendFromMaster(run.GetComponent<RunManagerPUN>().photonView, nameof(RunManagerPUN.UpdateLevelRPC),
            run.levels[levelsCompleted % run.levels.Count].name, levelsCompleted, false);
    }

    public static void SendFromMaster(PhotonView view, string method, params object[] args) =>
        view.Receive(PhotonNetwork.MasterClient, method, args);

    /// <summary>Uses a native upgrade item of the stat on the local player.</summary>
    public static bool UseUpgradeItem(string stat)
    {
        PunManager pun = PunManager.instance;
        switch (stat.ToLowerInvariant())
        {
            case "health": pun.UpgradePlayerHealth(LocalSteamID); return true;
            case "stamina": case "energy": pun.UpgradePlayerEnergy(LocalSteamID); return true;
            case "strength": pun.UpgradePlayerGrabStrength(LocalSteamID); return true;
            case "range": pun.UpgradePlayerGrabRange(LocalSteamID); return true;
            case "crouchrest": pun.UpgradePlayerCrouchRest(LocalSteamID); return true;
            case "speed": pun.UpgradePlayerSprintSpeed(LocalSteamID); return true;
            case "extrajump": pun.UpgradePlayerExtraJump(LocalSteamID); return true;
            default: return false;
        }
    }

    private static GameObject MakeCanvas(string name)
    {
        var canvas = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        return canvas;
    }

    private static RectTransform UI(string name, Transform parent, params Type[] components)
    {
        var types = new List<Type> { typeof(RectTransform) };
        types.AddRange(components);
        var gameObject = new GameObject(name, types.ToArray());
        gameObject.transform.SetParent(parent, false);
        return (RectTransform)gameObject.transform;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    private static RectTransform Page(string name, Transform parent, MenuPageIndex index, string header)
    {
        RectTransform page = UI(name, parent);
        Stretch(page);
        MenuPage menuPage = page.gameObject.AddComponent<MenuPage>();
        menuPage.menuPageIndex = index;
        menuPage.menuHeaderName = header;
        menuPage.onPageEnd = new UnityEvent();
        return page;
    }

    private static GameObject MainTemplate(Transform parent)
    {
        RectTransform page = Page("Menu Page Main", parent, MenuPageIndex.Main, "MAIN MENU");
        page.gameObject.AddComponent<MenuPageMain>();
        NativeButton(page, "Menu Button - Singleplayer", "SINGLEPLAYER", 60f,
            () => MenuManager.instance.PageOpen(MenuPageIndex.Saves, false));
        NativeButton(page, "Menu Button - Private Game", "PRIVATE GAME", 0f, null);
        NativeButton(page, "Menu Button - Quit", "QUIT GAME", -60f, null);
        RectTransform panel = UI("New Update Panel", page, typeof(Image));
        Place(panel, new Vector2(1f, 0f), new Vector2(-40f, 40f), new Vector2(480f, 200f));
        RectTransform label = UI("New Update Text", panel);
        Place(label, new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(440f, 40f));
        label.gameObject.AddComponent<TextMeshProUGUI>().text = "NEW UPDATE";
        RectTransform cursor = UI("Menu Cursor", page, typeof(Image));
        Place(cursor, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(24f, 24f));
        return page.gameObject;
    }

    private static GameObject SavesTemplate(Transform parent)
    {
        RectTransform page = Page("Menu Page Saves", parent, MenuPageIndex.Saves, "SAVES");
        page.gameObject.AddComponent<MenuPageSaves>();
        NativeButton(page, "Menu Button - New Game", "NEW GAME", 30f, () => MenuPageSaves.OnCurrentPage(true));
        NativeButton(page, "Menu Button - Load Game", "LOAD GAME", -30f, () => MenuPageSaves.OnCurrentPage(false));
        return page.gameObject;
    }

    /// <summary>A native button at the left of the page: the click action must not capture the template.</summary>
    private static void NativeButton(RectTransform page, string name, string label, float y, UnityAction onClick)
    {
        RectTransform host = UI(name, page, typeof(Image), typeof(Button));
        Place(host, new Vector2(0f, 0.5f), new Vector2(120f, y), new Vector2(300f, 48f));
        RectTransform selection = UI("MenuSelectableElement", host, typeof(MenuSelectableElement));
        Stretch(selection);
        RectTransform text = UI("Label", host);
        Stretch(text);
        text.gameObject.AddComponent<TextMeshProUGUI>().text = label;
        if (onClick != null) host.GetComponent<Button>().onClick.AddListener(onClick);
        host.gameObject.AddComponent<MenuButton>();
    }
}
