using System.Windows;

namespace RalreVia.App.Windows;

/// <summary>The Animator window: hosts <see cref="AnimatorVC"/>, which steps and runs the selected charts through <see cref="AppController"/>.</summary>
public partial class AnimatorController : Window
{
    public AnimatorController()
    {
        InitializeComponent();
    }
}
