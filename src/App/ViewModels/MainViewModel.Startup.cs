/*
 * Starts the replay buffer. It finds the DeckLink devices and picks the saved input and output,
 * reserves the RAM part of the buffer in a new engine, and reloads saved clips when the session is
 * on disk. It can also place the rest of the buffer in a ring file on disk. Slow steps run on the
 * thread pool, and the token from `_starting` lets a close end the start between steps. At the end
 * the poll timer starts and the card is attached, or `NoCard` runs when no device was found.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    private enum TargetCause { Playback, Air }

    private async Task StartBuffer()
        {
        this._starting = new CancellationTokenSource();
        var ct = this._starting.Token;
        try
            {
            this.Status = "Looking for DeckLink devices…";
            var devices = await Task.Run(DeckLink.Devices, ct);
            this.Devices = devices;
            if (devices.Count > 0)
                {
                // The clamp keeps a saved index valid when fewer devices are present, e.g. a saved
                // index 3 with 2 devices picks index 1.
                this.InputDevice = devices[Math.Clamp(this._settings.InputDevice, 0, devices.Count - 1)];
                this.OutputDevice = devices[Math.Clamp(this._settings.OutputDevice, 0, devices.Count - 1)];
                }

            var (ram, _) = this.Split();
            // Converts the RAM share from GiB to bytes, e.g. 1.5 GiB becomes 1,610,612,736 bytes.
            ulong bytes = (ulong)(ram * 1024 * 1024 * 1024.0);
            this.Status = string.Create(CultureInfo.InvariantCulture, $"Reserving {ram:0.#} GiB of RAM…");
            var engine = await Task.Run(() => new ReplayEngine(bytes), ct);
            // The engine can finish building after a close was requested, so it is disposed here
            // instead of being kept.
            if (ct.IsCancellationRequested)
                {
                engine.Dispose();
                return;
                }

            this._engine = engine;
            this.ApplyKeepFormats();
            this.Clips.Clear();
            if (this.SessionOnDisk)
                {
                var refused = await Task.Run(this._store.Problem, ct);
                // A non-empty string from the store is a reason to refuse the clips folder.
                // Storage then falls back to RAM, which is index 0 of the storage choice.
                if (refused.Length > 0)
                    {
                    this.Status = "Clips stay in RAM: " + refused;
                    Log.Write("clips folder refused: " + refused);
                    this._settings.Storage = ClipStorage.Ram;
                    this.StorageIndex = 0;
                    }
                else
                    await this.OpenSavedClipsAsync(engine, ct);
                }
            engine.SetQuadOrder(this._settings.QuadOrder);

            // `tail` is the part of the buffer beyond the RAM share, and only that part goes to
            // the disk ring file.
            var (ramNow, tail) = this.Split();
            Log.Write(string.Create(CultureInfo.InvariantCulture,
                $"buffer {this.BufferSeconds:0} s = {this.AskedGiB:0.#} GiB asked, RAM cap {RamCapGiB:0.#} -> RAM {ramNow:0.#} + disk {tail:0.#}"));
            if (tail > 0 && !string.IsNullOrEmpty(this._settings.RingFolder))
                {
                try
                    {
                    long need = (long)(tail * 1024 * 1024 * 1024.0);
                    var folder = this._settings.RingFolder;
                    // Off the UI thread: the window must stay responsive while the folder is checked.
                    var file = Path.Combine(folder, "ring.v210");
                    string refused = await Task.Run(() => Storage.Prepare(folder, need, file));
                    // A close while the folder was checked stops the start here, quietly.
                    ct.ThrowIfCancellationRequested();
                    if (refused.Length > 0)
                        {
                        this.Status = "Buffer stays in RAM: " + refused;
                        Log.Write("buffer tail refused: " + refused);
                        // Throwing sends the refusal to the catch below, so the engine carries on
                        // with the RAM part alone.
                        throw new IOException(refused);
                        }
                    engine.OpenDiskRing(file, (ulong)need);
                    Log.Write($"buffer tail on {folder}, {tail:0.#} GiB");
                    }
                catch (Exception ex) when (ex is EngineException or IOException or UnauthorizedAccessException)
                    {
                    this.Status = "Buffer file not opened: " + ex.Message;
                    Log.Write("buffer tail failed: " + ex.Message);
                    }
                }
            this._poll.Start();

            if (devices.Count == 0)
                this.NoCard();
            else
                {
                // `_attaching` stays true for the whole attach and is cleared even when
                // `AttachAsync` throws.
                this._attaching = true;
                try
                    {
                    await this.AttachAsync(ct);
                    }
                finally
                    {
                    this._attaching = false;
                    }
                }
            }
        catch (OperationCanceledException)
            {
            }
        catch (EngineException ex)
            {
            // An engine error ends the start and shows its message as the status.
            this.Status = ex.Message;
            }
        }
}
