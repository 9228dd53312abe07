/*
 * Hooks the mod's anti aliasing methods into the engine's settings and render loop through
 * Harmony. The methods' values and labels are added to the engine's enum collection and to the
 * menu list, with FSR only on Windows. Two Program prefixes route each viewport's prepare passes
 * and final composite, checking SSAA first, then the temporal methods, then SMAA, then FXAA; the
 * engine's own code runs when the chosen method declines. FXAA renderers are created per viewport
 * in the prepare pass, rebuilt on resize, and only looked up in the final composite; their
 * composite shaders, push constant range and linear sampler are built once and shared.
 */
using System;
using System.Collections.Generic;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using HarmonyLib;

namespace KSA.Mods.NewAA;

public static class FxaaAntiAliasing
{
    /// <summary>
    /// Cast into the engine's enum alongside the engine's own values; AntiAliasingNames registers
    /// the label.
    /// </summary>
    public const int EnumValue = 5;
    public const string Label = "FXAA";
    public static readonly GameSettings.AntiAliasing Method = (GameSettings.AntiAliasing)EnumValue;
}

/// <summary>
/// Per-viewport FXAA renderers and the composite resources they share
/// (composite shaders, push constant range and linear sampler).
/// </summary>
internal static class FxaaState
{
    /// <summary>
    /// Filled by EnsureShared on the first renderer creation and kept for the session.
    /// </summary>
    private static ShaderReference[] _compositeShaders = [];
    private static VkPushConstantRange _compositeRange;
    private static VkSampler _linearSampler;

    private static bool _sharedReady;
    /// <summary>
    /// Limits the missing-shader message to one line per session, while the check itself repeats on
    /// every call.
    /// </summary>
    private static bool _warnedMissingShader;

    public static bool IsActive => GameSettings.Current.AntiAliasingMethod == FxaaAntiAliasing.Method;

    private static bool ShaderAvailable()
    {
        if (ModLibrary.TryGet<ShaderReference>("FxaaFrag", out _))
            return true;
        if (!_warnedMissingShader)
        {
            _warnedMissingShader = true;
            Console.Error.WriteLine("[FXAA] Shader 'FxaaFrag' is not registered. Falling back to no anti-aliasing.");
        }
        return false;
    }

    /// <summary>
    /// Called from the prepare pass. It returns null, and the engine's passes then run, when FXAA
    /// is inactive, the shader is missing or no viewport has the slot.
    /// </summary>
    public static FxaaRenderer? GetOrCreate(int shaderSlot)
    {
        if (!IsActive || !ShaderAvailable())
            return null;

        var viewport = FindViewport(shaderSlot);
        if (viewport == null)
            return null;

        var extent = viewport.OffscreenTarget.Extent;
        if (Renderers.TryGetValue(shaderSlot, out var existing))
        {
            // The per-viewport resources are recreated when the viewport was resized.
            if (existing.Extent.Width == extent.Width && existing.Extent.Height == extent.Height)
                return existing;
            // The stale renderer is disposed and dropped before a new one is built at the new
            // extent.
            existing.Dispose();
            Renderers.Remove(shaderSlot);
        }

        // Shared resources are built only when a renderer is about to be created, so a session
        // that never runs FXAA never creates them.
        EnsureShared();

        var renderer = Program.GetRenderer();
        var created = new FxaaRenderer(
            renderer,
            $"FXAA Viewport {shaderSlot}",
            renderer.MaxFramesInFlight,
            viewport.OffscreenTarget,
            viewport.CompositeTarget,
            _compositeShaders,
            _compositeRange,
            Program.PointClampedSampler,
            _linearSampler);
        Renderers[shaderSlot] = created;
        return created;
    }

    /// <summary>
    /// The renderer for a viewport, or null when FXAA is inactive or no
    /// renderer was created for it.
    /// </summary>
    public static FxaaRenderer? GetExisting(int shaderSlot)
        => IsActive && Renderers.TryGetValue(shaderSlot, out var renderer) ? renderer : null;

    /// <summary>
    /// Linear scan over the registered viewports; the first one with the slot wins.
    /// </summary>
    internal static IViewport? FindViewport(int shaderSlot)
    {
        foreach (var viewport in ViewportRegistry.Views)
            if (viewport.ShaderSlot == shaderSlot)
                return viewport;
        return null;
    }

    private static void EnsureShared()
    {
        if (_sharedReady)
            return;

        _compositeShaders = [ModLibrary.Get<ShaderReference>("ScreenspaceVert"), ModLibrary.Get<ShaderReference>("CompositeFrag")];
        // The engine's private push constant range is read by reflection; a null value throws
        // InvalidOperationException instead of building renderers with an empty range.
        _compositeRange = (VkPushConstantRange)(AccessTools.Field(typeof(Program), "_compositePushConstantRange").GetValue(Program.Instance)
            ?? throw new InvalidOperationException("Program._compositePushConstantRange not found"));
        var device = ((global::Core.KSADeviceContextEx)Program.GetRenderer()).Device;
        var linearInfo = Presets.Sampler.SamplerLinearClamped;
        // Created once on the renderer's device and passed to every FXAA renderer alongside the
        // engine's point-clamped sampler.
        _linearSampler = device.CreateSampler(ref linearInfo, null);
        _sharedReady = true;
    }

    private static readonly Dictionary<int, FxaaRenderer> Renderers = [];
}

/// <summary>
/// Adds the mod's anti aliasing methods to the menu list; the FSR option
/// only where its runtime exists.
/// </summary>
[HarmonyPatch(typeof(GameSettings), nameof(GameSettings.GetAvailableAntiAliasingMethods))]
internal static class AvailableAntiAliasingMethodsPatch
{
    /// <summary>
    /// Copies the engine's span, appends each mod method not already in it in this fixed order, and
    /// replaces the result with the new array.
    /// </summary>
    private static void Postfix(ref ReadOnlySpan<GameSettings.AntiAliasing> __result)
    {
        var methods = new List<GameSettings.AntiAliasing>(__result.ToArray());
        foreach (var method in new[]
        {
            FxaaAntiAliasing.Method,
            SmaaAntiAliasing.Method,
            TaaAntiAliasing.Method,
            DlaaAntiAliasing.Method,
            FsrAntiAliasing.Method,
            SsaaAntiAliasing.MethodX2,
            SsaaAntiAliasing.MethodX4,
        })
        {
            if (method == FsrAntiAliasing.Method && !FsrAntiAliasing.RuntimeExistsForThisSystem)
                continue; // option hidden where the runtime does not exist
            if (!methods.Contains(method))
                methods.Add(method);
        }
        __result = methods.ToArray();
    }
}

internal static class AntiAliasingNames
{
    /// <summary>
    /// Registers the appended methods and their labels with the engine's
    /// anti aliasing enum collection, relabelling values already present.
    /// </summary>
    public static void Register()
    {
        // Values and Names are parallel lists: a method already present keeps its index and only
        // its label changes, while a new one is appended to both. Example: an existing value gets
        // its label replaced, and a value absent from the collection grows both lists by one.
        var collection = EnumCollections.AntiAliasingMethods;
        var values = new List<GameSettings.AntiAliasing>(collection.Values);
        var names = new List<string>(collection.Names);
        foreach (var (method, label) in new (GameSettings.AntiAliasing, string)[]
        {
            (FxaaAntiAliasing.Method, FxaaAntiAliasing.Label),
            (SmaaAntiAliasing.Method, SmaaAntiAliasing.Label),
            (TaaAntiAliasing.Method, "TAA"),
            (DlaaAntiAliasing.Method, DlaaAntiAliasing.Label),
            (FsrAntiAliasing.Method, FsrAntiAliasing.Label),
            (SsaaAntiAliasing.MethodX2, SsaaAntiAliasing.LabelX2),
            (SsaaAntiAliasing.MethodX4, SsaaAntiAliasing.LabelX4),
        })
        {
            var index = values.IndexOf(method);
            if (index >= 0)
                names[index] = label;
            else
            {
                values.Add(method);
                names.Add(label);
            }
        }

        // Names, the integer copy of the values and the Length backing field are on the base type
        // and are written by reflection, so all of them match Values; skipping one would leave a
        // count that disagrees with the arrays.
        var collectionType = collection.GetType().BaseType;
        collection.Values = [.. values];
        AccessTools.Field(collectionType, "Names").SetValue(collection, names.ToArray());
        AccessTools.Field(collectionType, "_valuesAsInts").SetValue(collection, values.ConvertAll(value => (int)value).ToArray());
        AccessTools.Field(collectionType, "<Length>k__BackingField").SetValue(collection, values.Count);
    }
}

/// <summary>
/// Routes the anti aliasing prepare passes to the selected method's
/// renderer; the engine's own passes run when none takes over.
/// </summary>
[HarmonyPatch(typeof(Program), "RenderAaPreparePasses")]
internal static class RenderAaPreparePassesPatch
{
    /// <summary>
    /// Returning false skips the engine's prepare passes, and true lets them run. Only the first
    /// selected method in the order SSAA, temporal, SMAA, FXAA is handled.
    /// </summary>
    private static bool Prefix(CommandBuffer commandBuffer, int shaderSlot, int frameIndex, bool toSwapchain)
    {
        if (SsaaAntiAliasing.IsSelected)
        {
            DlaaLineDeferral.Flush(commandBuffer, shaderSlot, frameIndex);
            return !SsaaState.TryPrepare(commandBuffer, shaderSlot, frameIndex, toSwapchain);
        }

        // A temporal method that cannot prepare falls back to the engine's passes; DlaaSupport
        // reports once when DLAA was the selection.
        if (TemporalAa.IsSelected)
        {
            if (DlaaState.TryPrepare(commandBuffer, shaderSlot, frameIndex))
                return false;
            DlaaLineDeferral.Flush(commandBuffer, shaderSlot, frameIndex);
            if (DlaaAntiAliasing.IsSelected)
                DlaaSupport.ReportOnce();
            return true;
        }

        // DlaaLineDeferral.Flush runs on every path except a successful DlaaState.TryPrepare.
        DlaaLineDeferral.Flush(commandBuffer, shaderSlot, frameIndex);

        if (SmaaState.IsActive)
        {
            var smaa = SmaaState.GetOrCreate(shaderSlot);
            if (smaa == null)
                return true;
            smaa.RenderPreparePasses(commandBuffer, frameIndex, Program.TonemapData);
            return false;
        }

        // FXAA is the last candidate: GetOrCreate returns null unless FXAA is selected, so
        // anything else falls through to the engine.
        var fxaa = FxaaState.GetOrCreate(shaderSlot);
        if (fxaa == null)
            return true;
        fxaa.RenderPreparePasses(commandBuffer, frameIndex, Program.TonemapData);
        return false;
    }
}

/// <summary>
/// Routes the final composite to the selected method's renderer; the
/// engine's composite runs when none takes over.
/// </summary>
[HarmonyPatch(typeof(Program), "RenderFinalComposite")]
internal static class RenderFinalCompositePatch
{
    /// <summary>
    /// Mirrors the prepare routing but uses GetExisting, so the final composite never creates
    /// renderers; a viewport with no renderer from its prepare pass gets the engine's composite.
    /// </summary>
    private static bool Prefix(CommandBuffer commandBuffer, int shaderSlot, int frameIndex, bool toSwapchain)
    {
        if (SsaaAntiAliasing.IsSelected && SsaaState.TryFinal(commandBuffer, shaderSlot, frameIndex))
            return false;

        // Runs for every composite that SSAA did not take, including the engine's own.
        SsaaState.BeginOtherFinal(shaderSlot, toSwapchain);

        // SSAA that could not run falls back to the engine's composite.
        if (SsaaAntiAliasing.IsSelected)
            return true;

        if (TemporalAa.IsSelected)
            return !DlaaState.TryFinal(commandBuffer, shaderSlot, frameIndex);

        if (SmaaState.IsActive)
        {
            var smaa = SmaaState.GetExisting(shaderSlot);
            if (smaa == null)
                return true;
            smaa.RenderFinalBlit(commandBuffer, frameIndex);
            return false;
        }

        var fxaa = FxaaState.GetExisting(shaderSlot);
        if (fxaa == null)
            return true;
        fxaa.RenderFinalBlit(commandBuffer, frameIndex);
        return false;
    }

    /// <summary>
    /// Harmony runs a postfix even when a prefix skipped the original, so EndOtherFinal follows
    /// every composite, including those SSAA handled.
    /// </summary>
    private static void Postfix()
        => SsaaState.EndOtherFinal();
}
