// Stand-in for the engine's Vulkan bindings (Brutal.VulkanApi): handles, enums and create-info
// structs that the mod fills. Handles are plain numbers; nothing reaches a GPU.
using Brutal;

namespace Brutal.VulkanApi
{
    /// <summary>
    /// Imitates the engine's Vulkan bindings with only the fields the mod sets. Each handle is a
    /// plain counter value from Handles rather than an object a driver created.
    /// </summary>
    public readonly record struct VkInstance(nint VkHandle);
    public readonly record struct VkPhysicalDevice(nint VkHandle);
    public readonly record struct VkDevice(nint VkHandle);
    public readonly record struct VkCommandBuffer(nint VkHandle);
    public readonly record struct VkImage(nint VkHandle);
    public readonly record struct VkImageView(nint VkHandle);
    public readonly record struct VkSampler(nint VkHandle);
    public readonly record struct VkBuffer(nint VkHandle);
    public readonly record struct VkPipeline(nint VkHandle);
    public readonly record struct VkPipelineLayout(nint VkHandle);
    public readonly record struct VkPipelineCache(nint VkHandle);
    public readonly record struct VkDescriptorSet(nint VkHandle);
    public readonly record struct VkDescriptorSetLayout(nint VkHandle);
    public readonly record struct VkShaderModule(nint VkHandle);

    /// <summary>Hands out distinct non-zero handle values.</summary>
    public static class Handles
    {
        private static long _next = 0x1000;
        /// <summary>
        /// Values start at 0x1001 and go up by one on each call, across all threads. A real driver
        /// picks its own handle values, and those need not be sequential.
        /// </summary>
        public static nint Next() => (nint)Interlocked.Increment(ref _next);
    }

    public enum VkFormat
    {
        Undefined = 0, R8G8Unorm = 16, R8G8B8A8Unorm = 37, R16G16Sfloat = 83, R16G16B16A16Sfloat = 97,
        R32Uint = 98, R32Sfloat = 100, R32G32B32Sfloat = 106, D32Sfloat = 126,
    }

    public enum VkImageLayout
    {
        ColorAttachmentOptimal = 2, DepthStencilAttachmentOptimal = 3,
        DepthStencilReadOnlyOptimal = 4, ShaderReadOnlyOptimal = 5, General = 1,
    }

    [Flags] public enum VkShaderStageFlags { Vertex = 1, Fragment = 16 }
    public enum VkPipelineBindPoint { Graphics = 0 }
    public enum VkBlendFactor { One = 1, SrcAlpha = 6, OneMinusSrcAlpha = 7 }
    public enum VkBlendOp { Add = 0 }
    [Flags] public enum VkColorComponentFlags { R = 1, G = 2, B = 4, A = 8 }
    public enum VkVertexInputRate { Instance = 1 }
    public enum VkPrimitiveTopology { TriangleStrip = 4, TriangleFan = 5 }
    [Flags] public enum VkSampleCountFlags { Count1 = 1 }
    [Flags] public enum VkCullModeFlags { None = 0 }
    public enum VkFrontFace { Clockwise = 1 }
    public enum VkPolygonMode { Fill = 0 }
    [Flags] public enum VkResolveModeFlags { None = 0 }
    public enum VkAttachmentLoadOp { Load = 0, Clear = 1 }
    public enum VkAttachmentStoreOp { Store = 0 }
    [Flags] public enum VkPipelineStageFlags2 : ulong { VertexInputBit = 4, HostBit = 0x4000 }
    [Flags] public enum VkAccessFlags2 : ulong { VertexAttributeReadBit = 4, HostWriteBit = 0x4000 }

    public struct VkBool32(bool value)
    {
        public uint Value = value ? 1u : 0u;
        public static implicit operator VkBool32(bool value) => new(value);
        public static implicit operator bool(VkBool32 value) => value.Value != 0;
    }

    public struct VkExtent2D(int width, int height)
    {
        public int Width = width, Height = height;
        public override string ToString() => $"{Width}x{Height}";
    }

    public struct VkRect2D { public VkExtent2D Extent; }

    public struct VkPushConstantRange
    {
        public VkShaderStageFlags StageFlags;
        public ByteSize32 Offset, Size;
    }

    public struct VkPipelineColorBlendAttachmentState
    {
        public VkBool32 BlendEnable;
        public VkBlendFactor SrcColorBlendFactor, DstColorBlendFactor, SrcAlphaBlendFactor, DstAlphaBlendFactor;
        public VkBlendOp ColorBlendOp, AlphaBlendOp;
        public VkColorComponentFlags ColorWriteMask;
    }

    public unsafe struct VkPipelineColorBlendStateCreateInfo
    {
        public int AttachmentCount;
        public VkPipelineColorBlendAttachmentState* Attachments;
    }

    public unsafe struct VkPipelineShaderStageCreateInfo
    {
        public VkShaderStageFlags Stage;
        public VkShaderModule Module;
        public byte* Name;
    }

    public struct VkPipelineInputAssemblyStateCreateInfo { public VkPrimitiveTopology Topology; }
    public struct VkPipelineMultisampleStateCreateInfo { public VkSampleCountFlags RasterizationSamples; }

    public struct VkPipelineRasterizationStateCreateInfo
    {
        public VkCullModeFlags CullMode;
        public VkFrontFace FrontFace;
        public VkPolygonMode PolygonMode;
        public float LineWidth;
    }

    public struct VkVertexInputBindingDescription { public int Binding; public ByteSize32 Stride; public VkVertexInputRate InputRate; }
    public struct VkVertexInputAttributeDescription { public int Location, Binding; public VkFormat Format; public ByteSize32 Offset; }

    public unsafe struct VkPipelineVertexInputStateCreateInfo
    {
        public int VertexBindingDescriptionCount, VertexAttributeDescriptionCount;
        public VkVertexInputBindingDescription* VertexBindingDescriptions;
        public VkVertexInputAttributeDescription* VertexAttributeDescriptions;
    }

    public struct VkPipelineDynamicStateCreateInfo;
    public struct VkPipelineViewportStateCreateInfo;
    public struct VkPipelineDepthStencilStateCreateInfo { public VkBool32 DepthTestEnable; }

    public unsafe struct VkPipelineRenderingCreateInfo
    {
        public int ViewMask, ColorAttachmentCount;
        public VkFormat* ColorAttachmentFormats;
        public VkFormat DepthAttachmentFormat, StencilAttachmentFormat;
    }

    public unsafe struct VkGraphicsPipelineCreateInfo
    {
        public void* Next;
        public int StageCount;
        public VkPipelineShaderStageCreateInfo* Stages;
        public VkPipelineVertexInputStateCreateInfo* VertexInputState;
        public VkPipelineInputAssemblyStateCreateInfo* InputAssemblyState;
        public VkPipelineViewportStateCreateInfo* ViewportState;
        public VkPipelineRasterizationStateCreateInfo* RasterizationState;
        public VkPipelineMultisampleStateCreateInfo* MultisampleState;
        public VkPipelineDepthStencilStateCreateInfo* DepthStencilState;
        public VkPipelineColorBlendStateCreateInfo* ColorBlendState;
        public VkPipelineDynamicStateCreateInfo* DynamicState;
        public VkPipelineLayout Layout;
    }

    public struct VkClearColorValue { public float R, G, B, A; }
    public struct VkClearValue { public VkClearColorValue Color; }

    public struct VkRenderingAttachmentInfo
    {
        public VkImageView ImageView;
        public VkImageLayout ImageLayout;
        public VkResolveModeFlags ResolveMode;
        public VkAttachmentLoadOp LoadOp;
        public VkAttachmentStoreOp StoreOp;
        public VkClearValue ClearValue;
    }

    public unsafe struct VkRenderingInfo
    {
        public VkRect2D RenderArea;
        public int LayerCount, ViewMask, ColorAttachmentCount;
        public VkRenderingAttachmentInfo* ColorAttachments;
        public VkRenderingAttachmentInfo* DepthAttachment;
    }

    public struct VkBufferMemoryBarrier2
    {
        public VkPipelineStageFlags2 SrcStageMask, DstStageMask;
        public VkAccessFlags2 SrcAccessMask, DstAccessMask;
        public int SrcQueueFamilyIndex, DstQueueFamilyIndex;
        public VkBuffer Buffer;
        public ByteSize64 Offset, Size;
    }

    public struct VkImageMemoryBarrier2
    {
        public VkImageLayout NewLayout;
        public VkImage Image;
    }

    public struct VkSamplerCreateInfo;

    public unsafe struct VkPhysicalDeviceFeatures2
    {
        public int SType;
        public void* Next;
    }

    public struct VkDeviceQueueCreateInfo { public int QueueFamilyIndex, QueueCount; }

    public struct VkPhysicalDeviceLimits
    {
        public uint MaxImageDimension2D, MaxFramebufferWidth, MaxFramebufferHeight;
    }

    public struct VkPhysicalDeviceProperties { public VkPhysicalDeviceLimits Limits; }

    /// <summary>
    /// A stand-in physical device: reports limits and the device extensions it offers, which are
    /// VK_KHR_swapchain and those listed (space-separated) in STUBS_GPU_EXTENSIONS.
    /// </summary>
    public class PhysicalDevice
    {
        public VkPhysicalDevice Handle { get; } = new(Handles.Next());
        /// <summary>
        /// A real device reports only what its driver offers. Here the set also grows with whatever
        /// callers such as the tests add at run time.
        /// </summary>
        public HashSet<string> AvailableExtensions { get; } =
            ["VK_KHR_swapchain", .. (Environment.GetEnvironmentVariable("STUBS_GPU_EXTENSIONS") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        /// <summary>
        /// Every device reports the same fixed limits of 16384, where a real properties query
        /// reports the GPU's own limits.
        /// </summary>
        public VkPhysicalDeviceProperties GetProperties() => new()
        {
            Limits = new() { MaxImageDimension2D = 16384, MaxFramebufferWidth = 16384, MaxFramebufferHeight = 16384 },
        };
        public static explicit operator VkPhysicalDevice(PhysicalDevice device) => device.Handle;
    }

    public class Instance
    {
        public VkInstance Handle { get; } = new(Handles.Next());
        public static explicit operator VkInstance(Instance instance) => instance.Handle;
    }

    /// <summary>A created logical device: the extensions it was created with.</summary>
    public class Device
    {
        public VkDevice Handle { get; } = new(Handles.Next());
        public HashSet<string> EnabledExtensions { get; init; } = [];
    }

    public static unsafe class Vulkan
    {
        /// <summary>No Vulkan loader here: the entry point is absent (null).</summary>
        public static GetInstanceProcAddrFunction GetInstanceProcAddr;
    }

    public unsafe struct GetInstanceProcAddrFunction
    {
        public delegate* unmanaged<VkInstance, byte*, nint> Invoke;
    }
}
