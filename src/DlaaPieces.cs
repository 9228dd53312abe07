using System.Runtime.InteropServices;
using Core;

namespace KSA.Mods.NewAA;

[StructLayout(LayoutKind.Sequential)]
public struct DlaaStarPush
{
    public float4x4 ViewProjection;
    public float4 Observer;
    public float4 Screen;
    public float4 SampleOffset;
}

[StructLayout(LayoutKind.Sequential)]
public struct DlaaLinePush
{
    public float4x4 ViewProjection;
    public float4 Params;
}

[StructLayout(LayoutKind.Sequential)]
public struct DlaaMotionData
{
    public float4x4 PrevViewProjection;
    public float4x4 InvViewProjection;
    public float4 RtMetrics;
    public float4 CameraTranslation;
}

/// <summary>A body's camera-relative centre (xyz) and radius (w), this frame and the previous one.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DlaaBodyMotion
{
    public float4 Current;
    public float4 Previous;
}

[StructLayout(LayoutKind.Sequential)]
public struct DlaaBodyData
{
    public float4x4 PrevViewProjection;
    public float4x4 InvViewProjection;
    public DlaaBodyMotion Body;
}

/// <summary>Per-frame capture of the celestial bodies' camera-relative motion for the body motion pass.</summary>
internal static class DlaaBodies
{
    private static readonly Dictionary<Celestial, float4> Previous = [];
    private static readonly List<DlaaBodyMotion> Captured = [];
    private static int _frame = -1;

    public static IEnumerable<DlaaBodyMotion> Draws => Captured;

    /// <summary>Once per frame; a reset forgets the previous positions so no body gets motion from before it.</summary>
    public static void Capture(int frame, Camera camera, bool reset, float3 translation)
    {
        if (frame == _frame)
            return;
        _frame = frame;
        if (reset)
            Previous.Clear();
        Captured.Clear();
        foreach (var body in Universe.Celestials)
        {
            var relative = body.PositionEcl - camera.PositionEcl;
            var current = new float4(float3.Pack(ref relative), (float)body.Radius);
            // The previous position is relative to last frame's camera; moved into this frame's.
            var previous = Previous.TryGetValue(body, out var last)
                ? new float4(last.X - translation.X, last.Y - translation.Y, last.Z - translation.Z, last.W)
                : current;
            Captured.Add(new DlaaBodyMotion { Current = current, Previous = previous });
            Previous[body] = current;
        }
    }
}

/// <summary>Adds the device extensions the DLAA runtime needs when the game creates its Vulkan device.</summary>
internal static class DlaaDeviceExtensions
{
    private static readonly string[] Wanted = ["VK_NVX_binary_import", "VK_NVX_image_view_handle", "VK_KHR_push_descriptor"];

    public static void Apply()
    {
        try
        {
            var target = FsrDeviceFeatures.CreateDeviceMethod();
            if (target == null)
            {
                Console.Error.WriteLine("[DLAA] Core.PhysicalDeviceExtensions.CreateDevice not found. DLAA may lack its device extensions.");
                return;
            }
            new Harmony("ksa.mod.newaa.dlaadevice").Patch(target, prefix: new HarmonyMethod(typeof(DlaaDeviceExtensions), nameof(AddExtensions)));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[DLAA] Could not patch device creation: " + ex.Message);
        }
    }

    /// <summary>Only extensions the device offers are requested, so device creation cannot fail on them.</summary>
    private static void AddExtensions(PhysicalDevice __0, HashSet<string> __3)
    {
        foreach (var extension in Wanted)
            if (__0.AvailableExtensions.Contains(extension))
                __3.Add(extension);
    }
}

internal static partial class FsrDeviceFeatures
{
    /// <summary>
    /// Harmony prefix on CreateDevice: for each wanted struct whose extension the device offers (or
    /// that is core), its members are turned on in the struct already chained, or a new struct is
    /// chained with them on. Members of a struct covered by a chained core struct are left to it.
    /// </summary>
    private static unsafe void AddFeatures(PhysicalDevice __0, ref VkPhysicalDeviceFeatures2 __1, HashSet<string> __3)
    {
        foreach (var wanted in Wanted)
        {
            var extension = wanted.Extensions.FirstOrDefault(__0.AvailableExtensions.Contains);
            if (wanted.Extensions.Length > 0 && extension == null)
                continue;
            BaseStructure* found = null, covered = null;
            for (var link = (BaseStructure*)__1.Next; link != null; link = link->Next)
            {
                if (link->SType == wanted.SType) found = link;
                if (wanted.CoveredBy != 0 && link->SType == wanted.CoveredBy) covered = link;
            }
            if (covered != null)
                continue;
            var features = (GenericFeatures*)found;
            if (features == null)
            {
                features = (GenericFeatures*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(GenericFeatures));
                features->SType = wanted.SType;
                features->Next = __1.Next;
                __1.Next = features;
            }
            uint* members = &features->Member0;
            for (var i = 0; i < wanted.Members.Length; i++)
                members[i] = 1;
            if (extension != null)
                __3.Add(extension);
        }
    }
}

/// <summary>The orbit-line pipeline: one instance per segment, four per-instance bindings, alpha blended.</summary>
internal static class DlaaLinePipeline
{
    private static bool _built, _failed;

    public static VkPipelineLayout Layout { get; private set; }
    public static VkPipeline Pipeline { get; private set; }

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
            _failed = true;
            Brutal.Logging.DefaultCategory.Log.Info($"[DLAA/FSR/TAA] Orbit line overlay unavailable, lines stay in the scene: {ex.Message}");
        }
        return _built;
    }

    private static unsafe void Build(Renderer renderer, VkFormat colorFormat, VkFormat depthFormat)
    {
        var vert = ModLibrary.Get<ShaderReference>("DlaaLineVert");
        var frag = ModLibrary.Get<ShaderReference>("DlaaLineFrag");
        var pushRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<DlaaLinePush>(),
        };
        Layout = renderer.Device.CreatePipelineLayout(ReadOnlySpan<VkDescriptorSetLayout>.Empty, new[] { pushRange });

        byte* main = stackalloc byte[] { (byte)'m', (byte)'a', (byte)'i', (byte)'n', 0 };
        var stages = stackalloc VkPipelineShaderStageCreateInfo[]
        {
            new() { Name = main, Module = vert.Shader.Value, Stage = vert.Stage },
            new() { Name = main, Module = frag.Shader.Value, Stage = frag.Stage },
        };
        // Start and end of the segment from the position buffer bound twice, their colours likewise.
        using var vertexInput = new VertexInput(4, 4)
            .AddBinding(0, ByteSize.Of<float3>(), VkVertexInputRate.Instance)
            .AddBinding(1, ByteSize.Of<float3>(), VkVertexInputRate.Instance)
            .AddBinding(2, ByteSize.Of<byte4>(), VkVertexInputRate.Instance)
            .AddBinding(3, ByteSize.Of<byte4>(), VkVertexInputRate.Instance)
            .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
            .AddAttribute(1, 1, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
            .AddAttribute(2, 2, VkFormat.R8G8B8A8Unorm, ByteSize.Zero)
            .AddAttribute(3, 3, VkFormat.R8G8B8A8Unorm, ByteSize.Zero);
        var inputAssembly = new VkPipelineInputAssemblyStateCreateInfo { Topology = VkPrimitiveTopology.TriangleStrip };
        var multisample = new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = VkSampleCountFlags.Count1 };
        var raster = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = VkCullModeFlags.None, FrontFace = VkFrontFace.Clockwise, PolygonMode = VkPolygonMode.Fill, LineWidth = 1f,
        };
        var blendAttachment = new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.One,
            DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A,
        };
        var blend = new VkPipelineColorBlendStateCreateInfo { AttachmentCount = 1, Attachments = &blendAttachment };
        var rendering = new VkPipelineRenderingCreateInfo
        {
            ColorAttachmentCount = 1,
            ColorAttachmentFormats = &colorFormat,
            DepthAttachmentFormat = depthFormat,
            StencilAttachmentFormat = VkFormat.Undefined,
        };
        Pipeline = renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, new VkGraphicsPipelineCreateInfo
        {
            Layout = Layout,
            StageCount = 2,
            Stages = stages,
            ColorBlendState = &blend,
            DynamicState = renderer.DynamicStateInfo,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
            InputAssemblyState = &inputAssembly,
            MultisampleState = &multisample,
            RasterizationState = &raster,
            VertexInputState = vertexInput,
            ViewportState = renderer.ViewportState,
            Next = &rendering,
        });
    }
}
