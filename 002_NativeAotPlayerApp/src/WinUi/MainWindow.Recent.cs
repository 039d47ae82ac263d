/*
 * Lays out recent-playback buttons in a grid whose column count follows the available width, and
 * handles their clicks and hover. Layout rebuilds all row and column definitions on each call and
 * places children row by row. A click fills the address box from the entry stored in the button's
 * Tag without starting playback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using Windows.ApplicationModel.DataTransfer;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow
{
    private void ArrangeRecentHistoryItems(double availableWidth)
    {
        if (RecentHistoryPanel.Children.Count == 0)
        {
            return;
        }

        // Width breakpoints: 1180 gives 4 columns, 820 gives 3, 520 gives 2, and anything under
        // 520 gives 1.
        int columns = availableWidth switch
        {
            >= 1180 => 4,
            >= 820 => 3,
            >= 520 => 2,
            _ => 1
        };

        // Definitions are rebuilt rather than adjusted, so a change in column count leaves no
        // stale rows or columns.
        RecentHistoryPanel.ColumnDefinitions.Clear();
        RecentHistoryPanel.RowDefinitions.Clear();

        for (int index = 0; index < columns; index++)
        {
            RecentHistoryPanel.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        }

        // Ceiling division: 7 items in 3 columns need (7 + 2) / 3 = 3 rows.
        int rows = (RecentHistoryPanel.Children.Count + columns - 1) / columns;
        for (int index = 0; index < rows; index++)
        {
            RecentHistoryPanel.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
        }

        for (int index = 0; index < RecentHistoryPanel.Children.Count; index++)
        {
            // Children that are not FrameworkElements keep their grid position but still use up a
            // cell.
            if (RecentHistoryPanel.Children[index] is FrameworkElement element)
            {
                // Example: with 3 columns, index 5 goes to row 1, column 2.
                Grid.SetRow(element, index / columns);
                Grid.SetColumn(element, index % columns);
            }
        }
    }

    private void RecentHistoryButton_Click(object sender, RoutedEventArgs args)
    {
        // Clicks from anything other than a Button tagged with a PlaybackHistoryEntry are ignored.
        if (sender is not Button button || button.Tag is not PlaybackHistoryEntry entry)
        {
            return;
        }

        SetPlaybackAddress(FormatPlaybackAddress(entry.Url, entry.Name));
        FocusPlaybackAddress();
        UrlTextBox.Focus(FocusState.Programmatic);
        TrackEvent("playback_history_selected");
        SetStatus("已回填最近播放地址，可以点击“解析并播放”。");
    }

    private static void RecentHistoryButton_PointerEntered(object sender, PointerRoutedEventArgs args)
    {
        if (sender is Button button)
        {
            // Lifts the hovered button 2 pixels up; the pointer-exit handler puts it back at zero.
            button.Translation = new System.Numerics.Vector3(0f, -2f, 0f);
        }
    }

    private static void RecentHistoryButton_PointerExited(object sender, PointerRoutedEventArgs args)
    {
        if (sender is Button button)
        {
            button.Translation = System.Numerics.Vector3.Zero;
        }
    }
}
