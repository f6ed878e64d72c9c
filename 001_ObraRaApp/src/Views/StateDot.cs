using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ObraRa.App.ViewModels;

namespace ObraRa.App.Views;

// SKELETON: to be written.
public sealed class StateDot : Control
{
    public static readonly StyledProperty<CheckState> StateProperty =
        AvaloniaProperty.Register<StateDot, CheckState>(nameof(State));

    public CheckState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }
}
