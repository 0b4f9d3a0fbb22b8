// Stand-in for another add-on's level loader: a plug-in class in its namespace, its static list of
// extended levels and the two level properties that Gift's Effects.Moons reads by reflection.
// Not loaded by the start; a test puts its plug-in into Chainloader.PluginInfos.
using System.Collections.Generic;
using BepInEx;

namespace LethalLevelLoader
{
    [BepInPlugin("LethalLevelLoader", "LethalLevelLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public class ExtendedLevel
    {
        public string NumberlessPlanetName { get; set; }
        public int RoutePrice { get; set; }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; set; } = new List<ExtendedLevel>();
    }
}
