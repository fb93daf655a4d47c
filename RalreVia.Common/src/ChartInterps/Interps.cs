/*
 * Loads a binary interpretation file, parses a version 200 or 300 header and its mapped-aspect
 * tables, and answers text lookups. A lookup turns a key and up to three 1-based item numbers into
 * a row number, then into a 6-byte index record that holds a 1-based text offset and a length for
 * code-page-1252 text. setInterpsType and setInterpsTypeUser choose a path and call setFileName,
 * which calls setData; setData sets fHeader, fIndexOrigin and maxPointsCount, and every row and
 * location calculation depends on them. importToInternalStorage copies all text into interpsByKey,
 * and while interpsStoredInternally is set, queries read those lists; exportToData rebuilds file
 * bytes from the lists. Two lazily loaded dictionaries serve extra-body text from a plist and
 * fixed-star text from a comma-delimited text file.
 */
using System.Buffers.Binary;
using System.Globalization;
using RalreVia.Common.ChartFiles;

namespace RalreVia.Common.ChartInterps;

/// <summary>Storage and retrieval of interpretation text from RalreVia .int files.
/// </summary>
public class Interps
{
    /// <summary>
    /// Size of the mapped-aspect table read from every header, and the item count used for
    /// AspectDef rows.
    /// </summary>
    public const int NumSFAspects2 = 26;
    /// <summary>
    /// Each index record is 6 bytes: a 32-bit text offset followed by a 16-bit length. Row numbers
    /// are multiplied by this to find a record.
    /// </summary>
    public const int IndexRecLen = 6;

    /// <summary>
    /// Version 200 headers hold 20 index pointers and version 300 headers hold 23. InterpHeader
    /// always allocates 23, so a 200 header can be widened in convert200HeaderTo300.
    /// </summary>
    public const int kHeader200KeyCount = 20;
    public const int kHeader300KeyCount = 23;

    // Highest key index held in interpsByKey
    private const int kLastStoredKey = 21;

    /// <summary>
    /// Indexed by the integer value of InterpsType. The Progression and Direction entries name the
    /// same file.
    /// </summary>
    public static readonly string[] InterpsFileName =
    {
        "RalreViaNatal.int", "RalreViaSyn.int", "RalreViaTran.int", "RalreViaProg.int",
        "RalreViaProg.int", "RalreViaSolRet.int", "RalreViaLunRet.int", "RalreViaMaps.int",
        "RalreViaMidpoints.int",
    };

    /// <summary>
    /// Display names indexed by key number, with 23 entries to match kHeader300KeyCount. The last
    /// key, index 22, is not held in interpsByKey because kLastStoredKey is 21.
    /// </summary>
    public static readonly string[] InterpsKeyName =
    {
        "Title", "Copyright", "Introduction", "Degrees", "Decanates", "Quadrants", "Hemispheres",
        "Elements", "Modes", "Rays", "Aspects", "Lunar Phases", "Houses", "Signs",
        "Chart Points", "Points in Houses", "Points in Signs", "Signs on Cusps",
        "Points Aspects", "MidPoints", "Points on MPs", "MPs on Points", "Interchart/Syn Flag",
    };

    /// <summary>
    /// Display names indexed by InterpsType, in the same order as InterpsFileName.
    /// </summary>
    public static readonly string[] InterpsTypeName =
    {
        "Natal", "Synastry", "Transit", "Progression", "Direction", "Solar Return",
        "Lunar Return", "Mapping", "Midpoints",
    };

    /// <summary>
    /// One flag per key, in InterpsKeyName order. The true entries are Quadrants through Rays,
    /// Houses and Signs: exactly the keys whose item2 runs from 1 to 3 in getCountsForKey.
    /// </summary>
    public static readonly bool[] InterpsHaveEmphasis =
    {
        false, false, false, false, false, true, true, true, true, true,
        false, false, true, true, false, false, false, false, false, false, false, false, false,
    };

    // Header structure
    private class InterpHeader
    {
        /// <summary>
        /// setData accepts only 200 or 300 here. Any other value leaves the object invalid.
        /// </summary>
        public short VersionInt;
        public short NumMappedAspects;
        /// <summary>
        /// Per-key start of the index records, relative to fIndexOrigin. A value of 0 means the key
        /// has no text. The array always has 23 slots, whatever the version.
        /// </summary>
        public int[] IndexPointer = new int[kHeader300KeyCount];
        /// <summary>
        /// UseWeighting and ScoreLimit are only read from the file and written back by
        /// interpHeader300AsData. Nothing in this class uses their values.
        /// </summary>
        public short[] UseWeighting = new short[7];
        public float[,] ScoreLimit = new float[7, 2];
    }

    // Data
    public string fileName { get; private set; } = "";
    /// <summary>
    /// Searched before the application folder by setInterpsType. An empty value skips the search.
    /// </summary>
    public string privateFilesPath { get; set; } = "";
    /// <summary>
    /// Folder for the editable .intuser copies. setInterpsTypeUser creates it on demand.
    /// </summary>
    public string userFilesPath { get; set; } = "";
    /// <summary>
    /// Holds one list per key from 0 to 21, created in the constructor. Each list's position is the
    /// row from GetOrdinalPosition, and an empty string means no text for that row.
    /// </summary>
    public List<List<string>> interpsByKey { get; protected set; } = new();

    /// <summary>
    /// Replaced by a fresh header on every setData call, so pointers from earlier data never
    /// survive a reload.
    /// </summary>
    private InterpHeader fHeader = new();
    /// <summary>
    /// Raw file bytes. Index locations and text offsets are positions in this array. It is null
    /// when no file was found.
    /// </summary>
    private byte[]? fileData;
    /// <summary>
    /// Holds the 26 values read after the header. MappedAspect and mappedAspectItem index it with a
    /// 1-based aspect number, so entry 0 belongs to aspect 1.
    /// </summary>
    private readonly short[] fMappedAspect = new short[NumSFAspects2];
    /// <summary>
    /// Names are 12-byte padded fields. Only the first NumMappedAspects are read, and the rest are
    /// set to empty strings.
    /// </summary>
    private readonly string[] fMappedAspectName = new string[NumSFAspects2];
    /// <summary>
    /// 36 for a version 200 file and 50 for version 300. It sets the upper bound of point numbers
    /// and the row counts of every point-based key.
    /// </summary>
    public int maxPointsCount { get; protected set; }
    public short numMappedAspects { get; protected set; }

    /// <summary>
    /// True only after setData has parsed a version 200 or 300 header and the aspect tables.
    /// </summary>
    public bool isValidFile { get; protected set; }
    /// <summary>
    /// Set when decoding text throws. Cleared by each setData call.
    /// </summary>
    public bool hasEncounteredTextCorruption { get; protected set; }

    private InterpsType _interpsType;

    /// <summary>
    /// Assignment goes through setInterpsType, so setting this property may load a file.
    /// </summary>
    public InterpsType interpsType
    {
        get => _interpsType;
        set => setInterpsType(value);
    }

    /// <summary>
    /// When true, lookups read interpsByKey instead of fileData. importToInternalStorage and
    /// setInterpsTypeUser set it; setData clears it.
    /// </summary>
    public bool interpsStoredInternally { get; protected set; }

    // External body/star interpretation services — lazy-loaded from files on first access
    private Dictionary<string, string>? _extraBodyInterps;
    /// <summary>
    /// Stays null until the first fixed-star lookup. After that it is filled once and kept, even if
    /// the file was missing and the dictionary is empty.
    /// </summary>
    private Dictionary<string, string>? _fixedStarInterps;
    /// <summary>
    /// Appended, after a blank line, to every fixed-star text that is returned.
    /// </summary>
    private const string kFixedStarCopyright = "© Alex Sample";
    /// <summary>
    /// In the fixed-star file, the name is the text before the first comma and the interpretation
    /// is the text after the second comma.
    /// </summary>
    private const string kFixedStarDelimiter = ",";

    public Interps()
    {
        isValidFile = false;
        // Creates 22 lists, for keys 0 through 21, so later code can index interpsByKey by key
        // number without growing it.
        for (int i = 0; i <= kLastStoredKey; i++)
            interpsByKey.Add(new List<string>());
    }

    /// <summary>Opens an interp file for a given type at the application (or private files) location.</summary>
    public virtual void setInterpsType(InterpsType type)
    {
        // The external type only records the type. No file is loaded, and any data already held is
        // left as it is.
        if (type == InterpsType.InterpsType_External)
        {
            _interpsType = type;
            return;
        }
        // Selecting the type that is already loaded skips re-reading, but only when the current
        // file parsed successfully.
        if (type == _interpsType && isValidFile)
            return;

        string? found = null;

        // Prefer a private-files copy if present
        if (!string.IsNullOrEmpty(privateFilesPath))
        {
            // InterpsFileName is indexed by the enum value. A value past its 9 entries throws an
            // index exception.
            string privateFile = Path.Combine(privateFilesPath, InterpsFileName[(int)type]);
            if (File.Exists(privateFile))
                found = privateFile;
        }

        // Fall back to the application base directory.
        if (found == null)
        {
            // This path is used even if no file exists there. setFileName then leaves the object
            // invalid.
            found = Path.Combine(AppContext.BaseDirectory, InterpsFileName[(int)type]);
        }

        // The type is recorded even when loading fails. The early return above therefore also
        // depends on isValidFile.
        setFileName(found);
        _interpsType = type;
    }

    /// <summary>Jumps to user folder copy; if not present, it creates an empty one with the bundled file's header.</summary>
    public virtual void setInterpsTypeUser(InterpsType type)
    {
        // The external type has no user copy, so the call does nothing.
        if (type == InterpsType.InterpsType_External)
            return;

        // For example, RalreViaNatal.int in userFilesPath becomes RalreViaNatal.intuser after the
        // extension change below.
        string pathPlusFileName = Path.Combine(userFilesPath, InterpsFileName[(int)type]);
        pathPlusFileName = Path.ChangeExtension(pathPlusFileName, "intuser");

        // With no user copy yet, one is seeded from the bundled file. The bundled file supplies
        // the header fields and the mapped-aspect tables, and keys 0 to 21 are emptied.
        if (!File.Exists(pathPlusFileName))
        {
            setInterpsType(type);
            for (int i = 0; i <= kLastStoredKey; i++)
            {
                interpsByKey[i].Clear();
                // Zeroing pointers and lists means the exported seed file carries no text for keys
                // 0 to 21. The pointer at slot 22 is left as loaded.
                fHeader.IndexPointer[i] = 0;
            }
            interpsStoredInternally = true;
            // A failure to create the folder or write the file is swallowed. setFileName below
            // then finds no file and leaves the object invalid.
            try
            {
                Directory.CreateDirectory(userFilesPath);
                exportToFileName(pathPlusFileName);
            }
            catch (Exception)
            {
            }
        }

        // Loads the user copy, whether it existed or was just written. This replaces the bundled
        // data and, through setData, clears interpsStoredInternally.
        setFileName(pathPlusFileName);
        _interpsType = type;
    }

    /// <summary>Reads the .int file into memory.</summary>
    public virtual void setFileName(string fName)
    {
        // The name is recorded even when the file is missing.
        fileName = fName;
        if (!File.Exists(fName))
        {
            // A null buffer resets the header and leaves isValidFile false.
            setData(null); // isValidFile = false
            return;
        }
        setData(File.ReadAllBytes(fName));
    }

    public virtual void setData(byte[]? data)
    {
        // State is reset before parsing, so a short buffer or an unknown version leaves the object
        // invalid with an empty header.
        isValidFile = false;
        hasEncounteredTextCorruption = false;
        fHeader = new InterpHeader();
        fileData = data;

        // Fewer than 2 bytes cannot hold the version field.
        if (data == null || data.Length < 2) return;

        int pos = 0;
        fHeader.VersionInt = BinaryIO.ReadInt16(data, pos);
        pos = 2;

        // A version 200 header is read with its 20 pointers and then widened to the 23-slot
        // layout.
        if (fHeader.VersionInt == 200)
        {
            pos = readInterpHeader200(data);
            convert200HeaderTo300();
        }
        else if (fHeader.VersionInt == 300)
        {
            pos = readInterpHeader300(data);
        }
        else
        {
            return;
        }

        // After the header come 26 16-bit mapped-aspect values and then NumMappedAspects 12-byte
        // names. The index area starts right after them.
        numMappedAspects = fHeader.NumMappedAspects;
        for (int i = 0; i < NumSFAspects2; i++)
        {
            fMappedAspect[i] = BinaryIO.ReadInt16(data, pos);
            pos += 2;
        }
        for (int i = 0; i < fHeader.NumMappedAspects; i++)
        {
            fMappedAspectName[i] = BinaryIO.ReadAsciiPadded(data, pos, 12);
            pos += 12;
        }
        for (int i = fHeader.NumMappedAspects; i < NumSFAspects2; i++)
            fMappedAspectName[i] = "";

        isValidFile = true;
        // IndexPointer values are relative to this position. Example: a version 300 header is 166
        // bytes, plus 52 for the aspect values, gives 218; with 10 names it is 218 + 120 = 338. A
        // version 200 file with no names gives 154 + 52 = 206.
        fIndexOrigin = pos;

        // Here version 200 yields 36 points and version 300 yields 50.
        if (fHeader.VersionInt < 200)
            maxPointsCount = NumSFAspects2;
        else if (fHeader.VersionInt < 300)
            maxPointsCount = 36;
        else
            maxPointsCount = 50;

        // A freshly parsed file is read through fileData until importToInternalStorage is called.
        interpsStoredInternally = false;
    }

    /// <summary>
    /// Reads, after the 2-byte version, 20 int32 pointers, an int16 aspect count, 7 int16
    /// weightings and 7×2 floats. Returns 154, the position after the header.
    /// </summary>
    private int readInterpHeader200(byte[] data)
    {
        int pos = 2;
        for (int i = 0; i < kHeader200KeyCount; i++)
        {
            fHeader.IndexPointer[i] = BinaryIO.ReadInt32(data, pos);
            pos += 4;
        }
        fHeader.NumMappedAspects = BinaryIO.ReadInt16(data, pos);
        pos += 2;
        for (int i = 0; i < 7; i++)
        {
            fHeader.UseWeighting[i] = BinaryIO.ReadInt16(data, pos);
            pos += 2;
        }
        for (int i = 0; i < 7; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                fHeader.ScoreLimit[i, j] = BinaryIO.ReadSingle(data, pos);
                pos += 4;
            }
        }
        return pos;
    }

    /// <summary>
    /// Same layout as version 200 but with 23 pointers. Returns 166.
    /// </summary>
    private int readInterpHeader300(byte[] data)
    {
        int pos = 2;
        for (int i = 0; i < kHeader300KeyCount; i++)
        {
            fHeader.IndexPointer[i] = BinaryIO.ReadInt32(data, pos);
            pos += 4;
        }
        fHeader.NumMappedAspects = BinaryIO.ReadInt16(data, pos);
        pos += 2;
        for (int i = 0; i < 7; i++)
        {
            fHeader.UseWeighting[i] = BinaryIO.ReadInt16(data, pos);
            pos += 2;
        }
        for (int i = 0; i < 7; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                fHeader.ScoreLimit[i, j] = BinaryIO.ReadSingle(data, pos);
                pos += 4;
            }
        }
        return pos;
    }

    /// <summary>
    /// Moves the last version 200 pointer (slot 19) to slot 22 and clears slots 19 to 21. In the
    /// 300 layout those slots are the midpoint keys, so they report no text, while the moved
    /// section answers as the key at slot 22. interpHeader300AsData reverses this move when
    /// writing.
    /// </summary>
    private void convert200HeaderTo300()
    {
        int tempDataStart = fHeader.IndexPointer[19];
        fHeader.IndexPointer[19] = 0;
        fHeader.IndexPointer[20] = 0;
        fHeader.IndexPointer[21] = 0;
        fHeader.IndexPointer[22] = tempDataStart;
    }

    /// <summary>
    /// Takes a 0-based index, unlike MappedAspect. Out-of-range values return an empty string.
    /// </summary>
    public virtual string MappedAspectName(int mappedAspectInd)
    {
        if (mappedAspectInd is < 0 or >= NumSFAspects2)
            return "";
        return fMappedAspectName[mappedAspectInd];
    }

    /// <summary>
    /// Takes a 1-based aspect number: 1 reads entry 0. Accepted inputs are 1 to 25; anything else
    /// returns 0.
    /// </summary>
    public virtual short MappedAspect(int aspectInd)
    {
        if (aspectInd <= 0 || aspectInd >= NumSFAspects2)
            return 0;
        return fMappedAspect[aspectInd - 1];
    }

    /// <summary>
    /// Converts a caller's aspect number into this file's 1-based aspect row for
    /// PointAspectPointDef. A result of 0 means the file has no text for that aspect.
    /// </summary>
    private int mappedAspectItem(int aspectId)
    {
        if (aspectId <= 0 || aspectId >= NumSFAspects2)
            return 0;
        return fMappedAspect[aspectId - 1];
    }

    // -----------------------------------------------------------------------
    // Text queries
    // -----------------------------------------------------------------------

    private int fIndexOrigin;

    /// <summary>
    /// In stored mode, it checks whether the key's list has rows. In file mode, it probes items
    /// (1,1,2) only so that GetIndexLocation tests the key's pointer; the record itself is not
    /// read.
    /// </summary>
    public virtual bool hasInterpsTextOfType(TInterpKey300 defType)
    {
        if (interpsStoredInternally)
            return interpsByKey[(int)defType].Count > 0;
        return GetIndexLocation(defType, 1, 1, 2) >= 0;
    }

    /// <summary>
    /// For PointAspectPointDef, item2 arrives as an aspect number and is mapped before both the row
    /// check and the record lookup. Text counts only if it is non-empty.
    /// </summary>
    public virtual bool hasInterpsText(TInterpKey300 defType, int item1, int item2, int item3)
    {
        if (!hasInterpsTextOfType(defType))
            return false;
        if (defType == TInterpKey300.PointAspectPointDef)
        {
            item2 = mappedAspectItem(item2);
            if (item2 == 0)
                return false;
        }
        int iRow = GetOrdinalPosition(defType, item1, item2, item3);
        if (iRow < 0)
            return false;
        if (interpsStoredInternally)
        {
            var arr = interpsByKey[(int)defType];
            return iRow < arr.Count && arr[iRow].Length > 0;
        }
        int indLoc = GetIndexLocation(defType, item1, item2, item3);
        return indLoc >= 0 && getStringAtIndex(indLoc).Length > 0;
    }

    /// <summary>
    /// Always clears interpText first. On failure it fills it with a message and returns false. On
    /// success it returns true with the text, and a decoding error still returns true with a
    /// placeholder and sets hasEncounteredTextCorruption.
    /// </summary>
    public virtual bool getInterpText(TInterpKey300 defType, int item1, int item2, int item3, System.Text.StringBuilder interpText)
    {
        interpText.Clear();

        if (!isValidFile)
        {
            interpText.Append("No valid interpretation file has been selected.");
            return false;
        }

        // An AspectDef item1 of 0 is rejected; any other item1 is used directly as the row number
        // plus one.
        if (defType == TInterpKey300.AspectDef)
        {
            if (item1 == 0)
            {
                interpText.Append("This aspect is not included in this set of interpretations.");
                return false;
            }
        }
        else if (defType == TInterpKey300.PointAspectPointDef)
        {
            item2 = mappedAspectItem(item2);
            if (item2 == 0)
            {
                interpText.Append("This aspect is not included in this set of interpretations.");
                return false;
            }
        }

        // For PointAspectPointDef, the row is computed from the mapped aspect number, not the
        // caller's value.
        int iRow = GetOrdinalPosition(defType, item1, item2, item3);
        if (iRow < 0)
        {
            interpText.Append("Invalid parameters were used.");
            return false;
        }

        // A row past the end of the list covers a key that was never imported or that exportToData
        // cleared because all its rows were empty.
        if (interpsStoredInternally)
        {
            var arr = interpsByKey[(int)defType];
            if (iRow < arr.Count)
            {
                string s = arr[iRow];
                if (s.Length == 0)
                { interpText.Append("No text available for this topic."); return false; }
                interpText.Append(s);
                return true;
            }
            else
            {
                interpText.Append("No text available for information of this type.");
                return false;
            }
        }

        // File mode reads the 6-byte record at its absolute position. An offset or length of 0 or
        // less means the row has no text.
        int indexPointLoc = GetIndexLocation(defType, item1, item2, item3);
        if (indexPointLoc < 0)
        { interpText.Append("No text available for information of this type."); return false; }
        if (fileData == null) return false;
        int indexPoint = BinaryIO.ReadInt32(fileData, indexPointLoc);
        short length = BinaryIO.ReadInt16(fileData, indexPointLoc + 4);

        if (indexPoint <= 0 || length <= 0)
        {
            interpText.Append("No text available for this topic.");
            return false;
        }

        try
        {
            // Stored offsets are 1-based, matching exportToData, which writes the position plus 1.
            // Text starting at byte 1000 is therefore stored as 1001.
            string decoded = Cp1252.GetString(fileData, indexPoint - 1, length);
            interpText.Append(decoded);
            return true;
        }
        catch (Exception)
        {
            hasEncounteredTextCorruption = true;
            interpText.Append("[Corrupted data]");
            return true;
        }
    }

    /// <summary>
    /// Temporarily forces the file-mode branch of getInterpText, then restores the previous storage
    /// flag.
    /// </summary>
    public virtual bool getInterpTextFromFile(TInterpKey300 defType, int item1, int item2, int item3, System.Text.StringBuilder interpText)
    {
        bool saveIsStored = interpsStoredInternally;
        interpsStoredInternally = false;
        bool returnValue = getInterpText(defType, item1, item2, item3, interpText);
        interpsStoredInternally = saveIsStored;
        return returnValue;
    }

    /// <summary>
    /// Same record decoding as the file branch of getInterpText. Here every failure, including a
    /// record past the end of the buffer, gives an empty string.
    /// </summary>
    private string getStringAtIndex(int indexPoint)
    {
        if (fileData == null || indexPoint + IndexRecLen > fileData.Length) return "";
        int offset = BinaryIO.ReadInt32(fileData, indexPoint);
        short length = BinaryIO.ReadInt16(fileData, indexPoint + 4);
        if (offset <= 0 || length <= 0) return "";
        try
        {
            return Cp1252.GetString(fileData, offset - 1, length);
        }
        catch (Exception)
        {
            hasEncounteredTextCorruption = true;
            return "";
        }
    }

    /// <summary>
    /// Gives the 1-based range of each item for a key, where 0 means the item is unused. Loops over
    /// these counts still make one pass with value 1 for a 0 count. For example, QuadrantDef (4, 3,
    /// 0) yields 12 combinations. Keys not listed, such as InterChartDef, get all zeros.
    /// </summary>
    public virtual void getCountsForKey(TInterpKey300 key, out int itemCount1, out int itemCount2, out int itemCount3)
    {
        itemCount1 = itemCount2 = itemCount3 = 0;
        switch (key)
        {
            case TInterpKey300.Title:
            case TInterpKey300.CopyrightDef:
            case TInterpKey300.Introduction:
                itemCount1 = 1;
                break;
            case TInterpKey300.DegreeDef:
                itemCount1 = 360;
                break;
            case TInterpKey300.DecanateDef:
                itemCount1 = 36;
                break;
            case TInterpKey300.QuadrantDef:
                itemCount1 = 4; itemCount2 = 3;
                break;
            case TInterpKey300.HemiDef:
                itemCount1 = 4; itemCount2 = 3;
                break;
            case TInterpKey300.ElementDef:
                itemCount1 = 4; itemCount2 = 3;
                break;
            case TInterpKey300.ModeDef:
                itemCount1 = 3; itemCount2 = 3;
                break;
            case TInterpKey300.RayDef:
                itemCount1 = 7; itemCount2 = 3;
                break;
            case TInterpKey300.AspectDef:
                itemCount1 = NumSFAspects2;
                break;
            case TInterpKey300.LunPhaseDef:
                itemCount1 = 8;
                break;
            case TInterpKey300.HouseDef:
                itemCount1 = 12; itemCount2 = 3;
                break;
            case TInterpKey300.SignDef:
                itemCount1 = 12; itemCount2 = 3;
                break;
            case TInterpKey300.PointDef:
                itemCount1 = maxPointsCount;
                break;
            case TInterpKey300.PointInHouseDef:
            case TInterpKey300.PointInSignDef:
                itemCount1 = maxPointsCount; itemCount2 = 12;
                break;
            case TInterpKey300.SignOnHouseDef:
                itemCount1 = 12; itemCount2 = 12;
                break;
            case TInterpKey300.PointAspectPointDef:
                // The aspect range is the file's mapped-aspect count, not 26, because item2 here
                // is already a mapped aspect row.
                itemCount1 = maxPointsCount; itemCount2 = fHeader.NumMappedAspects; itemCount3 = maxPointsCount;
                break;
            case TInterpKey300.MidPointKey:
                itemCount1 = maxPointsCount; itemCount2 = maxPointsCount;
                break;
            case TInterpKey300.PointOnMidpointKey:
            case TInterpKey300.MidPointOnPointKey:
                itemCount1 = maxPointsCount; itemCount2 = maxPointsCount; itemCount3 = maxPointsCount;
                break;
        }
    }

    /// <summary>
    /// Row count per key. importToInternalStorage uses it as the length of each list. For
    /// three-valued keys it is item1 count × 3; for example, SignDef is 12 × 3 = 36.
    /// </summary>
    public virtual int GetOrdinalCount(TInterpKey300 defType)
    {
        switch (defType)
        {
            case TInterpKey300.Title: return 1;
            case TInterpKey300.CopyrightDef: return 1;
            case TInterpKey300.Introduction: return 1;
            case TInterpKey300.DegreeDef: return 360;
            case TInterpKey300.DecanateDef: return 36;
            case TInterpKey300.PointDef: return maxPointsCount;
            case TInterpKey300.LunPhaseDef: return 8;
            case TInterpKey300.AspectDef: return NumSFAspects2;
            case TInterpKey300.QuadrantDef: return 12;
            case TInterpKey300.HemiDef: return 12;
            case TInterpKey300.ElementDef: return 12;
            case TInterpKey300.ModeDef: return 9;
            case TInterpKey300.RayDef: return 21;
            case TInterpKey300.HouseDef: return 36;
            case TInterpKey300.SignDef: return 36;
            case TInterpKey300.PointInHouseDef: return maxPointsCount * 12;
            case TInterpKey300.PointInSignDef: return maxPointsCount * 12;
            case TInterpKey300.SignOnHouseDef: return 144;
            case TInterpKey300.PointAspectPointDef:
                // In a version 300 file with 50 points and 10 mapped aspects, this gives 50 × 10 ×
                // 50 = 25,000 rows.
                return fHeader.VersionInt >= 200
                    ? maxPointsCount * fHeader.NumMappedAspects * maxPointsCount
                    : maxPointsCount * (maxPointsCount - 1) / 2;
            case TInterpKey300.MidPointKey: return maxPointsCount * maxPointsCount;
            case TInterpKey300.PointOnMidpointKey:
            case TInterpKey300.MidPointOnPointKey:
                return maxPointsCount * maxPointsCount * maxPointsCount;
            default: return 0;
        }
    }

    /// <summary>
    /// Maps 1-based items to a 0-based row; -1 means invalid. Only point numbers above
    /// maxPointsCount and unknown keys are rejected; other items are not range-checked here.
    /// </summary>
    public virtual int GetOrdinalPosition(TInterpKey300 defType, int item1, int item2, int item3)
    {
        switch (defType)
        {
            case TInterpKey300.Title:
            case TInterpKey300.CopyrightDef:
            case TInterpKey300.Introduction:
                return 0;

            case TInterpKey300.DegreeDef:
            case TInterpKey300.DecanateDef:
            case TInterpKey300.AspectDef:
            case TInterpKey300.LunPhaseDef:
            case TInterpKey300.PointDef:
            {
                // For example, DegreeDef item1 360 gives row 359.
                int iRow = item1 - 1;
                if (defType == TInterpKey300.PointDef && item1 > maxPointsCount) return -1;
                return iRow;
            }

            case TInterpKey300.QuadrantDef:
            case TInterpKey300.HemiDef:
            case TInterpKey300.ElementDef:
            case TInterpKey300.ModeDef:
            case TInterpKey300.RayDef:
            case TInterpKey300.HouseDef:
            case TInterpKey300.SignDef:
                // Each item1 has 3 sub-rows. SignDef item1 5, item2 2 gives 4 × 3 + 1 = 13.
                return (item1 - 1) * 3 + (item2 - 1);

            case TInterpKey300.PointInHouseDef:
            case TInterpKey300.PointInSignDef:
            case TInterpKey300.SignOnHouseDef:
            {
                // Each item1 has 12 rows. PointInSignDef point 3 in sign 12 gives 2 × 12 + 11 =
                // 35.
                int iRow = (item1 - 1) * 12 + (item2 - 1);
                if (defType != TInterpKey300.SignOnHouseDef && item1 > maxPointsCount) return -1;
                return iRow;
            }

            case TInterpKey300.PointAspectPointDef:
            {
                int p1 = item1, p2 = item2, p3 = item3;
                int iRow;
                if (fHeader.VersionInt >= 200)
                {
                    // A zero pointer at slot 22 selects a layout where the lower point number
                    // comes first. For version 300 with 50 points and 10 aspects, (2, 3, 1) swaps
                    // to (1, 3, 2) and gives (0 × 10 + 2) × 50 + 1 = 101. A non-zero slot 22, as
                    // in a converted version 200 file, uses point-point-aspect order without
                    // swapping.
                    if (fHeader.IndexPointer[kHeader300KeyCount - 1] == 0)
                    {
                        if (p3 < p1)
                        { int t = p3; p3 = p1; p1 = t; }
                        if (fHeader.VersionInt >= 300)
                            iRow = ((p1 - 1) * fHeader.NumMappedAspects + (p2 - 1)) * maxPointsCount + (p3 - 1);
                        else
                            iRow = ((p1 - 1) * maxPointsCount + (p3 - 1)) * fHeader.NumMappedAspects + (p2 - 1);
                    }
                    else
                        iRow = ((p1 - 1) * maxPointsCount + (p3 - 1)) * fHeader.NumMappedAspects + (p2 - 1);
                }
                else
                {
                    if (p3 < p1) { int t = p3; p3 = p1; p1 = t; }
                    iRow = ((p1 - 1) * maxPointsCount - (p1 - 1) * (p1 - 2) / 2 + (p3 - p1)) * fHeader.NumMappedAspects + (p2 - 1);
                }
                // The point bound is checked after the swap, so it applies to the values actually
                // used.
                if (p1 > maxPointsCount || p3 > maxPointsCount) return -1;
                return iRow;
            }

            case TInterpKey300.MidPointKey:
            {
                int p1 = item1, p2 = item2;
                // Pair order does not matter: (5, 3) and (3, 5) both give 2 × 50 + 4 = 104 when
                // maxPointsCount is 50.
                if (p2 < p1) { int t = p2; p2 = p1; p1 = t; }
                if (p1 > maxPointsCount || p2 > maxPointsCount) return -1;
                return (p1 - 1) * maxPointsCount + (p2 - 1);
            }

            case TInterpKey300.PointOnMidpointKey:
            case TInterpKey300.MidPointOnPointKey:
            {
                int p1 = item1, p2 = item2, p3 = item3;
                // MidPointOnPointKey rotates (a, b, c) to (c, a, b), so both keys become a point
                // followed by a sorted midpoint pair. PointOnMidpoint (1, 4, 2) and
                // MidPointOnPoint (4, 2, 1) both give 0 + 1 × 50 + 3 = 53 with 50 points.
                if (defType == TInterpKey300.MidPointOnPointKey)
                { int t = p3; p3 = p2; p2 = p1; p1 = t; }
                if (p3 < p2) { int t = p3; p3 = p2; p2 = t; }
                return (p1 - 1) * maxPointsCount * maxPointsCount + (p2 - 1) * maxPointsCount + (p3 - 1);
            }

            case TInterpKey300.InterChartDef:
                return 0;

            default:
                return -1;
        }
    }

    /// <summary>
    /// Absolute record position = fIndexOrigin + IndexPointer[key] + row × 6. With origin 218,
    /// pointer 1 and row 2, that is 218 + 1 + 12 = 231.
    /// </summary>
    public virtual int GetIndexLocation(TInterpKey300 defType, int item1, int item2, int item3)
    {
        if (fHeader.IndexPointer[(int)defType] == 0)
            return -1;
        int ordNumber = GetOrdinalPosition(defType, item1, item2, item3);
        if (ordNumber < 0)
            return -1;
        int rel = fHeader.IndexPointer[(int)defType] + ordNumber * IndexRecLen;
        // A negative sum, from a negative pointer or integer overflow, is treated as no text.
        if (rel < 0) return -1;
        return rel + fIndexOrigin;
    }

    /// <summary>
    /// The item numbers are ignored because Title always maps to row 0. On failure, the returned
    /// string is the error message.
    /// </summary>
    public virtual string title
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            getInterpText(TInterpKey300.Title, 0, 0, 0, sb);
            return sb.ToString();
        }
    }

    public virtual string copyright
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            getInterpText(TInterpKey300.CopyrightDef, 0, 0, 0, sb);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Estimates text bytes as the bytes after fIndexOrigin minus 6 × the item combinations of each
    /// present key, skipping zero counts. With only DegreeDef present in a 10,000-byte file whose
    /// origin is 218, it gives 10000 − 218 − 2160 = 7622.
    /// </summary>
    public virtual int sizeBytesOfStoredText()
    {
        if (fileData == null) return 0;
        int textSize = fileData.Length - fIndexOrigin;
        for (int i = 0; i <= kLastStoredKey; i++)
        {
            if (fHeader.IndexPointer[i] != 0)
            {
                var key = (TInterpKey300)i;
                getCountsForKey(key, out int c1, out int c2, out int c3);
                int itemCount = c1;
                if (c2 > 0) itemCount *= c2;
                if (c3 > 0) itemCount *= c3;
                textSize -= itemCount * IndexRecLen;
            }
        }
        return textSize;
    }

    // -----------------------------------------------------------------------
    // Internal storage management
    // -----------------------------------------------------------------------

    public virtual void importToInternalStorage()
    {
        // Each key from 0 to 21 with a positive pointer gets a list of GetOrdinalCount empty
        // strings, filled by walking every item combination. Keys without a pointer end with an
        // empty list.
        for (int i = 0; i <= kLastStoredKey; i++)
        {
            var key = (TInterpKey300)i;
            interpsByKey[i].Clear();
            if (fHeader.IndexPointer[i] > 0)
            {
                var arr = interpsByKey[i];
                arr.Clear();
                int maxIndex = GetOrdinalCount(key);
                if (maxIndex > 0)
                {
                    for (int j = 0; j < maxIndex; j++)
                        arr.Add("");
                }
                getCountsForKey(key, out int item1Count, out int item2Count, out int item3Count);
                if (item1Count != 0)
                {
                    int item1 = 1, item2 = 1, item3 = 1;
                    // Works like an odometer: item3 changes fastest, then item2, then item1. The
                    // loop ends once item1 passes its count.
                    while (true)
                    {
                        int ord = GetOrdinalPosition(key, item1, item2, item3);
                        // Rows outside the list are skipped. Swapped pairs that map to the same
                        // row read the same record, so the value does not change.
                        if (ord >= 0 && ord < arr.Count)
                        {
                            int k = GetIndexLocation(key, item1, item2, item3);
                            if (k >= 0)
                            {
                                string s = getStringAtIndex(k);
                                if (s.Length > 0)
                                    arr[ord] = s;
                            }
                        }
                        item3++;
                        if (item3 > item3Count)
                        {
                            item3 = 1;
                            item2++;
                            if (item2 > item2Count)
                            {
                                item2 = 1;
                                item1++;
                                if (item1 > item1Count)
                                    break;
                            }
                        }
                    }
                }
            }
        }
        // From now on, lookups read the lists instead of fileData.
        interpsStoredInternally = true;
    }

    public virtual byte[] exportToData()
    {
        // First, go through stored data, and if it is entirely blank, remove it...
        for (int i = 0; i <= kLastStoredKey; i++)
        {
            var arr = interpsByKey[i];
            if (arr.Count != 0)
            {
                bool allEmpty = true;
                foreach (var s in arr)
                {
                    if (s.Length > 0)
                    {
                        allEmpty = false;
                        break;
                    }
                }
                if (allEmpty)
                    arr.Clear();
            }
        }

        // Copy current header
        int[] tempPointers = new int[kHeader300KeyCount];
        // Slot 22 keeps its loaded value; slots 0 to 21 are recomputed below.
        Array.Copy(fHeader.IndexPointer, tempPointers, kHeader300KeyCount);

        int lastRelativePointer = 0;
        for (int i = 0; i <= kLastStoredKey; i++)
        {
            var arr = interpsByKey[i];
            if (arr.Count == 0)
            {
                tempPointers[i] = 0;
            }
            else
            {
                // Relative offset after data. First item offset = 1, Second = 7, etc.
                tempPointers[i] = 1 + lastRelativePointer * IndexRecLen;
                // For example, a first key with 360 rows gets pointer 1, and the next key gets 1 +
                // 360 × 6 = 2161.
                lastRelativePointer += arr.Count;
            }
        }

        // Calculate total output size
        int indexSectionSize = (lastRelativePointer + 1) * IndexRecLen;
        // The header and aspect-table area keeps the loaded file's length and is copied from
        // fileData. If fileData is null, that area stays zero except for the header fields written
        // below.
        int headerSize = fIndexOrigin;
        int totalIndexSize = headerSize + indexSectionSize;

        byte[] headerAndIndex = new byte[totalIndexSize];
        if (fileData != null && fIndexOrigin <= fileData.Length)
            Array.Copy(fileData, 0, headerAndIndex, 0, fIndexOrigin);

        // Overwrite leading header fields with the working copy
        fHeader.IndexPointer = tempPointers;
        // Only the header fields are overwritten. The mapped-aspect tables that follow come from
        // the copied bytes.
        byte[] headerData = interpHeader300AsData();
        Array.Copy(headerData, 0, headerAndIndex, 0, headerData.Length);

        // Build the blob data
        var dataBytes = new List<byte>();
        for (int i = 0; i <= kLastStoredKey; i++)
        {
            var arr = interpsByKey[i];
            if (arr.Count != 0)
            {
                for (int jj = 0; jj < arr.Count; jj++)
                {
                    byte[] b = Cp1252.GetBytes(arr[jj]);
                    // Stores a 1-based absolute offset: the first text byte sits at
                    // headerAndIndex.Length and is stored as that value + 1. Empty strings get
                    // offset 0 and length 0, which readers treat as no text.
                    int offset = headerAndIndex.Length + dataBytes.Count + 1;
                    short len = (short)b.Length;
                    if (len <= 0) offset = 0;
                    // Mirrors GetIndexLocation: origin + key pointer + row × 6.
                    int indexPos = fIndexOrigin + tempPointers[i] + jj * IndexRecLen;
                    BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(headerAndIndex, indexPos, 4), offset);
                    BinaryPrimitives.WriteInt16LittleEndian(new Span<byte>(headerAndIndex, indexPos + 4, 2), len);
                    if (len > 0)
                        dataBytes.AddRange(b);
                }
            }
        }

        // The final bytes are the header and index area followed by the text blob.
        var result = new byte[headerAndIndex.Length + dataBytes.Count];
        Array.Copy(headerAndIndex, result, headerAndIndex.Length);
        for (int i = 0; i < dataBytes.Count; i++)
            result[headerAndIndex.Length + i] = dataBytes[i];

        return result;
    }

    /// <summary>
    /// Any exception from building or writing the data gives false; nothing is thrown.
    /// </summary>
    public virtual bool exportToFileName(string fileNameWithPath)
    {
        try
        {
            byte[] data = exportToData();
            File.WriteAllBytes(fileNameWithPath, data);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Imports first if needed, then walks every item combination of every key. For each one it
    /// compares the stored-mode text with the file-mode text from getInterpTextFromFile.
    /// </summary>
    public virtual void compareInternalStorageToFile()
    {
        // Diagnostic function — compare stored vs file
        if (!interpsStoredInternally)
            importToInternalStorage();

        for (int i = 0; i <= kLastStoredKey; i++)
        {
            var key = (TInterpKey300)i;
            getCountsForKey(key, out int c1, out int c2, out int c3);
            if (c1 == 0) continue;
            int item1 = 1, item2 = 1, item3 = 1;
            while (true)
            {
                var sb1 = new System.Text.StringBuilder();
                getInterpText(key, item1, item2, item3, sb1);
                var sb2 = new System.Text.StringBuilder();
                getInterpTextFromFile(key, item1, item2, item3, sb2);
                if (sb1.ToString() != sb2.ToString())
                {
                    // Discrepancy found
                }
                item3++;
                if (item3 > c3)
                {
                    item3 = 1;
                    item2++;
                    if (item2 > c2)
                    {
                        item2 = 1;
                        item1++;
                        if (item1 > c1)
                            break;
                    }
                }
            }
        }
    }

    // Header as data blob
    private byte[] interpHeader300AsData()
    {
        // Writes the header in file layout. A version 200 header gets 20 pointers, with the 20th
        // taken from slot 22, which undoes convert200HeaderTo300. The result is 154 bytes for
        // version 200 and 166 for version 300.
        var list = new List<byte>();
        BinaryIO.WriteInt16(list, fHeader.VersionInt);
        int keyCount = fHeader.VersionInt == 200 ? kHeader200KeyCount : kHeader300KeyCount;
        for (int i = 0; i < keyCount; i++)
            BinaryIO.WriteInt32(list, keyCount == kHeader200KeyCount && i == keyCount - 1
                ? fHeader.IndexPointer[kHeader300KeyCount - 1] : fHeader.IndexPointer[i]);
        BinaryIO.WriteInt16(list, fHeader.NumMappedAspects);
        for (int i = 0; i < 7; i++)
            BinaryIO.WriteInt16(list, fHeader.UseWeighting[i]);
        for (int i = 0; i < 7; i++)
            for (int j = 0; j < 2; j++)
                BinaryIO.WriteSingle(list, fHeader.ScoreLimit[i, j]);
        return list.ToArray();
    }

    // -----------------------------------------------------------------------
    // External services: SE extra body interps, fixed star interps
    // -----------------------------------------------------------------------

    public virtual string extraBodyInterpsForBodyNumber(int bodyNumber)
    {
        // Loaded once from a plist in the application folder. A missing or zero-length file
        // returns a message without caching, so the next call checks for the file again.
        if (_extraBodyInterps == null)
        {
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "SEExtraBodiesInterps.plist");
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                return "Interpretations file not found.";
            _extraBodyInterps = LoadExtraBodyPlist(path);
        }
        // Keys are body numbers in invariant culture; for example, body 1234 looks up "1234".
        string key = bodyNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An empty string is treated the same as a missing entry.
        if (_extraBodyInterps.TryGetValue(key, out string? value) && value.Length > 0)
            return value;
        return "This body is not included in this set of interpretations.";
    }

    public virtual string fixedStarInterpsForStarName(string starName)
    {
        if (_fixedStarInterps == null)
        {
            // Loaded only once: if the file is absent, an empty dictionary is cached and later
            // calls do not look again.
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "AGSample.txt");
            _fixedStarInterps = LoadFixedStarFile(path);
        }
        // Names must match exactly, including case, because the dictionary uses an ordinal
        // comparer.
        if (!_fixedStarInterps.TryGetValue(starName, out string? value) || string.IsNullOrEmpty(value))
            return "This star does not have any interpretation text.";
        return value + "\n\n" + kFixedStarCopyright;
    }

    /// <summary>
    /// Reads the root's first dict element and pairs each key element with the next string element.
    /// A key followed by other value types stays pending until the next key or string. A load or
    /// parse failure yields an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> LoadExtraBodyPlist(string path)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return dict;

        try
        {
            var doc = System.Xml.Linq.XDocument.Load(path);
            var rootDict = doc.Root?.Element("dict");
            if (rootDict == null) return dict;

            string? currentKey = null;
            foreach (var el in rootDict.Elements())
            {
                if (el.Name.LocalName == "key")
                    currentKey = el.Value;
                else if (currentKey != null && el.Name.LocalName == "string")
                {
                    // For a repeated key, the last value wins.
                    dict[currentKey] = el.Value;
                    currentKey = null;
                }
            }
        }
        catch (Exception) { }
        return dict;
    }

    /// <summary>
    /// Trims each line and skips blank lines and lines starting with ";". The second
    /// comma-separated field is ignored, so "Name,field,Text" stores "Text" under "Name". For a
    /// repeated name, the last line wins.
    /// </summary>
    private static Dictionary<string, string> LoadFixedStarFile(string path)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return dict;

        try
        {
            // Decoded with the MacRoman helper, not the Cp1252 used for .int text. Splitting on CR
            // and LF separately turns CRLF endings into extra blank lines, which the loop skips.
            string content = MacRoman.GetString(File.ReadAllBytes(path));
            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.None);
            foreach (string l in lines)
            {
                string s = l.Trim();
                if (s.Length == 0 || s.StartsWith(";")) continue;
                int c1 = s.IndexOf(kFixedStarDelimiter, StringComparison.Ordinal);
                if (c1 < 0) continue;
                int c2 = s.IndexOf(kFixedStarDelimiter, c1 + 1, StringComparison.Ordinal);
                if (c2 < 0) continue;
                string name = s.Substring(0, c1).Trim();
                string text = s.Substring(c2 + 1).Trim();
                if (name.Length > 0)
                    dict[name] = text;
            }
        }
        catch (Exception) { }
        return dict;
    }
}
