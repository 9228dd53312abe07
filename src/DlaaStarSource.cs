/*
 * Gets the game's star technique from a static Program field by reflection, and its private
 * instance buffer through a field ref. TryGet returns the buffer, the instance count at index 0
 * and the brightness exponent, and reports true only when at least one star is present.
 */
using System.Reflection;
using HarmonyLib;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;

namespace KSA.Mods.NewAA;

// Reflection access to the game's star-sprite renderer, Program._starStarTechnique. It gives
// the technique's per-frame instance buffer, its instance count and its brightness exponent.
internal static class DlaaStarSource
{
    private static readonly FieldInfo TechniqueField = AccessTools.Field(typeof(Program), "_starStarTechnique");
    private static readonly AccessTools.FieldRef<InstancedStarTechnique, BufferEx> InstanceBufferRef = TryFieldRef<InstancedStarTechnique, BufferEx>("_instanceBuffer");

    /// <summary>
    /// Returns null instead of throwing when the field is missing or the ref cannot be made. That
    /// leaves Available false rather than failing type initialisation.
    /// </summary>
    private static AccessTools.FieldRef<T, F> TryFieldRef<T, F>(string name)
    {
        try
        {
            return AccessTools.Field(typeof(T), name) == null ? null : AccessTools.FieldRefAccess<T, F>(name);
        }
        catch
        {
            return null;
        }
    }

    public static bool Available => InstanceBufferRef != null && TechniqueField != null;
    public static InstancedStarTechnique Technique => TechniqueField?.GetValue(null) as InstancedStarTechnique;

    public static bool TryGet(out VkBuffer buffer, out int count, out float brightnessExponent)
    {
        buffer = default;
        count = 0;
        brightnessExponent = 0f;
        var technique = Technique;
        if (technique == null || InstanceBufferRef == null) return false;
        count = ((InstancedRenderTechnique<SpriteInstance>)technique).InstanceCount[0];
        buffer = InstanceBufferRef(technique).VkBuffer;
        brightnessExponent = technique.BrightnessExponent;
        // The out values are filled even when this returns false because the count is zero.
        return count > 0;
    }
}
