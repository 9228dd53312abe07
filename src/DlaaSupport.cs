/*
 * Decides once per process whether the GPU may use DLAA and caches the answer. It does this by
 * running nvidia-smi to get the first GPU's name and compute capability. IsCompatible, GpuName and
 * ReportOnce each call Evaluate first, so whichever is touched first pays for the process launch.
 * Every failure path leaves the result incompatible and puts the reason in _detail for ReportOnce
 * to log.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Brutal.Logging;

namespace KSA.Mods.NewAA
{
  public static class DlaaSupport
  {
    /// <summary>
    /// Compared with &gt;=, so 7.5 itself passes and 7.0 fails.
    /// </summary>
    private const double MinimumComputeCapability = 7.5;
    private const string LogMember = "DlaaSupport";
    private const string LogFile = "NewAA";

    // Anything going wrong, including nvidia-smi missing from the PATH, reads as
    // incompatible: DLAA never silently lands on an unsupported GPU.
    private static bool _evaluated;
    private static bool _compatible;
    private static bool _reported;
    private static string _gpuName = string.Empty;
    private static string _detail = string.Empty;

    public static bool IsCompatible
    {
      get
      {
        Evaluate();
        return _compatible;
      }
    }

    public static string GpuName
    {
      get
      {
        Evaluate();
        return _gpuName;
      }
    }

    // Logs once when the GPU is not compatible.
    public static void ReportOnce()
    {
      // Set before evaluating, so the message appears at most once; a compatible GPU logs nothing.
      if (_reported)
        return;
      _reported = true;
      Evaluate();
      if (!_compatible)
      {
        DefaultCategory.Log.Info("GPU incompatible with DLAA using no anti aliasing", LogMember, LogFile);
        DefaultCategory.Log.Info("DLAA check: " + _detail, LogMember, LogFile);
      }
    }

    private static void Evaluate()
    {
      if (_evaluated)
        return;
      // Set before any work is done, so a failed check is never retried.
      _evaluated = true;

      string line;
      try
      {
        // With noheader, each GPU prints one line. Only the first non-empty line is read, so on a
        // multi-GPU system the first listed GPU decides.
        var info = new ProcessStartInfo("nvidia-smi", "--query-gpu=name,compute_cap --format=csv,noheader")
        {
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true,
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException("could not start nvidia-smi");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(5000);
        line = FirstNonEmptyLine(output);
      }
      catch (Exception ex)
      {
        _detail = "nvidia-smi not available (" + ex.Message + ")";
        return;
      }

      // "NVIDIA GeForce RTX 4070 Ti SUPER, 8.9"
      int comma = line.LastIndexOf(',');
      // LastIndexOf keeps any comma inside the name as part of the name; empty output yields -1
      // and ends here.
      if (comma < 0)
      {
        _detail = "unexpected nvidia-smi output: '" + line + "'";
        return;
      }

      _gpuName = line.Substring(0, comma).Trim();
      string capText = line.Substring(comma + 1).Trim();
      // Invariant culture makes the dot in 8.9 parse the same under every system locale.
      if (!double.TryParse(capText, NumberStyles.Float, CultureInfo.InvariantCulture, out double capability))
      {
        _detail = _gpuName + ", could not read compute capability '" + capText + "'";
        return;
      }

      // The match is ordinal and case-sensitive against the reported name.
      bool isRtx = _gpuName.Contains("RTX");
      _compatible = isRtx && capability >= MinimumComputeCapability;
      _detail = _gpuName + ", compute capability " + capText + (isRtx ? string.Empty : ", not an RTX GPU");
    }

    private static string FirstNonEmptyLine(string text)
    {
      foreach (var line in text.Split('\n'))
      {
        // Trim also drops the carriage return left by Windows line endings.
        string trimmed = line.Trim();
        if (trimmed.Length > 0)
          return trimmed;
      }
      return string.Empty;
    }
  }
}
