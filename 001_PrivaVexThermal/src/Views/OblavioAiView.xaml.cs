/*
 * Keeps the chat view scrolled to its newest entry and maps prompt-box keys onto the
 * troubleshooter view model. On each DataContext change it moves its collection-change handlers
 * from the old view model to the new one. Additions to either chat messages or proposed commands
 * then trigger a deferred scroll to the end.
 */
using PrivaVex.Thermal.ViewModels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrivaVex.Thermal.Views;

/// <summary>
/// Interaction logic for OblavioAiView.xaml
/// </summary>
public partial class OblavioAiView : UserControl
{
    public OblavioAiView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops it from calling into this view after the swap.
        if (e.OldValue is AiTroubleshooterViewModel oldVm)
        {
            oldVm.ChatMessages.CollectionChanged -= OnTimelineItemsChanged;
            oldVm.ProposedCommands.CollectionChanged -= OnTimelineItemsChanged;
        }

        if (e.NewValue is AiTroubleshooterViewModel newVm)
        {
            newVm.ChatMessages.CollectionChanged += OnTimelineItemsChanged;
            newVm.ProposedCommands.CollectionChanged += OnTimelineItemsChanged;
        }
    }

    private void OnTimelineItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // This is queued at Background priority so the new item is laid out first; scrolling
            // at once would stop short of it.
            Dispatcher.InvokeAsync(() =>
            {
                ChatScrollViewer?.ScrollToEnd();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void PromptInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is AiTroubleshooterViewModel busyVm && busyVm.IsBusy)
        {
            e.Handled = true;
            busyVm.StopCurrentOperation();
            return;
        }

        // Plain Enter sends the prompt, while Enter with Shift or Control held passes through
        // untouched. Enter is swallowed even when sending is not allowed.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == 0)
        {
            e.Handled = true;
            if (DataContext is AiTroubleshooterViewModel vm && vm.SendPromptCommand.CanExecute(null))
            {
                vm.SendPromptAsync();
            }
        }
    }
}
