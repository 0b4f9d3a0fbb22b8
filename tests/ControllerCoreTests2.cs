// Jobs K4-K6 (map numbers and terminal words, sell desk and clock, intro, camera and log filter);
// the helpers are in ControllerCoreTests.cs.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using RENLELIO.Controller;
using RENLELIO.Gift;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace RENLELIO.Tests;

public partial class ControllerCoreTests
{
    // K4 map numbers, terminal

    static Terminal Typed(World w, string typed)
    {
        // The game reads the last textAdded characters of screenText as the typed command, so the
        // text gets a prompt prefix and textAdded gets the typed length.
        var t = w.Terminal;
        // Fields are created once and kept across calls, so a test can fill terminalNodes and then
        // type several commands.
        if (t.screenText == null) t.screenText = w.Add<TMP_InputField>("ScreenText");
        if (t.terminalNodes == null) t.terminalNodes = SO<TerminalNodesList>();
        t.screenText.text = "\n\n>" + typed;
        t.textAdded = typed.Length;
        return t;
    }

    /// <summary>
    /// Each of the first n players gets a map dot animator under its own transform and is added as
    /// a radar target, so the dot index matches the target index.
    /// </summary>
    static (ManualCameraRenderer screen, Transform[] dots) Radar(World w, int n)
    {
        var screen = w.Round.mapScreen = w.Add<ManualCameraRenderer>("MapScreen");
        screen.mapCamera = w.Add<Camera>("MapCamera");
        var dots = new Transform[n];
        for (int i = 0; i < n; i++)
        {
            var p = w.Round.allPlayerScripts[i];
            dots[i] = (p.mapRadarDotAnimator = w.Add<Animator>("MapDot" + i)).transform;
            dots[i].SetParent(p.transform, false);
            screen.radarTargets.Add(new TransformAndName { transform = p.transform });
        }
        return (screen, dots);
    }

    /// <summary>
    /// The number label is a child of the dot; this returns null until one has been made.
    /// </summary>
    static TextMeshPro Num(Transform dot) => dot.Find("RENLELIO_MapNumber")?.GetComponent<TextMeshPro>();

    [Fact]
    public void K4_RadarDotsShowTheirListNumberAndSwitchWatchesThatTarget()
    {
        using var w = World.Start();
        using var en = English();
        var (screen, dots) = Radar(w, 3);
        w.Round.allPlayerScripts[1].isPlayerControlled = true;
        screen.AddTransformAsTargetToRadar();
        // After 10 frames no number exists yet; by 25 every dot has its one-based list number.
        Engine.Run(10);
        Assert.Null(Num(dots[0]));
        Engine.Run(15);
        Assert.Equal(new[] { "1", "2", "3" }, dots.Select(d => Num(d).text));

        var nodes = Typed(w, "").terminalNodes;
        // The switch command answers with specialNodes[20], so the list needs 21 entries.
        for (int i = 0; i < 21; i++) nodes.specialNodes.Add(SO<TerminalNode>());
        using var spy = Spy(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.SwitchRadarTargetAndSync));
        Assert.Same(nodes.specialNodes[20], Typed(w, "switch 2").ParsePlayerSentence());
        // 'switch 2' asks for the second target, which is passed as index 1.
        Assert.Equal(new object[] { 1 }, Seen);
        // Neither 'sw #3' nor the non-Latin form with 9 switches anything: each gets a 'No radar
        // target' page, and Seen still holds only the one earlier call.
        Assert.Equal("No radar target 3\n\n", Typed(w, "sw #3").ParsePlayerSentence().displayText);
        Assert.Equal("No radar target 9\n\n", Typed(w, "전환 9").ParsePlayerSentence().displayText);
        Assert.Single(Seen);
    }

    [Fact]
    public void K4_DeadPlayersBodyTakesTheirNumberAndUnlistedDotsHideTheirs()
    {
        using var w = World.Start();
        var (screen, dots) = Radar(w, 2);
        var p1 = w.Round.allPlayerScripts[1];
        p1.isPlayerDead = true;
        p1.deadBody = w.Add<DeadBodyInfo>("Body");
        var bodyDot = p1.deadBody.radarDot = w.Add<Animator>("BodyDot").transform;
        p1.KillPlayerClientRpc();
        Engine.Run(25);
        // After the refresh, the body dot carries the dead player's number 2.
        Assert.Equal("2", Num(bodyDot).text);

        screen.radarTargets.RemoveAt(0);
        // Removing target 0 hides dot 0's number and renumbers the rest, so player 1's dot and
        // body both read 1.
        screen.RemoveTargetFromRadar();
        Engine.Run(25);
        Assert.False(Num(dots[0]).gameObject.activeSelf);
        Assert.Equal(("1", "1"), (Num(dots[1]).text, Num(bodyDot).text));

        // The label copies the map camera's rotation every frame, so it turns with the camera.
        screen.mapCamera.transform.rotation = Quaternion.Euler(90f, 30f, 0f);
        Engine.Step();
        Assert.Equal(screen.mapCamera.transform.rotation, Num(bodyDot).transform.rotation);
    }

    // Three moons on the route keyword; the last one's route is paid.
    static Terminal Routes(World w)
    {
        var names = new[] { "41 Experimentation", "7 Dine", "71 Gordion" };
        // levelID follows list order, and the route keywords below point at these levels by the
        // same index.
        w.Round.levels = names.Select((n, i) => { var l = SO<SelectableLevel>(); l.PlanetName = n; l.levelID = i; return l; }).ToArray();
        var route = SO<TerminalKeyword>();
        route.word = "route";
        route.compatibleNouns = names.Select((n, i) =>
        {
            var c = new CompatibleNoun { noun = SO<TerminalKeyword>(), result = SO<TerminalNode>() };
            // The noun is the moon's name without its number, in lower case: "7 Dine" gives
            // "dine".
            c.noun.word = n.Split(' ')[1].ToLowerInvariant();
            c.result.buyRerouteToMoon = i;
            // Only index 2 costs 700; the other two are free.
            c.result.itemCost = i == 2 ? 700 : 0;
            return c;
        }).ToArray();
        var t = Typed(w, "");
        t.terminalNodes.allKeywords = new[] { route };
        return t;
    }

    [Fact]
    public void K4_ShortWordsAndMoonNumbersAreRewrittenBeforeTheGameParses()
    {
        using var w = World.Start();
        bool korean = Plugin.CfgKoreanTerminal;
        using var undo = new Undo(() => Plugin.CfgKoreanTerminal = korean);
        var t = Routes(w);
        // Returns what the game would parse after the rewrite: the screen text past the "\n\n>"
        // prefix, then textAdded, which must equal the new length.
        string After(string typed) { Typed(w, typed).ParsePlayerSentence(); return t.screenText.text.Substring(3) + "|" + t.textAdded; }
        // 'r 7' becomes 'route dine' (10 characters) and a bare '71' becomes 'route gordion' (13);
        // '4' matches no moon and stays as typed.
        Assert.Equal("route dine|10", After("r 7"));
        Assert.Equal("route gordion|13", After("71"));
        Assert.Equal("4|1", After("4"));
        // A number after another word, as in 'shovel 7', is not treated as a moon and is kept.
        Assert.Equal("shovel 7|8", After("shovel 7"));
        Assert.Equal("view monitor|12", After("V"));
        // Short words and 'all moons' return the mod's own nodes, with surrounding spaces trimmed
        // first.
        Assert.Same(Term.HomeNode, Typed(w, "  h ").ParsePlayerSentence());
        Assert.Same(Term.CardsNode, Typed(w, "c").ParsePlayerSentence());
        Assert.Same(Term.MoonsAllNode, Typed(w, "all moons").ParsePlayerSentence());
        t.currentNode = SO<TerminalNode>();
        t.currentNode.isConfirmationNode = true;
        // On a confirmation node, 'c' is left to the game, while the full word still opens the
        // card page.
        Assert.NotSame(Term.CardsNode, Typed(w, "c").ParsePlayerSentence());
        Assert.Same(Term.CardsNode, Typed(w, "cards").ParsePlayerSentence());
        // With the setting off, nothing is rewritten and 'h' goes to the game as typed.
        Plugin.CfgKoreanTerminal = false;
        Assert.Equal("r 7|3", After("r 7"));
        Assert.NotSame(Term.HomeNode, Typed(w, "h").ParsePlayerSentence());
    }

    [Fact]
    public void K4_ModPagesReplaceNodeTextAndAreHeldAgainstOverwrites()
    {
        using var w = World.Start();
        using var en = English();
        bool korean = Plugin.CfgKoreanTerminal;
        using var undo = new Undo(() => Plugin.CfgKoreanTerminal = korean);
        var t = Routes(w);
        t.groupCredits = 321;
        var card = Plugin.All.First(c => !c.Curse);
        Plugin.Owned.AddRange(new[] { card, card });
        // The home page shows the credits read from groupCredits, 321 here.
        string home = t.TextPostProcess("game text", Term.HomeNode);
        Assert.Contains("COMMANDS\n  Credits: $321", home);
        Assert.Contains("switch (sw) 2", home);
        // Nodes the mod does not own come back with the game's text unchanged.
        Assert.Equal("game text", t.TextPostProcess("game text", SO<TerminalNode>()));
        var moons = SO<TerminalNode>();
        moons.name = "MoonsCatalogue";
        // A node named MoonsCatalogue gets the short list, with number, padded name and price for
        // each moon; the 700-credit moon is left out and counted as locked.
        string list = t.TextPostProcess("x", moons);
        Assert.Contains("\n    7  Dine             $0\n", list);
        Assert.DoesNotContain("Gordion", list);
        Assert.Contains("1 locked moons", list);
        // The full moon list shows the paid moon too, marked [LOCKED].
        Assert.Contains("\n   71  Gordion          $700 [LOCKED]\n", t.TextPostProcess("x", Term.MoonsAllNode));
        var routed = SO<TerminalNode>();
        routed.buyRerouteToMoon = 2;
        var confirm = SO<TerminalNode>();
        confirm.itemCost = 700;
        confirm.terminalOptions = new[] { new CompatibleNoun { result = routed } };
        // A confirm page whose option routes to moon 2 gets the lock notice under its cost.
        Assert.Contains("Cost: $700\n\n  This moon is locked.", t.TextPostProcess("x", confirm));
        Assert.Contains("ROUTED\n  Credits: $321\n\n  71 Gordion\n", t.TextPostProcess("x", routed));

        // Opening the card page while the terminal is in use writes the page, shows the doubly
        // owned card as x2, and sets textAdded to zero.
        t.terminalInUse = true;
        t.currentNode = Term.CardsNode;
        t.textAdded = 4;
        t.LoadNewNode(Term.CardsNode);
        string page = t.screenText.text;
        Assert.Contains("OWNED CARDS", page);
        Assert.Contains(" x2", page);
        Assert.Equal(0, t.textAdded);
        t.screenText.text = "another mod";
        // While the page is up, another write to the screen is put back on the next frame.
        Engine.Step();
        Assert.Equal(page, t.screenText.text);
        t.screenText.text = "typed";
        t.textAdded = 1;
        Engine.Step();
        t.textAdded = 0;
        Engine.Step();
        // Once the player has typed (textAdded nonzero for a frame), the page is no longer
        // restored, even after textAdded drops back to 0.
        Assert.Equal("typed", t.screenText.text);

        Plugin.CfgKoreanTerminal = false;
        // With the setting off, the home node keeps the game's text.
        Assert.Equal("game text", t.TextPostProcess("game text", Term.HomeNode));
    }

    [Fact]
    public void K4_ScanCountsScrapInShipOrOutsideLeavingBodiesOut()
    {
        using var w = World.Start();
        using var en = English();
        bool exact = LF.ExactScan.Value, bodies = LF.ScanBodies.Value;
        using var undo = new Undo(() => { LF.ExactScan.Value = exact; LF.ScanBodies.Value = bodies; });
        // Builds an item with a value range of 10 to 100 and the given scrap value; passing scrap
        // as false makes a non-scrap item.
        GrabbableObject Scrap<T>(int value, bool scrap = true) where T : GrabbableObject
        {
            var g = w.Add<T>();
            g.itemProperties = SO<Item>();
            g.itemProperties.isScrap = scrap;
            g.itemProperties.minValue = 10; g.itemProperties.maxValue = 100;
            g.scrapValue = value;
            return g;
        }
        // The items are 30 outside, 50 in the ship room, a body worth 5 outside, and a non-scrap
        // item worth 99 that is never counted.
        Scrap<PhysicsProp>(30);
        Scrap<PhysicsProp>(50).isInShipRoom = true;
        Scrap<RagdollGrabbableObject>(5);
        Scrap<PhysicsProp>(99, scrap: false);
        var t = Typed(w, "");
        var node = SO<TerminalNode>();
        string Scan() => t.TextPostProcess("[scanForItems]", node);
        // During the ship phase the two plain scrap items count, 30 + 50 = 80, and the body does
        // not.
        Assert.Equal("There are 2 objects in the ship, totalling at $80.", Scan());
        w.Round.inShipPhase = false;
        // Away from the ship, only the 30 outside the ship room counts.
        Assert.Equal("There are 1 objects outside the ship, totalling at an approximate value of $30.", Scan());
        LF.ExactScan.Value = true;
        LF.ScanBodies.Value = false;
        // After the settings change the body's 5 is added, 30 + 5 = 35, and the wording says
        // exact.
        Assert.Equal("There are 2 objects outside the ship, totalling at an exact value of $35.", Scan());
        node.name = "ScanInfo";
        // A node named ScanInfo gets a full page headed with the credits instead of the single
        // line.
        Assert.StartsWith("\n\n  SCRAP SCAN\n  Credits: $", Scan());
    }

    // K5 sell desk, clock

    [Fact]
    public void K5_SellLimit_TranspilerOnlyWarnsOnStandIn()
    {
        // The desk method must still carry the controller's patch, and the log must hold exactly
        // one distinct warning saying the item limit was not found and the vanilla limit stays.
        var desk = AccessTools.Method(typeof(DepositItemsDesk), nameof(DepositItemsDesk.PlaceItemOnCounter));
        Assert.Contains("renlelio.controller", Harmony.GetPatchInfo(desk).Owners);
        Assert.Equal(new[] { "[Warning:RENLELIO_Gift] controller: deposit desk item limit not found, left vanilla" },
            started.Log.Where(l => l.Contains("deposit desk")).Distinct());
    }

    [Fact]
    public void K5_ClockHideRequestsBecomeShowOnlyAwayFromShip()
    {
        using var w = World.Start();
        // Seen records the visible argument after the mod's prefix: in the ship phase false stays
        // false, away from it false becomes true, and true stays true.
        using var spy = Spy(typeof(HUDManager), nameof(HUDManager.SetClockVisible));
        w.Hud.SetClockVisible(false);
        w.Round.inShipPhase = false;
        w.Hud.SetClockVisible(false);
        w.Hud.SetClockVisible(true);
        Assert.Equal(new object[] { false, true, true }, Seen);
    }

    // K6 intro, camera, log filter

    [Fact]
    public void K6_IntroSkipsBootAndPicksTheConfiguredLaunchMode()
    {
        using var w = World.Start();
        string mode = IntroTweaksMod.AutoMode.Value;
        using var undo = new Undo(() => IntroTweaksMod.AutoMode.Value = mode);
        var init = w.Add<InitializeGame>();
        init.runBootUpScreen = true;
        // One frame is enough to clear the boot-up screen flag.
        Engine.Step();
        Assert.False(init.runBootUpScreen);
        var pre = w.Add<PreInitSceneScript>();
        using var spy = Spy(typeof(PreInitSceneScript), nameof(PreInitSceneScript.ChooseLaunchOption));
        // The first value is the saved setting. Only two values reach ChooseLaunchOption: ' Online
        // ' with true despite its spaces, and 'LAN' with false; the saved value and 'offline' make
        // no call.
        foreach (var m in new[] { mode, " Online ", "LAN", "offline" })
        {
            IntroTweaksMod.AutoMode.Value = m;
            pre.SkipToFinalSetting();
        }
        Assert.Equal(new object[] { true, false }, Seen);
    }

    [Fact]
    public void K6_MenuTidyAlignsButtonsDropsCreditsAndLanWarningAndShowsRealVersion()
    {
        using var w = World.Start();
        int real = IntroTweaksMod.RealVersion;
        var gg = new GameObject("GameNetworkManager2");
        using var undo = new Undo(() => { IntroTweaksMod.RealVersion = real; UnityEngine.Object.Destroy(gg); });
        // The GameObject is inactive while the component is added, so its startup code runs on
        // SetActive(true), after gameVersionNum is set; -64 is read as 64.
        IntroTweaksMod.RealVersion = -1;
        gg.SetActive(false);
        var gnm = gg.AddComponent<GameNetworkManager>();
        gnm.gameVersionNum = -64;
        gg.SetActive(true);
        Assert.Equal(64, IntroTweaksMod.RealVersion);
        // A later change to the game's number does not move the shown version off 64.
        gnm.gameVersionNum = 70;

        var buttons = w.Add<Image>("MainButtons").transform;
        buttons.SetParent(w.Add<Image>("MenuContainer").transform, false);
        RectTransform Btn(string name, float x, float y, float h)
        {
            var r = w.Add<Button>(name).gameObject.AddComponent<RectTransform>();
            r.SetParent(buttons, false);
            r.localPosition = new Vector3(x, y, 0f);
            r.sizeDelta = new Vector2(100f, h);
            return r;
        }
        // Host starts at (100, 50) with height 40; after tidying, every listed button ends at x
        // 115 with a size of 100 by 40.
        var host = Btn("HostButton", 100f, 50f, 40f);
        var label = w.Add<TextMeshProUGUI>("Label");
        label.transform.SetParent(host, false);
        var others = new[] { host, Btn("Settings", 0f, 10f, 30f), Btn("Quit", 0f, -70f, 30f) };
        var credits = Btn("Credits", 0f, -30f, 30f);
        var mm = w.Add<MenuManager>();
        mm.lanWarningContainer = w.Add<Image>("LanWarning").gameObject;
        mm.launchedInLanModeText = w.Add<TextMeshProUGUI>("LanText");
        mm.versionNumberText = w.Add<TextMeshProUGUI>("Version");
        Engine.Run(3);
        Assert.All(others, r => Assert.Equal((115f, new Vector2(100f, 40f)), (r.localPosition.x, r.sizeDelta)));
        // Values are rounded to hide float noise: Settings and Host are restacked above Quit at
        // -42 and -2, and Quit stays at -70.
        Assert.Equal(new[] { -2f, -42f, -70f }, others.Select(r => (float)Math.Round(r.localPosition.y, 3)));
        Assert.Equal((15f, false), (label.fontSize, label.enableWordWrapping));
        // Credits and both LAN warning objects end up hidden.
        Assert.False(credits.gameObject.activeSelf || mm.lanWarningContainer.activeSelf || mm.launchedInLanModeText.gameObject.activeSelf);
        // The text uses the version read at startup, not the later 70.
        Assert.Equal("v64\n[MODDED]", mm.versionNumberText.text);
    }

    [Fact]
    public void K6_CameraTexturesFollowTheScreenAndHdrpFogAndVisorAreTurnedOff()
    {
        using var w = World.Start();
        // Both textures are made at 860 by 520 and resized to 1920 by 1080 on the next frame; the
        // one that was created is released, so IsCreated is false.
        var tex = new RenderTexture(860, 520, 24);
        tex.Create();
        var term = w.Add<Terminal>("Terminal2");
        term.playerScreenTex = tex;
        var hi = term.playerScreenTexHighRes = new RenderTexture(860, 520, 24);
        var visor = w.Add<Image>("Visor").transform;
        var helmet = w.Add<MeshRenderer>("ScavengerHelmet");
        helmet.transform.SetParent(visor, false);
        var goop = w.Add<MeshRenderer>("Goop");
        goop.transform.SetParent(helmet.transform, false);
        w.Hud.helmetGoop = goop.gameObject;
        w.Add<PlayerControllerB>("Player9").localVisor = visor;
        Engine.Step();
        Assert.Equal((1920, 1080, false, 1920, 1080), (tex.width, tex.height, tex.IsCreated(), hi.width, hi.height));
        // The helmet mesh under the visor is turned off, while the goop mesh that the HUD
        // references stays on.
        Assert.Equal((false, true), (helmet.enabled, goop.enabled));

        var settings = w.Add<IngamePlayerSettings>();
        var st = settings.playerGameplayScreenTex = new RenderTexture(860, 520, 24);
        bool auto = FixCameraMod.AutoSize.Value;
        int width = FixCameraMod.Width.Value, height = FixCameraMod.Height.Value;
        using (new Undo(() => { FixCameraMod.AutoSize.Value = auto; FixCameraMod.Width.Value = width; FixCameraMod.Height.Value = height; }))
        {
            // Out-of-range sizes are clamped: a width of 10000 becomes 8192 and a height of 0
            // becomes 64.
            FixCameraMod.AutoSize.Value = false;
            FixCameraMod.Width.Value = 10000;
            FixCameraMod.Height.Value = 0;
            settings.SetPixelResolution(1);
            Assert.Equal((8192, 64), (st.width, st.height));
        }

        // A camera named SpectateCamera gets custom frame settings with volumetrics overridden and
        // off; bloom is not overridden and keeps its value.
        var cd = w.Add<HDAdditionalCameraData>("SpectateCamera");
        var mask = cd.renderingPathCustomFrameSettingsOverrideMask.mask;
        var on = cd.renderingPathCustomFrameSettings;
        Assert.True(cd.customRenderingSettings);
        Assert.Equal((true, false), (mask[(uint)FrameSettingsField.Volumetrics], on.IsEnabled(FrameSettingsField.Volumetrics)));
        Assert.Equal((false, true), (mask[(uint)FrameSettingsField.Bloom], on.IsEnabled(FrameSettingsField.Bloom)));

        // The profile is set while the volume is disabled, so it is enabling the volume that turns
        // the fog off.
        var volume = w.Add<Volume>();
        volume.enabled = false;
        volume.sharedProfile = SO<VolumeProfile>();
        var fog = volume.sharedProfile.Add<Fog>();
        volume.enabled = true;
        Assert.False(fog.active);
    }

    /// <summary>
    /// A method outside the game whose log calls the filter can target by type and method name.
    /// </summary>
    public static class Noisy
    {
        /// <summary>
        /// NoInlining keeps Speak a real call, so its patched body is the one that runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Speak(string a, string b, string c) { Debug.Log(a); Debug.LogWarning(b); Debug.LogError(c, null); }
    }

    [Fact]
    public void K6_LogFilterFileDropsMatchingMessagesOfListedMethodsAndSpatialIsCutOnLoad()
    {
        // The shipped filter file must list the Terminal method, and both that method and
        // LookRotation must already carry the filter's patch.
        var path = Path.Combine(BepInEx.Paths.ConfigPath, "RENLELIO_LogFilter.txt");
        string orig = File.ReadAllText(path);
        Assert.Contains("[Terminal|InitializeItemSalesPercentages]", orig);
        var sales = AccessTools.Method(typeof(Terminal), "InitializeItemSalesPercentages");
        var look = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.LookRotation), new[] { typeof(Vector3), typeof(Vector3) });
        Assert.All(new[] { sales, look }, m => Assert.Contains("renlelio.controller.logneuter", Harmony.GetPatchInfo(m).Owners));
        var h = new Harmony("renlelio.tests.logfilter");
        using (new Undo(() => { h.UnpatchAll("renlelio.tests.logfilter"); File.WriteAllText(path, orig); }))
        {
            // The written file holds a comment, a section for Noisy.Speak with a plain line and a
            // regex line, a broken regex, a section for an unknown type with a line under it, and
            // a bare type name.
            File.WriteAllText(path, "# test\n[RENLELIO.Tests.ControllerCoreTests+Noisy, tests|Speak]\n  Item slot #\n^ping \\d+$\n^bad[$\n[NoSuchType|X]\nstray\n[Terminal]\n");
            int n = started.Log.Count;
            // Loading with the test's own Harmony id lets the Undo remove just these patches.
            LogNeuterMod.LoadAndPatch(h);
            Noisy.Speak("Item slot #3 dropped", "ping 42", "item slot #3");
            Noisy.Speak("kept", "ping 4x", "ping 7");
            var log = started.Log.Skip(n).ToList();
            // Plain lines match after leading spaces are trimmed, and case matters: 'Item slot #3
            // dropped' is dropped but 'item slot #3' is kept; '^ping \d+$' drops 'ping 42' and
            // 'ping 7' and keeps 'ping 4x'.
            Assert.Equal(new[] { "item slot #3", "kept", "ping 4x" }, log.Where(l => l.Contains("ping") || l.Contains("slot") || l == "kept"));
            // The broken regex, the missing type and the section with no method each get their own
            // log line, and a summary line follows.
            foreach (var s in new[] { "정규식 오류 ^bad[$", "타입 없음 NoSuchType", "알 수 없는 항목 Terminal", "메서드 1개에 로그 필터 적용" })
                Assert.Contains(log, l => l.Contains(s));
        }

        using var w = World.Start();
        var src = w.Add<AudioSource>();
        src.spatialize = true;
        // Loading a scene turns spatialize off on AudioSources that already exist.
        SceneManager.LoadScene("RENLELIO_Test", LoadSceneMode.Additive);
        Assert.False(src.spatialize);
    }
}

