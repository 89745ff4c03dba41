/*
 * Connects the main window's controls and keys to the MainViewModel in its data context, builds
 * list rows in code, and passes folder-picker results into the view model's folder properties. Key
 * presses and releases are caught on the tunnel route and matched through the view model's key map
 * to control actions, which go to Execute or Release. A held mark key runs only once until it is
 * released. When the data context becomes a view model, the window subscribes to its preview and
 * colour events and chooses a folder opener for the platform. The display colour space is applied
 * to the native window when it opens and on each later change, but only on macOS.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.App.ViewModels;
using ProtonReplay.Engine;

namespace ProtonReplay.App.Views;

public partial class MainWindow : Window
{
    DisplayColorSpace _displayColor = DisplayColorSpace.Bt709;
    // A held key repeats its press with no release between, so the key holding a mark is kept
    // until its release, and its repeats take no new IN.
    Key? _heldMark;

    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing lets the window see each key before the focused control does, so a
        // focused list or button cannot swallow a shortcut.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        // The rows of the clip list and of the shuttle's two lists are built in code.
        ClipList.ItemTemplate = new FuncDataTemplate<Clip>((_, _) => BuildClipRow());
        ShuttleButtons.ItemTemplate = new FuncDataTemplate<ShuttleButton>((_, _) => BuildInputRow());
        RingSpeeds.ItemTemplate = new FuncDataTemplate<RingStep>((_, _) => BuildValueCell());
        RingSpeeds.ItemsPanel = SevenColumnPanel;
        ClipList.DoubleTapped += (_, _) => (DataContext as MainViewModel)?.PlayClip();
        LiveBorder.PointerPressed += (_, _) => (DataContext as MainViewModel)?.ChooseMarkTarget(false);
        ReplayBorder.PointerPressed += (_, _) => (DataContext as MainViewModel)?.ChooseMarkTarget(true);

        ChooseRingFolder.Click += async (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                { Title = "Folder for the buffer file", AllowMultiple = false });
            // A cancelled picker returns an empty list, and a folder with no local path is
            // ignored, so in both cases the property keeps its old value.
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
                vm.RingFolder = path;
        };
        ClearRingFolder.Click += (_, _) =>
        {
            if (DataContext is MainViewModel vm) vm.RingFolder = "";
        };
        ChooseExportsFolder.Click += async (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                { Title = "Folder for the exports", AllowMultiple = false });
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
                vm.ExportsFolder = path;
        };
        ClearExportsFolder.Click += (_, _) =>
        {
            if (DataContext is MainViewModel vm) vm.ExportsFolder = "";
        };
        ChooseFolder.Click += async (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                { Title = "Clips folder", AllowMultiple = false });
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
                vm.ClipsFolder = path;
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainViewModel vm)
        {
            vm.PreviewsUpdated += () =>
            {
                // One event covers both monitors, so both are redrawn on every preview update.
                LiveMonitor.InvalidateVisual();
                ReplayMonitor.InvalidateVisual();
            };
            vm.DisplayColorChanged += TagWindow;
            // On macOS the engine call runs on a thread-pool task so the UI thread does not wait;
            // other platforms use Avalonia's launcher.
            vm.OpenFolder = OperatingSystem.IsMacOS()
                ? folder => Task.Run(() => ReplayEngine.OpenFolder(folder))
                : folder => Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder));
            // Only stored here; OnOpened applies it once the native window exists.
            _displayColor = vm.SelectedDisplayColor?.Space ?? DisplayColorSpace.Bt709;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        TagWindow(_displayColor);
    }

    void TagWindow(DisplayColorSpace space)
    {
        _displayColor = space;
        // _displayColor is set before this check, so on other platforms, or before a nonzero
        // native handle exists, the choice is kept for OnOpened.
        if (!OperatingSystem.IsMacOS() || TryGetPlatformHandle() is not { Handle: not 0 } handle) return;
        try { ReplayEngine.SetWindowColorSpace(handle.Handle, space); }
        catch (EngineException ex) { Log.Write($"window colour space {space}: {ex.Message}"); }
    }

    void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The LED goes dark on every release, including keys that map to no action.
        vm.Keyboard.Dark();
        // Clearing the held mark here lets the next press of that key mark again.
        if (e.Key == _heldMark) _heldMark = null;
        var action = KeyMap.Match(vm.Keyboard.Map, e);
        if (action != ControlAction.None) vm.Release(action);
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A text box keeps its own editing.
        if (FocusManager?.GetFocusedElement() is TextBox) return;
        // When the keyboard object claims the press, the press is marked handled and no action is
        // matched or run.
        if (vm.Keyboard.Took(e))
        {
            e.Handled = true;
            return;
        }

        // Hidden test gesture: simulate losing the recording card.
        if (e.Key == Key.X && e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            vm.SimulateCardLoss();
            e.Handled = true;
            return;
        }

        var action = KeyMap.Match(vm.Keyboard.Map, e);
        // Lit before the action runs, so the LED shows what the press was.
        vm.Keyboard.Lit(action, new KeyGesture(e.Key, e.KeyModifiers));
        // Unmapped keys are left unhandled so they reach the focused control as usual.
        if (action == ControlAction.None) return;
        if (action == ControlAction.MarkWhileHeld)
        {
            e.Handled = true;
            // For example, holding M mapped to MarkWhileHeld: the first press stores M and
            // executes, each repeat returns here already handled, and releasing M clears the
            // stored key and calls Release.
            if (e.Key == _heldMark) return;
            _heldMark = e.Key;
        }
        Log.Write($"key {new KeyGesture(e.Key, e.KeyModifiers)}: {action}");
        vm.Execute(action);
        // Marking the press handled stops the tunnelled key from also reaching the focused
        // control.
        e.Handled = true;
    }
}
