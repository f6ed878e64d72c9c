using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ObraRa.App.ViewModels;

namespace ObraRa.App.Views;

/// <summary>The small coloured dot before a status: green ok, amber attention, grey idle, blue working.</summary>
public sealed class StateDot : Control
{
    private const double Size = 8;

    public static readonly StyledProperty<CheckState> StateProperty =
        AvaloniaProperty.Register<StateDot, CheckState>(nameof(State));

    private static readonly IBrush Ok = Brush.Parse("#22C55E");
    private static readonly IBrush Attention = Brush.Parse("#F59E0B");
    private static readonly IBrush Idle = Brush.Parse("#6B7280");
    private static readonly IBrush Working = Brush.Parse("#3B82F6");

    static StateDot() => AffectsRender<StateDot>(StateProperty);

    public CheckState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    /// <summary>Centred in whatever height the row gives it, so rows need no alignment of their own.</summary>
    public override void Render(DrawingContext context)
    {
        var brush = State switch
        {
            CheckState.Ok => Ok,
            CheckState.Attention => Attention,
            CheckState.Working => Working,
            _ => Idle,
        };
        context.DrawEllipse(brush, null, new Point(Bounds.Width / 2, Bounds.Height / 2), Size / 2, Size / 2);
    }
}
