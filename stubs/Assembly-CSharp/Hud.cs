// Stand-in for the game's HUD, menu, settings and terminal classes.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

public class HUDManager : NetworkBehaviour { public void AddNewScrapFoundToDisplay() { } public void ApplyPenalty() { } public void DisplayStatusEffect() { } public void FillEndGameStats() { } public void GetNewStoryLogClientRpc() { } public void HelmetCondensationDrops() { } public void SetClockVisible() { } public void SetPlayerLevelSmoothly() { } public void ShowPlayersFiredScreen() { } }
[System.Serializable] public class HUDElement { }
public class QuickMenuManager : MonoBehaviour { public void DisableInviteFriendsButton() { } public void InviteFriendsButton() { } }
public class MenuManager : MonoBehaviour { }
public class IngamePlayerSettings : MonoBehaviour { public void DiscardChangedSettings() { } public void LoadSettingsFromPrefs() { } public void ResetSettingsToDefault() { } public void SaveSettingsToPrefs() { } public void SetOption() { } public void SetPixelResolution() { } }
public class SettingsOption : MonoBehaviour { public void OnEnable() { } public void SetValueToMatchSettings() { } }
public enum SettingsOptionType { }
public enum ScreenShakeType { Big, Small, Long, VeryStrong }
public class Terminal : NetworkBehaviour { }
public class TerminalNode : ScriptableObject { }
public class TerminalKeyword : ScriptableObject { }
public class ManualCameraRenderer : NetworkBehaviour { public void AddTransformAsTargetToRadar() { } public void RemoveTargetFromRadar() { } public void SyncOrderOfRadarBoostersInList() { } }
[System.Serializable] public class TransformAndName { }
