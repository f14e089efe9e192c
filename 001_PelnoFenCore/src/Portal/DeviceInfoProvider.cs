/*
 * Gathers the hardware, operating-system and app facts the player reports to the portal. Each
 * registry-backed fact is read lazily once per instance and then cached. Every reader turns a
 * failure into null or a fallback instead of throwing, so Info can always build its record. Fields
 * named for another platform carry Windows values.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

/// Collects the device facts sent to the portal.
public sealed class DeviceInfoProvider
{
    private readonly Lazy<(string? Manufacturer, string? Model)> _hardware = new(ReadHardware);
    private readonly Lazy<string?> _system = new(ReadSystemName);
    private readonly Lazy<string?> _deviceKey = new(ReadDeviceKey);

    /// <summary>
    /// Callers may replace this to report the screen; it is invoked on every Info call, and the
    /// default reports null.
    /// </summary>
    public Func<string?> Screen { get; set; } = static () => null;

    /// <summary>
    /// SdkInt takes the Windows build number and AndroidVersion the system name, while Brand
    /// repeats the manufacturer.
    /// </summary>
    public DeviceInfoDto Info()
    {
        return new DeviceInfoDto
        {
            Manufacturer = _hardware.Value.Manufacturer,
            Model = _hardware.Value.Model,
            Brand = _hardware.Value.Manufacturer,
            AndroidVersion = _system.Value,
            SdkInt = Environment.OSVersion.Version.Build,
            AppVersionName = AppConfig.VersionName,
            AppVersionCode = AppConfig.VersionCode,
            Screen = Screen(),
            IsTv = false,
            Locale = CultureInfo.CurrentUICulture.Name,
            DeviceKey = _deviceKey.Value,
            Installer = "other",
            Platform = "windows"
        };
    }

    /// <summary>
    /// Joins the non-blank manufacturer and model, dropping an exact repeat, so ("Acme", "Acme")
    /// gives "Acme" and two nulls give an empty string.
    /// </summary>
    public string DisplayName
        => string.Join(" ", new[] { _hardware.Value.Manufacturer, _hardware.Value.Model }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());

    public string SystemName => _system.Value ?? "";

    private static (string? Manufacturer, string? Model) ReadHardware()
    {
        if (!OperatingSystem.IsWindows()) return (null, null);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // A missing BIOS key or a non-string value yields null through the null-conditional
            // reads.
            return (Clean(key?.GetValue("SystemManufacturer") as string),
                Clean(key?.GetValue("SystemProductName") as string));
        }
        catch (Exception ex)
        {
            AppLog.W("Device", "Podaci o računaru nisu pročitani", ex);
            return (null, null);
        }
    }

    /// Firmware that never set these values says so in their place.
    private static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        // Placeholder texts are matched after trimming and without regard to case.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Contains("To Be Filled", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("System Product Name", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("System manufacturer", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return trimmed;
    }

    private static string? ReadSystemName()
    {
        // Build 22000 and later is Windows 11.
        var baseName = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";

        if (!OperatingSystem.IsWindows()) return baseName;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var display = (key?.GetValue("DisplayVersion") as string)?.Trim();
            // DisplayVersion is appended after a space when present; a missing key or value, or
            // any exception, leaves just the base name.
            return string.IsNullOrEmpty(display) ? baseName : $"{baseName} {display}";
        }
        catch (Exception)
        {
            return baseName;
        }
    }

    private static string? ReadDeviceKey()
    {
        // A hash of the machine GUID, so the GUID itself is never sent.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit view is requested so a 32-bit process reads the real key instead of the
            // redirected one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = (key?.GetValue("MachineGuid") as string)?.Trim();
            if (string.IsNullOrEmpty(guid)) return null;
            // Lowercasing first makes differently cased GUID text hash alike, and the prefix ties
            // the hash to this use; the result is 64 lowercase hex characters.
            var bytes = System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes("starplay-device:windows:" + guid.ToLowerInvariant()));
            return Convert.ToHexStringLower(bytes);
        }
        catch (Exception ex)
        {
            AppLog.W("Device", "Otisak uređaja nije izračunat", ex);
            return null;
        }
    }
}
