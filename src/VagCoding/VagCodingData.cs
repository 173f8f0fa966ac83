/*
 * Holds a static, read-only catalogue of modules, platforms, choices, character-to-hex tables,
 * per-module profiles and example entries, all built once during type initialisation in
 * declaration order. Callers look entries up by code string with ordinal, case-sensitive matching.
 * Module and Platform scan their lists and return null on a miss, Profile falls back to the
 * profile for FirstModule, and Examples returns null when a code has no entry. The order of the
 * static fields matters, because Platforms reads _golfModules while it is being initialised.
 */
using System;
using System.Collections.Generic;

namespace ElreRo.Desktop.VagCoding
{
    public static class VagCodingData
    {
        /// <summary>
        /// Code of the first entry in Modules and the key Profile falls back to; BuildProfiles adds
        /// this key explicitly, so the fallback lookup always finds it.
        /// </summary>
        public const string FirstModule = "03";
        public const string UnknownPlatform = "Unknown platform — database inference required";

        // Modules in display order.
        public static readonly IReadOnlyList<VagModule> Modules = new VagModule[]
        {
            new VagModule("03", "ABS / ESP", "03 — ABS / ESP"),
            new VagModule("09", "BCM", "09 — BCM / Central Electronics"),
            new VagModule("01", "ECU", "01 — ECU / Engine"),
            new VagModule("02", "TCM / DSG", "02 — TCM / DSG"),
            new VagModule("19", "Gateway", "19 — CAN Gateway"),
            new VagModule("17", "Instruments", "17 — Instruments"),
            new VagModule("5F", "Infotainment", "5F — Infotainment"),
            new VagModule("44", "Steering", "44 — Steering Assist"),
            new VagModule("53", "Parking Brake", "53 — Parking Brake"),
            new VagModule("10", "Park Assist", "10 — Park Assist"),
        };

        /// <summary>
        /// Four choices in a fixed order; nothing in this class looks them up by code.
        /// </summary>
        public static readonly IReadOnlyList<VagChoice> Profiles = new VagChoice[]
        {
            new VagChoice("AUTO", "Auto Detect"),
            new VagChoice("MK60EC1_H31_19B", "MK60EC1 H31 — 19 Bytes"),
            new VagChoice("MK60EC1_H46_20B", "MK60EC1 H46 — 20 Bytes"),
            new VagChoice("READ_ONLY", "Read-only Analyzer"),
        };

        // Golf-class module set shared by several platforms.
        static readonly string[] _golfModules =
        {
            "01", "02", "03", "08", "09", "15", "16", "17", "19", "25", "44", "46", "56",
        };

        /// <summary>
        /// Initialised after _golfModules because static initialisers run in textual order; moving
        /// that array below this field would pass null to the first five entries. Those five
        /// entries are all given the same array instance.
        /// </summary>
        public static readonly IReadOnlyList<VagPlatform> Platforms = new VagPlatform[]
        {
            new VagPlatform("1K", "VW", "VW Golf/Jetta V (2004 > 2009)", _golfModules),
            new VagPlatform("5K", "VW", "VW Golf/Jetta VI (2009 > 2013)", _golfModules),
            new VagPlatform("8P", "AUDI", "Audi A3/S3/RS3/Cabrio (2004 > 2013)", _golfModules),
            new VagPlatform("1Z", "SKODA", "Skoda Octavia II (2004 > 2013)", _golfModules),
            new VagPlatform("1P", "SEAT", "Seat Leon (2006 > 2013)", _golfModules),
            new VagPlatform("3C", "VW", "VW Passat B6 (2005 > 2010)", new[]
            {
                "01", "02", "03", "05", "08", "09", "15", "16", "17", "19", "25", "44", "46", "53", "56",
            }),
            new VagPlatform("5N", "VW", "VW Tiguan (2008 > 2017)", new[]
            {
                "01", "02", "03", "08", "09", "10", "15", "16", "17", "19", "44", "53", "5F",
            }),
            new VagPlatform("2K", "VW", "VW Caddy (2004 > 2010)", new[]
            {
                "01", "02", "03", "08", "09", "15", "17", "19", "25", "44", "46",
            }),
            new VagPlatform("1T", "VW", "VW Touran (2003 > 2015)", new[]
            {
                "01", "02", "03", "08", "09", "10", "15", "16", "17", "19", "44", "46", "56",
            }),
        };

        // VIN character 7 → Byte 01.
        public static readonly IReadOnlyDictionary<char, string> Vin7ToByte01 = new Dictionary<char, string>
        {
            ['1'] = "3B", ['2'] = "3C", ['3'] = "3D", ['5'] = "3F",
            ['8'] = "42", ['A'] = "4B", ['F'] = "50",
        };

        /// <summary>
        /// Keys are single characters with the default comparer, so a lowercase letter finds no
        /// entry; each value is a two-character hex string.
        /// </summary>
        public static readonly IReadOnlyDictionary<char, string> Vin8ToByte03 = new Dictionary<char, string>
        {
            ['F'] = "08", ['H'] = "0A", ['J'] = "0C", ['K'] = "0D", ['L'] = "0E",
            ['M'] = "0F", ['P'] = "12", ['T'] = "16", ['Z'] = "1C", ['3'] = "F5",
            ['4'] = "F6", ['5'] = "F7", ['6'] = "F8", ['8'] = "FA",
        };

        /// <summary>
        /// Linear search in display order with ordinal comparison, returning the first match; a
        /// null, unknown or differently cased code such as "5f" returns null.
        /// </summary>
        public static VagModule Module(string? code)
        {
            foreach (var module in Modules)
            {
                if (string.Equals(module.Code, code, StringComparison.Ordinal)) return module;
            }
            return null;
        }

        /// <summary>
        /// Unknown or null codes fall back to the profile for FirstModule, so Profile("99") and
        /// Profile(null) both return the "03" profile. Every code in Modules has its own entry, so
        /// the fallback applies only to codes outside that list.
        /// </summary>
        public static VagModuleProfile Profile(string? code)
        {
            // The null check must come first, because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key.
            if (code is not null && ProfilesByModule.TryGetValue(code, out var profile)) return profile;
            // The indexer is used here because the FirstModule key is always present, so this
            // lookup cannot throw KeyNotFoundException.
            return ProfilesByModule[FirstModule];
        }

        /// <summary>
        /// Uses the same linear ordinal search as Module, over Platforms by platform code; no match
        /// returns null.
        /// </summary>
        public static VagPlatform Platform(string? code)
        {
            foreach (var platform in Platforms)
            {
                if (string.Equals(platform.Code, code, StringComparison.Ordinal)) return platform;
            }
            return null;
        }

        /// <summary>
        /// Only "03", "09", "01", "02" and "19" have entries; every other code, including the
        /// remaining five codes in Modules, gets null.
        /// </summary>
        public static VagExamples Examples(string? code)
        {
            // The null check comes first for the same reason as in Profile, since a null key would
            // make TryGetValue throw.
            return code is not null && ExamplesByModule.TryGetValue(code, out var examples) ? examples : null;
        }

        /// <summary>
        /// Builds five module-specific profiles, then adds one shared template for the other five
        /// codes, filling the template strings with each code, for example "17 Module".
        /// </summary>
        static Dictionary<string, VagModuleProfile> BuildProfiles()
        {
            // The ordinal comparer keeps lookups case-sensitive, matching how Module and Platform
            // compare codes.
            var abs = new Dictionary<string, VagModuleProfile>(StringComparer.Ordinal)
            {
                [FirstModule] = new VagModuleProfile(
                    FirstModule, "03 — ABS / ESP Intelligence", "03 ABS / ESP",
                    "Controlled Generator", "Controlled", VagTone.Ok,
                    "ABS Long Coding Engine", "Analyzer + controlled generator", "Medium / Expert Review",
                    "ABS Coding Preview", "Mirror rule validation", "Mirror Bytes Check", "b08/b10/b12/b14",
                    new[] { "MK60EC1 H31 19B", "MK60EC1 H46 20B", "VIN bytes", "Mirror rule", "VCDS evidence" },
                    new[]
                    {
                        new VagConfirmation("Brake Size", "Front/rear brake PR code must be confirmed before final coding."),
                        new VagConfirmation("Suspension / Sensors", "G85/G608 and suspension profile affect MK60EC1 coding."),
                        new VagConfirmation("TPMS / XDS / HHC", "Safety/assist features require explicit confirmation."),
                        new VagConfirmation("Expert Review", "Final coding must be reviewed before vehicle use."),
                    }),
                ["09"] = new VagModuleProfile(
                    "09", "09 — BCM / Central Electronics Intelligence", "09 BCM",
                    "Feature Advisor", "Advisor", VagTone.Warn,
                    "BCM Feature / Byte-Bit Advisor", "Analyzer first, generator later", "Medium / Feature dependent",
                    "BCM Coding Analysis", "Feature matrix", "Possible Feature Blocks", "DRL / Coming Home / Trailer",
                    new[] { "DRL", "Coming Home", "Leaving Home", "Fog cornering", "Trailer", "Comfort windows" },
                    new[]
                    {
                        new VagConfirmation("Lighting Type", "Halogen / Xenon / LED configuration changes coding interpretation."),
                        new VagConfirmation("Rain Light Sensor", "RLS presence affects automatic lights and Coming Home logic."),
                        new VagConfirmation("Trailer Module", "Trailer installation must be confirmed by Gateway/VCDS."),
                        new VagConfirmation("Market Region", "EU/US/RoW settings may change feature legality and behavior."),
                    }),
                ["01"] = new VagModuleProfile(
                    "01", "01 — ECU / Engine Coding Intelligence", "01 ECU",
                    "Read-only Analyzer", "Read-only", VagTone.Warn,
                    "ECU Identity / Coding Comparator", "No auto generation in MVP", "High / Expert only",
                    "ECU Coding Comparison", "Same PN/HW/SW evidence", "ECU Identity Signals", "PN / HW / SW / ASAM",
                    new[] { "EDC16", "EDC17", "MED9", "Simos", "PN/HW/SW", "ASAM" },
                    new[]
                    {
                        new VagConfirmation("Exact ECU Identity", "Part number, HW, SW and ASAM must match before any recommendation."),
                        new VagConfirmation("Engine Code", "Engine code is required for reliable comparison."),
                        new VagConfirmation("Transmission Type", "Manual/auto coding differences must be handled separately."),
                        new VagConfirmation("Read-only Policy", "MVP provides comparison and risk warnings only."),
                    }),
                ["02"] = new VagModuleProfile(
                    "02", "02 — TCM / DSG Coding Intelligence", "02 TCM / DSG",
                    "Compatibility Advisor", "Read-only", VagTone.Warn,
                    "Gearbox / Mechatronic Comparator", "No auto generation in MVP", "High / Compatibility critical",
                    "TCM / DSG Coding Analysis", "Mechatronic evidence", "Transmission Signals", "DQ / VL / CVT / Coding",
                    new[] { "DSG", "DQ200", "DQ250", "TCM", "Mechatronic", "Flash compatibility" },
                    new[]
                    {
                        new VagConfirmation("Gearbox Type", "DQ200/DQ250/DQ381/DQ500 must be identified."),
                        new VagConfirmation("Mechatronic PN", "Part number and software are mandatory for compatibility."),
                        new VagConfirmation("Engine Torque Class", "Engine/gearbox pairing affects safe recommendations."),
                        new VagConfirmation("Read-only Policy", "The first version provides identity and mismatch warnings."),
                    }),
                ["19"] = new VagModuleProfile(
                    "19", "19 — CAN Gateway Intelligence", "19 Gateway",
                    "Installation List Advisor", "Advisor", VagTone.Ok,
                    "Gateway Installation List Engine", "Analyzer + expected modules", "Low / Medium",
                    "Gateway Coding / Installation List", "Expected vs detected", "Module Consistency", "platform map",
                    new[] { "Installation list", "Expected modules", "Missing modules", "Extra modules", "Platform map" },
                    new[]
                    {
                        new VagConfirmation("Full Auto-Scan", "Gateway analysis is best with all detected VCDS modules."),
                        new VagConfirmation("Retrofitted Modules", "Retrofit modules must be marked as intentional."),
                        new VagConfirmation("Platform Map", "VIN[7-8] helps detect expected modules."),
                        new VagConfirmation("Consistency Score", "Warnings are ranked by platform evidence."),
                    }),
            };
            // These five codes are absent from the initialiser above, so the indexer adds new
            // entries instead of replacing any; together the two sets cover all ten codes in
            // Modules.
            foreach (var code in new[] { "17", "5F", "44", "53", "10" })
            {
                // The tag and confirmation arrays are created inside the loop, so each code gets
                // its own array instances.
                abs[code] = new VagModuleProfile(
                    code, code + " — Module Coding Intelligence", code + " Module",
                    "Coding Analyzer", "Analyzer", VagTone.Warn,
                    "Module Evidence Comparator", "Analyzer + expert review", "Medium",
                    "Module Coding Analysis", "VCDS evidence", "Coding Signals", "length / identity / evidence",
                    new[] { "Coding compare", "PN/HW/SW", "Platform", "VCDS evidence" },
                    new[]
                    {
                        new VagConfirmation("Exact Identity", "Part number, component and coding must be confirmed."),
                        new VagConfirmation("Platform", "VIN platform is used as supporting evidence."),
                        new VagConfirmation("Current Coding", "Current coding improves comparison quality."),
                        new VagConfirmation("Expert Review", "Final action should be reviewed by an expert."),
                    });
            }
            return abs;
        }

        /// <summary>
        /// Built once by BuildProfiles during type initialisation; it is declared after the methods
        /// that read it, which is fine because static fields are initialised before Profile reads
        /// this one.
        /// </summary>
        static readonly Dictionary<string, VagModuleProfile> ProfilesByModule = BuildProfiles();

        /// <summary>
        /// Uses the same ordinal, case-sensitive keys as the profile table; each entry holds five
        /// strings, and Examples returns the whole entry without reading them.
        /// </summary>
        static readonly Dictionary<string, VagExamples> ExamplesByModule = new(StringComparer.Ordinal)
        {
            ["03"] = new VagExamples(
                "1K0907379BL", "1K0907379BL", "1K0907379BL",
                "ESP MK60EC1 H31 0152",
                "113B200D09220002881204ED901E0041350000"),
            ["09"] = new VagExamples(
                "3C0937049E", "3C0937049E", "3C0937049E", "Bordnetz-SG H37",
                "E58A8F0700041500470A00000F00000000095D435C000100000000000000"),
            ["01"] = new VagExamples("03L906018AS", "03L906018AS", "03L906018AS", "R4 2.0l TDI", "0000072"),
            ["02"] = new VagExamples("02E300011", "02E927770", "02E300011", "GSG DSG AG6", "0000020"),
            ["19"] = new VagExamples(
                "1K0907530AD", "1K0907951", "1K0907530AD", "J533 Gateway",
                "E9807F064002020000"),
        };
    }
}
