using System.Windows;
using System.Windows.Media.Imaging;

namespace RalreVia.App.Windows;

public partial class AboutWindow : Window
{
    public AboutWindow() {
        InitializeComponent();
        ContentRendered += AboutWindow_ContentRendered;
        IconImage.Source = LoadLargestIconFrame();
        VersionTextBlock.Text = "Version " + AppVersion.AboutVersionString;
        CopyrightTextBlock.Text = AppVersion.Copyright;
        InterpsRun.Text = RalreVia.Common.ChartInterps.InterpsWithUserEdits.interpsAboutText();
        SwissEphRun.Text = RalreVia.SwissEph.Swe.SEVersionString;
        try {
            var atlas = RalreVia.AcsAtlas.ACSAtlas.shared;
            AcsUsaRun.Text = atlas.versionStringUSA;
            AcsIntlRun.Text = atlas.versionStringInternational;
            AcsTzRun.Text = atlas.versionStringTimezones;
        }
        catch (System.InvalidOperationException) {
            AcsUsaRun.Text = "n/a";
            AcsIntlRun.Text = "n/a";
            AcsTzRun.Text = "n/a";
        }
    }

    private bool _firstPaintFixed = false;
    private void AboutWindow_ContentRendered(object? sender, System.EventArgs e) {
        // The flag limits the width nudge to the first ContentRendered.
        if (_firstPaintFixed)
            return;
        _firstPaintFixed = true;
        double savedWidth = Width;
        Width = savedWidth + 1;
        // The width is restored at Background priority, after the pending layout for the wider
        // size has run.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => Width = savedWidth);
    }

    private static BitmapSource? LoadLargestIconFrame() {
        try {
            var decoder = BitmapDecoder.Create(
                new System.Uri("pack://application:,,,/RalreVia;component/Assets/RalreVia.ico"),
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            BitmapFrame? best = null;
            // Keeps the frame with the greatest pixel width; on a tie the earlier frame is kept.
            foreach (var frame in decoder.Frames)
                if (best is null || frame.PixelWidth > best.PixelWidth)
                    best = frame;
            // A frozen image is read-only and can be shared across threads.
            if (best is not null && best.CanFreeze)
                best.Freeze();
            return best;
        }
        catch {
            // Any load failure leaves the icon image empty instead of stopping the window.
            return null;
        }
    }
}
