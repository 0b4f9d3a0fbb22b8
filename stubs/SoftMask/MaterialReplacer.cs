// Stand-in for another add-on's UI mask library SoftMask (assembly com.olegknyazev.softmask): only
// the type check that Controller's BaconSoftMaskScan finds by its assembly-qualified name. The
// check reads the type's interfaces, which throws for a type that fails to load. Found wherever the
// assembly can be loaded by name (in the test run, from the start).
using System;
using System.Linq;

namespace SoftMasking
{
    public static class MaterialReplacer
    {
        public static bool IsMaterialReplacerType(Type type) => type.GetInterfaces().Any(i => i.Name == "IMaterialReplacer");
    }
}
