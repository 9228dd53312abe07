/*
 * Builds one Vulkan graphics pipeline and its layout for star sprites the first time it is asked,
 * and hands them out through Layout and Pipeline. EnsureBuilt first checks
 * DlaaStarSource.Available, then Build creates the layout and then the pipeline. The pipeline is
 * set up for dynamic rendering with one ColorFormat attachment and the caller's depth format. The
 * _built and _failed flags together act as a one-shot latch: the first success or failure is
 * cached, and every later call just returns it. Layout and Pipeline keep their default values
 * until a build succeeds.
 */
using System;
using Brutal;
using Brutal.Memory;
using Brutal.Pointers.Extensions;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;

namespace KSA.Mods.NewAA;

// Replacement pipeline for the game's star sprites. It draws additively into a 16-bit float
// color target and tests depth without writing it. It is built once; a failure disables it
// for the rest of the session.
internal static class DlaaStarPipeline
{
    /// <summary>
    /// DlaaCelestialPipeline uses this same format, so both pipelines can render into one
    /// attachment; a target of any other format matches neither pipeline's rendering info.
    /// </summary>
    public const VkFormat ColorFormat = VkFormat.R16G16B16A16Sfloat;

    /// <summary>
    /// One/One with Add sums each star fragment onto the existing colour: a source of 0.2 over a
    /// destination of 0.5 gives 0.7. Alpha is left out of the write mask, so the target's alpha
    /// channel is never changed.
    /// </summary>
    private static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendAttachment = new(new()
    {
        BlendEnable = true,
        SrcColorBlendFactor = VkBlendFactor.One,
        DstColorBlendFactor = VkBlendFactor.One,
        ColorBlendOp = VkBlendOp.Add,
        SrcAlphaBlendFactor = VkBlendFactor.One,
        DstAlphaBlendFactor = VkBlendFactor.One,
        AlphaBlendOp = VkBlendOp.Add,
        ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B,
    });
    /// <summary>
    /// Holds a pointer to the static BlendAttachment, so both live as long as the class and are
    /// reused by the pipeline creation.
    /// </summary>
    private static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendState =
        new(new VkPipelineColorBlendStateCreateInfo { AttachmentCount = 1, Attachments = BlendAttachment });

    private static VkPipelineLayout _layout;
    private static VkPipeline _pipeline;
    /// <summary>
    /// These two flags are never both true, because _failed is set only when the try block throws
    /// before _built is assigned.
    /// </summary>
    private static bool _built;
    private static bool _failed;

    public static VkPipelineLayout Layout => _layout;
    public static VkPipeline Pipeline => _pipeline;

    /// <summary>
    /// Returns true only after a successful build, so callers should check it before using Layout
    /// or Pipeline. The depth format of the first successful call is baked in, and later calls that
    /// pass a different format get the cached pipeline unchanged.
    /// </summary>
    public static bool EnsureBuilt(Renderer renderer, VkFormat depthFormat)
    {
        if (_built) return true;
        if (_failed) return false;
        try
        {
            // A missing star renderer goes through the same catch as a Vulkan error, so it is
            // logged once and latched as a failure.
            if (!DlaaStarSource.Available)
                throw new InvalidOperationException("the game's star renderer was not found");
            Build(renderer, depthFormat);
            _built = true;
        }
        catch (Exception ex)
        {
            _failed = true; // don't retry until a new session
            Brutal.Logging.DefaultCategory.Log.Info($"[DLAA/FSR/TAA] Star overlay unavailable, stars stay in the scene: {ex.Message}");
        }
        return _built;
    }

    private static unsafe void Build(Renderer renderer, VkFormat depthFormat)
    {
        ShaderReference vert = ModLibrary.Get<ShaderReference>("DlaaStarVert");
        ShaderReference frag = ModLibrary.Get<ShaderReference>("StarFrag");

        // The push-constant block is sized from DlaaStarPush and visible only to the vertex stage,
        // so the vertex shader's push block has to fit within this range.
        VkPushConstantRange pushRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<DlaaStarPush>(),
        };

        VkDescriptorSetLayout globalLayout = GlobalShaderBindings.DescriptorSetLayout;
        // Only the game's global set is declared, as set 0. The star shaders can therefore use
        // only those bindings plus the push constants.
        _layout = renderer.Device.CreatePipelineLayout(new[] { globalLayout }, new[] { pushRange });

        // Both stages use the entry point main. The u8 literal's storage ends in a null
        // terminator, which is what Vulkan's Name string needs.
        ReadOnlySpan<byte> main = "main"u8;
        Span<VkPipelineShaderStageCreateInfo> stages = stackalloc VkPipelineShaderStageCreateInfo[]
        {
            new VkPipelineShaderStageCreateInfo { Name = main.AsPointer(), Module = vert.Shader.Value, Stage = vert.Stage },
            new VkPipelineShaderStageCreateInfo { Name = main.AsPointer(), Module = frag.Shader.Value, Stage = frag.Stage },
        };

        // One per-instance binding of the game's sprite instances.
        using var vertexInput = new VertexInput(1, 3)
            .AddBinding(0, ByteSize.Of<SpriteInstance>(), VkVertexInputRate.Instance)
            .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat,       ByteSize.Zero)
            .AddAttribute(1, 0, VkFormat.R32Sfloat,             (ByteSize)(3 * sizeof(float)))
            .AddAttribute(2, 0, VkFormat.R32Uint,               (ByteSize)(4 * sizeof(float)));

        // Each instance is drawn as a triangle fan. The only vertex binding is per instance, so
        // the fan's corners are not read from any buffer.
        Span<VkPipelineInputAssemblyStateCreateInfo> inputAssembly = stackalloc[] {
            new VkPipelineInputAssemblyStateCreateInfo { Topology = VkPrimitiveTopology.TriangleFan }
        };
        Span<VkPipelineMultisampleStateCreateInfo> multisample = stackalloc[] {
            new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = VkSampleCountFlags.Count1 }
        };
        Span<VkPipelineRasterizationStateCreateInfo> raster = stackalloc[] {
            new VkPipelineRasterizationStateCreateInfo {
                // With culling off the sprite shows whichever way its fan winds, so FrontFace has
                // no effect.
                CullMode = VkCullModeFlags.None,
                FrontFace = VkFrontFace.Clockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f,
            }
        };
        Span<VkFormat> colorFormats = stackalloc[] { ColorFormat };
        // Chained through Next in place of a render pass. The pipeline only matches rendering that
        // has exactly one ColorFormat colour attachment, the given depth format and no stencil.
        VkPipelineRenderingCreateInfo renderingInfo = new VkPipelineRenderingCreateInfo
        {
            ColorAttachmentCount = 1,
            ColorAttachmentFormats = colorFormats.AsPointer(),
            DepthAttachmentFormat = depthFormat,
            StencilAttachmentFormat = VkFormat.Undefined,
            ViewMask = 0,
        };
        // Copied into a stack span so its address can be chained. All the stack data here stays
        // alive until CreateGraphicsPipeline returns, which is when Vulkan reads it.
        Span<VkPipelineRenderingCreateInfo> renderings = stackalloc[] { renderingInfo };

        // DepthTestNoWrite from the reverse-Z preset hides stars behind geometry already in depth
        // but writes no depth of its own, so overlapping stars still add together.
        VkGraphicsPipelineCreateInfo info = new VkGraphicsPipelineCreateInfo
        {
            Layout = _layout,
            StageCount = 2,
            Stages = stages.AsPointer(),
            ColorBlendState = BlendState,
            DynamicState = renderer.DynamicStateInfo,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
            InputAssemblyState = inputAssembly.AsPointer(),
            MultisampleState = multisample.AsPointer(),
            RasterizationState = raster.AsPointer(),
            VertexInputState = vertexInput,
            ViewportState = renderer.ViewportState,
            Next = renderings.AsPointer(),
        };
        _pipeline = renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, info);
    }
}
