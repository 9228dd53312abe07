/*
 * Keeps one SmaaRenderer per shader slot while SMAA is the selected setting. GetOrCreate first
 * checks that every shader and lookup texture is present and loaded. It fetches the shared
 * composite shaders, push ranges and a linear clamped sampler once. It rebuilds a slot's renderer
 * when its viewport's offscreen size changes. GetExisting only returns what GetOrCreate already
 * built. A missing resource makes GetOrCreate return null and writes a single error line for the
 * session.
 */
namespace KSA.Mods.NewAA;

/// <summary>
/// Per viewport SMAA renderers and the shared resources they are built from.
/// </summary>
internal static class SmaaState
{
    private static readonly Dictionary<int, SmaaRenderer> Renderers = new();

    private static readonly string[] ShaderIds =
    [
        "SmaaEdgeVert",
        "SmaaEdgeFrag",
        "SmaaWeightsVert",
        "SmaaWeightsFrag",
        "SmaaBlendVert",
        "SmaaBlendFrag"
    ];

    private static readonly string[] TextureIds =
    [
        "SmaaAreaTex",
        "SmaaSearchTex"
    ];

    private static ShaderReference[] _compositeShaders = null!;
    private static VkPushConstantRange _compositeRange;
    private static VkPushConstantRange _passRange;
    private static VkSampler _linearSampler;
    private static bool _sharedReady;
    /// <summary>
    /// Set on the first missing resource, so the error line is written once.
    /// </summary>
    private static bool _warnedMissing;

    public static bool IsActive => GameSettings.Current.AntiAliasingMethod == SmaaAntiAliasing.Method;

    /// <summary>
    /// The SMAA renderer for the viewport in <paramref name="shaderSlot"/>, rebuilt when its size changed. Null when SMAA is
    /// not selected, its shaders or textures are missing, or the viewport is unknown.
    /// </summary>
    public static SmaaRenderer? GetOrCreate(int shaderSlot)
    {
        if (!IsActive || !ResourcesAvailable())
            return null;

        var viewport = FxaaState.FindViewport(shaderSlot);
        if (viewport == null)
            return null;

        var renderTargetSize = viewport.OffscreenTarget.Extent;
        // Only the size is compared, with no HDR flag, since the scene is always composited to
        // 8-bit here.
        if (Renderers.TryGetValue(shaderSlot, out var existing))
        {
            if (existing.Extent.Width == renderTargetSize.Width && existing.Extent.Height == renderTargetSize.Height)
                return existing;
            existing.Dispose();
            Renderers.Remove(shaderSlot);
        }

        EnsureShared();
        var renderer = Program.GetRenderer();
        // The final pass writes to the viewport's composite target rather than to the screen.
        var smaaRenderer = new SmaaRenderer(renderer,
            $"SMAA Viewport {shaderSlot}", renderer.MaxFramesInFlight, viewport.OffscreenTarget, viewport.CompositeTarget,
            _compositeShaders, _compositeRange, Program.PointClampedSampler, _linearSampler,
            ShadersFor("SmaaEdgeVert", "SmaaEdgeFrag"),
            ShadersFor("SmaaWeightsVert", "SmaaWeightsFrag"),
            ShadersFor("SmaaBlendVert", "SmaaBlendFrag"),
            _passRange,
            ModLibrary.Get<TextureReference>("SmaaAreaTex").ImageView,
            ModLibrary.Get<TextureReference>("SmaaSearchTex").ImageView);
        Renderers[shaderSlot] = smaaRenderer;
        return smaaRenderer;
    }

    /// <summary>The renderer already built for <paramref name="shaderSlot"/>, or null.</summary>
    public static SmaaRenderer? GetExisting(int shaderSlot)
    {
        if (!IsActive)
            return null;

        // Never builds a renderer, so a slot GetOrCreate has not reached yet gives null.
        return Renderers.TryGetValue(shaderSlot, out var renderer) ? renderer : null;
    }

    private static bool ResourcesAvailable()
    {
        foreach (var id in ShaderIds)
            if (!ModLibrary.TryGet<ShaderReference>(id, out _))
                return Warn($"shader '{id}'");

        // A texture must also be loaded; a null or unloaded texture counts as missing.
        foreach (var id in TextureIds)
            if (!ModLibrary.TryGet<TextureReference>(id, out var texture) || texture == null || !texture.IsLoaded())
                return Warn($"texture '{id}'");

        return true;
    }

    private static bool Warn(string what)
    {
        // Only the first missing resource is reported; later checks fail silently.
        if (!_warnedMissing)
        {
            _warnedMissing = true;
            Console.Error.WriteLine($"[SMAA] Missing or unloaded {what}. Falling back to no anti-aliasing.");
        }
        return false;
    }

    private static ShaderReference[] ShadersFor(string vertexId, string fragmentId)
        => [ModLibrary.Get<ShaderReference>(vertexId), ModLibrary.Get<ShaderReference>(fragmentId)];

    private static void EnsureShared()
    {
        if (_sharedReady)
            return;

        _compositeShaders = [ModLibrary.Get<ShaderReference>("ScreenspaceVert"), ModLibrary.Get<ShaderReference>("CompositeFrag")];
        _compositeRange = (VkPushConstantRange)(AccessTools.Field(typeof(Program), "_compositePushConstantRange")
            .GetValue(Program.Instance) ?? throw new InvalidOperationException("Program._compositePushConstantRange not found"));
        _passRange = AaPasses.PushRange(VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment);

        var device = Program.GetRenderer().Device;
        var samplerInfo = Brutal.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearClamped;
        // Created on first use and shared by every SMAA renderer.
        _linearSampler = device.CreateSampler(ref samplerInfo, null);

        _sharedReady = true;
    }
}

// The SMAA entry in the game's AntiAliasing setting.
public static class SmaaAntiAliasing
{
    /// <summary>
    /// Cast into the game's enum and compared by equality, so it must differ from the game's own
    /// values and from SSAA's 10 and 11.
    /// </summary>
    public const int EnumValue = 6;
    public const string Label = "SMAA";

    public static readonly GameSettings.AntiAliasing Method = (GameSettings.AntiAliasing)EnumValue;
}
