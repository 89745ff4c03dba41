#pragma warning disable 1591

namespace ProtonReplay.App.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using ProtonReplay.App.ViewModels;
    using System;
    using System.ComponentModel;
    
    
    public partial class MainWindow : Window
    {
        
        private partial class XamlClosure_1
        {
            
            /// <summary>
            /// Builds one key-binding row: a Border holding a three-column Grid with the action
            /// text, the capture button and the clear button. Each element is added to its parent,
            /// then set up between BeginInit and EndInit. While it is set up, it sits on the
            /// context's parent stack, so bindings resolved inside it see the right ancestors.
            /// Every PushParent has a matching PopParent in reverse order. A missing pop would
            /// leave later bindings resolving against the wrong parent.
            /// </summary>
            public static object Build_12(global::System.IServiceProvider provider)
            {
                // Each call gets its own context, so the parent stacks of different rows never
                // mix.
                CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(provider);
                context.IntermediateRoot = new Avalonia.Controls.Border();
                object inflateRoot = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(inflateRoot)).BeginInit();
                Avalonia.Controls.Border rootBorder = ((Avalonia.Controls.Border)(inflateRoot));
                // The Border stays on the parent stack until the last pop before the return.
                context.PushParent(rootBorder);
                object temp1 = inflateRoot;
                Avalonia.Controls.Border temp11 = rootBorder;
                Avalonia.Controls.Border temp111 = rootBorder;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _ = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.asm(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                // ProvideTargetProperty is set only for the ProvideValue call and cleared right
                // after, so the next extension never sees a stale target. For class bindings the
                // target is the "class:" name string rather than a property.
                context.ProvideTargetProperty = "class:listening";
                Avalonia.Data.BindingBase _1 = _.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // The row carries the "listening" class while the bound value is true and drops it
                // when the value turns false. Styles keyed on that class drive the highlight.
                Avalonia.StyledElementExtensions.BindClass(((Avalonia.StyledElement)(temp111)), "listening", _1);
                Avalonia.Controls.Border temp112 = temp11;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _2 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.asp(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = "class:hit";
                Avalonia.Data.BindingBase _3 = _2.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // "hit" toggles independently of "listening", so a row can carry both classes at
                // once.
                Avalonia.StyledElementExtensions.BindClass(((Avalonia.StyledElement)(temp112)), "hit", _3);
                rootBorder.CornerRadius = new Avalonia.CornerRadius(4, 4, 4, 4);
                rootBorder.Padding = new Avalonia.Thickness(6, 3, 6, 3);
                // The 2 px bottom margin separates consecutive rows. The padding keeps content 6
                // px in from each side.
                rootBorder.Margin = new Avalonia.Thickness(0, 0, 0, 2);
                Avalonia.Controls.Border temp12 = rootBorder;
                Avalonia.Controls.Grid innerGrid = new Avalonia.Controls.Grid();
                Avalonia.Controls.Grid temp = innerGrid;
                ((System.ComponentModel.ISupportInitialize)(innerGrid)).BeginInit();
                temp12.Child = (Avalonia.Controls.Control)(innerGrid);
                Avalonia.Controls.Grid temp2 = innerGrid;
                Avalonia.Controls.Grid innerGrid1 = temp2;
                context.PushParent(innerGrid1);
                Avalonia.Controls.Grid temp3 = temp2;
                Avalonia.Controls.Grid temp31 = temp2;
                // Columns are 320 px for the action text, 150 px for the capture button and the
                // rest for the clear button. Example: a row 800 px wide, minus 6 + 6 padding,
                // leaves 788 px. The star column then gets 788 − 470 = 318 px. Below 482 px it
                // shrinks to zero.
                Avalonia.Controls.ColumnDefinitions temp32 = new Avalonia.Controls.ColumnDefinitions();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(temp32)).Capacity = 3;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(temp32)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(320, Avalonia.Controls.GridUnitType.Pixel)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(temp32)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(150, Avalonia.Controls.GridUnitType.Pixel)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(temp32)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
                temp31.ColumnDefinitions = temp32;
                Avalonia.Controls.Controls temp33 = ((Avalonia.Controls.Panel)(temp3)).Children;
                Avalonia.Controls.TextBlock textBlock = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock1 = textBlock;
                ((System.ComponentModel.ISupportInitialize)(textBlock)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(temp33)).Add((Avalonia.Controls.Control)(textBlock));
                Avalonia.Controls.TextBlock temp34 = textBlock1;
                Avalonia.Controls.TextBlock textBlock11 = temp34;
                context.PushParent(textBlock11);
                // The action text goes in the fixed 320 px column, vertically centred in the row.
                Avalonia.Controls.Grid.SetColumn(((Avalonia.Controls.Control)(textBlock11)), 0);
                ((Avalonia.Layout.Layoutable)(textBlock11)).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                Avalonia.Controls.TextBlock temp4 = textBlock11;
                Avalonia.StyledProperty<string> styledElement = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _4 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.asr(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                // With an INPC accessor the text updates only when the item raises PropertyChanged
                // for that property.
                Avalonia.Data.BindingBase textBinding = _4.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(temp4)).Bind(styledElement, textBinding);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock1)).EndInit();
                Avalonia.Controls.Controls temp35 = ((Avalonia.Controls.Panel)(temp3)).Children;
                Avalonia.Controls.Button button = new Avalonia.Controls.Button();
                Avalonia.Controls.Button button1 = button;
                ((System.ComponentModel.ISupportInitialize)(button)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(temp35)).Add((Avalonia.Controls.Control)(button));
                Avalonia.Controls.Button temp36 = button1;
                Avalonia.Controls.Button button11 = temp36;
                context.PushParent(button11);
                // The capture button stretches across the whole 150 px column with centred
                // content. Every row's button therefore has the same width, whatever its label
                // length.
                Avalonia.Controls.Grid.SetColumn(((Avalonia.Controls.Control)(button11)), 1);
                ((Avalonia.Layout.Layoutable)(button11)).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                ((Avalonia.Controls.ContentControl)(button11)).HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                // The button is made non-focusable below, so it never holds keyboard focus. A key
                // pressed while it was focused could otherwise click it again.
                Avalonia.Controls.Button temp5 = button11;
                Avalonia.Controls.Button temp51 = button11;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _5 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ast(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.ContentControl.ContentProperty;
                // The content is a binding, not fixed text, so the label changes as soon as the
                // item reports a new value.
                Avalonia.Data.BindingBase contentBinding = _5.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(temp51)).Bind(Avalonia.Controls.ContentControl.ContentProperty, contentBinding);
                ((Avalonia.Input.InputElement)(temp5)).Focusable = false;
                Avalonia.Controls.Button temp6 = button11;
                // This is the same accessor as the Border's "listening" class, so the button and
                // the row switch that class together.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _6 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.asm(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = "class:listening";
                _1 = _6.ProvideValue(context);
                context.ProvideTargetProperty = null;
                Avalonia.StyledElementExtensions.BindClass(((Avalonia.StyledElement)(temp6)), "listening", _1);
                Avalonia.Controls.Button temp7 = button11;
                Avalonia.StyledProperty<System.Windows.Input.ICommand> StyledProperty = Avalonia.Controls.Button.CommandProperty;
                // The command comes from the list's view model, not from the row item. The path
                // climbs to the nearest ItemsControl ancestor, reads its DataContext and casts it
                // to KeyboardViewModel. The list's DataContext must be a KeyboardViewModel for the
                // button to get a command.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _7 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(Avalonia.Controls.ItemsControl), 0).Property(Avalonia.StyledElement.DataContextProperty, Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<ProtonReplay.App.ViewModels.KeyboardViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.asv(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.Button.CommandProperty;
                Avalonia.Data.BindingBase commandBinding = _7.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(temp7)).Bind(StyledProperty, commandBinding);
                // A binding with no path yields the row's own DataContext, so the command receives
                // the item whose button was clicked.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _8 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                context.ProvideTargetProperty = Avalonia.Controls.Button.CommandParameterProperty;
                Avalonia.Data.BindingBase parameterBinding = _8.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(temp51)).Bind(Avalonia.Controls.Button.CommandParameterProperty, parameterBinding);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(button1)).EndInit();
                Avalonia.Controls.Controls temp37 = ((Avalonia.Controls.Panel)(temp3)).Children;
                Avalonia.Controls.Button button2 = new Avalonia.Controls.Button();
                Avalonia.Controls.Button button3 = button2;
                ((System.ComponentModel.ISupportInitialize)(button2)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(temp37)).Add((Avalonia.Controls.Control)(button2));
                Avalonia.Controls.Button temp38 = button3;
                Avalonia.Controls.Button button31 = temp38;
                context.PushParent(button31);
                // The clear button sits in the star column with an 8 px gap after the capture
                // button. Like that button it is non-focusable, and its content is fixed text.
                Avalonia.Controls.Grid.SetColumn(((Avalonia.Controls.Control)(button31)), 2);
                ((Avalonia.Layout.Layoutable)(button31)).Margin = new Avalonia.Thickness(8, 0, 0, 0);
                ((Avalonia.Controls.ContentControl)(button31)).Content = "clear";
                ((Avalonia.Input.InputElement)(button31)).Focusable = false;
                Avalonia.Controls.Button temp8 = button31;
                Avalonia.Controls.Button temp81 = button31;
                Avalonia.StyledProperty<System.Windows.Input.ICommand> StyledProperty1 = Avalonia.Controls.Button.CommandProperty;
                // This uses the same ancestor lookup as the capture button but a different command
                // on KeyboardViewModel. The parameter below is again the row item.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _9 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(Avalonia.Controls.ItemsControl), 0).Property(Avalonia.StyledElement.DataContextProperty, Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<ProtonReplay.App.ViewModels.KeyboardViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.asx(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.Button.CommandProperty;
                Avalonia.Data.BindingBase clearCommandBinding = _9.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(temp81)).Bind(StyledProperty1, clearCommandBinding);
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _10 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                context.ProvideTargetProperty = Avalonia.Controls.Button.CommandParameterProperty;
                Avalonia.Data.BindingBase clearParameterBinding = _10.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(temp8)).Bind(Avalonia.Controls.Button.CommandParameterProperty, clearParameterBinding);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(button3)).EndInit();
                // The pops mirror the pushes in reverse: grid first, then border.
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(innerGrid1)).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(temp1)).EndInit();
                // EndInit on the Border runs only after all children are built, so its
                // initialization sees the complete row.
                return inflateRoot;
            }
            
            /// <summary>
            /// Builds one entry card: a Border with three columns holding a coloured marker, a
            /// title and a stack for the longer text. It uses the same push/pop and
            /// BeginInit/EndInit pairing as the row builder.
            /// </summary>
            public static object Build_13(global::System.IServiceProvider provider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(provider);
                context.IntermediateRoot = new Avalonia.Controls.Border();
                object _rootObject = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(_rootObject)).BeginInit();
                Avalonia.Controls.Border border = ((Avalonia.Controls.Border)(_rootObject));
                context.PushParent(border);
                // The background is a fixed brush built from a packed ARGB constant, not a theme
                // resource, so it does not follow theme changes.
                border.Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4280032288);
                border.CornerRadius = new Avalonia.CornerRadius(4, 4, 4, 4);
                border.Padding = new Avalonia.Thickness(12, 8, 12, 8);
                // The 6 px bottom margin separates cards. The 12/8 padding keeps the content off
                // the rounded edge.
                border.Margin = new Avalonia.Thickness(0, 0, 0, 6);
                Avalonia.Controls.Border border1 = border;
                Avalonia.Controls.Grid grid = new Avalonia.Controls.Grid();
                Avalonia.Controls.Grid grid1 = grid;
                ((System.ComponentModel.ISupportInitialize)(grid)).BeginInit();
                border1.Child = (Avalonia.Controls.Control)(grid);
                Avalonia.Controls.Grid grid2 = grid1;
                Avalonia.Controls.Grid grid3 = grid2;
                context.PushParent(grid3);
                Avalonia.Controls.Grid grid4 = grid2;
                Avalonia.Controls.Grid grid5 = grid2;
                // Columns are 24 px for the marker, 170 px for the title and the rest for the text
                // stack. Example: a card 600 px wide, minus 12 + 12 padding, leaves 576 px. The
                // text column then gets 576 − 194 = 382 px.
                Avalonia.Controls.ColumnDefinitions columnDefinitions = new Avalonia.Controls.ColumnDefinitions();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(columnDefinitions)).Capacity = 3;
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(columnDefinitions)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(24, Avalonia.Controls.GridUnitType.Pixel)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(columnDefinitions)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(170, Avalonia.Controls.GridUnitType.Pixel)));
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(columnDefinitions)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
                grid5.ColumnDefinitions = columnDefinitions;
                Avalonia.Controls.Controls controls = ((Avalonia.Controls.Panel)(grid4)).Children;
                Avalonia.Controls.TextBlock textBlock = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock1 = textBlock;
                ((System.ComponentModel.ISupportInitialize)(textBlock)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(controls)).Add((Avalonia.Controls.Control)(textBlock));
                Avalonia.Controls.TextBlock textBlock2 = textBlock1;
                Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                context.PushParent(textBlock3);
                Avalonia.Controls.Grid.SetColumn(((Avalonia.Controls.Control)(textBlock3)), 0);
                // The marker is large and bold, and top-aligned so it stays level with the first
                // line when the text beside it wraps.
                textBlock3.FontSize = 16;
                textBlock3.FontWeight = Avalonia.Media.FontWeight.Bold;
                ((Avalonia.Layout.Layoutable)(textBlock3)).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                Avalonia.Controls.TextBlock textBlock4 = textBlock3;
                Avalonia.Controls.TextBlock textBlock5 = textBlock3;
                Avalonia.StyledProperty<Avalonia.Media.IBrush> StyledProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                // The marker's colour and text both come from the item. Each property must raise
                // PropertyChanged for the marker to update.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _ = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.atk(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.ForegroundProperty;
                Avalonia.Data.BindingBase foregroundBinding = _.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(textBlock5)).Bind(StyledProperty, foregroundBinding);
                Avalonia.StyledProperty<string> styledElement = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _1 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.atm(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.BindingBase markerBinding = _1.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(textBlock4)).Bind(styledElement, markerBinding);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock1)).EndInit();
                Avalonia.Controls.Controls controls1 = ((Avalonia.Controls.Panel)(grid4)).Children;
                Avalonia.Controls.TextBlock textBlock6 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock7 = textBlock6;
                ((System.ComponentModel.ISupportInitialize)(textBlock6)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(controls1)).Add((Avalonia.Controls.Control)(textBlock6));
                Avalonia.Controls.TextBlock textBlock8 = textBlock7;
                Avalonia.Controls.TextBlock textBlock9 = textBlock8;
                context.PushParent(textBlock9);
                Avalonia.Controls.Grid.SetColumn(((Avalonia.Controls.Control)(textBlock9)), 1);
                // The title is top-aligned for the same reason as the marker.
                textBlock9.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                ((Avalonia.Layout.Layoutable)(textBlock9)).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                Avalonia.Controls.TextBlock textBlock10 = textBlock9;
                Avalonia.Controls.TextBlock textBlock11 = textBlock9;
                Avalonia.StyledProperty<string> styledElement1 = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _2 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.atp(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.BindingBase titleBinding = _2.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(textBlock11)).Bind(styledElement1, titleBinding);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock8)).EndInit();
                Avalonia.Controls.Controls controls2 = ((Avalonia.Controls.Panel)(grid4)).Children;
                Avalonia.Controls.StackPanel stackPanel = new Avalonia.Controls.StackPanel();
                Avalonia.Controls.StackPanel stackPanel1 = stackPanel;
                ((System.ComponentModel.ISupportInitialize)(stackPanel)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(controls2)).Add((Avalonia.Controls.Control)(stackPanel));
                Avalonia.Controls.StackPanel stackPanel2 = stackPanel1;
                Avalonia.Controls.StackPanel stackPanel3 = stackPanel2;
                context.PushParent(stackPanel3);
                Avalonia.Controls.Grid.SetColumn(((Avalonia.Controls.Control)(stackPanel3)), 2);
                // 3 px of space separates the stacked text blocks.
                stackPanel3.Spacing = 3;
                Avalonia.Controls.StackPanel stackPanel4 = stackPanel3;
                Avalonia.Controls.StackPanel stackPanel5 = stackPanel3;
                Avalonia.Controls.Controls controls3 = ((Avalonia.Controls.Panel)(stackPanel5)).Children;
                Avalonia.Controls.TextBlock textBlock12 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock13 = textBlock12;
                ((System.ComponentModel.ISupportInitialize)(textBlock12)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(controls3)).Add((Avalonia.Controls.Control)(textBlock12));
                Avalonia.Controls.TextBlock textBlock14 = textBlock13;
                Avalonia.Controls.TextBlock textBlock15 = textBlock14;
                context.PushParent(textBlock15);
                // The text wraps within the star column; unwrapped text would run past the card.
                textBlock15.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                Avalonia.Controls.TextBlock textBlock16 = textBlock15;
                Avalonia.Controls.TextBlock textBlock17 = textBlock15;
                Avalonia.StyledProperty<string> styledElement2 = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _3 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ats(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.BindingBase descriptionBinding = _3.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(textBlock17)).Bind(styledElement2, descriptionBinding);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock14)).EndInit();
                Avalonia.Controls.Controls controls4 = ((Avalonia.Controls.Panel)(stackPanel4)).Children;
                Avalonia.Controls.TextBlock textBlock18 = new Avalonia.Controls.TextBlock();
                Avalonia.Controls.TextBlock textBlock19 = textBlock18;
                ((System.ComponentModel.ISupportInitialize)(textBlock18)).BeginInit();
                ((Avalonia.Collections.AvaloniaList<Avalonia.Controls.Control>)(controls4)).Add((Avalonia.Controls.Control)(textBlock18));
                Avalonia.Controls.TextBlock textBlock20 = textBlock19;
                Avalonia.Controls.TextBlock textBlock21 = textBlock20;
                context.PushParent(textBlock21);
                ((Avalonia.StyledElement)(textBlock21)).Classes.Add("note");
                // The note wraps like the text above it. Styles aimed at the "note" class added
                // above can set its look apart from that text.
                textBlock21.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                Avalonia.Controls.TextBlock textBlock22 = textBlock21;
                Avalonia.Controls.TextBlock textBlock23 = textBlock21;
                Avalonia.StyledProperty<string> styledElement3 = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _4 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.atv(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.BindingBase noteBinding = _4.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(textBlock23)).Bind(styledElement3, noteBinding);
                Avalonia.StyledProperty<bool> styledElement4 = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension _5 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.atv(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                _5.Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty;
                context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
                Avalonia.Data.BindingBase noteVisibleBinding = _5.ProvideValue(context);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)(textBlock13)).Bind(styledElement4, noteVisibleBinding);
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(textBlock12)).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(stackPanel2)).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(grid3)).EndInit();
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(border1)).EndInit();
                return _rootObject;
            }
        }
    }
}
