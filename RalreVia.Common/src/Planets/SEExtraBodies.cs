/*
 * Holds the catalogues of extra bodies the Swiss Ephemeris can compute. Each entry is a
 * "Name|number" string, and its number picks an ephemeris file. The fixed lists feed three caches
 * built on first read: All merges every list, Available keeps built-in entries plus others whose
 * long-form file is found, and ListsAvailableFlag reports for each list whether all its files are
 * present. resetAvailableFlags clears the two file-dependent caches so they are rebuilt on the
 * next read. The selected list index is stored in AppDefaults, and requiredFileDownloadNames works
 * out which file names are missing or stale.
 */
namespace RalreVia.Common.Planets;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalreVia.Common.Settings;

public static class SEExtraBodies
{
    // Internal cache storage
    private static IReadOnlyList<string>? _all;
    private static IReadOnlyList<string>? _available;
    private static IReadOnlyList<bool>? _listsAvailableFlag;
    
    /// <summary>
    /// nameFromListItem takes the text before the bar and bodyNumberFromListItem parses the rest.
    /// Entries here count as available without any file check, and the list stays in its written
    /// order.
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltIn = new[]
    {
        "Abundantia|151", "Aesculapia|1027", "Albion|15760", "America|916", "Apollo|1862", "Apophis|99942", "Arachne|407", "Asbolus|8405", "Bacchus|2063", "Chaos|19521",
        "Chariklo|10199", "Circe|34", "Cupido|763", "Diana|78", "Echo|60", "Eros|433", "Fortuna|19", "Gonggong|225088", "Haumea|136108", "Hekate|100",
        "Hephaistos|2212", "Heracles|5143", "Hermes|69230", "Icarus|1566", "Isis|42", "Ixion|28978", "Leleakuhonua|541132", "Lilith*|1181", "Lucifer|1930", "Makemake|136472",
        "Minerva|93", "Nemesis|128", "Nessus|7066", "Ops|2736", "Orcus|90482", "Pan|4450", "Panacea|2878", "Pandora|55", "Persephone|399", "Pholus|5145",
        "Proserpina|26", "Psyche|16", "Quaoar|50000", "Salacia|120347", "Sappho|80", "Siva|1170", "Urania|30", "Varuna|20000", "Vulcano|4464", "Wuhan|3206",
        "Iris|7", "Flora|8", "Metis|9", "Ariadne|43", "Medusa|149", "Medea|212", "Achilles|588", "Asteria|658", "Astarte|672", "Gaea|1184",
        "Aphrodite|1388", "Imhotep|1813", "Pele|2202", "Merlin|2598", "Karma|3811", "Nyx|3908", "Ishtar|7088"
    };
    
    /// <summary>
    /// Sorted ordinally by name at initialisation. The trailing extras are exact copies of BuiltIn
    /// entries, so OrderedSet drops them again when All and Available merge the lists.
    /// </summary>
    public static readonly IReadOnlyList<string> ZBS = listSortedByName(new[]
    {
        "Altjira|148780", "Amycus|55576", "Aphidas|121725", "Arawn|15810", "Bienor|54598", "Borasisi|66652", "Ceto|65489", "Crantor|83982", "Cyllarus|52975",
        "Deucalion|53311", "Dziewanna|471143", "Echeclus|60558", "Elatus|31824", "G!kun'homdima|229762", "Huya|38628", "Hylonome|10370", "Ka'epaoka'awela|514107",
        "Logos|58534", "Manwe|385446", "Mors-Somnus|341520", "Okyrhoe|52872", "Orius|330836", "Pelion|49036", "Praamzius|420356", "Rhadamanthus|38083", "Rhiphonos|346889",
        "Sila-Nunam|79360", "Teharonhiawako|88611", "Typhon|42355", "Varda|174567",
        // Plus extras
        "Asbolus|8405", "Chariklo|10199", "Nessus|7066", "Pholus|5145", "Gonggong|225088", "Haumea|136108", "Ixion|28978", "Leleakuhonua|541132", "Makemake|136472", "Orcus|90482",
        "Quaoar|50000", "Salacia|120347"
    });
    
    /// <summary>
    /// Sorted by name like ZBS. Its extras are exact copies of BuiltIn entries, so they add nothing
    /// new to All.
    /// </summary>
    public static readonly IReadOnlyList<string> MLW = listSortedByName(new[]
    {
        "Admete|398", "Amor|1221", "Apollonia|358", "Artemis|105", "Asclepius|4581", "Askalaphus|4946", "Atlantis|1198", "Atropos|273", "Child|4580", "Daedalus|1864",
        "Demeter|1108", "Dionysus|3671", "Eos|221", "Eurydike|75", "Ganymed|1036", "Grieve|4451", "Hebe|6", "Hera|103", "Hestia|46", "Hidalgo|944",
        "Hippokrates|14367", "Hopi|2938", "House|4950", "Hybris|430", "Industria|389", "Kassandra|114", "Klotho|97", "Lachesis|120", "Libitina|2546", "Memoria|1247",
        "Mnemosyne|57", "Niobe|71", "Nostalgia|3162", "Odysseus|1143", "Ophelia|171", "Ornamenta|350", "Orpheus|3361", "Phaethon|3200", "Photographica|443", "Poseidon|4341",
        "Pythia|432", "Requiem|2254", "Sisyphus|1866", "Siwa|140", "Sphinx|896", "Tantalus|2102", "Terpsichore|81", "Tisiphone|466", "Toro|1685", "Valentine|447",
        "Zeus|5731",
        // Plus extras
        "Aesculapia|1027", "Apollo|1862", "Arachne|407", "Bacchus|2063", "Circe|34", "Cupido|763", "Hekate|100", "Hephaistos|2212", "Icarus|1566", "Isis|42",
        "Lilith*|1181", "Minerva|93", "Nemesis|128", "Panacea|2878", "Pandora|55", "Persephone|399", "Psyche|16", "Sappho|80", "Urania|30", "Vulcano|4464"
    });
    
    /// <summary>
    /// Kept in written order, not sorted. listBodies returns it as is, while All and Available
    /// re-sort it with the rest. Its extras are copies of BuiltIn entries.
    /// </summary>
    public static readonly IReadOnlyList<string> Egyptian = new[]
    {
        "Amun|3554", "Anubis|1912", "Apophis|99942", "Aten|2062", "Bennu|101955", "Hathor|2340", "Hekate|100", "Horus|1924", "Isis|42", "Kleopatra|216",
        "Nefertiti|3199", "Neith|1122", "Nephthys|287", "Nut|306367", "Osiris|1923", "Ptah|5011", "Sekhmet|5381", "Seth|86551", "Sphinx|896",
        // Plus extras
        "Astarte|672", "Imhotep|1813", "Ishtar|7088"
    };

    /// <summary>
    /// Unsorted. Of its extras, "Mnemosyne|57" also appears in MLW, while "Musa|600" appears in no
    /// other list, so All gets it only from here.
    /// </summary>
    public static readonly IReadOnlyList<string> Muses = new[]
    {
        "Erato|62", "Euterpe|27", "Kalliope|22", "Klio|84", "Melpomene|18", "Polyhymnia|33", "Terpsichore|81", "Thalia|23", "Urania|30",
        // Plus extras
        "Musa|600",
        "Mnemosyne|57"
    };

    /// <summary>
    /// Each row holds a key and a display title. A row's position is the list index shared by
    /// listBodies, selectedListIndex and ListsAvailableFlag: 0 BuiltIn, 1 MLW, 2 ZBS, 3 Egyptian, 4
    /// Muses, 5 All.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> Lists = new List<IReadOnlyList<string>>
    {
        new[] { "Standard", "Selected Asteroids & Extra Bodies" },
        new[] { "MLW", "Martha Lang-Westcott's Asteroids" },
        new[] { "ZBS", "Zane B. Stein's Centaurs & Dwarves" },
        new[] { "Egyptian", "Egyptian Mythological Asteroids" },
        new[] { "Muses", "Muse Asteroids" },
        new[] { "All", "All Asteroids & Extra Bodies" }
    }.AsReadOnly();

    /// <summary>
    /// Built once by joining the five lists, removing exact duplicate strings while keeping first
    /// occurrences, then sorting by name. For example, "Asbolus|8405" from both BuiltIn and ZBS
    /// appears once.
    /// </summary>
    public static IReadOnlyList<string> All
    {
        get
        {
            if (_all is not null)
                return _all;
                
            var all = new List<string>();
            all.AddRange(BuiltIn);
            all.AddRange(MLW);
            all.AddRange(ZBS);
            all.AddRange(Egyptian);
            all.AddRange(Muses);
            _all = listSortedByName(OrderedSet(all));
            return _all;
        }
    }

    /// <summary>
    /// Built-in entries always pass. Every other entry passes only if its long-form ephemeris file
    /// exists in one of ephemerisSearchFolders. The result is deduplicated and sorted like All, and
    /// stays cached until resetAvailableFlags.
    /// </summary>
    public static IReadOnlyList<string> Available
    {
        get
        {
            if (_available is not null)
                return _available;
                
            var available = new List<string>();
            available.AddRange(BuiltIn);
            foreach (var list in new[] { MLW, ZBS, Egyptian, Muses })
            {
                foreach (var item in list)
                {
                    // An entry such as "Hebe|6" passes when se00006.se1 is found; the short files
                    // ending in s.se1 are not looked for here.
                    if (ephemerisFileExistsForBodyNumber(bodyNumberFromListItem(item)))
                    {
                        available.Add(item);
                    }
                }
            }
            _available = listSortedByName(OrderedSet(available));
            return _available;
        }
    }

    /// <summary>
    /// Returns six flags in Lists order. Index 0 is true without any check. Indices 1 to 4 are true
    /// only if every entry of MLW, ZBS, Egyptian or Muses has its long-form file. Index 5, for All,
    /// is derived from the MLW and ZBS flags alone.
    /// </summary>
    public static IReadOnlyList<bool> ListsAvailableFlag
    {
        get
        {
            if (_listsAvailableFlag is not null)
                return _listsAvailableFlag;
                
            var result = new List<bool>();
            result.Add(true); // BuiltIn is always available
            
            foreach (var list in new[] { MLW, ZBS, Egyptian, Muses })
            {
                var allAvailable = true;
                foreach (var item in list)
                {
                    var bodyNum = bodyNumberFromListItem(item);
                    if (!ephemerisFileExistsForBodyNumber(bodyNum))
                    {
                        allAvailable = false;
                        // One missing file settles the list, so the remaining checks for that list
                        // are skipped.
                        break;
                    }
                }
                result.Add(allAvailable);
            }
            
            var missingDownloadsAvailable = result[1] && result[2]; // MLW && ZBS
            result.Add(missingDownloadsAvailable);
            
            _listsAvailableFlag = result.AsReadOnly();
            return _listsAvailableFlag;
        }
    }
    
    /// <summary>
    /// These alternative names return the same instances as the properties above; SEBodies_All and
    /// SEBodies_Available also trigger their cache builds.
    /// </summary>
    public static IReadOnlyList<string> SEBodies_BuiltIn => BuiltIn;
    public static IReadOnlyList<string> SEBodies_MLW => MLW;
    public static IReadOnlyList<string> SEBodies_ZBS => ZBS;
    public static IReadOnlyList<string> SEBodies_Egyptian => Egyptian;
    public static IReadOnlyList<string> SEBodies_Muses => Muses;
    public static IReadOnlyList<string> SEBodies_All => All;
    public static IReadOnlyList<string> SEBodies_Available => Available;
    public static IReadOnlyList<IReadOnlyList<string>> lists => Lists;
    public static IReadOnlyList<bool> listsAvailableFlag => ListsAvailableFlag;
    
    public static int listsCount => Lists.Count;
    
    // Selected list management
    public static int selectedListIndex
    {
        get
        {
            // An out-of-range stored value, for example 7 with six lists, is overwritten with 0
            // and a debounced save is requested, so reading this property can write settings.
            var index = AppDefaults.shared.bodiesListSelectedIndex;
            if (index < 0 || index >= listsCount)
            {
                // If the default value is invalid then revert it to zero
                AppDefaults.shared.bodiesListSelectedIndex = 0;
                AppDefaults.shared.SaveDebounced(250);
                return 0;
            }
            return index;
        }
        set
        {
            // Clamps rather than rejects: with the current six lists, -3 stores 0 and 9 stores 5.
            var index = Math.Clamp(value, 0, listsCount - 1);
            AppDefaults.shared.bodiesListSelectedIndex = index;
            AppDefaults.shared.SaveDebounced(250);
        }
    }
    
    /// <summary>
    /// Both read selectedListIndex, so an invalid stored index is repaired first.
    /// </summary>
    public static IReadOnlyList<string> selectedListDetails => Lists[selectedListIndex];
    public static IReadOnlyList<string> selectedListBodies => listBodies(selectedListIndex);
    
    /// <summary>
    /// Any index outside 0 to 4, including 5 and negatives, yields All; Available is never returned
    /// here.
    /// </summary>
    public static IReadOnlyList<string> listBodies(int index)
    {
        return index switch
        {
            0 => BuiltIn,
            1 => MLW,
            2 => ZBS,
            3 => Egyptian,
            4 => Muses,
            _ => All
        };
    }
    
    /// <summary>
    /// Call this after ephemeris files are added or removed, so that Available and
    /// ListsAvailableFlag check the disk again on their next read.
    /// </summary>
    public static void resetAvailableFlags()
    {
        _available = null;
        _listsAvailableFlag = null;
    }
    
    /// <summary>
    /// True when requiredFileDownloadNames, asked for long-form files, returns at least one name,
    /// meaning some file is missing or all are marked stale.
    /// </summary>
    public static bool downloadsAreAvailable()
    {
        var requiredFiles = requiredFileDownloadNames(true);
        return requiredFiles.Count > 0;
    }
    
    /// <summary>
    /// Uses the long-form file of body 399 as a marker. If that file is absent the result is false;
    /// otherwise it is true when the file's last write time in UTC is earlier than the fixed
    /// cutoff.
    /// </summary>
    public static bool downloadsAreOutOfDate()
    {
        var dlPath = System.IO.Path.Combine(SettingsPaths.EphemerisFolder, "se00399.se1");
        if (!System.IO.File.Exists(dlPath))
        {
            return false;
        }
        var cutoffDate = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        return System.IO.File.GetLastWriteTimeUtc(dlPath) < cutoffDate;
    }
    
    public const string EphemerisDownloadPath = "https://www.ephemeris-files.example/downloads/ephe/";
    
    /// <summary>
    /// Walks All in name order and collects the file name of each numbered body whose file is
    /// missing from SettingsPaths.EphemerisFolder. Only that folder is checked, unlike Available.
    /// When downloadsAreOutOfDate is true, every file is listed whether present or not. Names are
    /// deduplicated ignoring case.
    /// </summary>
    public static IReadOnlyList<string> requiredFileDownloadNames(bool useLongEphemerisFiles)
    {
        var outOfDate = downloadsAreOutOfDate();
        var out_ = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var item in All)
        {
            var num = bodyNumberFromListItem(item);
            if (num != 0)
            {
                var fileName = ephemerisFileNameForBodyNumber(num, useLongEphemerisFiles);
                var fileURL = System.IO.Path.Combine(SettingsPaths.EphemerisFolder, fileName);
                if (outOfDate || !File.Exists(fileURL))
                {
                    if (seen.Add(fileName))
                    {
                        out_.Add(fileName);
                    }
                }
            }
        }
        
        return out_.AsReadOnly();
    }
    
    /// <summary>
    /// Orders by the name part only, using the ordinal comparer, so uppercase letters sort before
    /// lowercase and the number never affects order. OrderBy is stable, so equal names keep their
    /// input order.
    /// </summary>
    public static IReadOnlyList<string> listSortedByName(IReadOnlyList<string> list)
    {
        return list.OrderBy(nameFromListItem, StringComparer.Ordinal).ToList().AsReadOnly();
    }
    
    public static string nameFromListItem(string item)
    {
        // Returns the text before the first bar, so "Lilith*|1181" gives "Lilith*"; without a bar
        // the whole string is returned.
        var index = item.IndexOf('|');
        if (index >= 0)
        {
            return item.Substring(0, index);
        }
        return item;
    }
    
    /// <summary>
    /// Returns 0 when there is no bar or the rest does not parse as an int. For example, "Eros|433"
    /// gives 433, but "Eros" or "Eros|x" give 0, which callers treat as no body.
    /// </summary>
    public static int bodyNumberFromListItem(string item)
    {
        var index = item.IndexOf('|');
        if (index < 0)
        {
            return 0;
        }
        var numberString = item.Substring(index + 1);
        return int.TryParse(numberString, out var result) ? result : 0;
    }
    
    /// <summary>
    /// Numbers of 100000 and up use the "s" prefix with six digits; smaller ones use "se" with five
    /// zero-padded digits. The short variant adds "s" before the extension. For example, 433 gives
    /// se00433.se1 or se00433s.se1, and 136108 gives s136108.se1.
    /// </summary>
    public static string ephemerisFileNameForBodyNumber(int bodyNumber, bool longEphem)
    {
        var s = longEphem ? "" : "s";
        if (bodyNumber >= 100000)
        {
            return $"s{bodyNumber:D6}{s}.se1";
        }
        else
        {
            return $"se{bodyNumber:D5}{s}.se1";
        }
    }
    
    /// <summary>
    /// Gets the download path for ephemeris files (alias for EphemerisDownloadPath)
    /// </summary>
    public static string ephemerisDownloadPath => EphemerisDownloadPath;
    
    /// <summary>
    /// Gets the name for a body number
    /// </summary>
    public static string nameForBodyNumber(int bodyNumber)
    {
        // Searches All in name order and returns the first matching name; an unknown number gives
        // an empty string.
        foreach (var item in All)
        {
            if (bodyNumberFromListItem(item) == bodyNumber)
            {
                return nameFromListItem(item);
            }
        }
        return string.Empty;
    }
    
    /// <summary>
    /// Body 0, the value returned on a parse failure, counts as having no file. Folders are tried
    /// in ephemerisSearchFolders order, and the first hit wins.
    /// </summary>
    private static bool ephemerisFileExistsForBodyNumber(int bodyNumber, bool longEphem = true)
    {
        if (bodyNumber == 0)
        {
            return false;
        }
        var fileName = ephemerisFileNameForBodyNumber(bodyNumber, longEphem);
        foreach (var searchFolder in ephemerisSearchFolders())
        {
            var filePath = System.IO.Path.Combine(searchFolder, fileName);
            if (File.Exists(filePath))
            {
                return true;
            }
        }
        return false;
    }
    
    /// <summary>Tells the Swiss Ephemeris, once and before Common first calculates, where its files are.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void setEphemerisPath() =>
        RalreVia.SwissEph.Swe.swe_set_ephe_path(string.Join(System.IO.Path.PathSeparator, ephemerisPath));

    /// <summary>Where the Swiss Ephemeris looks for its files, in order (Debian's data folder last).</summary>
    internal static IEnumerable<string> ephemerisPath => ephemerisSearchFolders().Append("/usr/share/libswe/ephe");

    /// <summary>
    /// This sequence is lazy and is re-evaluated on every enumeration: the settings folder first,
    /// then the application base folder, then its ephe subfolder.
    /// </summary>
    private static IEnumerable<string> ephemerisSearchFolders()
    {
        yield return SettingsPaths.EphemerisFolder;
        yield return AppContext.BaseDirectory;
        yield return System.IO.Path.Combine(AppContext.BaseDirectory, "ephe");
    }

    /// <summary>
    /// Removes exact duplicates with the default case-sensitive comparer, keeping the first
    /// occurrence and the input order. Entries with the same name but different numbers would both
    /// remain.
    /// </summary>
    private static IReadOnlyList<string> OrderedSet(IEnumerable<string> items)
    {
        var seen = new HashSet<string>();
        var result = new List<string>();
        foreach (var item in items)
        {
            if (seen.Add(item))
            {
                result.Add(item);
            }
        }
        return result.AsReadOnly();
    }
}
