/*
 * Drives temporal AA for the main camera viewport in two calls per frame, tied together by the
 * Prepared set. TryPrepare checks the backend, the shader list, the runtime and the viewport,
 * finds or rebuilds that slot's renderer, then records its prepare passes and marks the slot.
 * TryFinal draws the final blit only for a marked slot and unmarks it. The composite shaders, the
 * stock push constant range and a linear sampler are shared by all renderers and set up on the
 * first renderer creation.
 */
using System.Collections.Generic;
using Brutal.Logging;
using Brutal.Logging.Internal;
using Brutal.Memory;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using HarmonyLib;
using KSA.Rendering;
using RenderCore;

namespace KSA.Mods.NewAA;

// Owns the per-viewport DLAA renderers. Each one is created lazily and rebuilt when its offscreen
// target changes size.
//
//   TryPrepare:  scene LDR composite, motion, temporal resolve, stars and orbit lines.
//   TryFinal:    the prepared result copied into the viewport's composite target.

internal static class DlaaState
{
    /// <summary>
    /// Filled once by EnsureShared and passed to every renderer.
    /// </summary>
    static ShaderReference[] _compositeShaders;
    static VkPushConstantRange _compositeRange;
    static VkSampler _linearSampler;
    /// <summary>
    /// Keyed by viewport shader slot; an entry is replaced when its offscreen extent changes.
    /// </summary>
    static readonly Dictionary<int, DlaaRenderer> Renderers = new();
    /// <summary>
    /// Slots whose prepare passes were recorded; TryFinal consumes the entry, so each successful
    /// prepare allows exactly one final blit.
    /// </summary>
    static readonly HashSet<int> Prepared = new();
    static bool _sharedReady;
    /// <summary>
    /// Static, so the missing-shader warning is logged at most once.
    /// </summary>
    static bool _warnedMissing;

    // Every shader this path needs. Missing any one disables it.
    static readonly string[] ShaderIds =
    {
        "TaaVert",
        "DlaaMotionFrag",
        "DlaaBodyMotionFrag",
        "DlaaCopyFrag",
        "DlaaLineVert",
        "DlaaLineFrag",
        "DlaaLineCombineFrag"
    };

    // Prepares the selected temporal backend for a viewport. Returns false for anything this path cannot handle.
    public static bool TryPrepare(CommandBuffer commandBuffer, int shaderSlot, int frameIndex)
    {
        // Removed up front so any early return below leaves the slot unprepared and TryFinal
        // declines it.
        Prepared.Remove(shaderSlot);
        var backend = TemporalAa.Selected;
        // With no temporal backend selected the slot is declined, and so it is for a missing
        // shader.
        if (backend == TemporalBackend.None || !ShadersAvailable())
        {
            return false;
        }
        var renderer = Program.GetRenderer();
        // FSR and DLAA initialize on the renderer as needed; for TAA only its ready flag is read.
        bool runtimeReady = backend == TemporalBackend.Fsr
            ? FsrRuntime.EnsureInitialized(renderer)
            : backend == TemporalBackend.Taa
                ? TaaRuntime.IsReady
                : DlaaRuntime.EnsureInitialized(renderer);
        if (!runtimeReady)
        {
            return false;
        }
        var viewport = FxaaState.FindViewport(shaderSlot);
        if (viewport == null || viewport.OffscreenTarget.DepthImage == null)
        {
            return false;
        }
        // Only the main camera viewport gets a temporal renderer.
        if (!ViewportEx.IsMain(viewport))
        {
            return false;
        }
        var dlaaRenderer = GetOrCreate(renderer, viewport, shaderSlot);
        if (dlaaRenderer == null)
        {
            return false;
        }

        bool resetRequested;
        if (ViewportEx.IsMain(viewport))
        {
            // Body capture sees a reset only on the frame whose number equals the reset frame
            // number.
            resetRequested = TaaCamera.ResetFrameNumber == TaaCamera.FrameNumber;
            DlaaBodies.Capture(TaaCamera.FrameNumber, Program.GetMainCamera(), resetRequested, TaaCamera.CameraTranslation);
        }
        // Depth is moved to a sampled read layout before the motion, body and FSR depth passes
        // read it.
        commandBuffer.PipelineBarrier2(
            (IRenderImage)viewport.OffscreenTarget.DepthImage,
            ImageBarrierInfo.Presets.DepthSampledReadC);

        dlaaRenderer.RenderPreparePasses(commandBuffer, frameIndex, Program.TonemapData, TaaCamera.JitterPixelsX, TaaCamera.JitterPixelsY, backend);
        Prepared.Add(shaderSlot);
        return true;
    }

    public static bool CanDrawLines(int shaderSlot)
    {
        return TemporalAa.IsReady
            && Renderers.TryGetValue(shaderSlot, out var renderer)
            && renderer.OverlayReady;
    }

    public static bool CanDrawStars(int shaderSlot)
    {
        return TemporalAa.IsReady
            && Renderers.TryGetValue(shaderSlot, out var renderer)
            && renderer.StarsReady;
    }

    public static bool TryFinal(CommandBuffer commandBuffer, int shaderSlot, int frameIndex)
    {
        // Prepared.Remove both tests and consumes the mark, so a second TryFinal for the same slot
        // without a new prepare returns false.
        if (!TemporalAa.IsSelected || !Prepared.Remove(shaderSlot) || !Renderers.TryGetValue(shaderSlot, out var renderer))
        {
            return false;
        }

        renderer.RenderFinalBlit(commandBuffer, frameIndex);
        return true;
    }

    static DlaaRenderer GetOrCreate(Core.Renderer renderer, IViewport viewport, int shaderSlot)
    {
        var extent = viewport.OffscreenTarget.Extent;
        if (Renderers.TryGetValue(shaderSlot, out var existing))
        {
            // Example: a renderer built at 1920 x 1080 is reused while the target stays that size;
            // at 2560 x 1440 it is disposed and rebuilt with new targets.
            if (existing.Extent.Width == extent.Width && existing.Extent.Height == extent.Height)
            {
                return existing;
            }
            existing.Dispose();
            Renderers.Remove(shaderSlot);
        }
        EnsureShared();
        var created = new DlaaRenderer(
            renderer,
            viewport,
            "DLAA Viewport " + shaderSlot,
            renderer.MaxFramesInFlight,
            viewport.OffscreenTarget.DepthImage,
            viewport.OffscreenTarget,
            viewport.CompositeTarget,
            _compositeShaders,
            _compositeRange,
            Program.PointClampedSampler,
            _linearSampler,
            new[]
            {
                ModLibrary.Get<ShaderReference>("TaaVert"),
                ModLibrary.Get<ShaderReference>("DlaaMotionFrag")
            },
            new[]
            {
                ModLibrary.Get<ShaderReference>("TaaVert"),
                ModLibrary.Get<ShaderReference>("DlaaBodyMotionFrag")
            },
            new[]
            {
                ModLibrary.Get<ShaderReference>("TaaVert"),
                ModLibrary.Get<ShaderReference>("DlaaCopyFrag")
            },
            new[]
            {
                ModLibrary.Get<ShaderReference>("TaaVert"),
                ModLibrary.Get<ShaderReference>("DlaaLineCombineFrag")
            });
        Renderers[shaderSlot] = created;
        return created;
    }

    static bool ShadersAvailable()
    {
        // Stops at the first id that is not in the library.
        foreach (string id in ShaderIds)
        {
            if (!ModLibrary.TryGet<ShaderReference>(id, out _))
            {
                if (!_warnedMissing)
                {
                    _warnedMissing = true;
                    DefaultCategory.Log.Info((LogString<Information>) ("[DLAA] Missing shader '" + id + "'. Using no anti aliasing."));
                }
                return false;
            }
        }
        return true;
    }

    static void EnsureShared()
    {
        if (_sharedReady)
        {
            return;
        }
        _compositeShaders = new[]
        {
            ModLibrary.Get<ShaderReference>("ScreenspaceVert"),
            ModLibrary.Get<ShaderReference>("CompositeFrag")
        };
        // The stock composite push constant range is a private field of Program.
        _compositeRange = (VkPushConstantRange)(AccessTools.Field(typeof(Program), "_compositePushConstantRange")
            .GetValue(Program.Instance)
            ?? throw new System.InvalidOperationException("Program._compositePushConstantRange not found"));
        var device = ((Core.KSADeviceContextEx) Program.GetRenderer()).Device;
        var samplerInfo = Presets.Sampler.SamplerLinearClamped;
        _linearSampler = device.CreateSampler(ref samplerInfo);
        // Set last, so if the reflection lookup above throws, the flag stays false and the next
        // creation retries the whole setup.
        _sharedReady = true;
    }
}
