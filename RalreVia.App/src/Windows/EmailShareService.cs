// EmailShareService.cs — sends a generated image or PDF chart-reading export as
// a mail attachment through the user's default email client, using Simple MAPI
// (<c>MAPISendMail</c> in MAPI32.DLL).
//
// The export is written to a per-operation subfolder of <c>%TEMP%\AstroGold\
// Email\</c>, then handed to MAPI as a real attached file.
//
// MAPI's <c>MAPI_DIALOG</c>/<c>MAPI_LOGON_UI</c> flags show the client's own
// compose window, so the user always reviews — and can still edit the subject
// or body — before anything is sent.
//
// Failures are reported with a WPF message box.
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RalreVia.App.Windows;

/// <summary>
/// Holds no shared mutable state: each send gets its own temp folder and its own background thread.
/// </summary>
internal static class EmailShareService
{
    // MAPI flag values (winmail.h).
    private const int MapiLogonUi = 0x0001;
    /// <summary>
    /// Both send paths combine MapiLogonUi and MapiDialog, so MAPI opens its compose window instead
    /// of sending without showing it.
    /// </summary>
    private const int MapiDialog = 0x0008;

    // MAPI return values (winmail.h).
    private const int MapiSuccess = 0;
    /// <summary>
    /// Returned when the user cancels the compose window; it is treated like success, so no error
    /// box appears.
    /// </summary>
    private const int MapiUserAbort = 1;
    /// <summary>
    /// Also used as this class's own failure code when MAPI32.DLL cannot be loaded or the send
    /// throws an exception.
    /// </summary>
    private const int MapiNotSupported = 26;

    /// <summary>
    /// The W and A structs describe the same native layout field for field and differ only in
    /// string marshalling (UTF-16 or the ANSI code page). Sequential layout depends on field order,
    /// so the order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessageW
    {
        public int Reserved;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Subject;
        [MarshalAs(UnmanagedType.LPWStr)] public string? NoteText;
        [MarshalAs(UnmanagedType.LPWStr)] public string? MessageType;
        [MarshalAs(UnmanagedType.LPWStr)] public string? DateReceived;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ConversationId;
        public int Flags;
        public IntPtr Originator;
        /// <summary>
        /// Both send paths leave this at zero with a null Recips, so the compose window opens with
        /// no recipients.
        /// </summary>
        public int RecipCount;
        public IntPtr Recips;
        public int FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public int Reserved;
        public int Flags;
        /// <summary>
        /// -1 tells MAPI not to place the attachment at a position inside the body text.
        /// </summary>
        public int Position;
        [MarshalAs(UnmanagedType.LPWStr)] public string? PathName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? FileName;
        public IntPtr FileType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiMessageA
    {
        public int Reserved;
        [MarshalAs(UnmanagedType.LPStr)] public string? Subject;
        [MarshalAs(UnmanagedType.LPStr)] public string? NoteText;
        [MarshalAs(UnmanagedType.LPStr)] public string? MessageType;
        [MarshalAs(UnmanagedType.LPStr)] public string? DateReceived;
        [MarshalAs(UnmanagedType.LPStr)] public string? ConversationId;
        public int Flags;
        public IntPtr Originator;
        public int RecipCount;
        public IntPtr Recips;
        public int FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct MapiFileDescA
    {
        public int Reserved;
        public int Flags;
        public int Position;
        [MarshalAs(UnmanagedType.LPStr)] public string? PathName;
        [MarshalAs(UnmanagedType.LPStr)] public string? FileName;
        public IntPtr FileType;
    }

    [DllImport("MAPI32.DLL", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MAPISendMailW(IntPtr session, IntPtr uiParam, ref MapiMessageW message, int flags, int reserved);

    /// <summary>
    /// With BestFitMapping on and ThrowOnUnmappableChar off, characters missing from the ANSI code
    /// page are replaced instead of raising an error. A non-ASCII path can therefore reach MAPI
    /// altered.
    /// </summary>
    [DllImport("MAPI32.DLL", EntryPoint = "MAPISendMail", CharSet = CharSet.Ansi, ExactSpelling = true, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    private static extern int MAPISendMailA(IntPtr session, IntPtr uiParam, ref MapiMessageA message, int flags, int reserved);

    public static void EmailImage(Window owner, ExportShareContent content)
    {
        try
        {
            // Rendering, creating the folder, encoding and writing all happen inside this try, so
            // each failure becomes a message box. SendWithAttachment only starts a thread, and
            // MAPI errors are reported there instead.
            BitmapSource bitmap = content.RenderBitmap();
            string filePath = CreateTempAttachmentPath(content.DefaultFileName, ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The using block closes the PNG before MAPI opens it.
            using (var stream = File.Create(filePath))
            {
                encoder.Save(stream);
            }
            SendWithAttachment(filePath, content.Title);
        }
        catch (Exception ex)
        {
            ShowError(owner, $"Unable to prepare the image for email:\n\n{ex.Message}");
        }
    }

    public static void EmailPdf(Window owner, PaginatedExportContent content)
    {
        // Unlike EmailImage, this call is not inside a try, so its exceptions reach the caller.
        string filePath = CreateTempAttachmentPath(content.DefaultFileName, ".pdf");
        // A null result ends the operation without sending. Replace prompting is off because the
        // new GUID folder starts empty.
        if (PaginatedExportService.SavePdfToFile(owner, content, filePath, promptOnReplace: false) is null)
            return;

        SendWithAttachment(filePath, content.Title);
    }

    /// <summary>
    /// Per-operation subfolder of <c>%TEMP%\AstroGold\Email\</c>, so the
    /// attachment keeps its exact <paramref name="fileName"/> and a concurrent
    /// export can never reuse the same path.
    /// </summary>
    private static string CreateTempAttachmentPath(string fileName, string extension)
    {
        string safeFileName = ExportShareService.SanitizeFileName(fileName);
        string directory = Path.Combine(
            Path.GetTempPath(),
            "RalreVia",
            "Email",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The extension is added after sanitizing, so sanitizing works on the bare name only.
        return Path.Combine(directory, safeFileName + extension);
    }

    private static void SendWithAttachment(string filePath, string subject)
    {
        // Simple MAPI is called from a short-lived background STA thread so the
        // compose dialog does not block the WPF dispatcher thread.
        var thread = new Thread(() =>
        {
            int result;
            try
            {
                result = MapiSend(filePath, subject);
            }
            catch (Exception)
            {
                // Any exception from MapiSend, for example during marshalling, is reported as code
                // 26.
                result = MapiNotSupported;
            }

            // Best-effort cleanup of the temporary attachment folder.
            try
            {
                // The folder is deleted only after MapiSend returns, so the file exists for the
                // whole MAPI call. Only the GUID folder and its contents are removed; the parent
                // Email folder stays.
                string? directory = Path.GetDirectoryName(filePath);
                if (directory is not null)
                    Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Any code other than 0 or 1 shows the error box, e.g. 26 when MAPI32.DLL is absent.
            if (result != MapiSuccess && result != MapiUserAbort)
            {
                // MessageBox has to run on the UI thread, so the call is posted to the dispatcher.
                // If Application.Current is null, nothing is shown. MainWindow is the owner
                // because the caller's window is not captured here.
                Application.Current?.Dispatcher.BeginInvoke(() =>
                    ShowError(
                        Application.Current.MainWindow,
                        "Unable to open an email compose window. No compatible (MAPI) email app " +
                        $"appears to be set up on this PC.\n\nYou can use Save Image / Save PDF instead " +
                        $"and attach the file to an email manually. (MAPI error {result})"));
            }
        })
        { IsBackground = true };

        // SetApartmentState must be called before Start, or it throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private static int MapiSend(string filePath, string subject)
    {
        // Prefer the wide-character API so non-ASCII file names round-trip
        // correctly; fall back to ANSI if the Unicode export is absent.
        try
        {
            return MapiSendUnicode(filePath, subject);
        }
        catch (EntryPointNotFoundException)
        {
            // Only a missing Unicode entry point falls back to ANSI. A missing DLL returns 26 at
            // once, since the ANSI call would load the same DLL.
            return MapiSendAnsi(filePath, subject);
        }
        catch (DllNotFoundException)
        {
            return MapiNotSupported;
        }
    }

    private static int MapiSendUnicode(string filePath, string subject)
    {
        var descriptor = new MapiFileDescW
        {
            Position = -1,
            PathName = filePath,
            FileName = Path.GetFileName(filePath)
        };
        // Files is a pointer to an unmanaged array, here holding one descriptor, so the struct is
        // copied into unmanaged memory.
        IntPtr descriptorPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
        try
        {
            // false because the new block holds no earlier structure to free. The marshaller makes
            // native copies of the path strings.
            Marshal.StructureToPtr(descriptor, descriptorPtr, false);
            var message = new MapiMessageW
            {
                Subject = subject,
                NoteText = "",
                FileCount = 1,
                Files = descriptorPtr
            };
            // A zero session lets MAPI open a temporary session, with logon UI allowed. A zero
            // uiParam gives the dialog no parent window.
            return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, ref message, MapiLogonUi | MapiDialog, 0);
        }
        finally
        {
            // DestroyStructure frees the native string copies and must run before FreeHGlobal
            // releases the block that points to them.
            Marshal.DestroyStructure<MapiFileDescW>(descriptorPtr);
            Marshal.FreeHGlobal(descriptorPtr);
        }
    }

    /// <summary>
    /// Mirrors MapiSendUnicode but uses the ANSI structs and entry point.
    /// </summary>
    private static int MapiSendAnsi(string filePath, string subject)
    {
        var descriptor = new MapiFileDescA
        {
            Position = -1,
            PathName = filePath,
            FileName = Path.GetFileName(filePath)
        };
        IntPtr descriptorPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescA>());
        try
        {
            Marshal.StructureToPtr(descriptor, descriptorPtr, false);
            var message = new MapiMessageA
            {
                Subject = subject,
                NoteText = "",
                FileCount = 1,
                Files = descriptorPtr
            };
            return MAPISendMailA(IntPtr.Zero, IntPtr.Zero, ref message, MapiLogonUi | MapiDialog, 0);
        }
        finally
        {
            Marshal.DestroyStructure<MapiFileDescA>(descriptorPtr);
            Marshal.FreeHGlobal(descriptorPtr);
        }
    }

    /// <summary>
    /// owner is null when Application.Current.MainWindow is null, so the box is then shown without
    /// an owner.
    /// </summary>
    private static void ShowError(Window? owner, string message)
    {
        if (owner is not null)
            MessageBox.Show(owner, message, "Email", MessageBoxButton.OK, MessageBoxImage.Error);
        else
            MessageBox.Show(message, "Email", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
