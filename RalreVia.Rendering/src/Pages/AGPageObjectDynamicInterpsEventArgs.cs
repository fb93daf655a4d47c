/*
 * Event data that carries a dynamic event, a dynamic run and event-list columns, each settable
 * only while the object is being initialised.
 */
using System;
using System.Windows;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Dynamic;

namespace RalreVia.Rendering.Pages;

public sealed class AGPageObjectDynamicInterpsEventArgs : System.EventArgs {
    public TDynamicEvent dynEvent { get; init; }
    public DynamicRun dynamicRun { get; init; }
    public TEventListColumns eventListColumns { get; init; }
}
