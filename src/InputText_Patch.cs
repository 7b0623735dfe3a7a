/*
 * Intercepts console input so that the command "autofeed reset" reloads the plugin's config from
 * disk and saves it again, then echoes the command and a confirmation line.
 */
using HarmonyLib;
using System;

namespace AutoFeed
{
    // "autofeed reset" typed in the console reloads the config from disk
    [HarmonyPatch(typeof(Terminal), "InputText")]
    internal static class InputText_Patch
    {
        private static bool Prefix(Terminal __instance)
        {
            if (!BepInExPlugin.modEnabled.Value || __instance.m_input == null) return true;

            string text = __instance.m_input.text;
            // Surrounding whitespace and letter case are ignored; any other text goes on to normal
            // console handling.
            if (!string.Equals(text?.Trim(), "autofeed reset", StringComparison.OrdinalIgnoreCase)) return true;

            BepInExPlugin.context.Config.Reload();
            BepInExPlugin.context.Config.Save();

            Traverse.Create(__instance).Method("AddString", new object[] { text }).GetValue();
            Traverse.Create(__instance).Method("AddString", new object[] { "Auto Feed config reloaded" }).GetValue();
            // Returning false skips the vanilla InputText, so the command is not processed
            // further.
            return false;
        }
    }
}
