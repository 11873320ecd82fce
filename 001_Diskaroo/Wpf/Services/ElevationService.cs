using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>How a request to relaunch as administrator ended.</summary>
public enum ElevationResult
{
    /// <summary>The elevated instance is starting; this one should exit.</summary>
    Restarting,
    /// <summary>The user declined the UAC prompt.</summary>
    Cancelled,
    Failed,
}

/// <summary>Tells whether Diskaroo runs as administrator, and relaunches it elevated (UAC) for Turbo Scan.</summary>
public sealed class ElevationService
{
    /// <summary>Win32 ERROR_CANCELLED: the UAC prompt was dismissed.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>The settings are saved by the caller before a relaunch; nothing more is read here.</summary>
    public ElevationService(AppSettings settings)
    {
    }

    public bool IsCurrentProcessElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Starts this executable again through the "runas" verb with <paramref name="extraArgs"/>.</summary>
    public ElevationResult RequestRestartElevated(IEnumerable<string> extraArgs)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return ElevationResult.Failed;
        var start = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" };
        foreach (var arg in extraArgs) start.ArgumentList.Add(arg);
        try
        {
            return Process.Start(start) is null ? ElevationResult.Failed : ElevationResult.Restarting;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return ElevationResult.Cancelled;
        }
        catch (Exception)
        {
            return ElevationResult.Failed;
        }
    }
}
