namespace DunGen { public class __a{} } namespace DunGen.Graph { public class __a{} } namespace DunGen.Adapters { public class __a{} }
namespace Dissonance { public class __a{} } namespace Dissonance.Networking { public class __a{} } namespace GameNetcodeStuff { public class __a{} }
