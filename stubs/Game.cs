// Stand-in for the game (KSA) and its mod loader (StarMap.API): settings, viewports, camera, the
// asset library, the star, distant-body and orbit-line renderers, and a Program whose frame path
// calls, in the game's order, the methods the mod's Harmony patches hook. It records what each
// frame asked of the command buffer; there is no window and no GPU.
using System.Runtime.CompilerServices;
using Brutal;
using Brutal.Logging;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA.Rendering;
using KSA.Rendering.PostProcessing;
using RenderCore;

namespace StarMap.API
{
    [AttributeUsage(AttributeTargets.Class)] public sealed class StarMapModAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapBeforeMainAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapImmediateLoadAttribute : Attribute;

    /// <summary>A loaded mod, as the loader hands it to the mod's entry method.</summary>
    public class Mod;
}

namespace KSA
{
    public class GameSettings
    {
        /// <summary>The engine's own methods; mods cast further values into this enum.</summary>
        public enum AntiAliasing { None = 0, Cmaa2 = 1, Msaa2x = 2, Msaa4x = 3, Msaa8x = 4 }

        public static GameSettings Current { get; } = new();
        public AntiAliasing AntiAliasingMethod { get; set; } = AntiAliasing.Cmaa2;
        public static bool PixelCulling { get; } = true;

        public static bool UiPixelCulling() => PixelCulling;

        private static readonly AntiAliasing[] EngineMethods = Enum.GetValues<AntiAliasing>();

        /// <summary>The methods the settings menu offers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ReadOnlySpan<AntiAliasing> GetAvailableAntiAliasingMethods() => EngineMethods;
    }

    /// <summary>Parallel arrays of enum values and their labels, as the settings menu reads them.</summary>
    public abstract class EnumCollection
    {
        public string[] Names;
        private int[] _valuesAsInts;
        public int Length { get; }

        protected EnumCollection(string[] names, int[] values)
        {
            Names = names;
            _valuesAsInts = values;
            Length = values.Length;
        }

        public string NameOf(int value)
        {
            var index = Array.IndexOf(_valuesAsInts, value);
            return index >= 0 && index < Length ? Names[index] : null;
        }
    }

    public sealed class EnumCollection<T> : EnumCollection where T : struct, Enum
    {
        public EnumCollection() : base(Enum.GetNames<T>(), Enum.GetValues<T>().Select(v => Convert.ToInt32(v)).ToArray()) =>
            Values = Enum.GetValues<T>();

        public T[] Values { get; set; }
    }

    public static class EnumCollections
    {
        public static EnumCollection<GameSettings.AntiAliasing> AntiAliasingMethods { get; } = new();
    }

    public interface IViewport
    {
        int ShaderSlot { get; }
        RenderTarget OffscreenTarget { get; }
        IRenderPassInfo CompositeTarget { get; }
    }

    public class Viewport(int shaderSlot, RenderTarget offscreenTarget, IRenderPassInfo compositeTarget) : IViewport
    {
        public int ShaderSlot { get; } = shaderSlot;
        public RenderTarget OffscreenTarget { get; set; } = offscreenTarget;
        public IRenderPassInfo CompositeTarget { get; } = compositeTarget;
    }

    public static class ViewportRegistry
    {
        public static List<IViewport> Views { get; } = [];
    }

    public struct ViewProjection
    {
        public float4x4 projection;
        public float4x4 view;
    }

    public class Camera
    {
        private ViewProjection _vp;
        public float NearPlane { get; } = 0.1f;
        public float FarPlane { get; } = 1e7f;
        public float FieldOfView { get; } = MathF.PI / 3;
        public double3 PositionEcl { get; private set; }

        public Camera() => LookFrom(new double3(0, 0, 10));

        public float GetFieldOfView() => FieldOfView;

        /// <summary>Places the camera, looking at the origin, with a reverse-Z perspective projection.</summary>
        public void LookFrom(double3 position)
        {
            PositionEcl = position;
            var eye = new System.Numerics.Vector3((float)position.X, (float)position.Y, (float)position.Z);
            var view = System.Numerics.Matrix4x4.CreateLookAt(eye, System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitY);
            // Reverse Z: near maps to 1 and far to 0.
            var projection = System.Numerics.Matrix4x4.CreatePerspectiveFieldOfView(FieldOfView, 16f / 9f, NearPlane, FarPlane);
            projection.M33 = NearPlane / (FarPlane - NearPlane);
            projection.M43 = FarPlane * NearPlane / (FarPlane - NearPlane);
            _vp = new ViewProjection { view = new() { Value = view }, projection = new() { Value = projection } };
        }
    }

    public class ShaderReference(string name, VkShaderStageFlags stage, VkShaderModule? shader)
    {
        public string Name { get; } = name;
        public VkShaderStageFlags Stage { get; } = stage;
        public VkShaderModule? Shader { get; } = shader;
    }

    public class TextureReference(bool loaded)
    {
        public VkImageView ImageView { get; } = new(Handles.Next());
        public bool IsLoaded() => loaded;
    }

    /// <summary>The game's asset library: engine assets and those loaded from mod folders, by id.</summary>
    public static class ModLibrary
    {
        private static readonly Dictionary<string, object> Assets = [];

        public static void Register(string id, object asset) => Assets[id] = asset;

        public static T Get<T>(string id) where T : class =>
            Assets.TryGetValue(id, out var asset) && asset is T typed ? typed : throw new KeyNotFoundException($"asset '{id}' not found");

        public static bool TryGet<T>(string id, out T asset) where T : class
        {
            asset = Assets.TryGetValue(id, out var found) ? found as T : null;
            return asset != null;
        }

        /// <summary>Loads a mod folder's shaders (Shaders/*.vert|frag) and textures (Textures/*.bin).</summary>
        public static void LoadFolder(string folder)
        {
            var shaders = Path.Combine(folder, "Shaders");
            if (Directory.Exists(shaders))
                foreach (var file in Directory.GetFiles(shaders))
                {
                    var stage = Path.GetExtension(file) == ".vert" ? VkShaderStageFlags.Vertex : VkShaderStageFlags.Fragment;
                    var source = File.ReadAllText(file);
                    VkShaderModule? module = source.Contains("void main") ? new VkShaderModule(Handles.Next()) : null;
                    Register(Path.GetFileNameWithoutExtension(file), new ShaderReference(Path.GetFileNameWithoutExtension(file), stage, module));
                }
            var textures = Path.Combine(folder, "Textures");
            if (Directory.Exists(textures))
                foreach (var file in Directory.GetFiles(textures, "*.bin"))
                {
                    // u32 width, u32 height, u32 channels, then the texels.
                    var bytes = File.ReadAllBytes(file);
                    var loaded = bytes.Length >= 12 && bytes.Length == 12 + (long)BitConverter.ToUInt32(bytes, 0)
                        * BitConverter.ToUInt32(bytes, 4) * BitConverter.ToUInt32(bytes, 8);
                    Register(Path.GetFileNameWithoutExtension(file), new TextureReference(loaded));
                }
        }
    }

    public static class Render
    {
        public static class HdrOutput
        {
            public static bool Active { get; }
        }
    }

    public static class Profiler
    {
        public enum GpuTag { Cmaa2LdrComposite, Cmaa2Blit, Stars, OrbitLines, Celestials }
    }

    public struct SpriteInstance(float3 position, float size, uint color)
    {
        public float3 Position = position;
        public float Size = size;
        public uint Color = color;
    }

    public class InstancedRenderTechnique<T> where T : unmanaged
    {
        public int[] InstanceCount = new int[1];
    }

    public class InstancedStarTechnique : InstancedRenderTechnique<SpriteInstance>
    {
        private readonly BufferEx _instanceBuffer = new();
        public static double3? ObserverOverrideParsecs { get; }
        public float BrightnessExponent { get; } = 0.5f;

        public InstancedStarTechnique(int stars) => InstanceCount[0] = stars;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(IViewport viewport, CommandBuffer commandBuffer, int frameIndex)
        {
            using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Stars);
            commandBuffer.Draw(4, InstanceCount[0], 0, 0);
        }
    }

    /// <summary>A present target: the swapchain image the final composite draws into.</summary>
    public sealed class PresentTarget(string name, Func<VkExtent2D> extent) : IRenderPassInfo
    {
        public string Name { get; } = name;
        public VkExtent2D Extent => extent();
    }

    public class Program
    {
        public static Program Instance { get; private set; }
        private static Renderer _renderer;
        private static InstancedStarTechnique _starStarTechnique;
        private static Camera _camera;
        private static bool _rebuildScheduled;
        private static int _mainThreadId;
        private readonly VkPushConstantRange _compositePushConstantRange = new()
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Size = ByteSize.Of<CompositeData>(),
        };

        public static Viewport MainViewport { get; private set; }
        public static RenderTarget OffscreenTarget => MainViewport?.OffscreenTarget;
        public static IRenderPassInfo HdrPresent { get; private set; }
        public static VkSampler PointClampedSampler { get; private set; }
        public static int2? CompositeViewportSizeOverride { get; set; }
        public static CompositeData TonemapData => Instance.GetCompositeData(true, CompositeOutput.Tonemapped);
        public bool IsScreenshotCaptureActive { get; }
        public int FrameNumber { get; private set; }

        public static Renderer GetRenderer() => _renderer;
        public static Camera GetMainCamera() => _camera;
        public static void ScheduleRendererRebuild() => _rebuildScheduled = true;
        public static bool IsMainThread() => Environment.CurrentManagedThreadId == _mainThreadId;

        public static void SetViewport(CommandBuffer commandBuffer)
        {
            var size = CompositeViewportSizeOverride ?? new int2(_renderer.Extent.Width, _renderer.Extent.Height);
            commandBuffer.Record($"set viewport {size.X}x{size.Y}");
        }

        /// <summary>
        /// Starts the game: creates the Vulkan device (where the mod's before-main patches act),
        /// loads the engine's and the mod's assets, and builds the main viewport.
        /// </summary>
        public static unsafe Program Boot(string modFolder, PhysicalDevice physicalDevice = null, int stars = 1000, int orbitSamples = 64)
        {
            _mainThreadId = Environment.CurrentManagedThreadId;
            _renderer = new Renderer();
            var physical = physicalDevice ?? _renderer.PhysicalDevice;
            var vulkan12 = new VkPhysicalDeviceFeatures2 { SType = 51 };
            var vulkan11 = new VkPhysicalDeviceFeatures2 { SType = 49, Next = &vulkan12 };
            var features = new VkPhysicalDeviceFeatures2 { SType = 1000059000, Next = &vulkan11 };
            ReadOnlySpan<VkDeviceQueueCreateInfo> queues = [new VkDeviceQueueCreateInfo { QueueFamilyIndex = 0, QueueCount = 1 }];
            var extensions = new HashSet<string> { "VK_KHR_swapchain" };
            _renderer.Device = physical.CreateDevice(ref features, queues, extensions);
            DefaultCategory.Log.Info("Vulkan device created with extensions: " + string.Join(" ", _renderer.Device.EnabledExtensions.Order()));

            foreach (var engineShader in new[] { "ScreenspaceVert", "CompositeFrag", "StarFrag", "StaticCelestialDistanceFrag" })
                ModLibrary.Register(engineShader, new ShaderReference(engineShader,
                    engineShader.EndsWith("Vert") ? VkShaderStageFlags.Vertex : VkShaderStageFlags.Fragment, new VkShaderModule(Handles.Next())));
            if (modFolder != null)
                ModLibrary.LoadFolder(modFolder);

            PointClampedSampler = new VkSampler(Handles.Next());
            HdrPresent = new PresentTarget("Swapchain", () => _renderer.SwapchainExtent);
            _camera = new Camera();
            _starStarTechnique = new InstancedStarTechnique(stars);
            ViewportRegistry.Views.Clear();
            MainViewport = new Viewport(0, CreateOffscreen(), HdrPresent);
            ViewportRegistry.Views.Add(MainViewport);
            Orbits.OrbitLinePass.Allocate(1, _renderer.MaxFramesInFlight, orbitSamples);
            Planet.Render.Core.StaticCelestialDistanceRendering.Allocate(MainViewport, _renderer.MaxFramesInFlight);
            return Instance = new Program();
        }

        private static RenderTarget CreateOffscreen() =>
            new("Offscreen", _renderer.Extent, VkFormat.R16G16B16A16Sfloat, VkFormat.D32Sfloat);

        /// <summary>Runs one frame and returns what it recorded.</summary>
        public List<string> RunFrame()
        {
            PrepareFrame();
            if (_rebuildScheduled)
            {
                _rebuildScheduled = false;
                RebuildRenderer(false);
            }
            var commandBuffer = new CommandBuffer();
            var frameIndex = FrameNumber % _renderer.MaxFramesInFlight;
            foreach (var viewport in ViewportRegistry.Views)
            {
                commandBuffer.Record($"scene {viewport.OffscreenTarget.Extent}");
                _starStarTechnique.Render(viewport, commandBuffer, frameIndex);
                Planet.Render.Core.StaticCelestialDistanceRendering.Run(commandBuffer, viewport, frameIndex);
                Orbits.OrbitLinePass.Run(commandBuffer, viewport, frameIndex);
                RenderAaPreparePasses(commandBuffer, viewport.ShaderSlot, frameIndex, true);
                RenderFinalComposite(commandBuffer, viewport.ShaderSlot, frameIndex, true);
            }
            FrameNumber++;
            return commandBuffer.Recorded;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PrepareFrame() => Orbits.OrbitLinePass.Fill(FrameNumber % _renderer.MaxFramesInFlight);

        /// <summary>Rebuilds the render targets at the renderer's current extent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildRenderer(bool force)
        {
            _renderer.Rebuild();
            MainViewport.OffscreenTarget.Dispose();
            MainViewport.OffscreenTarget = CreateOffscreen();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderAaPreparePasses(CommandBuffer commandBuffer, int shaderSlot, int frameIndex, bool toSwapchain)
        {
            if (GameSettings.Current.AntiAliasingMethod != GameSettings.AntiAliasing.None)
                commandBuffer.Record($"engine {GameSettings.Current.AntiAliasingMethod} prepare");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderFinalComposite(CommandBuffer commandBuffer, int shaderSlot, int frameIndex, bool toSwapchain)
        {
            var size = CompositeViewportSizeOverride ?? new int2(HdrPresent.Extent.Width, HdrPresent.Extent.Height);
            commandBuffer.Record($"engine composite {GameSettings.Current.AntiAliasingMethod} -> {HdrPresent.Name} {size.X}x{size.Y}");
        }

        private CompositeData GetCompositeData(bool toSwapchain, CompositeOutput output) =>
            new() { Output = output, TonemapGamma = toSwapchain ? 2.2f : 1f };
    }
}

namespace KSA.Rendering
{
    public readonly record struct ImageBarrierInfo(string Name, VkImageLayout Layout)
    {
        public static class Presets
        {
            public static readonly ImageBarrierInfo SampledReadC = new("sampled read", VkImageLayout.ShaderReadOnlyOptimal);
            public static readonly ImageBarrierInfo DepthSampledReadC = new("depth sampled read", VkImageLayout.DepthStencilReadOnlyOptimal);
            public static readonly ImageBarrierInfo StorageWriteC = new("storage write", VkImageLayout.General);
            public static readonly ImageBarrierInfo ColorAttachmentWrite = new("color attachment write", VkImageLayout.ColorAttachmentOptimal);
            public static readonly ImageBarrierInfo DepthStencilAttachmentReadWrite = new("depth attachment read-write", VkImageLayout.DepthStencilAttachmentOptimal);
        }
    }

    /// <summary>Collects barriers into caller-owned spans and records them as one command.</summary>
    public ref struct BarrierBatch(Span<VkBufferMemoryBarrier2> bufferBarriers, Span<VkImageMemoryBarrier2> imageBarriers)
    {
        private readonly Span<VkBufferMemoryBarrier2> _buffers = bufferBarriers;
        private readonly Span<VkImageMemoryBarrier2> _images = imageBarriers;
        private int _bufferCount, _imageCount;

        public void Add(ref VkBufferMemoryBarrier2 barrier) => _buffers[_bufferCount++] = barrier;

        public void Add(RenderImage image, ImageBarrierInfo info, int mip, bool discard, bool track) =>
            _images[_imageCount++] = new VkImageMemoryBarrier2 { Image = image.Image, NewLayout = info.Layout };

        public void SubmitAndFlush(CommandBuffer commandBuffer)
        {
            commandBuffer.Record($"barrier {_bufferCount} buffers, {_imageCount} images");
            _bufferCount = _imageCount = 0;
        }
    }

    public static class CommandBufferEx
    {
        public static void PipelineBarrier2(this CommandBuffer commandBuffer, IRenderImage image, ImageBarrierInfo info,
            int mip = 0, bool discard = false, bool track = true) =>
            commandBuffer.Record($"barrier {image.Format} image to {info.Name}");
    }

    public static unsafe class RenderingPresets
    {
        public static class ReverseZDepthStencil
        {
            public static readonly VkPipelineDepthStencilStateCreateInfo* DepthTestNoWrite = Alloc(new VkPipelineDepthStencilStateCreateInfo { DepthTestEnable = true });
        }

        private static T* Alloc<T>(T value) where T : unmanaged
        {
            var pointer = (T*)System.Runtime.InteropServices.NativeMemory.Alloc((nuint)sizeof(T));
            *pointer = value;
            return pointer;
        }
    }

    /// <summary>The game's global descriptor set (set 0), one per viewport slot.</summary>
    public static class GlobalShaderBindings
    {
        public static VkDescriptorSetLayout DescriptorSetLayout { get; } = new(Handles.Next());
        public static VkDescriptorSet DescriptorSet(int slot) => new(0x100 + slot);
    }
}

namespace KSA.Rendering.PostProcessing
{
    public enum CompositeOutput { Linear, Tonemapped }

    public struct CompositeData
    {
        public CompositeOutput Output;
        public float TonemapGamma;
    }
}

namespace Orbits
{
    /// <summary>Draws orbit lines from per-slot, per-frame position and colour vectors filled each frame.</summary>
    public static class OrbitLinePass
    {
        public static DeviceVector[][] PositionDataVector = [];
        public static DeviceVector[][] ColorDataVector = [];
        private static int _samples;

        public static void Allocate(int slots, int frames, int samples)
        {
            _samples = samples;
            PositionDataVector = Enumerable.Range(0, slots).Select(_ => Enumerable.Range(0, frames).Select(_ => new DeviceVector()).ToArray()).ToArray();
            ColorDataVector = Enumerable.Range(0, slots).Select(_ => Enumerable.Range(0, frames).Select(_ => new DeviceVector()).ToArray()).ToArray();
        }

        /// <summary>The game fills this frame's orbit samples before rendering.</summary>
        public static void Fill(int frameIndex)
        {
            foreach (var slot in PositionDataVector) slot[frameIndex].ElementCount = _samples;
            foreach (var slot in ColorDataVector) slot[frameIndex].ElementCount = _samples;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(CommandBuffer commandBuffer, KSA.IViewport viewport, int frameIndex)
        {
            var colors = ColorDataVector[viewport.ShaderSlot][frameIndex];
            using var _ = commandBuffer.TagRegion(KSA.Profiler.GpuTag.OrbitLines);
            commandBuffer.Draw(colors.ElementCount, 1, 0, 0);
            colors.Clear();
            PositionDataVector[viewport.ShaderSlot][frameIndex].Clear();
        }
    }
}

namespace Planet.Render.Core
{
    /// <summary>Draws distant celestial bodies as sprites, from per-viewport instance vectors.</summary>
    public static class StaticCelestialDistanceRendering
    {
        private sealed class ViewportData
        {
            public DeviceVector[] InstancesDevice;
            public VkDescriptorSet[] DescriptorSets;
        }

        private static readonly Dictionary<KSA.IViewport, ViewportData> ViewportDataLookup = [];
        public static VkDescriptorSetLayout DescriptorSetLayout { get; } = new(Handles.Next());

        public static void Allocate(KSA.IViewport viewport, int frames, int bodies = 8) =>
            ViewportDataLookup[viewport] = new ViewportData
            {
                InstancesDevice = Enumerable.Range(0, frames).Select(_ => new DeviceVector { ElementCount = bodies }).ToArray(),
                DescriptorSets = Enumerable.Range(0, frames).Select(_ => new VkDescriptorSet(Handles.Next())).ToArray(),
            };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(CommandBuffer commandBuffer, KSA.IViewport inViewport, int inFrameIndex)
        {
            using var _ = commandBuffer.TagRegion(KSA.Profiler.GpuTag.Celestials);
            var count = ViewportDataLookup.TryGetValue(inViewport, out var data) ? data.InstancesDevice[inFrameIndex].ElementCount : 0;
            commandBuffer.Draw(4, count, 0, 0);
        }
    }
}

namespace KSA
{
    /// <summary>A celestial body: its ecliptic position and radius.</summary>
    public class Celestial(Brutal.Numerics.double3 positionEcl, double radius)
    {
        public Brutal.Numerics.double3 PositionEcl { get; } = positionEcl;
        public double Radius { get; } = radius;
    }

    public static class Universe
    {
        /// <summary>A star and a planet.</summary>
        public static List<Celestial> Celestials { get; } = [new(new(0, 0, -1e9), 7e8), new(new(0, 0, -1e7), 6.4e6)];
    }
}

namespace KSA
{
    public static class Constants
    {
        /// <summary>The game's documents folder; here under the system temp folder.</summary>
        public static string DocumentsFolderPath { get; } = Path.Combine(Path.GetTempPath(), "ksa-documents");
    }
}
