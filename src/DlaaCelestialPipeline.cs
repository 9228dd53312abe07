/*
 * Builds the pipeline and layout for distant celestial bodies the first time it is asked, drawing
 * into the star pipeline's colour format. EnsureBuilt first checks DlaaCelestialSource.Available.
 * Build then creates a layout with the global bindings at set 0, the game's distance-rendering
 * layout at set 1, and a vertex-stage push range. The _built and _failed latch works as in
 * DlaaStarPipeline but is kept separately, so one pipeline can fail while the other is built.
 * Ready lets drawing code test for a built pipeline without triggering a build.
 */
using System;
using Brutal;
using Brutal.Memory;
using Brutal.Pointers.Extensions;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;

namespace KSA.Mods.NewAA;

// Replacement pipeline for distant celestial bodies. It uses the game's distance-rendering
// descriptor set and fragment shader. Its geometry comes from the vertex shader, so there is
// no vertex input. It is built once; a failure disables it for the rest of the session.
internal static class DlaaCelestialPipeline
{
    /// <summary>
    /// Unlike the star blend, colour is weighted by source alpha, while alpha adds at full weight
    /// and all four channels are written. For example, a fragment of colour 0.8 and alpha 0.5 adds
    /// 0.4 to colour and 0.5 to alpha.
    /// </summary>
    private static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendAttachment = new(new()
    {
        BlendEnable = true,
        SrcColorBlendFactor = VkBlendFactor.SrcAlpha,
        DstColorBlendFactor = VkBlendFactor.One,
        ColorBlendOp = VkBlendOp.Add,
        SrcAlphaBlendFactor = VkBlendFactor.One,
        DstAlphaBlendFactor = VkBlendFactor.One,
        AlphaBlendOp = VkBlendOp.Add,
        ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A,
    });
    private static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendState =
        new(new VkPipelineColorBlendStateCreateInfo { AttachmentCount = 1, Attachments = BlendAttachment });

    private static VkPipelineLayout _layout;
    private static VkPipeline _pipeline;
    private static bool _built;
    private static bool _failed;

    /// <summary>
    /// Reads the latch only; it never calls Build.
    /// </summary>
    public static bool Ready => _built;
    public static VkPipelineLayout Layout => _layout;
    public static VkPipeline Pipeline => _pipeline;

    /// <summary>
    /// The depth format of the first successful call is fixed into the pipeline, and later calls
    /// with another format return the cached result.
    /// </summary>
    public static bool EnsureBuilt(Renderer renderer, VkFormat depthFormat)
    {
        if (_built) return true;
        if (_failed) return false;
        try
        {
            // Checked before Build so that a missing game renderer is logged once and latched,
            // just like a Vulkan error.
            if (!DlaaCelestialSource.Available)
                throw new InvalidOperationException("the game's distant-body renderer was not found");
            Build(renderer, depthFormat);
            _built = true;
        }
        catch (Exception ex)
        {
            _failed = true; // don't retry until a new session
            Brutal.Logging.DefaultCategory.Log.Info($"[DLAA/FSR/TAA] Distant-body overlay unavailable, they stay in the scene: {ex.Message}");
        }
        return _built;
    }

    private static unsafe void Build(Renderer renderer, VkFormat depthFormat)
    {
        ShaderReference vert = ModLibrary.Get<ShaderReference>("DlaaCelestialVert");
        ShaderReference frag = ModLibrary.Get<ShaderReference>("StaticCelestialDistanceFrag");

        // Reuses DlaaStarPush's size, so the celestial vertex shader's push block has to fit that
        // struct as well.
        VkPushConstantRange pushRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<DlaaStarPush>(),
        };

        VkDescriptorSetLayout globalLayout = GlobalShaderBindings.DescriptorSetLayout;
        VkDescriptorSetLayout distanceLayout = StaticCelestialDistanceRendering.DescriptorSetLayout;
        // The order fixes the set numbers: global is set 0 and distance is set 1. A descriptor set
        // from DlaaCelestialSource, which uses the distance layout, therefore binds at index 1
        // with this layout.
        Span<VkDescriptorSetLayout> planetLayouts = stackalloc VkDescriptorSetLayout[] { globalLayout, distanceLayout };
        _layout = renderer.Device.CreatePipelineLayout(planetLayouts, new[] { pushRange });

        ReadOnlySpan<byte> main = "main"u8;
        Span<VkPipelineShaderStageCreateInfo> stages = stackalloc VkPipelineShaderStageCreateInfo[]
        {
            new VkPipelineShaderStageCreateInfo { Name = main.AsPointer(), Module = vert.Shader.Value, Stage = vert.Stage },
            new VkPipelineShaderStageCreateInfo { Name = main.AsPointer(), Module = frag.Shader.Value, Stage = frag.Stage },
        };

        // Zero bindings and zero attributes. All vertex data is produced in the vertex shader, so
        // draws need no vertex buffer.
        using var vertexInput = new VertexInput(0, 0);

        // The vertex shader's output is assembled as a triangle fan.
        Span<VkPipelineInputAssemblyStateCreateInfo> inputAssembly = stackalloc[] {
            new VkPipelineInputAssemblyStateCreateInfo { Topology = VkPrimitiveTopology.TriangleFan }
        };
        Span<VkPipelineMultisampleStateCreateInfo> multisample = stackalloc[] {
            new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = VkSampleCountFlags.Count1 }
        };
        Span<VkPipelineRasterizationStateCreateInfo> raster = stackalloc[] {
            new VkPipelineRasterizationStateCreateInfo {
                // With culling off, the winding the shader emits does not matter.
                CullMode = VkCullModeFlags.None,
                FrontFace = VkFrontFace.Clockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f,
            }
        };
        // Taken from DlaaStarPipeline so both pipelines target the same colour format.
        Span<VkFormat> colorFormats = stackalloc[] { DlaaStarPipeline.ColorFormat };
        VkPipelineRenderingCreateInfo renderingInfo = new VkPipelineRenderingCreateInfo
        {
            ColorAttachmentCount = 1,
            ColorAttachmentFormats = colorFormats.AsPointer(),
            DepthAttachmentFormat = depthFormat,
            StencilAttachmentFormat = VkFormat.Undefined,
            ViewMask = 0,
        };
        Span<VkPipelineRenderingCreateInfo> renderings = stackalloc[] { renderingInfo };

        // Depth is tested but not written, so bodies behind existing geometry are hidden and do
        // not hide each other through depth.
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
        // Created through the game's shared pipeline cache, just as the star pipeline is.
        _pipeline = renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, info);
    }
}
