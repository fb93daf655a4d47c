using System;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.ChartCalcs;

namespace RalreVia.Rendering.Pages;

public sealed class AGPageObjectListExtraBodyDownloadsRequestedEventArgs : EventArgs {
    public AGPageObjectList list { get; init; }
}

public sealed class AGPageObjectListFullListPdfRequestedEventArgs : EventArgs {
    public AGPageObjectList list { get; init; }
    public System.Windows.Controls.MenuItem? menuItem { get; init; }
}
