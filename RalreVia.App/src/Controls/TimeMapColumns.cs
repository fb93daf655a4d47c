using System.Windows;

namespace RalreVia.App.Controls;

/// <summary>The column rectangles of a dynamic time map (their heights are set where they are drawn).</summary>
public readonly record struct TimeMapColumns(Rect P1, Rect Aspect, Rect P2, Rect Method, Rect Graph, Rect Blank);
