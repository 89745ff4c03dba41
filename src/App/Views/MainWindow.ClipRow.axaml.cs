/*
 * Builds one row of the clip list in code, as a seven-column Grid whose cells are bound by name to
 * properties and commands of the row's data context. Styles kept on the row dim it when Failed is
 * true, trim long text and shrink the buttons marked "row". Column 1 holds both a name label and a
 * rename editor, and Renaming decides which of them shows, and likewise which of the Rename and
 * Keep buttons shows. The editor's Enter and Escape keys reach the same data context through the
 * editor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace ProtonReplay.App.Views;

public partial class MainWindow : Window
{
    // One row of the clip list: its number, its name or the editor for it,
    // the row's buttons, source, first frame, length and the note on it.
    private static Control BuildClipRow()
    {
        // Widths are 44, 180, 90, 200, 110 and 95 pixels for the first six columns, and the star
        // gives the note column whatever width is left.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,180,90,200,110,95,*"),
            Margin = new Thickness(0, 0, 12, 0),
        };
        // The "failed" class is added while Failed is true and removed while it is false, and the
        // first style below matches that class.
        row.BindClass("failed", new Binding("Failed"), null);
        row.Bind(ToolTip.TipProperty, new Binding("StateText"));

        // Styles in row.Styles apply to the row and what it holds, so this selector matches the
        // Grid itself and fades every cell to 35% opacity.
        row.Styles.Add(new Style(x => x.OfType<Grid>().Class("failed"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.35) },
        });
        // A TextBlock too wide for its column ends in an ellipsis instead of running into the next
        // column.
        row.Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis) },
        });
        // Only buttons given the "row" class get this smaller padding, font and zero minimum
        // height, so they fit the height of a text line.
        row.Styles.Add(new Style(x => x.OfType<Button>().Class("row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 1, 8, 1)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
            },
        });

        var number = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF8FB8FF),
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(number);
        Grid.SetColumn(number, 0);
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        ToolTip.SetTip(number, "Its number on the timeline, whatever it is called");

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(label);
        Grid.SetColumn(label, 1);
        // The label and the editor share column 1. They are bound to opposite values of Renaming,
        // so only one of them shows at a time.
        label.Bind(Visual.IsVisibleProperty, new Binding("!Renaming"));
        label.Bind(TextBlock.TextProperty, new Binding("Name"));

        var editor = new TextBox
        {
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(6, 1, 6, 1),
            MinHeight = 0,
            FontSize = 12,
        };
        row.Children.Add(editor);
        Grid.SetColumn(editor, 1);
        editor.Bind(Visual.IsVisibleProperty, new Binding("Renaming"));
        // TwoWay writes each edit back into NewName.
        editor.Bind(TextBox.TextProperty, new Binding("NewName") { Mode = BindingMode.TwoWay });
        // Shown while NewName is empty. For Number 7 it reads "Clip 7".
        editor.Bind(TextBox.PlaceholderTextProperty, new Binding("Number") { StringFormat = "Clip {0}" });

        // A key binding is no control and has no data context, so it reads the editor's.
        // These gestures fire only while the editor has focus.
        var enter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // With the editor as Source, the path starts at the editor's DataContext, which is the
        // row's item.
        enter.Bind(KeyBinding.CommandProperty, new Binding("DataContext.KeepNameCommand") { Source = editor });
        editor.KeyBindings.Add(enter);

        var escape = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        escape.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CancelRenameCommand") { Source = editor });
        editor.KeyBindings.Add(escape);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(buttons);
        Grid.SetColumn(buttons, 2);

        // The button cannot take keyboard focus, so a click leaves focus where it was.
        var rename = new Button { Content = "Rename", Focusable = false };
        rename.Classes.Add("row");
        buttons.Children.Add(rename);
        // Rename shows only when not renaming and Keep only while renaming, so one of the two is
        // visible at a time.
        rename.Bind(Visual.IsVisibleProperty, new Binding("!Renaming"));
        rename.Bind(Button.CommandProperty, new Binding("BeginRenameCommand"));
        ToolTip.SetTip(rename, "Give this clip a name");

        var keep = new Button { Content = "Keep", Focusable = false };
        keep.Classes.Add("row");
        buttons.Children.Add(keep);
        keep.Bind(Visual.IsVisibleProperty, new Binding("Renaming"));
        // Keep runs the same command as Enter in the editor. Cancelling has no button here, only
        // Escape.
        keep.Bind(Button.CommandProperty, new Binding("KeepNameCommand"));
        ToolTip.SetTip(keep, "Enter keeps it, Escape leaves it");

        var source = new TextBlock();
        row.Children.Add(source);
        Grid.SetColumn(source, 3);
        source.Bind(TextBlock.TextProperty, new Binding("CreatedText"));

        var inPoint = new TextBlock();
        row.Children.Add(inPoint);
        Grid.SetColumn(inPoint, 4);
        inPoint.Bind(TextBlock.TextProperty, new Binding("StartTimecode"));
        ToolTip.SetTip(inPoint, "Timecode of the clip's first frame");

        // The length and the note share the same grey foreground.
        var duration = new TextBlock { Foreground = new ImmutableSolidColorBrush(0xFF808080) };
        row.Children.Add(duration);
        Grid.SetColumn(duration, 5);
        duration.Bind(TextBlock.TextProperty, new Binding("Duration"));

        var note = new TextBlock { Foreground = new ImmutableSolidColorBrush(0xFF808080) };
        row.Children.Add(note);
        Grid.SetColumn(note, 6);
        // StateText is shown both here and as the tooltip of the whole row.
        note.Bind(TextBlock.TextProperty, new Binding("StateText"));

        // No data context is set here, so every binding resolves against whatever data context the
        // row inherits or is given.
        return row;
    }
}
