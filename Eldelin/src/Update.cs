/*
 * Declares what an update exposes, its type and priority enums, and the delegate signatures for
 * the events a host subscribes to, from scan results through download progress to installation.
 */
using System;

namespace Eldelin
{
    /// <summary>
    /// An update that Updater's events hand out.
    /// </summary>
    public interface Update
    {
        bool IsDownloaded { get; }
        Version Version { get; }
        UpdateType Type { get; }
        UpdatePriority Priority { get; }
        string Product { get; }
    }

    public enum UpdateType
    {
        Vendor,
        ZalsabexServer,
        ZalsabexBridge,
        Jalvono,
        ZalsabexBox,
        ZalsabexBox2,
        NAS,
    }

    /// <summary>
    /// Declared from lowest to highest, so comparing the underlying values orders them Low &lt;
    /// Normal &lt; High.
    /// </summary>
    public enum UpdatePriority
    {
        Low,
        Normal,
        High,
    }

    public delegate void UpdateAvailableDelegate(Update update);
    public delegate void UpdateNotNeededDelegate();
    public delegate void ScanFailedDelegate(Exception e);
    public delegate void DownloadCompletedDelegate(Update update);
    public delegate void DownloadFailedDelegate(Update update, Exception e);
    public delegate void DownloadProgressChangedDelegate(Update update, int percent);
    public delegate void InstallCompletedDelegate(Update update);
    public delegate void InstallFailedDelegate(Update update, Exception e);
    public delegate bool GetApplicationInfoDelegate(out string serial, out string userid, out string product, out string branding, out string desired_branch, out Version version);
}
