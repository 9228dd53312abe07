/*
 * Uses reflection on StaticCelestialDistanceRendering's static per-viewport lookup to get the
 * descriptor set and instance count that the distance pipeline needs for one viewport and frame.
 * The field handles are resolved once in static initialisers, and Available reports whether all
 * three were found. TryGet goes from the lookup to the viewport's entry, then to that frame's
 * instance object and its descriptor set.
 */
using HarmonyLib;
using Brutal.VulkanApi;

namespace KSA.Mods.NewAA;

// Reflection access to the game's distant-body rendering. For a given viewport and frame it
// returns that frame's descriptor set from StaticCelestialDistanceRendering and the number of
// instances drawn.
internal static class DlaaCelestialSource
{
    private static readonly System.Type ViewportDataType = AccessTools.Inner(typeof(StaticCelestialDistanceRendering), "ViewportData");
    private static readonly System.Reflection.FieldInfo LookupField = AccessTools.Field(typeof(StaticCelestialDistanceRendering), "ViewportDataLookup");
    /// <summary>
    /// Left null when the inner type is missing, which makes Available false.
    /// </summary>
    private static readonly System.Reflection.FieldInfo InstancesField = ViewportDataType == null ? null : AccessTools.Field(ViewportDataType, "InstancesDevice");
    private static readonly System.Reflection.FieldInfo SetsField = ViewportDataType == null ? null : AccessTools.Field(ViewportDataType, "DescriptorSets");
    /// <summary>
    /// Resolved from the first instance's runtime type and reused on every later call.
    /// </summary>
    private static System.Reflection.PropertyInfo _countProperty;

    public static bool Available => LookupField != null && InstancesField != null && SetsField != null;

    public static bool TryGet(IViewport viewport, int frameIndex, out VkDescriptorSet set, out int count)
    {
        set = default;
        count = 0;
        if (!Available || LookupField.GetValue(null) is not System.Collections.IDictionary lookup) return false;
        object data = lookup.Contains(viewport) ? lookup[viewport] : null;
        // The uint cast also rejects negative indices: -1 becomes 4294967295, which is never below
        // an array length.
        if (data == null || !(InstancesField.GetValue(data) is System.Array instances) || !(SetsField.GetValue(data) is VkDescriptorSet[] sets)
            || (uint)frameIndex >= (uint)instances.Length || frameIndex >= sets.Length) return false;
        object instance = instances.GetValue(frameIndex);
        if (instance == null) return false;
        _countProperty ??= AccessTools.Property(instance.GetType(), "ElementCount");
        if (_countProperty == null) return false;
        count = System.Convert.ToInt32(_countProperty.GetValue(instance));
        set = sets[frameIndex];
        // A zero count returns false even though set and count are already filled.
        return count > 0;
    }
}
