// Stand-in for another add-on's sound API: its plug-in (GUID "me.loaforc.soundapi"), whose assembly
// Controller's BaconSoundPackMappings searches, the load pipeline's static mappings and its
// replacement-loading method (empty body), and the pack's PackFolder and Name read from that
// method's first parameter. Not loaded by the start; a test puts its plug-in into
// Chainloader.PluginInfos.
using System.Collections.Generic;
using BepInEx;

namespace loaforcsSoundAPI
{
    [BepInPlugin("me.loaforc.soundapi", "SoundAPI", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace loaforcsSoundAPI.SoundPacks
{
    public class SoundPack
    {
        public string Name { get; set; }
        public string PackFolder { get; set; }
    }

    public static class SoundPackLoadPipeline
    {
        public static Dictionary<string, List<string>> mappings = new Dictionary<string, List<string>>();
        public static void LoadSoundReplacementCollections(SoundPack pack) { }
    }
}
