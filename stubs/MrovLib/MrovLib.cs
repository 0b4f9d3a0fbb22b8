// Stand-in for another add-on's library MrovLib: its plug-in (GUID "MrovLib"), whose assembly
// Controller's BaconStorePrice searches, and the store-row types, constructor, fields and
// properties it reflects on. Not loaded by the start; a test puts its plug-in into
// Chainloader.PluginInfos.
using BepInEx;

namespace MrovLib
{
    [BepInPlugin("MrovLib", "MrovLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace MrovLib.ContentType
{
    public class RelatedNodes
    {
        public TerminalNode Node;
        public TerminalNode NodeConfirm;
    }

    public class BuyableThing
    {
        public RelatedNodes Nodes;
        public int Price { get; set; }
        public string Name { get; set; }
    }

    public class BuyableUnlockable : BuyableThing
    {
        public UnlockableItem Unlockable;
        public BuyableUnlockable(Terminal terminal, RelatedNodes nodes) { Nodes = nodes; }
    }
}
