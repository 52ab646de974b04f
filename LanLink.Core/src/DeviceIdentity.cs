/*
 * Supplies a per-user device id that is cached in a static field after the first read and stored
 * in device.id under the roaming application data folder. A stored value is reused only if its
 * trimmed text has at least 16 characters; otherwise a new 32-hex-digit GUID replaces it.
 */
using System;
using System.IO;
using System.Text;

namespace LanLink.Core;

public static class DeviceIdentity
{
    private static string? _id;

    public static string Id
    {
        get
        {
            if (_id != null) return _id;
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanLink");
                Directory.CreateDirectory(dir);
                var idFile = Path.Combine(dir, "device.id");
                if (File.Exists(idFile))
                {
                    var existing = File.ReadAllText(idFile).Trim();
                    if (existing.Length >= 16)
                    {
                        _id = existing;
                        return _id;
                    }
                }
                var fresh = Guid.NewGuid().ToString("N");
                File.WriteAllText(idFile, fresh, Encoding.ASCII);
                _id = fresh;
            }
            catch
            {
                // If the folder or file cannot be used, the id lives only in memory and differs on
                // the next process start.
                _id = Guid.NewGuid().ToString("N");
            }
            return _id;
        }
    }
}
