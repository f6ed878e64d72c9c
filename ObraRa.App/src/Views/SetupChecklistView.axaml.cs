/*
 * Code-behind that routes checklist button clicks to actions on the SetupStep or SetupChecklist
 * they belong to, and does nothing when that object or action is missing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ObraRa.App.ViewModels;

namespace ObraRa.App.Views;

public partial class SetupChecklistView : UserControl
{
    public SetupChecklistView()
    {
        InitializeComponent();
    }

    private void OnStep(object? sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a SetupStep runs anything; any other sender is ignored.
        if (sender is Button { Tag: SetupStep step })
        {
            step.Run?.Invoke();
        }
    }

    private void OnCopyPrompt(object? sender, RoutedEventArgs e)
    {
        (DataContext as SetupChecklist)?.CopyPrompt();
    }

    private void OnHide(object? sender, RoutedEventArgs e)
    {
        (DataContext as SetupChecklist)?.Hide?.Invoke();
    }
}
