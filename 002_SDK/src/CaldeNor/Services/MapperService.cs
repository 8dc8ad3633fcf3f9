/*
 * Translates printer platform, treatment type and layer thickness names into the integer ids kept
 * in three static tables. Printer and treatment names first pass through an alias map, and a name
 * absent from that map is looked up as it came in; layer thickness names skip this step. The
 * resulting name goes to the GetIdByName extension together with a per-kind default id. Every
 * member is static and no table is modified anywhere in this class.
 */
using CaldeNor.Extensions;

namespace CaldeNor.Services
{
    internal class MapperService
    {
        #region PrinterPlatforms

        private static readonly Dictionary<int, string> PrinterPlatforms = new()
        {
            { 1, "Pro 55" },
            { 2, "Pro 95" },
            { 3, "Pro 55S" },
            { 4, "Pro 95S" },
            { 5, "Pro 55S CrownKit" },
            { 6, "Pro 95S CrownKit" }
        };

        /// <summary>
        /// Aliases are matched with the default case-sensitive comparer, and the two S-series
        /// aliases end in a lowercase s, so input in other casing passes through unmapped.
        /// </summary>
        private static readonly Dictionary<string, string> PrinterPlatformsCustomMap = new()
        {
            { "ObmeNo_Pro_55", "Pro 55" },
            { "ObmeNo_Pro_95", "Pro 95" },
            { "ObmeNo_Pro_55s", "Pro 55S" },
            { "ObmeNo_Pro_95s", "Pro 95S" },
        };

        /// <summary>
        /// A null value makes Dictionary.TryGetValue throw ArgumentNullException; any other
        /// unmatched value is returned unchanged, for example a name already spelled as in
        /// PrinterPlatforms.
        /// </summary>
        public static string CustomMapValueToPrinterPlatform(string value)
        {
            if (!PrinterPlatformsCustomMap.TryGetValue(value, out var mappedValue))
            {
                mappedValue = value;
            }

            return mappedValue;
        }

        /// <summary>
        /// Default 4 is the key of the fourth PrinterPlatforms entry; it is handed on to
        /// GetIdByName rather than applied here.
        /// </summary>
        public static int GetPrinterPlatformId(string printerPlatform, int defaultPrinterPlatformId = 4)
        {
            return PrinterPlatforms.GetIdByName(CustomMapValueToPrinterPlatform(printerPlatform), defaultPrinterPlatformId);
        }

        #endregion PrinterPlatforms

        #region TreatmentTypes

        /// <summary>
        /// Ids are sparse, running 1 to 14 plus 100, the catch-all entry that matches
        /// GetTreatmentTypeId's default.
        /// </summary>
        private static readonly Dictionary<int, string> TreatmentTypes = new()
        {
            { 1, "Occlusal Guard" },
            { 2, "Smile Design" },
            { 3, "Bracket Removal" },
            { 4, "Implant Planning and Surgical Guide" },
            { 5, "Removable Partial Denture" },
            { 6, "Models for Clear Aligner Fabrication" },
            { 7, "Surgical Guide with Temporary Restoration" },
            { 8, "Crown and Bridge" },
            { 9, "Models for Custom Bleaching Tray Fabrication" },
            { 10, "Removable Dentures" },
            { 11, "AI Nightguard" },
            { 12, "Definitive Crown" },
            { 13, "Hybrid Dentures" },
            { 14, "AI Crown" },
            { 100, "Custom/User Defined" }
        };

        /// <summary>
        /// Six crown-family aliases share one target, so "Veneer" and "Inlay" both become "Crown
        /// and Bridge", which sits at key 8 in TreatmentTypes.
        /// </summary>
        private static readonly Dictionary<string, string> TreatmentTypesCustomMap = new()
        {
            { "Crown", "Crown and Bridge" },
            { "CrownPontic", "Crown and Bridge" },
            { "Bridge", "Crown and Bridge" },
            { "Inlay", "Crown and Bridge" },
            { "Veneer", "Crown and Bridge" },
            { "ScrewRetainedCrown", "Crown and Bridge" },
            { "SurgicalGuide", "Implant Planning and Surgical Guide" },
            { "Splint", "Occlusal Guard" },
            { "ArchModel", "Removable Dentures" }
        };
        public static string CustomMapValueToTreatmentType(string value)
        {
            if (!TreatmentTypesCustomMap.TryGetValue(value, out var mappedValue))
            {
                mappedValue = value;
            }

            return mappedValue;
        }

        /// <summary>
        /// Example: "Splint" is mapped to "Occlusal Guard", the entry at key 1, while an unlisted
        /// name such as "Retainer" reaches GetIdByName unchanged along with default 100.
        /// </summary>
        public static int GetTreatmentTypeId(string treatmentType, int defaultTreatmentTypeId = 100)
        {
            return TreatmentTypes.GetIdByName(CustomMapValueToTreatmentType(treatmentType), defaultTreatmentTypeId);
        }

        #endregion TreatmentTypes

        #region LayerThicknesses

        /// <summary>
        /// Key 2 is absent, so the ids are 1, 3 and 4; key 3 is the "100 Microns" entry and also
        /// GetLayerThicknessId's default.
        /// </summary>
        private static readonly Dictionary<int, string> LayerThicknesses = new()
        {
            { 1, "50 Microns" },
            { 3, "100 Microns" },
            { 4, "170 Microns" }
        };

        /// <summary>
        /// There is no alias step, so the input must already read like a table value, e.g. "170
        /// Microns" for key 4.
        /// </summary>
        public static int GetLayerThicknessId(string layerThickness, int defaultLayerThicknessId = 3)
        {
            return LayerThicknesses.GetIdByName(layerThickness,defaultLayerThicknessId);
        }

        #endregion LayerThicknesses

    }
}
