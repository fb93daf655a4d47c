namespace RalreVia.Common.ChartInterps;

/// <summary>
/// Loads interp text from the standard package file (read-only) and lets the
/// user override individual entries via a separate user interps file
/// living in the writable user folder.
///
/// Layering order:
///   1. <see cref="interpsUser"/> slot - the user's own saved value.
///   2. The base interps - the loaded package file.
///
/// The user file is written by <see cref="saveUserEditsToFileIfNecessary"/>.
/// </summary>
public class InterpsWithUserEdits : Interps
{
    /// <summary>Auto-merged user interps. Non-null when userFilesPath is set.</summary>
    public Interps? interpsUser { get; protected set; }

    /// <summary>Reflects the most recent lookup: was the last hit found in InterpsUser?</summary>
    public bool lastLookupHasInterpsUser { get; protected set; }

    /// <summary>Reflects the most recent lookup: was the last hit found in the base interps (but not user)?</summary>
    public bool lastLookupHasInterpsBase { get; protected set; }

    /// <summary>True when the user-edits dict has changed since the last save.</summary>
    public bool userEditsNotSavedToFile { get; protected set; }

    /// <summary>
    /// Default ctor. privateFilesPath and userFilesPath are set separately.
    /// </summary>
    public InterpsWithUserEdits()
    {
    }

    public InterpsWithUserEdits(string privatePath, string userPath)
    {
        this.privateFilesPath = privatePath;
        this.userFilesPath = userPath;
    }

    // ---------------------------------------------------------------
    // Configuration
    // ---------------------------------------------------------------

    /// <summary>
    /// Create the user-edits Interps, sharing this object's privateFilesPath
    /// and userFilesPath.
    /// </summary>
    protected virtual void createInterpsUser()
    {
        interpsUser = new Interps
        {
            privateFilesPath = privateFilesPath,
            userFilesPath = userFilesPath
        };
        // A new layer holds no edits, so nothing is pending to save.
        userEditsNotSavedToFile = false;
    }

    // ---------------------------------------------------------------
    // Type changes (propagate to interpsUser)
    // ---------------------------------------------------------------

    public override void setInterpsType(InterpsType type)
    {
        // The base type is set first, then the user layer follows it. External mode drops the user
        // layer, along with any edits it held that were not saved.
        base.setInterpsType(type);

        // External mode disables user edits.
        if (type == InterpsType.InterpsType_External)
        {
            interpsUser = null;
            return;
        }

        if (string.IsNullOrEmpty(userFilesPath))
        {
            return;
        }

        // Lazily create the user-edits Interps on first use.
        if (interpsUser == null)
        {
            // The layer is created only on a non-external type with a user folder set; the
            // constructors never create it.
            createInterpsUser();
        }
        // Non-null here, because it was created just above when missing. An existing layer is kept
        // and switched to the new type.
        interpsUser!.setInterpsTypeUser(type);
    }

    // ---------------------------------------------------------------
    // Lookup with layered fallback
    // ---------------------------------------------------------------

    public override bool getInterpText(TInterpKey300 defType, int item1, int item2, int item3, System.Text.StringBuilder interpText)
    {
        // Reset flags up front so partial / no-hit cases observe a clean state.
        lastLookupHasInterpsUser = false;
        lastLookupHasInterpsBase = false;

        if (interpsUser != null)
        {
            // The user layer wins; the base is consulted only when the user layer has no entry.
            lastLookupHasInterpsUser = interpsUser.getInterpText(defType, item1, item2, item3, interpText);
            if (lastLookupHasInterpsUser)
            {
                return true;
            }
        }

        lastLookupHasInterpsBase = base.getInterpText(defType, item1, item2, item3, interpText);
        return lastLookupHasInterpsBase;
    }

    /// <summary>
    /// Two-side lookup that reports whether each layer has its own copy. Used by
    /// the editor UI which shows both the base (reference) and the user (editable)
    /// versions side-by-side.
    /// </summary>
    public virtual void getInterpTextBoth(TInterpKey300 defType, int item1, int item2, int item3, System.Text.StringBuilder interpTextBase, System.Text.StringBuilder interpTextUser)
    {
        lastLookupHasInterpsBase = false;
        // Each layer is checked separately so its buffer is filled only when that layer has its
        // own entry. Both sides are reported, unlike getInterpText.
        if (base.hasInterpsText(defType, item1, item2, item3))
        {
            lastLookupHasInterpsBase = base.getInterpText(defType, item1, item2, item3, interpTextBase);
        }

        lastLookupHasInterpsUser = false;
        if (interpsUser != null && interpsUser.hasInterpsText(defType, item1, item2, item3))
        {
            lastLookupHasInterpsUser = interpsUser.getInterpText(defType, item1, item2, item3, interpTextUser);
        }
    }

    /// <summary>
    /// Combine the copyright text from base + user (when both exist) into a single
    /// concatenated string.
    /// </summary>
    public virtual bool getInterpsCopyrightText(System.Text.StringBuilder interpText)
    {
        var baseText = new System.Text.StringBuilder();
        var userText = new System.Text.StringBuilder();
        getInterpTextBoth(TInterpKey300.CopyrightDef, 0, 0, 0, baseText, userText);

        // When neither layer has text, the caller's buffer is left as passed, and the result
        // reflects whatever it already held.
        if (baseText.Length > 0 && userText.Length > 0)
        {
            interpText.Clear();
            interpText.Append(baseText);
            interpText.Append("\n\nEdited portions of text have this additional notice:\n");
            interpText.Append(userText);
        }
        else if (baseText.Length > 0)
        {
            interpText.Clear();
            interpText.Append(baseText);
        }
        else if (userText.Length > 0)
        {
            interpText.Clear();
            interpText.Append(userText);
        }

        return interpText.Length > 0;
    }

    /// <summary>
    /// Write an edit into the user interps (or into this object when there is
    /// no user layer). The slot is only marked unsaved when its value changes.
    /// </summary>
    public virtual bool setInterpText(TInterpKey300 defType, int item1, int item2, int item3, string interpText)
    {
        // With no user layer, the edit goes into this object itself, so a later save writes this
        // object's own file.
        var target = interpsUser ?? this;
        // interpsByKey is only usable after the text has been imported into internal storage.
        if (!target.interpsStoredInternally)
        {
            target.importToInternalStorage();
        }

        var dict = target.interpsByKey[(int)defType];
        // Pad the list to slot count if needed
        if (dict.Count == 0)
        {
            var ordinal = target.GetOrdinalCount(defType);
            for (int i = 0; i < ordinal; i++)
                dict.Add("");
        }
        // Aspect keys are stored under a mapped aspect number. A mapped value of 0 cannot be
        // stored, and the edit is rejected.
        if (defType == TInterpKey300.PointAspectPointDef)
        {
            item2 = target.MappedAspect(item2);
            if (item2 == 0) return false;
        }
        var position = target.GetOrdinalPosition(defType, item1, item2, item3);
        // An out-of-range position is rejected without marking anything unsaved.
        if (position < 0 || position >= dict.Count) return false;

        var oldValue = dict[position];
        // Writing identical text leaves the unsaved flag alone, so no file write is triggered.
        // True is returned either way.
        if (interpText != oldValue)
        {
            dict[position] = interpText;
            // Updated so the UI reflects whether the slot now holds user text, or was cleared.
            lastLookupHasInterpsUser = interpText.Length > 0;
            userEditsNotSavedToFile = true;
        }
        return true;
    }

    /// <summary>
    /// Write any pending edits through to the user file. Returns true on
    /// success or when there was nothing to do.
    /// </summary>
    public virtual bool saveUserEditsToFileIfNecessary()
    {
        if (!userEditsNotSavedToFile) return true;

        var target = interpsUser ?? this;
        // Without a file name nothing is written and the flag stays set, so a later call retries.
        if (string.IsNullOrEmpty(target.fileName))
            return false;

        var success = target.exportToFileName(target.fileName!);
        // The flag is cleared only after a successful write.
        if (success) userEditsNotSavedToFile = false;
        return success;
    }

    // ---------------------------------------------------------------
    // Static helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Approximate size of the stored interp text across every interps type,
    /// expressed in millions of words (stored bytes / 6).
    /// </summary>
    public static string interpsAboutText()
    {
        long totalBytes = 0;
        var iets = new Interps();
        // Sums the stored text of interps types 0 to 8.
        for (int i = 0; i < 9; i++)
        {
            iets.interpsType = (InterpsType)i;
            totalBytes += iets.sizeBytesOfStoredText();
        }
        // Stored bytes are divided by 6 per word: 60,000,000 bytes gives "~10.00M words".
        var totalCharacters = totalBytes / 6.0;
        return $"~{totalCharacters / 1_000_000.0:0.00}M words";
    }
}
