// Stand-in for another add-on, DestroyItemInSlotFix (assembly DestroyItemInSlotFix): its plug-in
// (GUID "JacobG5.DestroyItemInSlotFix") and the UpdateSlotIcons(slot) call that Controller's
// BaconDestroyItemSlot looks for in DestroyItemInSlot (empty body). Not loaded by the start; a test
// puts its plug-in into Chainloader.PluginInfos.
using BepInEx;

namespace DestroyItemInSlotFix
{
    [BepInPlugin("JacobG5.DestroyItemInSlotFix", "DestroyItemInSlotFix", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static void UpdateSlotIcons(int slot) { }
    }
}
