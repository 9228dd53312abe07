// Stand-in for the game engine's rendering layer (Brutal.VulkanApi.Abstractions, Core, RenderCore):
// devices, command buffers, render targets and screen-space passes. Nothing reaches a GPU; each
// command buffer records, as text, what was asked of it so that a run shows what a frame did.
using Brutal;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using RenderCore;

namespace Brutal.VulkanApi.Abstractions
{
    /// <summary>Records each command as one line.</summary>
    public class CommandBuffer
    {
        public VkCommandBuffer Handle { get; } = new(Handles.Next());
        public List<string> Recorded { get; } = [];

        public void Record(string line) => Recorded.Add(line);

        public IDisposable TagRegion(KSA.Profiler.GpuTag tag)
        {
            Record($"begin region {tag}");
            return new Region(() => Record($"end region {tag}"));
        }

        public unsafe void BeginRendering(ref VkRenderingInfo info)
        {
            var color = info.ColorAttachmentCount > 0 ? info.ColorAttachments[0] : default;
            Record($"begin rendering {info.RenderArea.Extent} color {color.ImageView.VkHandle:x} {color.LoadOp}"
                   + (info.DepthAttachment != null ? $" depth {info.DepthAttachment->ImageView.VkHandle:x}" : ""));
        }

        public void EndRendering() => Record("end rendering");

        public void BindPipeline(VkPipelineBindPoint bindPoint, VkPipeline pipeline) =>
            Record($"bind pipeline {pipeline.VkHandle:x}");

        public void BindDescriptorSets(VkPipelineBindPoint bindPoint, VkPipelineLayout layout, int firstSet,
            ReadOnlySpan<VkDescriptorSet> sets) => Record($"bind {sets.Length} descriptor sets at {firstSet}");

        public void BindVertexBuffer(int binding, VkBuffer buffer) => Record($"bind vertex buffer {binding}");

        /// <summary>
        /// The offsets are ignored here. In Vulkan's vkCmdBindVertexBuffers, each buffer's offset
        /// sets where its vertex data starts.
        /// </summary>
        public void BindVertexBuffers(int firstBinding, ReadOnlySpan<VkBuffer> buffers, ReadOnlySpan<ByteSize64> offsets) =>
            Record($"bind {buffers.Length} vertex buffers at {firstBinding}");

        /// <summary>
        /// The layout, offset and data are ignored here, and only the type name and stages are
        /// recorded. Vulkan's vkCmdPushConstants copies the data bytes into the layout's push range
        /// at that offset.
        /// </summary>
        public void PushConstants<T>(VkPipelineLayout layout, VkShaderStageFlags stages, ByteSize offset, T data)
            where T : unmanaged => Record($"push {typeof(T).Name} to {stages}");

        public void Draw(int vertexCount, int instanceCount, int firstVertex, int firstInstance) =>
            Record($"draw {vertexCount} vertices x {instanceCount} instances");

        private sealed class Region(Action end) : IDisposable
        {
            public void Dispose() => end();
        }
    }

    /// <summary>The engine's device wrapper: hands out handles for the objects it is asked to create.</summary>
    public unsafe class DeviceEx : Device
    {
        public VkSampler CreateSampler(ref VkSamplerCreateInfo info, object allocator = null) => new(Handles.Next());

        public VkPipelineLayout CreatePipelineLayout(ReadOnlySpan<VkDescriptorSetLayout> setLayouts,
            ReadOnlySpan<VkPushConstantRange> pushRanges) => new(Handles.Next());

        public VkPipeline CreateGraphicsPipeline(VkPipelineCache cache, VkGraphicsPipelineCreateInfo info)
        {
            if (info.Layout.VkHandle == 0 || info.StageCount == 0)
                throw new InvalidOperationException("pipeline without layout or stages");
            return new(Handles.Next());
        }
    }

    public static class Presets
    {
        public static class Sampler
        {
            public static VkSamplerCreateInfo SamplerLinearClamped => new();
        }
    }

    /// <summary>Builds a vertex input state; converts to a pointer that stays valid until disposed.</summary>
    public sealed unsafe class VertexInput : IDisposable
    {
        private readonly VkPipelineVertexInputStateCreateInfo* _info;

        public VertexInput(int bindingCount, int attributeCount)
        {
            _info = (VkPipelineVertexInputStateCreateInfo*)System.Runtime.InteropServices.NativeMemory.AllocZeroed(
                (nuint)sizeof(VkPipelineVertexInputStateCreateInfo));
            _info->VertexBindingDescriptions = (VkVertexInputBindingDescription*)System.Runtime.InteropServices.NativeMemory.AllocZeroed(
                (nuint)(Math.Max(1, bindingCount) * sizeof(VkVertexInputBindingDescription)));
            _info->VertexAttributeDescriptions = (VkVertexInputAttributeDescription*)System.Runtime.InteropServices.NativeMemory.AllocZeroed(
                (nuint)(Math.Max(1, attributeCount) * sizeof(VkVertexInputAttributeDescription)));
        }

        public VertexInput AddBinding(int binding, ByteSize stride, VkVertexInputRate rate)
        {
            _info->VertexBindingDescriptions[_info->VertexBindingDescriptionCount++] = new() { Binding = binding, Stride = stride, InputRate = rate };
            return this;
        }

        public VertexInput AddAttribute(int location, int binding, VkFormat format, ByteSize offset)
        {
            _info->VertexAttributeDescriptions[_info->VertexAttributeDescriptionCount++] = new() { Location = location, Binding = binding, Format = format, Offset = offset };
            return this;
        }

        public static implicit operator VkPipelineVertexInputStateCreateInfo*(VertexInput input) => input._info;

        public void Dispose()
        {
            System.Runtime.InteropServices.NativeMemory.Free(_info->VertexBindingDescriptions);
            System.Runtime.InteropServices.NativeMemory.Free(_info->VertexAttributeDescriptions);
            System.Runtime.InteropServices.NativeMemory.Free(_info);
        }
    }

    public class BufferEx
    {
        public VkBuffer VkBuffer { get; } = new(Handles.Next());
    }

    /// <summary>A growable GPU vector of elements.</summary>
    public class DeviceVector
    {
        public int ElementCount { get; set; }
        public VkBuffer VkBuffer { get; } = new(Handles.Next());
        public ByteSize64 Offset { get; }
        public ByteSize64 Range => new((ulong)ElementCount * 16);
        public void Clear() => ElementCount = 0;
    }
}

namespace Core
{
    public class KSADeviceContextEx
    {
        public Instance Instance { get; } = new();
        public PhysicalDevice PhysicalDevice { get; } = new();
        public DeviceEx Device { get; set; } = new();
    }

    /// <summary>The engine's renderer: swapchain size, frames in flight and shared pipeline state.</summary>
    public unsafe class Renderer : KSADeviceContextEx
    {
        public int MaxFramesInFlight { get; } = 2;
        public VkExtent2D SwapchainExtent { get; } = new(1280, 720);
        /// <summary>When set, the engine renders its offscreen targets at this size instead of the swapchain's.</summary>
        public VkExtent2D? ExtentOverride { get; set; }
        public VkExtent2D Extent => ExtentOverride ?? SwapchainExtent;
        public VkPipelineDynamicStateCreateInfo* DynamicStateInfo { get; } = Alloc<VkPipelineDynamicStateCreateInfo>();
        public VkPipelineViewportStateCreateInfo* ViewportState { get; } = Alloc<VkPipelineViewportStateCreateInfo>();

        /// <summary>Nothing is allocated here: none of an 8 GiB budget is in use.</summary>
        public bool GetDeviceLocalMemoryUsage(out ByteSize used, out ByteSize budget)
        {
            used = ByteSize.Zero;
            budget = new(8UL << 30);
            return true;
        }

        /// <summary>Recreates the swapchain; there is none here, but the mod's SSAA patch hooks this call.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Rebuild() { }

        private static T* Alloc<T>() where T : unmanaged =>
            (T*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(T));
    }

    public static class PhysicalDeviceExtensions
    {
        /// <summary>Creates the logical device with the given extensions (the feature chain is not read here).</summary>
        public static DeviceEx CreateDevice(this PhysicalDevice physicalDevice, ref VkPhysicalDeviceFeatures2 features,
            ReadOnlySpan<VkDeviceQueueCreateInfo> queues, HashSet<string> extensions)
        {
            // Unsupported extensions make this stub throw an exception that lists them. Vulkan's
            // vkCreateDevice instead returns VK_ERROR_EXTENSION_NOT_PRESENT.
            var missing = extensions.Where(e => !physicalDevice.AvailableExtensions.Contains(e)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException("device extensions not supported: " + string.Join(", ", missing));
            return new DeviceEx { EnabledExtensions = [.. extensions] };
        }
    }

    public static class PipelineCaches
    {
        public static VkPipelineCache Shared { get; } = new(Handles.Next());
    }
}

namespace RenderCore
{
    public interface IRenderPassInfo
    {
        string Name { get; }
        VkExtent2D Extent { get; }
    }

    public interface IRenderImage
    {
        VkImage Image { get; }
        VkImageView ImageView { get; }
        VkFormat Format { get; }
    }

    public class RenderImage(VkFormat format) : IRenderImage, IDisposable
    {
        public VkImage Image { get; } = new(Handles.Next());
        public VkImageView ImageView { get; } = new(Handles.Next());
        public VkFormat Format { get; } = format;

        public static RenderImage CreateColorStorage(Core.Renderer renderer, string name, VkExtent2D extent, VkFormat format) =>
            new(format);

        public void Dispose() { }
    }

    /// <summary>A colour target with an optional depth image, usable as a pass's output.</summary>
    public class RenderTarget : IRenderPassInfo, IDisposable
    {
        public RenderTarget(string name, VkExtent2D extent, VkFormat colorFormat, VkFormat depthFormat = VkFormat.Undefined)
        {
            Name = name;
            Extent = extent;
            ColorImage = new RenderImage(colorFormat);
            if (depthFormat != VkFormat.Undefined)
                DepthImage = new RenderImage(depthFormat);
        }

        public string Name { get; }
        public VkExtent2D Extent { get; }
        public RenderImage ColorImage { get; }
        public RenderImage ColorAttachment => ColorImage;
        public RenderImage DepthImage { get; }
        public RenderImage DepthAttachment => DepthImage;

        public void Dispose()
        {
            ColorImage.Dispose();
            DepthImage?.Dispose();
        }
    }

    /// <summary>A full-screen pass: samples its input images and draws into a render pass's target.</summary>
    public class ScreenspaceRenderer : IDisposable
    {
        private readonly List<VkImageView> _images = [];
        private readonly int _inputCount;
        private readonly string _shaders;
        private bool _built;

        public ScreenspaceRenderer(Core.Renderer renderer, IRenderPassInfo target, KSA.ShaderReference[] shaders, int inputCount,
            int frameCount, VkSampler sampler, VkPushConstantRange pushRange, bool screenSize)
        {
            if (shaders.Any(s => s?.Shader == null))
                throw new InvalidOperationException("a shader of the pass is not loaded");
            Target = target;
            _inputCount = inputCount;
            _shaders = string.Join("+", shaders.Select(s => s.Name));
        }

        public IRenderPassInfo Target { get; }

        public void AddImage(VkImageView view, VkImageLayout layout)
        {
            if (_built)
                throw new InvalidOperationException("images are added before Build");
            _images.Add(view);
        }

        public void Build()
        {
            if (_images.Count != _inputCount)
                throw new InvalidOperationException($"{_shaders}: {_images.Count} images for {_inputCount} inputs");
            _built = true;
        }

        public void Render<T>(CommandBuffer commandBuffer, int frameIndex, in T pushData) where T : unmanaged
        {
            if (!_built)
                throw new InvalidOperationException("pass rendered before Build");
            commandBuffer.Record($"pass {_shaders} -> {Target.Name} {Target.Extent} push {typeof(T).Name}");
        }

        public void Dispose() { }
    }
}
