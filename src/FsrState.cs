/*
 * Brings up AMD's FSR runtime once per session and drives one FSR context for native resolution
 * anti aliasing. FsrRuntime.EnsureInitialized checks the platform, the two dlls beside the mod
 * assembly and the struct layouts, then loads the loader, builds the Vulkan device description,
 * queries the upscaler versions and creates the FsrUpscaler. Any failure along that path leaves
 * IsReady false. FsrUpscaler.EnsureContext must run with the frame's size before Dispatch: it
 * creates or replaces the context, picks a working version on its first success and reuses that
 * version later. Dispatch counts frames, and that count decides when replaced contexts are
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Brutal.Logging;
using Brutal.VulkanApi;
using Core;

namespace KSA.Mods.NewAA;

/// <summary>
/// AMD FSR: the menu's "FSR Native AA" option. Native resolution anti
/// aliasing only, never upscaling: the FSR runtime (AMD FidelityFX loader
/// and upscaler, shipped in the mod folder) resolves the jittered scene at
/// display resolution.
/// </summary>
public static class FsrAntiAliasing
{
    public const int EnumValue = 9;
    public const string Label = "FSR Native AA";
    /// <summary>
    /// The integer is cast into the engine's enum, and AntiAliasingNames gives it its menu label.
    /// </summary>
    public static readonly GameSettings.AntiAliasing Method = (GameSettings.AntiAliasing)EnumValue;

    public static bool IsSelected => GameSettings.Current.AntiAliasingMethod == Method;

    /// <summary>
    /// AMD's FSR runtime ships Windows dlls only (amd_fidelityfx_loader_vk.dll
    /// + amd_fidelityfx_upscaler_vk.dll), so on other platforms the menu
    /// option stays hidden and FSR falls back to no anti aliasing if ever
    /// selected in settings.
    /// </summary>
    public static bool RuntimeExistsForThisSystem => OperatingSystem.IsWindows();
}

internal static partial class FsrRuntime
{
    /// <summary>
    /// Makes initialization one-shot: it is set before any check, so a failed start is not retried
    /// this session and later calls just return _ready.
    /// </summary>
    private static bool _attempted;
    private static bool _ready;
    private static FfxVkDeviceContext _device;
    private static readonly List<(ulong Id, string Name)> Versions = [];

    /// <summary>
    /// Gives direct access to the camera's private _vp field; CameraPlanes reads its projection
    /// matrix.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Camera, ViewProjection> CameraVp =
        HarmonyLib.AccessTools.FieldRefAccess<Camera, ViewProjection>("_vp");

    public static bool IsReady => _ready;
    public static FfxVkDeviceContext Device => _device;
    public static IReadOnlyList<(ulong Id, string Name)> AvailableVersions => Versions;
    public static FsrUpscaler? Upscaler { get; private set; }

    public static bool EnsureInitialized(Renderer renderer)
    {
        if (_attempted) return _ready;
        _attempted = true;

        if (!FsrAntiAliasing.RuntimeExistsForThisSystem)
        {
            Log("AMD's FSR runtime exists for Windows only, so FSR Native AA is not available on this system. Using no anti aliasing.");
            return false;
        }

        // The dlls are looked up next to the mod assembly; an empty directory leaves the paths
        // relative.
        var modDir = Path.GetDirectoryName(typeof(FsrRuntime).Assembly.Location) ?? string.Empty;
        var loaderPath = Path.Combine(modDir, FsrNative.LoaderDll);
        foreach (var dll in new[] { FsrNative.LoaderDll, FsrNative.UpscalerDll })
            if (!File.Exists(Path.Combine(modDir, dll)))
            {
                Log($"{dll} not found in the mod folder. FSR disabled, using no anti aliasing.");
                return false;
            }

        var layoutError = FsrNative.CheckLayout();
        if (layoutError != null)
        {
            Log($"FSR API bindings do not match the headers ({layoutError}). FSR disabled, using no anti aliasing.");
            return false;
        }

        // NativeLibrary.Load and GetExport throw on a missing library or export, so loading sits
        // inside the try and such a failure ends in the catch with FSR off.
        try
        {
            FsrNative.Load(loaderPath);

            unsafe
            {
                // Handles come from the engine's renderer, so FSR works on the same Vulkan
                // instance and device the game renders with.
                var instance = (VkInstance)((KSADeviceContextEx)renderer).Instance;
                var physicalDevice = (VkPhysicalDevice)((KSADeviceContextEx)renderer).PhysicalDevice;
                var device = ((Brutal.VulkanApi.Device)((KSADeviceContextEx)renderer).Device).Handle;
                _device = new FfxVkDeviceContext
                {
                    Device = device.VkHandle,
                    PhysicalDevice = physicalDevice.VkHandle,
                    GetDeviceProcAddr = EngineGetDeviceProcAddr(instance),
                };
            }
            // A zero address means no vkGetDeviceProcAddr was found, and no FSR call is made
            // without it.
            if (_device.GetDeviceProcAddr == 0)
            {
                Log("vkGetDeviceProcAddr not found. FSR disabled, using no anti aliasing.");
                return false;
            }

            // A failed query is only logged; whether FSR starts depends on whether any versions
            // were collected.
            var layoutCheck = FsrApi.QueryVersions(_device, Versions);
            if (layoutCheck != FsrNative.ReturnOk)
            {
                Log($"FSR version query failed ({layoutCheck}).");
            }
            if (Versions.Count == 0)
            {
                Log("The FSR runtime offers no upscaler for this GPU. Using no anti aliasing.");
                return false;
            }
            var names = Versions.ConvertAll(v => v.Name);
            Log($"FSR runtime loaded. Upscaler versions for this GPU: {string.Join(", ", names)}.");

            // The upscaler gets the engine's frames in flight so that a replaced context outlives
            // the frames that may still use it.
            Upscaler = new FsrUpscaler(renderer.MaxFramesInFlight);
            _ready = true;
        }
        catch (Exception ex)
        {
            Log($"FSR initialization threw an exception: {ex.Message}. Using no anti aliasing.");
            _ready = false;
        }

        return _ready;
    }

    public static void Disable(string reason)
    {
        // Only the first call while ready logs; any later call returns here.
        if (!_ready) return;
        _ready = false;
        Log($"{reason} FSR disabled for this session, using no anti aliasing.");
    }

    /// <summary>Near/far and vertical FoV of the camera drawing the scene.</summary>
    public static void CameraPlanes(Camera camera, out float near, out float far, out float fovVertical)
    {
        // A projection M34 with a magnitude above 0.5 selects the camera's own far plane;
        // otherwise a fixed far distance of 50000 is passed.
        bool reverseZ = Math.Abs(CameraVp(camera).projection.M34) > 0.5f;
        near = camera.NearPlane;
        far = reverseZ ? camera.FarPlane : 50000f;
        fovVertical = camera.GetFieldOfView();
    }

    public static void Log(string message)
        => DefaultCategory.Log.Info("[FSR] " + message, nameof(FsrRuntime), nameof(NewAA));
}

/// <summary>
/// One FSR context sized like the render targets. A replaced context is
/// destroyed once the frames in flight that may still use it have finished.
/// </summary>
internal sealed partial class FsrUpscaler(int framesInFlight)
{
    private const int MaxMessagesLogged = 40;
    private static int _messagesLogged;
    /// <summary>
    /// Clamped to at least 1, so a retirement deadline still lies past the current frame.
    /// </summary>
    private readonly int _framesInFlight = Math.Max(framesInFlight, 1);
    private nint _context;
    private uint _width;
    private uint _height;
    /// <summary>
    /// Incremented by every Dispatch call, with or without a context; retirement deadlines are
    /// measured in this count.
    /// </summary>
    private long _frame;
    private ulong _versionOverride;
    private bool _versionChosen;
    private readonly List<(nint Context, long Frame)> _retired = [];
    private readonly Stopwatch _clock = new();

    /// <summary>The provider name reported after context creation.</summary>
    public string ProviderName { get; private set; } = string.Empty;

    public uint EnsureContext(uint width, uint height)
    {
        // Retired contexts are destroyed only here, so each one waits for the first EnsureContext
        // call at or after its deadline.
        DestroyRetired();

        if (_context != 0 && _width == width && _height == height)
            return FsrNative.ReturnOk;

        uint returnCode;
        // Example: with 2 frames in flight and _frame at 100, the old context gets deadline 104
        // and is destroyed by the first EnsureContext once _frame reaches 104.
        if (_context != 0)
        {
            // Keep the old context alive until the frames in flight that may
            // still reference it have finished.
            _retired.Add((_context, _frame + _framesInFlight + 2));
            // Cleared so that a failed Create leaves no live context, and Dispatch then returns
            // ReturnNoProvider.
            _context = 0;
        }
        // After one success, the chosen id is reused for every resize; it is 0 when the default
        // worked.
        if (_versionChosen)
            returnCode = Create(width, height, _versionOverride);
        else
        {
            // Id 0 asks for the runtime's default version. On failure, each queried version is
            // tried in list order, and the first that starts is remembered.
            returnCode = Create(width, height, 0);
            if (returnCode != FsrNative.ReturnOk)
            {
                FsrRuntime.Log($"Default FSR version failed to start ({returnCode}). Trying the other versions.");
                foreach (var (id, name) in FsrRuntime.AvailableVersions)
                {
                    returnCode = Create(width, height, id);
                    FsrRuntime.Log($"  {name}: " + (returnCode == FsrNative.ReturnOk ? "ok" : $"failed ({returnCode})"));
                    if (returnCode == FsrNative.ReturnOk)
                    {
                        _versionOverride = id;
                        break;
                    }
                }
            }
            // If every version fails, this stays false, so the next call runs the whole search
            // again.
            _versionChosen = returnCode == FsrNative.ReturnOk;
        }
        if (returnCode != FsrNative.ReturnOk)
            return returnCode;
        _width = width;
        _height = height;
        ProviderName = QueryProviderName();
        FsrRuntime.Log($"FSR context created: {ProviderName}, {width} x {height} (Native AA).");
        // The clock restarts at creation, so the first frame delta is measured from the new
        // context.
        _clock.Restart();
        return returnCode;
    }

    private string QueryProviderName()
        => FsrApi.ProviderName(_context);

    public uint Dispatch(nint commandBuffer, nint color, nint depth, nint motion, nint output,
        uint width, uint height, float jitterX, float jitterY, bool reset,
        float cameraNear, float cameraFar, float fovVertical)
    {
        // Counting happens before the context check, so retirement deadlines advance even without
        // a context.
        _frame++;

        if (_context == 0)
            return FsrNative.ReturnNoProvider;

        float ms = _clock.IsRunning ? (float)_clock.Elapsed.TotalMilliseconds : 16.6f;
        _clock.Restart();
        // Example: a 0.4 ms gap becomes 1 ms and a 500 ms stall becomes 200 ms; the restart above
        // makes each delta cover one dispatch.
        ms = Math.Clamp(ms, 1f, 200f);

        return FsrApi.Dispatch(_context, commandBuffer, color, depth, motion, output, width, height,
            jitterX, jitterY, reset, ms, cameraNear, cameraFar, fovVertical);
    }

    private void DestroyRetired()
    {
        // Iterating backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (int i = _retired.Count - 1; i >= 0; i--)
            if (_frame >= _retired[i].Frame)
            {
                FsrApi.DestroyContext(_retired[i].Context);
                _retired.RemoveAt(i);
            }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnMessage(uint type, char* message)
    {
        // Exceptions must not escape an UnmanagedCallersOnly method into native code, so
        // everything is caught and dropped.
        try
        {
            // The counter is static, so the cap of 40 messages is shared by every upscaler in the
            // process.
            if (_messagesLogged >= MaxMessagesLogged || message == null)
                return;
            _messagesLogged++;
            var text = new string(message);
            FsrRuntime.Log((type == FsrNative.MessageTypeError ? "runtime error: " : "runtime warning: ") + text
                + (_messagesLogged == MaxMessagesLogged ? " (further FSR messages are not logged)" : string.Empty));
        }
        catch
        {
        }
    }
}
