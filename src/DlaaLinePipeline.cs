/*
 * Builds the pipeline and layout for orbit lines the first time it is asked, drawing one
 * instance per line segment into the caller's colour and depth formats. Build creates a layout
 * with no descriptor sets and a push range for both stages, then the pipeline. The _built and
 * _failed latch works as in DlaaStarPipeline, so a failure is logged once and the lines stay in
 * the scene for the rest of the session.
 */
using System;
using Brutal;
using Brutal.Memory;
using Brutal.Pointers.Extensions;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;

namespace KSA.Mods.NewAA;

// Replacement pipeline for the game's orbit lines. Each segment is a quad expanded in the vertex
// shader from its start and end, and blended over the line target by premultiplied alpha.
internal static class DlaaLinePipeline
{
    /// <summary>
    /// Premultiplied alpha: the fragment shader outputs colour already multiplied by its coverage,
    /// so colour and alpha both take One over OneMinusSrcAlpha.
    /// </summary>
    private static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendAttachment = new(new()
    {
        BlendEnable = true,
        SrcColorBlendFactor = VkBlendFactor.One,
        DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
        ColorBlendOp = VkBlendOp.Add,
        SrcAlphaBlendFactor = VkBlendFactor.One,
        DstAlphaBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
        AlphaBlendOp = VkBlendOp.Add,
        ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A,
    });
    private static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendState =
        new(new VkPipelineColorBlendStateCreateInfo { AttachmentCount = 1, Attachments = BlendAttachment });

    private static VkPipelineLayout _layout;
    private static VkPipeline _pipeline;
    private static bool _built;
    private static bool _failed;

    public static VkPipelineLayout Layout => _layout;
    public static VkPipeline Pipeline => _pipeline;

    /// <summary>
    /// The formats of the first successful call are fixed into the pipeline, and later calls
    /// return the cached result.
    /// </summary>
    public static bool EnsureBuilt(Renderer renderer, VkFormat colorFormat, VkFormat depthFormat)
    {
        if (_built) return true;
        if (_failed) return false;
        try
        {
            Build(renderer, colorFormat, depthFormat);
            _built = true;
        }
        catch (Exception ex)
        {
            _failed = true; // don't retry until a new session
            Brutal.Logging.DefaultCategory.Log.Info($"[DLAA/FSR/TAA] Orbit line overlay unavailable, lines stay in the scene: {ex.Message}");
        }
        return _built;
    }

    private static unsafe void Build(Renderer renderer, VkFormat colorFormat, VkFormat depthFormat)
    {
        ShaderReference vert = ModLibrary.Get<ShaderReference>("DlaaLineVert");
        ShaderReference frag = ModLibrary.Get<ShaderReference>("DlaaLineFrag");

        // Both stages read DlaaLinePush: the vertex stage its matrix, the fragment stage Params.
        VkPushConstantRange pushRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<DlaaLinePush>(),
        };
        _layout = renderer.Device.CreatePipelineLayout(ReadOnlySpan<VkDescriptorSetLayout>.Empty, new[] { pushRange });

        ReadOnlySpan<byte> main = "main"u8;
        Span<VkPipelineShaderStageCreateInfo> stages = stackalloc VkPipelineShaderStageCreateInfo[]
        {
            new VkPipelineShaderStageCreateInfo { Name = main.AsPointer(), Module = vert.Shader.Value, Stage = vert.Stage },
            new VkPipelineShaderStageCreateInfo { Name = main.AsPointer(), Module = frag.Shader.Value, Stage = frag.Stage },
        };

        // Start and end of the segment from the position buffer bound twice, their colours likewise.
        using var vertexInput = new VertexInput(4, 4)
            .AddBinding(0, ByteSize.Of<float3>(), VkVertexInputRate.Instance)
            .AddBinding(1, ByteSize.Of<float3>(), VkVertexInputRate.Instance)
            .AddBinding(2, ByteSize.Of<byte4>(), VkVertexInputRate.Instance)
            .AddBinding(3, ByteSize.Of<byte4>(), VkVertexInputRate.Instance)
            .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
            .AddAttribute(1, 1, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
            .AddAttribute(2, 2, VkFormat.R8G8B8A8Unorm,   ByteSize.Zero)
            .AddAttribute(3, 3, VkFormat.R8G8B8A8Unorm,   ByteSize.Zero);

        // The four corners of each segment's quad come from the vertex index.
        Span<VkPipelineInputAssemblyStateCreateInfo> inputAssembly = stackalloc[] {
            new VkPipelineInputAssemblyStateCreateInfo { Topology = VkPrimitiveTopology.TriangleStrip }
        };
        Span<VkPipelineMultisampleStateCreateInfo> multisample = stackalloc[] {
            new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = VkSampleCountFlags.Count1 }
        };
        Span<VkPipelineRasterizationStateCreateInfo> raster = stackalloc[] {
            new VkPipelineRasterizationStateCreateInfo {
                CullMode = VkCullModeFlags.None,
                FrontFace = VkFrontFace.Clockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f,
            }
        };
        Span<VkFormat> colorFormats = stackalloc[] { colorFormat };
        VkPipelineRenderingCreateInfo renderingInfo = new VkPipelineRenderingCreateInfo
        {
            ColorAttachmentCount = 1,
            ColorAttachmentFormats = colorFormats.AsPointer(),
            DepthAttachmentFormat = depthFormat,
            StencilAttachmentFormat = VkFormat.Undefined,
            ViewMask = 0,
        };
        Span<VkPipelineRenderingCreateInfo> renderings = stackalloc[] { renderingInfo };

        // Lines behind geometry already in depth are hidden; they write no depth of their own.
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
