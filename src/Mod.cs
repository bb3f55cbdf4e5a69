/*
 * Registers the mod, loads its settings and applies every Harmony patch in the assembly, then
 * draws a settings page. The settings object sits in a static field so other classes can read it
 * directly. The page edits its fields in place and writes them back each time it is drawn.
 */
using HarmonyLib;
using UnityEngine;
using Verse;

namespace AutoTractorAI
{
    public sealed class AutoTractorAIMod : Mod
    {
        public const string PackageId = "zenvelix.autotractorai";
        /// <summary>
        /// Assigned in the constructor, so code that reads it relies on the mod having been
        /// constructed first.
        /// </summary>
        public static AutoTractorAISettings Settings;

        public AutoTractorAIMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<AutoTractorAISettings>();
            new Harmony(PackageId).PatchAll();
        }

        public override string SettingsCategory()
        {
            return "ATA_ModName".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.CheckboxLabeled("ATA_SettingsEnableAutoAssignment".Translate(), ref Settings.enableAutoAssignment);
            listing.CheckboxLabeled("ATA_SettingsEnableNeedParking".Translate(), ref Settings.enableNeedParking);
            listing.CheckboxLabeled("ATA_SettingsEnableAutoSow".Translate(), ref Settings.enableAutoSow);
            // The tilled-soil option only shows when TilledSoilUtility reports it is available.
            // Otherwise it is forced off on every draw, so a saved true value does not survive
            // opening this page.
            if (TilledSoilUtility.IsAvailable)
            {
                listing.CheckboxLabeled("ATA_SettingsEnableTilledSoilPlowing".Translate(), ref Settings.enableTilledSoilPlowing);
            }
            else
            {
                Settings.enableTilledSoilPlowing = false;
                listing.Label("ATA_SettingsTilledSoilMissing".Translate());
            }
            listing.CheckboxLabeled("ATA_SettingsDebug".Translate(), ref Settings.debugLogging);
            listing.CheckboxLabeled("ATA_SettingsExtendedDiagnostics".Translate(), ref Settings.extendedDiagnostics);
            listing.GapLine();
            listing.Label("ATA_SettingsMinimumGrowing".Translate() + ": " + Settings.minimumGrowingSkill);
            // The slider gives a float from 0 to 20, which is rounded to a whole skill level, so
            // 4.6 becomes 5.
            Settings.minimumGrowingSkill = Mathf.RoundToInt(listing.Slider(Settings.minimumGrowingSkill, 0f, 20f));
            listing.Label("ATA_SettingsNeedThreshold".Translate() + ": " + Settings.needThreshold.ToStringPercent());
            // The threshold can range from 5% to 60%.
            Settings.needThreshold = listing.Slider(Settings.needThreshold, 0.05f, 0.6f);
            listing.End();
            // Saves on every frame the window is drawn, not only when it closes.
            Settings.Write();
        }
    }

    public sealed class AutoTractorAISettings : ModSettings
    {
        public bool enableAutoAssignment = true;
        public bool enableNeedParking = true;
        public bool enableAutoSow = true;
        public bool enableTilledSoilPlowing;
        public bool debugLogging;
        public bool extendedDiagnostics;
        public int minimumGrowingSkill = 4;
        public float needThreshold = 0.3f;

        /// <summary>
        /// The defaults here match the field initialisers, so a settings file missing a key loads
        /// the same value a fresh install would use.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref enableAutoAssignment, "enableAutoAssignment", true);
            Scribe_Values.Look(ref enableNeedParking, "enableNeedParking", true);
            Scribe_Values.Look(ref enableAutoSow, "enableAutoSow", true);
            Scribe_Values.Look(ref enableTilledSoilPlowing, "enableTilledSoilPlowing", false);
            Scribe_Values.Look(ref debugLogging, "debugLogging", false);
            Scribe_Values.Look(ref extendedDiagnostics, "extendedDiagnostics", false);
            Scribe_Values.Look(ref minimumGrowingSkill, "minimumGrowingSkill", 4);
            Scribe_Values.Look(ref needThreshold, "needThreshold", 0.3f);
        }
    }
}
