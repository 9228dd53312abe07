/*
 * Loads the native NGX wrapper and initializes DLAA once per process. DlaaNative declares the
 * exported entry points and, through Load, installs a DllImport resolver that maps the library
 * name to a handle loaded from an explicit path. DlaaRuntime.EnsureInitialized checks
 * compatibility, locates the plugin beside the mod assembly, loads it and calls NewAA_NgxInit with
 * the renderer's Vulkan handles. It then queries support and status and caches the outcome in
 * IsReady. On Linux, NgxSearchFolder may mirror the DLSS runtime files to an ASCII-only folder
 * before init.
 */
namespace KSA.Mods.NewAA;

using System;
using System.IO;
using System.Runtime.InteropServices;
using Brutal.Logging;
using Brutal.VulkanApi;
using Core;

/// <summary>P/Invoke surface for the native NGX wrapper. Lazy entry points avoid loading the native library at mod load.</summary>
internal static class DlaaNative
{
    private const string LibraryName = "NewAANgx";
    /// <summary>
    /// Native calls report success as 1, and EnsureInitialized compares the init and support
    /// results against this.
    /// </summary>
    public const int NgxSuccess = 1;

    private static nint _handle;

    /// <summary>
    /// CharSet.Unicode marshals the two path strings as UTF-16, while the project id and engine
    /// version are forced to narrow strings by their LPStr attributes.
    /// </summary>
    [DllImport(
        LibraryName,
        EntryPoint = "NewAA_NgxInit",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Unicode)]
    public static extern int NewAA_NgxInit(
        [MarshalAs(UnmanagedType.LPStr)] string projectId,
        [MarshalAs(UnmanagedType.LPStr)] string engineVersion,
        string applicationDataPath,
        string featureSearchPath,
        VkInstance instance,
        VkPhysicalDevice physicalDevice,
        VkDevice device,
        nint getInstanceProcAddr);

    [DllImport(LibraryName, EntryPoint = "NewAA_DlaaSupported", CallingConvention = CallingConvention.Cdecl)]
    public static extern int NewAA_DlaaSupported();

    [DllImport(LibraryName, EntryPoint = "NewAA_DlaaStatus", CallingConvention = CallingConvention.Cdecl)]
    public static extern int NewAA_DlaaStatus(
        out int available,
        out int needsUpdatedDriver,
        out int minDriverMajor,
        out int minDriverMinor,
        out int featureInitResult);

    [DllImport(LibraryName, EntryPoint = "NewAA_DlaaCreate", CallingConvention = CallingConvention.Cdecl)]
    public static extern int NewAA_DlaaCreate(
        VkCommandBuffer commandBuffer,
        uint renderWidth,
        uint renderHeight);

    [DllImport(LibraryName, EntryPoint = "NewAA_DlaaEvaluate", CallingConvention = CallingConvention.Cdecl)]
    public static extern int NewAA_DlaaEvaluate(
        VkCommandBuffer commandBuffer,
        VkImage color, VkImageView colorView, VkFormat colorFormat,
        VkImage depth, VkImageView depthView, VkFormat depthFormat,
        VkImage motion, VkImageView motionView, VkFormat motionFormat,
        VkImage output, VkImageView outputView, VkFormat outputFormat,
        uint width, uint height,
        float jitterX, float jitterY,
        float motionScaleX, float motionScaleY,
        int reset);

    [DllImport(LibraryName, EntryPoint = "NewAA_DlaaRelease", CallingConvention = CallingConvention.Cdecl)]
    public static extern int NewAA_DlaaRelease();

    /// <summary>File name of the native DLAA plugin on this OS, or <see langword="null"/> on an unsupported OS.</summary>
    public static string? PluginFileName =>
        OperatingSystem.IsWindows() ? "NewAANgx.dll" :
        OperatingSystem.IsLinux() ? "libNewAANgx.so" : null;

    /// <summary>
    /// Loads only once. A second call with the handle already set returns without installing
    /// another resolver, which the runtime would reject for the same assembly.
    /// </summary>
    public static void Load(string dllPath)
    {
        if (_handle != nint.Zero)
        {
            return;
        }
        _handle = NativeLibrary.Load(dllPath);
        NativeLibrary.SetDllImportResolver(typeof(DlaaNative).Assembly, Resolve);
    }

    /// <summary>
    /// Returning zero for any other name lets the runtime fall back to its default probing.
    /// </summary>
    private static nint Resolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath) =>
        libraryName == LibraryName ? _handle : nint.Zero;
}

/// <summary>Initializes NVIDIA NGX once for DLAA. The native plugin ships next to this assembly and is looked up there.</summary>
internal static class DlaaRuntime
{
    private const string ProjectId = "00000000-0000-0000-0000-000000000000";
    private const string EngineVersion = "1.3.0";

    private static bool _attempted;
    private static bool _ready;

    public static bool IsReady => _ready;

    /// <summary>True when NGX was initialized on a device that reports DLAA support.</summary>
    public static bool EnsureInitialized(Renderer renderer)
    {
        // Only the first call does any work. Later calls return the cached result, including after
        // a failure, so DLAA is never retried.
        if (_attempted)
        {
            return _ready;
        }

        _attempted = true;
        if (!DlaaSupport.IsCompatible)
        {
            return false;
        }

        string? plugin = DlaaNative.PluginFileName;
        if (plugin is null)
        {
            Log("DLAA is built for Windows and Linux only. Using no anti aliasing.");
            return false;
        }

        // The plugin must sit in the same folder as this assembly.
        string modFolder = Path.GetDirectoryName(typeof(DlaaRuntime).Assembly.Location) ?? string.Empty;
        string pluginPath = Path.Combine(modFolder, plugin);
        if (!File.Exists(pluginPath))
        {
            Log($"{plugin} not found in the mod folder. DLAA disabled, using no anti aliasing.");
            return false;
        }

        // NGX's application data folder under the user's documents; the NGX log file is written
        // there.
        string appData = Path.Combine(Constants.DocumentsFolderPath, "NewAA", "ngx");
        _ = Directory.CreateDirectory(appData);
        try
        {
            // Every native call sits inside this try, so a load failure or a missing export ends
            // with _ready false instead of an exception reaching the caller.
            DlaaNative.Load(pluginPath);
            VkInstance instance = (VkInstance)renderer.Instance;
            VkPhysicalDevice physical = (VkPhysicalDevice)renderer.PhysicalDevice;
            VkDevice device = renderer.Device.Handle;
            int init = DlaaNative.NewAA_NgxInit(
                ProjectId,
                EngineVersion,
                appData,
                NgxSearchFolder(modFolder),
                instance,
                physical,
                device,
                EngineGetInstanceProcAddr());
            Log("NGX messages are written to " + Path.Combine(appData, "ngx_log.txt"));
            if (init != DlaaNative.NgxSuccess)
            {
                Log($"NGX initialization failed (result 0x{init:X}). DLAA disabled, using no anti aliasing.");
                return false;
            }
            // Support alone decides readiness; the status query below only feeds the log line, and
            // its result is never checked.
            _ready = DlaaNative.NewAA_DlaaSupported() == DlaaNative.NgxSuccess;
            int query = DlaaNative.NewAA_DlaaStatus(out int available, out int updatedDriver, out int driverMajor, out int driverMinor, out int featureResult);
            Log($"NGX status on {DlaaSupport.GpuName}: query 0x{query:X}, SuperSampling.Available={available}, NeedsUpdatedDriver={updatedDriver}, MinDriver={driverMajor}.{driverMinor}, FeatureInitResult=0x{featureResult:X}");
            Log(_ready ? $"DLAA initialized on {DlaaSupport.GpuName}." : $"NGX reports DLAA is not available on this device. Using no anti aliasing.");
        }
        catch (Exception ex)
        {
            Log($"DLAA initialization threw an exception: {ex.Message}. Using no anti aliasing.");
            _ready = false;
        }
        return _ready;
    }

    /// <summary>NGX's standard-file-system path on Linux fails on a non-ASCII UTF-8 search path, so on Linux it loads the runtime copy mirrored under the user profile instead.</summary>
    private static string NgxSearchFolder(string modFolder)
    {
        // Windows paths and ASCII-only Linux paths are passed through unchanged.
        if (!OperatingSystem.IsLinux() || IsAscii(modFolder))
        {
            return modFolder;
        }
        // DoNotVerify returns the local application data path even if that folder does not exist
        // yet.
        string runtime = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "newaa", "dlss-runtime");
        if (!IsAscii(runtime))
        {
            Log($"The mod folder and {runtime} both have non-ASCII characters in their paths, which NGX cannot open on Linux. DLAA will be unavailable.");
            return modFolder;
        }
        try
        {
            // If the mirror path is a link, the link itself is removed so that a real directory is
            // created in its place.
            DirectoryInfo mirror = new(runtime);
            if (mirror.LinkTarget is not null)
            {
                mirror.Delete();
            }
            _ = Directory.CreateDirectory(runtime);
            string[] sources = [.. Directory.GetFiles(modFolder, "libnvidia-ngx-dlss.so.*")];
            // Removes mirrored runtime files that have no same-named file in the mod folder, so
            // the mirror holds exactly the set shipped with the mod.
            foreach (string old in Directory.GetFiles(runtime, "libnvidia-ngx-dlss.so.*"))
            {
                if (!Array.Exists(sources, runtime => Path.GetFileName(runtime) == Path.GetFileName(old)))
                {
                    File.Delete(old);
                }
            }
            foreach (string source in sources)
            {
                FileInfo sourceInfo = new(source);
                FileInfo target = new(Path.Combine(runtime, sourceInfo.Name));
                // Copies only when the target is missing or differs in size or UTC write time.
                // Stamping the copy with the source's time makes the next run's check match and
                // skip it.
                if (!target.Exists || target.Length != sourceInfo.Length || target.LastWriteTimeUtc != sourceInfo.LastWriteTimeUtc)
                {
                    File.Copy(sourceInfo.FullName, target.FullName, overwrite: true);
                    File.SetLastWriteTimeUtc(target.FullName, sourceInfo.LastWriteTimeUtc);
                    Log($"The mod folder's path has non-ASCII characters, which NGX cannot open on Linux. Copied {sourceInfo.Name} to {runtime} for NGX.");
                }
            }
            // Returned even when no file matched the pattern, which leaves an empty mirror.
            return runtime;
        }
        catch (Exception ex)
        {
            // Any IO failure falls back to the mod folder path.
            Log($"Could not copy the DLSS runtime to {runtime} ({ex.Message}). NGX cannot open the mod folder's non-ASCII path, so DLAA may be unavailable.");
            return modFolder;
        }
    }

    private static bool IsAscii(string text)
    {
        foreach (char character in text)
        {
            // Any char above 127, including each half of a surrogate pair, marks the text as
            // non-ASCII.
            if (character > 127)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Hands NGX the address of the engine's Vulkan GetInstanceProcAddr function as a raw pointer.
    /// </summary>
    private static unsafe nint EngineGetInstanceProcAddr() =>
        (nint)Vulkan.GetInstanceProcAddr.Invoke;

    private static void Log(string message) => DefaultCategory.Log.Info("[DLAA] " + message);
}
