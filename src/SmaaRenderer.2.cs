/*
 * Runs SMAA as four screenspace passes per viewport and keeps one renderer per viewport.
 * SmaaRenderer composites the offscreen colour into an LDR target. An edge pass writes a
 * two-channel edges target, and a weights pass reads those edges plus the area and search textures
 * into a blend target. A blend pass then reads the LDR scene and the weights into the viewport's
 * composite pass. SmaaState checks every SMAA shader and texture first and keys renderers by
 * shader slot. It rebuilds a renderer when the viewport size changes and creates the resources the
 * renderers share on first use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using HarmonyLib;
using KSA.Rendering;
using KSA.Rendering.PostProcessing;
using RenderCore;

namespace KSA.Mods.NewAA;

public sealed class SmaaRenderer : IDisposable
{
    private readonly RenderTarget _sceneLdrTarget;
    private readonly RenderTarget _edgesTarget;
    private readonly RenderTarget _blendTarget;
    private readonly ScreenspaceRenderer _sceneLdrComposite;
    private readonly ScreenspaceRenderer _edgePass;
    private readonly ScreenspaceRenderer _weightsPass;
    private readonly ScreenspaceRenderer _blendPass;

    public VkExtent2D Extent { get; }

    public SmaaRenderer(
        Renderer renderer,
        string name,
        int frameCount,
        RenderTarget offscreenTarget,
        IRenderPassInfo finalPassInfo,
        ShaderReference[] compositeShaders,
        VkPushConstantRange compositeRange,
        VkSampler pointSampler,
        VkSampler linearSampler,
        ShaderReference[] edgeShaders,
        ShaderReference[] weightsShaders,
        ShaderReference[] blendShaders,
        VkPushConstantRange passRange,
        VkImageView areaView,
        VkImageView searchView)
    {
        Extent = offscreenTarget.Extent;

        // All three targets share the offscreen extent; the edges target needs only two channels.
        _sceneLdrTarget = AaPasses.CreateTarget(renderer, $"{name} Scene LDR", Extent, VkFormat.R8G8B8A8_UNORM);
        _edgesTarget = AaPasses.CreateTarget(renderer, $"{name} Edges", Extent, VkFormat.R8G8_UNORM);
        _blendTarget = AaPasses.CreateTarget(renderer, $"{name} Blend", Extent, VkFormat.R8G8B8A8_UNORM);

        _sceneLdrComposite = AaPasses.CreatePass(renderer, _sceneLdrTarget, compositeShaders, 1, frameCount,
            pointSampler, compositeRange, screenSize: false);
        _sceneLdrComposite.AddImage(offscreenTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _sceneLdrComposite.Build();

        // The SMAA passes use screenSize: true, while the LDR composite uses false.
        _edgePass = AaPasses.CreatePass(renderer, _edgesTarget, edgeShaders, 1, frameCount,
            linearSampler, passRange, screenSize: true);
        _edgePass.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _edgePass.Build();

        // The count of 3 matches the three images added below, in the order edges, area, search.
        _weightsPass = AaPasses.CreatePass(renderer, _blendTarget, weightsShaders, 3, frameCount,
            linearSampler, passRange, screenSize: true);
        _weightsPass.AddImage(_edgesTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _weightsPass.AddImage(areaView, VkImageLayout.ShaderReadOnlyOptimal);
        _weightsPass.AddImage(searchView, VkImageLayout.ShaderReadOnlyOptimal);
        _weightsPass.Build();

        // The blend pass draws into the viewport's final pass and reads the LDR scene and the
        // weights.
        _blendPass = AaPasses.CreatePass(renderer, finalPassInfo, blendShaders, 2, frameCount,
            linearSampler, passRange, screenSize: true);
        _blendPass.AddImage(_sceneLdrTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _blendPass.AddImage(_blendTarget.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        _blendPass.Build();
    }

    public void RenderPreparePasses(CommandBuffer commandBuffer, int frameIndex, in CompositeData compositeData)
    {
        // One push value, built from Extent, serves both the edge and weights passes.
        var push = AaPasses.PushFor(Extent);
        // The tag lasts until the method returns, so it covers all three stages.
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2LdrComposite);

        AaPasses.BeginCleared(commandBuffer, _sceneLdrTarget);
        _sceneLdrComposite.Render(commandBuffer, frameIndex, compositeData);
        AaPasses.EndSampled(commandBuffer, _sceneLdrTarget);

        // Each stage ends its target before the next begins, because the next pass samples that
        // target.
        AaPasses.BeginCleared(commandBuffer, _edgesTarget);
        _edgePass.Render(commandBuffer, frameIndex, push);
        AaPasses.EndSampled(commandBuffer, _edgesTarget);

        AaPasses.BeginCleared(commandBuffer, _blendTarget);
        _weightsPass.Render(commandBuffer, frameIndex, push);
        AaPasses.EndSampled(commandBuffer, _blendTarget);
    }

    public void RenderFinalBlit(CommandBuffer commandBuffer, int frameIndex)
    {
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Cmaa2Blit);
        // This reads the LDR and blend targets, so RenderPreparePasses must already have been
        // recorded this frame.
        _blendPass.Render(commandBuffer, frameIndex, AaPasses.PushFor(Extent));
    }

    public void Dispose()
    {
        // Passes are disposed first, then the targets whose views they sample.
        _blendPass.Dispose();
        _weightsPass.Dispose();
        _edgePass.Dispose();
        _sceneLdrComposite.Dispose();
        _blendTarget.Dispose();
        _edgesTarget.Dispose();
        _sceneLdrTarget.Dispose();
    }
}

// The SMAA entry in the game's AntiAliasing setting.
public static class SmaaAntiAliasing
{
    public const int EnumValue = 6;
    public const string Label = "SMAA";

    /// <summary>
    /// The cast does not check that 6 is a defined member, so Method equals the setting whenever
    /// the stored value is 6.
    /// </summary>
    public static readonly GameSettings.AntiAliasing Method = (GameSettings.AntiAliasing)EnumValue;
}

// Owns the SMAA renderers, one per viewport.
internal static class SmaaState
{
    /// <summary>
    /// Vertex and fragment ids for the edge, weights and blend passes; ShadersFor later fetches
    /// these same ids with Get.
    /// </summary>
    private static readonly string[] ShaderIds =
    [
        "SmaaEdgeVert", "SmaaEdgeFrag",
        "SmaaWeightsVert", "SmaaWeightsFrag",
        "SmaaBlendVert", "SmaaBlendFrag",
    ];

    private static readonly string[] TextureIds = ["SmaaAreaTex", "SmaaSearchTex"];

    private static ShaderReference[] _compositeShaders = null!;
    private static VkPushConstantRange _compositeRange;
    private static VkPushConstantRange _passRange;
    private static VkSampler _linearSampler;
    private static bool _sharedReady;
    /// <summary>
    /// Nothing resets this flag, so only the first missing resource is ever logged.
    /// </summary>
    private static bool _warnedMissing;

    /// <summary>
    /// Keyed by shader slot; the shown code removes an entry only when its extent no longer
    /// matches.
    /// </summary>
    private static readonly Dictionary<int, SmaaRenderer> Renderers = new();

    public static bool IsActive => GameSettings.Current.AntiAliasingMethod == SmaaAntiAliasing.Method;

    // Pre-validates everything the offscreen delegate will request so the hot path never throws or logs per
    // frame.
    private static bool ResourcesAvailable()
    {
        foreach (var id in ShaderIds)
        {
            // The first missing id ends the check, and Warn logs it and returns false.
            if (!ModLibrary.TryGet<ShaderReference>(id, out _))
                return Warn($"shader '{id}'");
        }

        foreach (var id in TextureIds)
        {
            // The texture must also be non-null and loaded, since its image view is bound
            // directly.
            if (!ModLibrary.TryGet<TextureReference>(id, out var texture) || texture is null || !texture.IsLoaded())
                return Warn($"texture '{id}'");
        }

        return true;
    }

    private static bool Warn(string what)
    {
        if (!_warnedMissing)
        {
            _warnedMissing = true;
            Console.Error.WriteLine($"[SMAA] Missing or unloaded {what}. Falling back to no anti-aliasing.");
        }

        return false;
    }

    /// <summary>
    /// Returns null when SMAA is not selected, a resource is missing or no viewport has this slot.
    /// Example: a 1920×1080 renderer cached for a viewport now 1280×720 fails the width test, so it
    /// is disposed, removed and rebuilt at 1280×720.
    /// </summary>
    public static SmaaRenderer? GetOrCreate(int shaderSlot)
    {
        if (!IsActive || !ResourcesAvailable())
            return null;

        var viewport = FxaaState.FindViewport(shaderSlot);
        if (viewport is null)
            return null;

        var extent = viewport.OffscreenTarget.Extent;

        if (Renderers.TryGetValue(shaderSlot, out var existing))
        {
            if (existing.Extent.Width == extent.Width && existing.Extent.Height == extent.Height)
                return existing;

            existing.Dispose();
            Renderers.Remove(shaderSlot);
        }

        // The shared fields must be filled before they are passed to the constructor below.
        EnsureShared();

        var renderer = Program.GetRenderer();
        var smaa = new SmaaRenderer(
            renderer,
            $"SMAA Viewport {shaderSlot}",
            renderer.MaxFramesInFlight,
            viewport.OffscreenTarget,
            viewport.CompositeTarget,
            _compositeShaders,
            _compositeRange,
            Program.PointClampedSampler,
            _linearSampler,
            ShadersFor("SmaaEdgeVert", "SmaaEdgeFrag"),
            ShadersFor("SmaaWeightsVert", "SmaaWeightsFrag"),
            ShadersFor("SmaaBlendVert", "SmaaBlendFrag"),
            _passRange,
            ModLibrary.Get<TextureReference>("SmaaAreaTex").ImageView,
            ModLibrary.Get<TextureReference>("SmaaSearchTex").ImageView);

        // The new renderer replaces any entry removed above.
        Renderers[shaderSlot] = smaa;
        return smaa;
    }

    /// <summary>
    /// The SMAA renderer already built for a viewport, or null. For lifecycle events that must not build one
    /// while tearing down.
    /// </summary>
    public static SmaaRenderer? GetExisting(int shaderSlot) =>
        !IsActive || !Renderers.TryGetValue(shaderSlot, out var smaa) ? null : smaa;

    private static ShaderReference[] ShadersFor(string vertexId, string fragmentId) =>
    [
        ModLibrary.Get<ShaderReference>(vertexId),
        ModLibrary.Get<ShaderReference>(fragmentId),
    ];

    // Builds what every SMAA renderer shares: the composite shaders and push range of the game's own composite
    // pass, the push range of the SMAA passes and a linear clamped sampler.
    private static void EnsureShared()
    {
        // The flag is set only after every step succeeds, so a throw leaves it false and the next
        // call retries.
        if (_sharedReady)
            return;

        _compositeShaders = [ModLibrary.Get<ShaderReference>("ScreenspaceVert"), ModLibrary.Get<ShaderReference>("CompositeFrag")];
        // The game's private composite push range is read by reflection; the ?? throw turns a null
        // value into an InvalidOperationException.
        var pushRangeField = AccessTools.Field(typeof(Program), "_compositePushConstantRange");
        _compositeRange = (VkPushConstantRange)(pushRangeField.GetValue(Program.Instance)
                                                ?? throw new InvalidOperationException("Program._compositePushConstantRange not found"));
        // The SMAA push range covers both vertex and fragment stages, unlike the fragment-only
        // range the FXAA pass uses.
        _passRange = AaPasses.PushRange(VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex);

        var device = Program.GetRenderer().Device;
        var info = Presets.Sampler.SamplerLinearClamped;
        // One linear clamped sampler is created here and shared by every SMAA renderer.
        _linearSampler = device.CreateSampler(ref info, null);

        _sharedReady = true;
    }
}
