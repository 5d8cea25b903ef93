/*
 * Holds the overlay's display settings and stores them as key=value lines in an INI-style file
 * next to the executable. Load starts from the field defaults and overrides each key whose value
 * parses, clamping numbers into fixed ranges. Save writes every field back through a temporary
 * file, which then replaces or becomes the real file. The static SaveBlocked flag links the two:
 * Load sets it when the file exists but cannot be read, and Save then refuses to write. Colors are
 * stored as six-digit hex strings through TryParseColor and FormatColor.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace VramMonitorPortable
{
    internal sealed class OverlayConfiguration
    {
        /// <summary>
        /// Static, so it is shared by every instance; it is reset at the start of each Load and set
        /// only by Load's outer catch.
        /// </summary>
        internal static bool SaveBlocked;
        internal bool Enabled = true;
        internal bool GpuPowerEnabled;
        internal bool GpuTemperatureEnabled;
        internal bool LightMode;
        internal bool OverlayOnLeft;
        /// <summary>
        /// Load rounds this to a whole number clamped to 1 through 5, and Save writes it with no
        /// decimals.
        /// </summary>
        internal decimal UpdateIntervalSeconds = 2;
        internal int OverlayOpacityPercent = 100;
        internal int Thickness = 3;
        internal int Length = 150;
        internal int GpuTextSize = 16;
        internal int GpuTextRotationDegrees;
        internal int GpuTextSpacing = 3;
        internal int GpuTextOffsetX = 12;
        internal int GpuTextOffsetY = 12;
        internal Color RamColor = Color.FromArgb(255, 255, 0);
        internal Color GpuColor = Color.FromArgb(245, 190, 85);

        private static string ConfigPath
        {
            // Resolved against the application base directory rather than the working directory,
            // so the file is found next to the executable however the process was launched.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini"); }
        }

        internal static OverlayConfiguration Load()
        {
            // Cleared first so that a failure in an earlier Load does not keep blocking saves
            // after a later read succeeds.
            SaveBlocked = false;
            var config = new OverlayConfiguration();
            try
            {
                string[] lines;
                try
                {
                    // A missing file is the first-run case: defaults are returned and saving stays
                    // allowed. Any other read error, such as denied access, falls through to the
                    // outer catch.
                    lines = File.ReadAllLines(ConfigPath);
                }
                catch (FileNotFoundException)
                {
                    return config;
                }
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    // Blank lines, ; and # comments, and section headers such as the [Overlay]
                    // line that Save writes are skipped; section names are not checked, so keys
                    // under any section are read.
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")
                        || (line.StartsWith("[") && line.EndsWith("]")))
                    {
                        continue;
                    }
                    var split = line.IndexOf('=');
                    // Lines with no '=' or with '=' as the first character, which gives an empty
                    // key, are ignored.
                    if (split <= 0)
                    {
                        continue;
                    }
                    var key = line.Substring(0, split).Trim();
                    var value = line.Substring(split + 1).Trim();
                    bool boolValue;
                    decimal decimalValue;
                    int intValue;
                    Color colorValue;
                    // Keys match case-insensitively. A value that fails to parse drops through the
                    // whole chain and leaves the field as it was, and if a key appears twice the
                    // last parsable line wins.
                    if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out boolValue))
                    {
                        config.Enabled = boolValue;
                    }
                    else if (key.Equals("GpuPowerEnabled", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out boolValue))
                    {
                        config.GpuPowerEnabled = boolValue;
                    }
                    else if (key.Equals("GpuTemperatureEnabled", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out boolValue))
                    {
                        config.GpuTemperatureEnabled = boolValue;
                    }
                    else if (key.Equals("LightMode", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out boolValue))
                    {
                        config.LightMode = boolValue;
                    }
                    else if (key.Equals("OverlayOnLeft", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out boolValue))
                    {
                        config.OverlayOnLeft = boolValue;
                    }
                    else if (
                        key.Equals("UpdateIntervalSeconds", StringComparison.OrdinalIgnoreCase)
                        && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimalValue)
                    )
                    {
                        // Math.Round on decimal rounds to even. For example, "2.6" becomes 3,
                        // "2.5" becomes 2, "0.4" becomes 0 and is raised to 1, and "9" is lowered
                        // to 5.
                        config.UpdateIntervalSeconds = Math.Max(1, Math.Min(5, Math.Round(decimalValue)));
                    }
                    else if (key.Equals("Thickness", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        // int.TryParse fails on values beyond the int range, such as
                        // "99999999999", so those are ignored rather than clamped.
                        config.Thickness = Math.Max(1, Math.Min(40, intValue));
                    }
                    else if (key.Equals("Length", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        config.Length = Math.Max(50, Math.Min(3000, intValue));
                    }
                    else if (key.Equals("OverlayOpacityPercent", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        config.OverlayOpacityPercent = Math.Max(10, Math.Min(100, intValue));
                    }
                    else if (key.Equals("GpuTextSize", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        config.GpuTextSize = Math.Max(8, Math.Min(72, intValue));
                    }
                    else if (key.Equals("GpuTextRotationDegrees", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        // Any integer angle is reduced to 0, 90 or 270.
                        config.GpuTextRotationDegrees = NormalizeTextRotation(intValue);
                    }
                    else if (key.Equals("GpuTextRotated", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out boolValue))
                    {
                        // Maps to 90 or 0; whichever of this key and GpuTextRotationDegrees
                        // appears later in the file decides the rotation.
                        config.GpuTextRotationDegrees = boolValue ? 90 : 0;
                    }
                    else if (key.Equals("GpuTextSpacing", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        config.GpuTextSpacing = Math.Max(-20, Math.Min(20, intValue));
                    }
                    else if (key.Equals("GpuTextOffsetX", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        config.GpuTextOffsetX = Math.Max(0, Math.Min(3000, intValue));
                    }
                    else if (key.Equals("GpuTextOffsetY", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out intValue))
                    {
                        config.GpuTextOffsetY = Math.Max(0, Math.Min(3000, intValue));
                    }
                    else if (key.Equals("RamColor", StringComparison.OrdinalIgnoreCase) && TryParseColor(value, out colorValue))
                    {
                        config.RamColor = colorValue;
                    }
                    else if (key.Equals("GpuColor", StringComparison.OrdinalIgnoreCase) && TryParseColor(value, out colorValue))
                    {
                        config.GpuColor = colorValue;
                    }
                }
            }
            catch
            {
                // Refuse to save over an existing configuration that
                // could not be read. Defaults are used for this session only.
                SaveBlocked = true;
                // Returns a fresh instance, discarding any keys that were applied before the
                // failure.
                return new OverlayConfiguration();
            }
            return config;
        }

        internal void Save()
        {
            // Booleans concatenate as "True"/"False", which bool.TryParse in Load accepts. The
            // lines are built before the SaveBlocked check.
            var lines = new[] {
                "[Overlay]",
                "Enabled=" + Enabled,
                "GpuPowerEnabled=" + GpuPowerEnabled,
                "GpuTemperatureEnabled=" + GpuTemperatureEnabled,
                "LightMode=" + LightMode,
                "OverlayOnLeft=" + OverlayOnLeft,
                "UpdateIntervalSeconds=" + UpdateIntervalSeconds.ToString("0", CultureInfo.InvariantCulture),
                "OverlayOpacityPercent=" + OverlayOpacityPercent,
                "Thickness=" + Thickness,
                "Length=" + Length,
                "GpuTextSize=" + GpuTextSize,
                "GpuTextRotationDegrees=" + GpuTextRotationDegrees,
                "GpuTextSpacing=" + GpuTextSpacing,
                "GpuTextOffsetX=" + GpuTextOffsetX,
                "GpuTextOffsetY=" + GpuTextOffsetY,
                "RamColor=" + FormatColor(RamColor),
                "GpuColor=" + FormatColor(GpuColor)
            };
            if (SaveBlocked)
            {
                // The file on disk is left untouched, and callers see the failure instead of a
                // silent skip.
                throw new IOException(
                    "Config.ini could not be read; original file was preserved. Restart after fixing access.");
            }
            var path = ConfigPath;
            // A new GUID makes the temp name unique per call, and CreateNew fails rather than
            // overwrite an existing file.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(
                    tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // UTF-8 without a byte order mark; leaveOpen is true, so disposing the writer
                    // flushes text into the stream but keeps the stream open for the Flush(true)
                    // below.
                    using (var writer = new StreamWriter(
                        stream, new System.Text.UTF8Encoding(false), 4096, true))
                    {
                        foreach (var line in lines)
                        {
                            writer.WriteLine(line);
                        }
                    }
                    // Flush(true) asks the OS to write its buffers to disk before the swap, so the
                    // replaced file's contents are not only held in cache.
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    // File.Replace installs the new content and keeps the previous file as
                    // Config.ini.bak; on the first save there is nothing to replace, so Move is
                    // used instead.
                    File.Replace(tempPath, path, path + ".bak");
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                // Also runs on success, but after Replace or Move the temp file no longer exists,
                // so this only removes a leftover after an exception.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Accepts exactly six hex digits with an optional leading '#'. For example, "#F5BE55"
        /// gives (245,190,85). Alpha is always 255, and three- or eight-digit forms are rejected.
        /// </summary>
        private static bool TryParseColor(string value, out Color color)
        {
            color = Color.Empty;
            var hex = value.StartsWith("#") ? value.Substring(1) : value;
            int parsed;
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }
            color = Color.FromArgb((parsed >> 16) & 0xFF, (parsed >> 8) & 0xFF, parsed & 0xFF);
            return true;
        }

        private static string FormatColor(Color color)
        {
            // Inverse of TryParseColor, dropping alpha; for example, (255,255,0) becomes
            // "#FFFF00".
            return string.Format(
                CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}",
                color.R, color.G, color.B);
        }

        private static int NormalizeTextRotation(int degrees)
        {
            // The double modulo maps negative angles into 0 through 359; for example, -30 becomes
            // 330.
            var normalized = ((degrees % 360) + 360) % 360;
            // Adding 45 before integer division rounds to the nearest quarter turn, with ties
            // going up. For example, 44 gives 0 and 45 gives 90, while 330 gives 375/90=4, so 360,
            // which wraps to 0.
            var snapped = ((normalized + 45) / 90 * 90) % 360;
            // A half turn becomes 0, so the only results are 0, 90 and 270; for example, 200 snaps
            // to 180 and returns 0.
            return snapped == 180 ? 0 : snapped;
        }
    }
}
