// Jobs G1, C1 and K1: the three plug-ins start through the loader, patch the stand-in game and
// register their parts.
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RENLELIO.Controller;
using RENLELIO.Gift;
using UnityEngine;
using Xunit;

namespace RENLELIO.Tests
{
    /// <summary>
    /// xUnit hands every test in the "plugins" collection the same Started fixture, so tests read
    /// its captured Lines and Log instead of starting the plug-ins again.
    /// </summary>
    [Collection("plugins")]
    public class PluginStartTests
    {
        readonly Started started;
        public PluginStartTests(Started started) { this.started = started; }

        [Fact]
        public void G1_GiftLoadsPatchesAndAddsItsGuiComponents()
        {
            Assert.Contains(started.Lines, l => l.StartsWith("Loaded renlelio.gift"));
            Assert.Contains(started.Log, l => l.Contains("RENLELIO_Gift loaded"));
            // Harmony reports which ids own patches on StartGame, and the gift's id among them
            // shows its patches went on.
            var lever = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.StartGame)));
            Assert.Contains("renlelio.gift", lever.Owners);
            // The GUI parts are looked up only on the gift plug-in's own GameObject, so a
            // component added anywhere else would not pass these checks.
            var go = Chainloader.PluginInfos["renlelio.gift"].Instance.gameObject;
            Assert.NotNull(go.GetComponent<VoteUI>());
            Assert.NotNull(go.GetComponent<NewCardsGui>());
            Assert.NotNull(go.GetComponent<MonsterCardsGui>());
            Assert.NotNull(go.GetComponent<TimeStopRunner>());
            Assert.NotNull(go.GetComponent<NewCards3Gui>());
            Assert.NotNull(go.GetComponent<PlaguesGui>());
            Assert.NotNull(ActiveKeys.I);
            // A log line holding both "patch " and " skipped" fails the test.
            Assert.DoesNotContain(started.Log, l => l.Contains("patch ") && l.Contains(" skipped"));
        }

        [Fact]
        public void C1_CurseLoadsAfterGiftAndOffersOnlyCurses()
        {
            // FindIndex gives -1 when no line matches, so gift >= 0 needs the gift line, and curse
            // > gift needs the curse line to come later.
            int gift = started.Lines.FindIndex(l => l.StartsWith("Loaded renlelio.gift"));
            int curse = started.Lines.FindIndex(l => l.StartsWith("Loaded renlelio.curse"));
            Assert.True(gift >= 0 && curse > gift);
            Assert.Contains(Plugin.All, c => c.Id == "c_hp" && c.Curse);
            // Ids seen more than once would come out as group keys, so an empty result means every
            // Id is unique.
            Assert.Empty(Plugin.All.GroupBy(c => c.Id).Where(g => g.Count() > 1).Select(g => g.Key));
            // With i = 2, cf_bat2 must require cf_bat1, and so on up to cf_bat5 requiring cf_bat4.
            for (int i = 2; i <= 5; i++)
                Assert.Equal("cf_bat" + (i - 1), Plugin.ById("cf_bat" + i).Requires);
            var offer = Plugin.MakeCurseOffer();
            Assert.NotEmpty(offer);
            Assert.All(offer, c => Assert.True(c.Curse));
            Assert.DoesNotContain(offer, c => c.Id == "cf_bat2");
        }


        [Fact]
        public void K1_ModuleFollowsItsSwitchAndStepsAsideForItsStandalonePlugin()
        {
            Assert.Contains(started.Lines, l => l.StartsWith("Loaded renlelio.controller"));
            var desk = AccessTools.Method(typeof(DepositItemsDesk), nameof(DepositItemsDesk.PlaceItemOnCounter));
            Assert.True(World.ControllerPatched(desk));
            // Bind with the same section and key returns the existing entry, so setting Value
            // changes the switch the controller reads when it restarts.
            var sw = Plugin.I.Config.Bind(Ctl.Section, "판매대 제한 없음", true, "");
            try
            {
                sw.Value = false;
                World.RestartController();
                Assert.False(World.ControllerPatched(desk));
                sw.Value = true;
                // An empty PluginInfo under the sell-limit guid is enough for the controller to
                // leave the desk unpatched, even with its switch back on.
                Chainloader.PluginInfos[Ctl.GuidSellLimit] = new PluginInfo();
                World.RestartController();
                Assert.False(World.ControllerPatched(desk));
            }
            finally
            {
                // These steps restore the switch and remove the added entry, so later tests in the
                // shared collection see the controller patched again.
                sw.Value = true;
                Chainloader.PluginInfos.Remove(Ctl.GuidSellLimit);
                World.RestartController();
            }
            Assert.True(World.ControllerPatched(desk));
        }
    }
}
