// Stand-in for another add-on's save-data library LethalModDataLib: its plug-in (GUID
// "MaxWasUnavailable.LethalModDataLib"), whose assembly Controller's BaconModData searches, and the
// collector's two RegisterModDataAttributes overloads it finds by reflection (empty bodies). Not
// loaded by the start; a test puts its plug-in into Chainloader.PluginInfos.
using System;
using BepInEx;

namespace LethalModDataLib
{
    [BepInPlugin("MaxWasUnavailable.LethalModDataLib", "LethalModDataLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace LethalModDataLib.Features
{
    public static class ModDataAttributeCollector
    {
        public static void RegisterModDataAttributes() { }
        public static void RegisterModDataAttributes(string guid, Type type, object instance, string keySuffix) { }
    }
}
