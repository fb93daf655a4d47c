/*
 * Event data that carries a popup's main header, header and body text, each empty by default.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalreVia.Rendering.Pages;

public sealed class AGPageObjectPopupTextEventArgs : System.EventArgs {
    public string mainHeader { get; init; } = "";
    public string header { get; init; } = "";
    public string body { get; init; } = "";
}
