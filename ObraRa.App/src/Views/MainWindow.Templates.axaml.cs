/*
 * Builds in code the panel and item templates that MainWindow uses: a one-row tile strip,
 * clickable tiles, lines marked ok, and import rows with a Show button. Each template makes fresh
 * controls for every item and ties them to it through bindings by property name, so any item with
 * matching properties works. Clicks go to OnTileClick and OnRevealImport, which find their item
 * through Tag; that is why those two templates are instance methods and the others static.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ObraRa.App.ViewModels;

namespace ObraRa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rows = 1 puts every tile in a single row of equal cells; four items each get a quarter of
    /// the width.
    /// </summary>
    private static FuncTemplate<Panel?> CreateTilePanelTemplate() =>
        new(() => new UniformGrid { Rows = 1 });

    private FuncDataTemplate<object> CreateTileTemplate() =>
        new((_, _) =>
        {
            var button = new Button { Margin = new Thickness(0, 0, 4, 0) };
            button.Classes.Add("tile");
            // The "selected" class follows Selected on the tile's item, so styles can mark the
            // selected tile without a separate visual state.
            button.BindClass("selected", new Binding("Selected"), null!);
            button.Click += OnTileClick;
            // Tag holds the item's Tab so OnTileClick can tell which tile was clicked from the
            // sender alone.
            button.Bind(Control.TagProperty, new Binding("Tab"));

            var content = new StackPanel { Spacing = 2 };
            button.Content = content;

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(header);

            var dot = new StateDot();
            dot.Bind(StateDot.StateProperty, new Binding("State"));
            header.Children.Add(dot);

            var title = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // The brush comes from a resource observable, so the text follows the "TextBrush"
            // resource when its value changes.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextBrush"));
            header.Children.Add(title);

            var subtitle = new TextBlock
            {
                Margin = new Thickness(15, 0, 0, 0),
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Value sits under the title, indented by 15, and long text is cut with an ellipsis
            // instead of growing the tile.
            subtitle.Bind(TextBlock.TextProperty, new Binding("Value"));
            subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("MutedBrush"));
            content.Children.Add(subtitle);

            return button;
        });

    private static FuncDataTemplate<object> CreateOkLineTemplate() =>
        new((_, _) =>
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // The dot is fixed to Ok rather than bound, so every line in this list shows as
            // passed.
            row.Children.Add(new StateDot { State = CheckState.Ok });

            var text = new TextBlock();
            text.Classes.Add("value");
            // An empty-path binding shows the item itself, so these items appear as their own
            // text.
            text.Bind(TextBlock.TextProperty, new Binding());
            row.Children.Add(text);

            return row;
        });

    private FuncDataTemplate<object> CreateImportTemplate() =>
        new((_, _) =>
        {
            // The dot and button columns size to their content, and the texts take the width left
            // between them.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            // Top alignment with a 6 top margin keeps the dot by the title line instead of centred
            // on both lines.
            var dot = new StateDot
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 8, 0)
            };
            dot.Bind(StateDot.StateProperty, new Binding("State"));
            grid.Children.Add(dot);

            var texts = new StackPanel { Spacing = 2 };
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            var name = new TextBlock();
            name.Classes.Add("value");
            name.Bind(TextBlock.TextProperty, new Binding("Title"));
            texts.Children.Add(name);

            var hint = new TextBlock { FontSize = 11.5 };
            hint.Classes.Add("hint");
            hint.Bind(TextBlock.TextProperty, new Binding("Detail"));
            texts.Children.Add(hint);

            var show = new Button { Content = "Show" };
            Grid.SetColumn(show, 2);
            show.Classes.Add("ghost");
            show.Classes.Add("small");
            // The button only appears for items whose CanReveal is true.
            show.Bind(Visual.IsVisibleProperty, new Binding("CanReveal"));
            show.Click += OnRevealImport;
            // Tag carries the whole item, not one property as on tiles, so OnRevealImport gets the
            // row's item.
            show.Bind(Control.TagProperty, new Binding());
            grid.Children.Add(show);

            return grid;
        });
}
