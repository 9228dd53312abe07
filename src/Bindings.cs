using System.Runtime.InteropServices;
using Brutal.Numerics;

namespace KSA.Mods.NewAA {
    /// <summary>
    /// FidelityFX version-query structs. Explicit offsets with natural alignment
    /// match the C ABI.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 56)]
    internal unsafe struct FfxQueryDescGetVersions {
        [FieldOffset(0)]  public FfxApiHeader Header;
        /// <summary>
        /// Every desc starts with a 16-byte FfxApiHeader, so payload begins at 16; the 8-byte steps
        /// assume 64-bit pointers.
        /// </summary>
        [FieldOffset(16)] public ulong CreateDescType;
        [FieldOffset(24)] public void* Device;
        [FieldOffset(32)] public ulong* OutputCount;
        [FieldOffset(40)] public ulong* VersionIds;
        [FieldOffset(48)] public byte** VersionNames;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal unsafe struct FfxQueryGetProviderVersion {
        [FieldOffset(0)]  public FfxApiHeader Header;
        [FieldOffset(16)] public ulong VersionId;
        [FieldOffset(24)] public byte* VersionName;
    }

    /// <summary>ffxDispatchDescUpscale dispatch description.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 432)]
    internal struct FfxDispatchDescUpscale {
        /// <summary>
        /// Size 432 is Flags at 428 plus its 4 bytes.
        /// </summary>
        [FieldOffset(0)] public FfxApiHeader Header;
        [FieldOffset(16)] public unsafe void* CommandList;
        /// <summary>
        /// Each FfxApiResource spans 48 bytes, e.g. Color at 24 to 72, Depth from 72.
        /// </summary>
        [FieldOffset(24)] public FfxApiResource Color;
        [FieldOffset(72)] public FfxApiResource Depth;
        [FieldOffset(120)] public FfxApiResource MotionVectors;
        [FieldOffset(168)] public FfxApiResource Exposure;
        [FieldOffset(216)] public FfxApiResource Reactive;
        [FieldOffset(264)] public FfxApiResource TransparencyAndComposition;
        [FieldOffset(312)] public FfxApiResource Output;
        [FieldOffset(360)] public FfxApiFloatCoords2D JitterOffset;
        [FieldOffset(368)] public FfxApiFloatCoords2D MotionVectorScale;
        [FieldOffset(376)] public FfxApiDimensions2D RenderSize;
        [FieldOffset(384)] public FfxApiDimensions2D UpscaleSize;
        /// <summary>
        /// A byte, not bool, keeps this one byte wide; 393 to 395 pad Sharpness to 4-byte alignment
        /// at 396.
        /// </summary>
        [FieldOffset(392)] public byte EnableSharpening;
        [FieldOffset(396)] public float Sharpness;
        [FieldOffset(400)] public float FrameTimeDelta;
        [FieldOffset(404)] public float PreExposure;
        /// <summary>
        /// Like EnableSharpening, one byte followed by padding up to 412.
        /// </summary>
        [FieldOffset(408)] public byte Reset;
        [FieldOffset(412)] public float CameraNear;
        [FieldOffset(416)] public float CameraFar;
        [FieldOffset(420)] public float CameraFovAngleVertical;
        [FieldOffset(424)] public float ViewSpaceToMetersFactor;
        [FieldOffset(428)] public uint Flags;
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct FfxOverrideVersion {
        [FieldOffset(0)] public FfxApiHeader Header;
        [FieldOffset(16)] public ulong VersionId;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FfxVkDeviceContext {
        /// <summary>
        /// Three pointer-sized handles; the field order is the layout.
        /// </summary>
        public nint Device;
        public nint PhysicalDevice;
        public nint GetDeviceProcAddr;
    }

    /// <summary>TAA resolve constant buffer.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TaaData {
        /// <summary>
        /// Pack = 1 adds no padding, so field order must match the shader's constant buffer.
        /// </summary>
        public float4 RtMetrics; // width, height, 1/width, 1/height
        public float4 Params;
    }
}

namespace KSA.Rendering.PostProcessing {
    /// <summary>FXAA constant buffer.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FxaaData {
        public float4 RtMetrics; // width, height, 1/width, 1/height
    }
}

namespace KSA.Mods.NewAA {
    /// <summary>
    /// Explicit values keep each backend's number fixed if members are reordered.
    /// </summary>
    public enum TemporalBackend { None = 0, Dlss = 1, Fsr = 2, Taa = 3 }

    /// <summary>SSAA resolve constant buffer.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SsaaResolveData {
        public float4 Scale;   // x = supersample factor
        public float4 Params;
    }

    /// <summary>Star and distant-body sprite push constants (vertex stage).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DlaaStarPush {
        public float4x4 ViewProjection;
        public float4 Observer;     // xyz = observer in parsecs, w = half pixel angle
        public float4 Screen;       // width, height, aspect, 0
        public float4 SampleOffset; // xy = sub-pixel offset in pixels
    }

    /// <summary>Orbit-line push constants (vertex and fragment stages).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DlaaLinePush {
        public float4x4 ViewProjection;
        public float4 Params; // line width, width, height, near plane
    }

    /// <summary>Dense camera motion constant buffer.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DlaaMotionData {
        public float4x4 PrevViewProjection;
        public float4x4 InvViewProjection;
        public float4 RtMetrics;         // 1/width, 1/height, width, height
        public float4 CameraTranslation; // xyz = camera move between frames, w = total camera motion
    }

    /// <summary>
    /// A body's centre (xyz) and radius (w): Current relative to this frame's camera, Previous
    /// relative to the previous frame's camera, the space PrevViewProjection takes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DlaaBodyMotion {
        public float4 Current;
        public float4 Previous;
    }

    /// <summary>Body motion constant buffer.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DlaaBodyData {
        public float4x4 PrevViewProjection;
        public float4x4 InvViewProjection;
        public DlaaBodyMotion Body;
    }
}
