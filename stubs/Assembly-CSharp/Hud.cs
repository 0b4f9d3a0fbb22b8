// Stand-in for the game's HUD, menu, settings and terminal classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using Unity.Netcode;
using TMPro;
using GameNetcodeStuff;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public HUDElement Inventory = new HUDElement(), PlayerInfo = new HUDElement(), Tooltips = new HUDElement(), InstabilityCounter = new HUDElement(), Clock = new HUDElement(), Compass = new HUDElement(), Chat = new HUDElement();
    public GameObject HUDContainer, helmetGoop;
    public TextMeshProUGUI loadingText, clockNumber, typingIndicator;
    public TMP_InputField chatTextField;
    public Animator LoadingScreen;
    public Image PTTIcon;
    public Image[] itemSlotIcons = new Image[4];
    public AudioSource UIAudio;
    public AudioClip radiationWarningAudio;
    public AudioClip globalNotificationSFX, displayCollectedScrapSFX, displayCollectedScrapSFXSmall, scanSFX, levelIncreaseSFX, reachedQuotaSFX;
    public Volume insanityScreenFilter;
    public float cadaverFilter;
    public bool increaseHelmetCondensation;
    public int localPlayerLevel;
    public PlayerLevel[] playerLevels = new PlayerLevel[0];
    public List<GrabbableObject> itemsToBeDisplayed = new List<GrabbableObject>();
    public EndOfGameStatsUIElements statsUIElements = new EndOfGameStatsUIElements();
    bool hasLoadedSpectateUI; float playerPingingScan; Dictionary<Animator, PlayerControllerB> spectatingPlayerBoxes = new Dictionary<Animator, PlayerControllerB>();
    void Awake() { Instance = this; }
    void Start() { }
    void Update() { }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") { }
    public void DisplayStatusEffect(string statusEffect) { }
    public void DisplayGlobalNotification(string displayText) { }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
    public void ShakeCamera(ScreenShakeType shakeType) { }
    public void HideHUD(bool hide) { }
    public void PingHUDElement(HUDElement element, float delay = 2f, float startAlpha = 1f, float endAlpha = 0.2f) { }
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) { }
    public void AddPlayerChatMessageClientRpc(string chatMessage, int playerId) { }
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false) { }
    public void EnableChat_performed(InputAction.CallbackContext context) { }
    public void SubmitChat_performed(InputAction.CallbackContext context) { }
    public void PingScan_performed(InputAction.CallbackContext context) { }
    public void SetClockVisible(bool visible) { }
    public void SetClock() { }
    public void UpdateBoxesSpectateUI() { }
    public void SetSavedValues() { }
    public void BeginDisplayAd() { }
    public void ShowPlayersFiredScreen() { }
    public void ApplyPenalty(int playersDead, int bodiesInsured) { }
    public void GetNewStoryLogClientRpc(int logID) { }
    public void FillEndGameStats() { }
    public void SetPlayerLevelSmoothly(int XPGain) { }
    public void HelmetCondensationDrops() { }
    public void AddNewScrapFoundToDisplay(GrabbableObject GObject) { }
}
[Serializable] public class HUDElement { public CanvasGroup canvasGroup; public float targetAlpha; }
[Serializable] public class PlayerLevel { public Mesh badgeMesh; }
[Serializable] public class EndOfGameStatsUIElements { public TextMeshProUGUI penaltyAddition, quotaDenominator, gradeLetter; }
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject mainButtonsPanel, settingsPanel, leaveGameConfirmPanel;
    public CanvasGroup inviteFriendsTextAlpha;
    public SelectableLevel testAllEnemiesLevel;
    void Start() { }
    public void DisableInviteFriendsButton() { }
    public void InviteFriendsButton() { }
}
public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuButtons, lanWarningContainer;
    public TextMeshProUGUI versionNumberText, launchedInLanModeText;
    void Start() { }
}
public class IngamePlayerSettings : MonoBehaviour
{
    [Serializable] public class Settings { public int pixelRes; public bool pushToTalk, micEnabled; }
    public static IngamePlayerSettings Instance { get; private set; }
    public Settings settings = new Settings(), unsavedSettings = new Settings();
    public PlayerInput playerInput;
    public AudioSource SettingsAudio;
    public RenderTexture playerGameplayScreenTex;
    void Awake() { Instance = this; }
    public void DiscardChangedSettings() { }
    public void LoadSettingsFromPrefs() { }
    public void ResetSettingsToDefault() { }
    public void SaveSettingsToPrefs() { }
    public void SetOption(SettingsOptionType optionType, int value) { }
    public void SetPixelResolution(int value) { }
    public void SetMotionBlur(int value) { }
    public void SetPlayerFinishedLaunchOptions() { }
    public void SetChangesNotAppliedTextVisible(bool visible = true) { }
}
public class SettingsOption : MonoBehaviour
{
    public SettingsOptionType optionType;
    public InputActionReference rebindableAction;
    public TextMeshProUGUI currentlyUsedKeyText;
    public void OnEnable() { }
    public void SetValueToMatchSettings() { }
    public void SetBindingToCurrentSetting() { }
}
public enum SettingsOptionType { GameResolutionDropdown, Keybind }
public enum ScreenShakeType { Big, Small, Long, VeryStrong }
public class Terminal : NetworkBehaviour
{
    void InitializeItemSalesPercentages() { }
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public TMP_InputField screenText;
    public string currentText = "";
    public int textAdded, groupCredits, startingCreditsAmount, numberOfItemsInDropship, orderedVehicleFromTerminal = -1;
    public bool terminalInUse, hasWarrantyTicket, vehicleInDropship;
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public List<int> orderedItemsFromTerminal = new List<int>(), scannedEnemyIDs = new List<int>();
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>(), enemyFiles = new List<TerminalNode>();
    public RenderTexture playerScreenTex, playerScreenTexHighRes;
    public AudioClip enterTerminalSFX, leaveTerminalSFX;
    public AudioClip[] keyboardClips = new AudioClip[0];
    void Awake() { }
    void Start() { }
    void Update() { }
    /// <summary>
    /// This stub always returns null and reads no typed text, whereas the game's Terminal turns the
    /// player's typed input into a TerminalNode by matching it against the terminal's keywords.
    /// </summary>
    public TerminalNode ParsePlayerSentence() => null;
    public void LoadNewNode(TerminalNode node) { }
    public void LoadNewNodeIfAffordable(TerminalNode node) { }
    /// <summary>
    /// This stub hands back the display text unchanged, whereas the game's version fills in
    /// placeholder tokens in the node's text before it is shown.
    /// </summary>
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node) => modifiedDisplayText;
    public void BeginUsingTerminal() { }
    public void QuitTerminal() { }
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip) { }
    public void BuyVehicleServerRpc(int vehicleID, int newGroupCredits, bool useWarranty) { }
}
public class TerminalNode : ScriptableObject
{
    public string displayText = "", creatureName;
    public bool clearPreviousText, isConfirmationNode, buyUnlockable;
    public int buyItemIndex = -1, buyVehicleIndex = -1, buyRerouteToMoon = -1, shipUnlockableID = -1, itemCost, displayPlanetInfo = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}
public class TerminalKeyword : ScriptableObject { public string word; public TerminalNode specialKeywordResult; public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0]; }
[Serializable] public class CompatibleNoun { public TerminalKeyword noun; public TerminalNode result; }
public class TerminalNodesList : ScriptableObject { public List<TerminalNode> specialNodes = new List<TerminalNode>(); public TerminalKeyword[] allKeywords = new TerminalKeyword[0]; }
[Serializable] public class BuyableVehicle { public string vehicleDisplayName; public int creditsWorth; public GameObject vehiclePrefab, secondaryPrefab; }
public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam, mapCamera, headMountedCam;
    public Animator mapCameraAnimator;
    public RawImage headMountedCamUI;
    public GameObject LostSignalUI, shipArrowUI, shipIcon;
    public LineRenderer lineFromRadarTargetToExit;
    public bool overrideCameraForOtherUse, overrideRadarCameraOnAlways;
    public int targetTransformIndex;
    public PlayerControllerB targetedPlayer;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    bool screenEnabledOnLocalClient, playerIsInCaves, checkedForContourMap; float checkCaveInterval, updateLineInterval, setLineIntervalTo, dottedLineOffset; int checkingCaveNode; UnityEngine.AI.NavMeshPath path1;
    void Update() { }
    void LateUpdate() { }
    public void AddTransformAsTargetToRadar() { }
    public void RemoveTargetFromRadar() { }
    public void SyncOrderOfRadarBoostersInList() { }
    public void SwitchRadarTargetAndSync(int switchToIndex) { }
    public bool CheckIfPlayerIsInCaves(Vector3 targetPosition) => false;
    public bool CheckIfPlayerIsInCavesInstantly(PlayerControllerB player) => false;
    public void SetLineToExitFromRadarTarget() { }
}
[Serializable] public class TransformAndName { public Transform transform; }
public class ScanNodeProperties : MonoBehaviour { public string headerText, subText; public int scrapValue, nodeType, minRange, maxRange, creatureScanID; public bool requiresLineOfSight; }
public class BeltBagInventoryUI : MonoBehaviour { }
