using System;
using Microsoft.Win32;

namespace WindowFuneral {

// Registers the app to start with Windows: one value, named WindowFuneral, under
// HKCU\Software\Microsoft\Windows\CurrentVersion\Run. HKCU only, so no administrator rights.
public static class Autostart {
    /// <summary>
    /// Relative to HKCU; the key is opened under Registry.CurrentUser only, so other users' Run
    /// entries are never read or written.
    /// </summary>
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ValueName = "WindowFuneral";

    // Whether any value at all is there. A read that throws counts as present.
    public static bool HasValue() {
        try {
            // OpenSubKey opens read-only and returns null when the key is missing, which counts as
            // no value.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && k.GetValue(ValueName) != null;
        } catch (Exception) { return true; }
    }

    // True only when the value points at this exe.
    public static bool IsEnabled(string exePath) {
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) {
                object v = k == null ? null : k.GetValue(ValueName);
                // Set stores the path in quotes, so they are trimmed before comparing; the compare
                // ignores case, as Windows paths do.
                return v != null && string.Equals(v.ToString().Trim('"'), exePath, StringComparison.OrdinalIgnoreCase);
            }
        } catch (Exception) { return false; }
    }

    // True when the value was written or removed, false when the registry refused.
    public static bool Set(string exePath, bool on) {
        try {
            // CreateSubKey opens the key, creating it if it is missing.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                // Quoted so a path with spaces starts as one command. Removing a value that is not
                // there is not an error.
                if (on) k.SetValue(ValueName, "\"" + exePath + "\"");
                else k.DeleteValue(ValueName, false);
            }
            return true;
        } catch (Exception) { return false; }
    }
}

// The stored form of AutostartMark.
//
//   done | pending | missing (anything else)
public static class AutostartMarks {
    /// <summary>
    /// Key and Parse round-trip Done and Pending; None has no word of its own, and anything
    /// unrecognised, null included, reads back as None.
    /// </summary>
    public static string Key(AutostartMark m) { return m == AutostartMark.Done ? "done" : m == AutostartMark.Pending ? "pending" : ""; }
    public static AutostartMark Parse(string value) {
        return value == "done" ? AutostartMark.Done : value == "pending" ? AutostartMark.Pending : AutostartMark.None;
    }
}

// The first-run decision, as pure parts plus one function that owns the order of everything.
// The offer to start with Windows is made once; after that it is the user's call.
public static class AutostartDefault {
    // Only the plain main instance with its default settings file.
    public static bool RealApp(Options o) { return o != null && o.Plain && o.Instance == "main" && o.SettingsPath == null; }

    // Once, and only where the user never said anything.
    public static bool FirstRun(bool realApp, bool fresh, AutostartMark mark) {
        // Pending resumes a deferred offer even once the settings are no longer fresh; None counts
        // only on fresh settings, so an existing user who never saw the offer is not enrolled.
        // Done never fires.
        return realApp && (mark == AutostartMark.Pending || (fresh && mark == AutostartMark.None));
    }

    // Enable only when the spent mark was saved and no value is there yet.
    public static bool ShouldEnable(bool firstRun, bool markSaved, bool runValueExists) {
        // An existing value is never overwritten, whatever path it holds.
        return firstRun && markSaved && !runValueExists;
    }

    // True when `exe` is inside one of `tempDirs`. Matching is case-insensitive, and what is
    // compared is FULL PATHS under a trailing separator: "C:\Temp" alone would also match
    // "C:\TempleOfDoom".
    public static bool InTemp(string exe, string[] tempDirs) {
        if (string.IsNullOrEmpty(exe) || tempDirs == null) return false;
        foreach (string d in tempDirs) {
            if (string.IsNullOrEmpty(d)) continue;
            try {
                // Normalised to one trailing backslash, so "C:\Temp" and "C:\Temp\" compare the
                // same.
                string full = System.IO.Path.GetFullPath(d).TrimEnd('\\', '/') + "\\";
                // Length > 3 skips a drive root such as "C:\", which would put every exe on that
                // drive in temp.
                if (full.Length > 3 && System.IO.Path.GetFullPath(exe).StartsWith(full, StringComparison.OrdinalIgnoreCase)) return true;
            } catch (Exception) { }
        }
        return false;
    }

    // The user's temp folders: GetTempPath, TEMP, TMP and LocalApplicationData's Temp.
    public static string[] TempDirs() {
        try {
            // Entries may be null or repeat each other; InTemp skips null and empty ones and
            // tolerates duplicates.
            return new string[] {
                System.IO.Path.GetTempPath(),
                Environment.GetEnvironmentVariable("TEMP"),
                Environment.GetEnvironmentVariable("TMP"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
            };
        } catch (Exception) { return new string[0]; }
    }

    // The whole first-run step.
    //
    //   Running out of a temp folder defers the offer (marks it pending) instead of spending it;
    //   the first start from elsewhere resolves it.
    //
    //   Otherwise the mark is spent and saved first; a save that failed enables nothing.
    public static bool Apply(Settings s, bool realApp, bool fromTemp, Func<bool> runValueExists, Func<bool> enable) {
        if (s == null) return false;
        // Fresh only when the settings say so and no settings file exists on disk yet.
        bool fresh = s.Fresh && !System.IO.File.Exists(s.FilePath);
        if (!FirstRun(realApp, fresh, s.AutostartState)) return false;
        if (fromTemp) {
            // Saved only when the mark changes, so repeated temp starts do not rewrite the file.
            if (s.AutostartState != AutostartMark.Pending) { s.AutostartState = AutostartMark.Pending; s.Save(); }
            return false;
        }
        // Spent before enabling: if enabling fails or the process dies, the offer still is not
        // made again.
        s.AutostartState = AutostartMark.Done;
        bool saved = s.Save();
        // runValueExists is queried on every path here; enable runs only when ShouldEnable holds.
        return ShouldEnable(true, saved, runValueExists()) && enable();
    }

    // Spend a deferred offer without offering.
    public static void Settle(Settings s) {
        // Already spent: nothing is written.
        if (s == null || s.AutostartState == AutostartMark.Done) return;
        s.AutostartState = AutostartMark.Done;
        s.Save();
    }
}

} // namespace WindowFuneral
