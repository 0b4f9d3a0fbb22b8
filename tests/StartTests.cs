/*
 * Checks that the loader registered the input utility plug-in under its guid, that it has a live
 * instance, and that the captured start output reports it as loaded.
 */
using BepInEx.Bootstrap;
using Xunit;

namespace RENLELIO.Tests
{
    [Collection("plugins")]
    public class StartTests
    {
        readonly Started started;
        public StartTests(Started started) { this.started = started; }

        [Fact]
        public void InputUtilsIsLoaded()
        {
            Assert.True(Chainloader.PluginInfos.TryGetValue("com.rune580.LethalCompanyInputUtils", out var info));
            Assert.NotNull(info.Instance);
            Assert.Contains(started.Lines, l => l.StartsWith("Loaded com.rune580.LethalCompanyInputUtils"));
        }
    }
}
