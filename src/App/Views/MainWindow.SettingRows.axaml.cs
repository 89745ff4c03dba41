/*
 * Builds row controls in code: an input row with a state dot, a label and an action picker, and a
 * value cell with a caption and a number box. Each binds by path name to whatever data context it
 * is given. A listen button click puts its row's KeyRow into listening mode.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using ProtonReplay.App.Models;
using ProtonReplay.App.ViewModels;

namespace ProtonReplay.App.Views;

public partial class MainWindow : Window
{
    private void OnListenClick(object? sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a button whose data context is a KeyRow are ignored.
        if (sender is not Button { DataContext: KeyRow row }) return;
        // This only turns listening on; nothing here turns it off.
        row.Listening = true;
    }

    private static DockPanel BuildInputRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };

        var dot = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The grey is set at style priority, below the held style's, which a local value would
        // outrank.
        dot.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF444444), BindingPriority.Style);
        DockPanel.SetDock(dot, Dock.Left);
        // The held class follows the bound Held value, so the style below paints the dot blue
        // while it is true and the grey returns when it is false.
        dot.BindClass("held", new Binding("Held"), null);
        var heldStyle = new Style(x => x.OfType<Border>().Class("held"));
        heldStyle.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF4FA8FF)));
        dot.Styles.Add(heldStyle);
        row.Children.Add(dot);

        var name = new TextBlock
        {
            Width = 80,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        DockPanel.SetDock(name, Dock.Left);
        name.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(name);

        var choice = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = ActionChoice.All,
            ItemTemplate = new FuncDataTemplate<ActionChoice>((_, _) =>
            {
                var label = new TextBlock();
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                return label;
            })
        };
        // Items come from ActionChoice.All, so the bound Choice must be one of those items to show
        // as selected.
        choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Choice"));
        row.Children.Add(choice);

        return row;
    }

    /// <summary>
    /// Lays items out in seven equal-width columns, so an eighth item starts a new row.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SevenColumnPanel = new(() => new UniformGrid { Columns = 7 });

    private static StackPanel BuildValueCell()
    {
        var cell = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };

        var caption = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF808080)
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Position"));
        cell.Children.Add(caption);

        // Values are clamped to 1–100, and one step changes the value by 5, e.g. 40 to 45.
        var value = new NumericUpDown
        {
            MinWidth = 0,
            Minimum = 1,
            Maximum = 100,
            Increment = 5
        };
        value.Bind(NumericUpDown.ValueProperty, new Binding("Percent"));
        // The "0" format shows whole numbers only, so a value of 42.6 displays as 43.
        value.FormatString = "0";
        value.ShowButtonSpinner = false;
        value.HorizontalContentAlignment = HorizontalAlignment.Center;
        cell.Children.Add(value);

        return cell;
    }
}
