using System;
using System.Windows;
using SCOverlay.API;

namespace SCOverlayNyx
{
    internal static class NyxBridge
    {
        /// <summary>
        /// Merges the host's Nyx shared dictionary into a floating window's
        /// resources so DynamicResource lookups for Nyx keys resolve. Failures
        /// are swallowed so a missing dictionary degrades to the built-in
        /// fallback look instead of crashing the addon.
        /// </summary>
        public static void Apply(Window window, IAddonHost host)
        {
            try
            {
                if (window == null || host == null) return;
                // The as-cast turns a missing Nyx service or a non-WPF dictionary object into
                // null, which exits quietly.
                var dict = host.Nyx?.SharedResourceDictionary as ResourceDictionary;
                if (dict == null) return;
                // Merging the same dictionary twice would stack duplicate lookups, so a repeated
                // Apply on one window leaves its resources unchanged.
                if (window.Resources.MergedDictionaries.Contains(dict)) return;
                // Index 0 gives the Nyx dictionary the lowest priority among merged dictionaries,
                // so any dictionary merged later overrides its keys.
                window.Resources.MergedDictionaries.Insert(0, dict);
            }
            catch (Exception ex)
            {
                // Swallow any secondary failure — we are already inside a
                // recovery path and must never throw back into the caller's
                // window-construction flow.
                try { host?.LogError("[Nyx] Theme merge failed: " + ex.Message, null); } catch { }
            }
        }
    }
}
