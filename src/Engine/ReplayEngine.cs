using System.Linq;

namespace ProtonReplay.Engine;

/// <summary>
/// The replay engine in the process that owns the capture card and the
/// windows it plays into.
/// </summary>
public sealed class ReplayEngine : IDisposable
{
    private nint _handle;
    public ReplayEngine(ulong bufferBytes, bool prefault = true,
        bool lockMemory = true)
    {
        // Bit 0 asks for the buffer to be prefaulted and bit 1 for it to be locked in memory; both
        // are on unless the caller turns them off.
        uint flags = (prefault ? 1u : 0u) | (lockMemory ? 2u : 0u);
        _handle = Native.EngineCreate(bufferBytes, flags);
        // Creation reports failure only as a null handle, so the exception carries -7 in place of
        // a native result code.
        if (_handle == nint.Zero)
            throw new EngineException("Allocating the frame buffer", -7);
        BufferBytes = bufferBytes;
    }

    /// <summary>Bytes of the capture buffer.</summary>
    public ulong BufferBytes { get; }

    // ---- capture -----------------------------------------------------

    /// <param name="phases">
    /// Frames in the underlying stage period.
    /// </param>
    public void StartInput(int deviceIndex, Packing packing, int phases)
    {
        Check(Native.InputStart(Handle, deviceIndex, (int)packing, phases),
            "Starting the input");
    }

    public void StopInput()
        => Check(Native.InputStop(Handle), "Stopping the input");

    // ---- disk ring ---------------------------------------------------

    /// <summary>
    /// Hold the rolling buffer in a file.
    /// </summary>
    public void OpenDiskRing(string path, ulong bytes)
    {
        Check(Native.RingOpenDisk(Handle, path, bytes),
            $"Opening the buffer file {path}");
    }

    public void CloseDiskRing()
        => Check(Native.RingCloseDisk(Handle), "Closing the buffer file");

    /// <summary>The format the buffer is held as.</summary>
    public FourCC RingFormat
    {
        get => new(Native.RingGetFormat(Handle));
        set => Check(Native.RingSetFormat(Handle, value.Value),
            $"Holding the buffer as {value}");
    }

    /// <summary>
    /// Size the buffer in seconds.
    /// </summary>
    public double RingSeconds
    {
        set => Check(Native.RingSetSeconds(Handle, value),
            "Setting the buffer's length");
    }

    /// <summary>The format saved clips are written in.</summary>
    public FourCC ClipFormat
    {
        get => new(Native.ClipGetFormat(Handle));
        set => Check(Native.ClipSetFormat(Handle, value.Value),
            $"Saving clips as {value}");
    }

    /// <summary>Changes when the device list changes, so a caller knows
    /// when to redraw its device menu.</summary>
    public static ulong DeviceGeneration => Native.DeviceGeneration();

    /// <summary>
    /// Where each quadrant of a stream goes in the frame buffer, by
    /// quadrant ID.
    /// </summary>
    public void SetQuadOrder(int[] order)
    {
        Check(Native.InputSetQuadOrder(Handle, order),
            "Setting the quadrant order");
    }

    public InputStatus Input
    {
        get
        {
            // Check throws on a negative result before the struct is read. Native flags arrive as
            // ints and any nonzero value counts as true. The arguments are positional, so their
            // order must follow InputStatus.
            Check(Native.InputGetStatus(Handle, out var n),
                "Reading the input status");
            return new(
                n.Running != 0, n.Signal != 0, new FourCC(n.DisplayMode),
                new FourCC(n.PixelFormat), n.Width, n.Height,
                n.FrameDuration, n.TimeScale,
                (Packing)n.Packing, n.Phases,
                new FourCC(n.DetectedColorspace), n.DetectedEotf,
                n.SlotWidth, n.SlotHeight, n.SlotRowBytes,
                n.MemoryLocked != 0, n.SlotCount, n.SlotCapacity,
                n.RingBytes, n.EncodeLost, n.DecodeFailed, n.DecodeSlow, n.DecodeWorstUs,
                n.DiskSlots, n.DiskWritten, n.DiskLost, n.DiskError,
                n.FramesCaptured, n.FramesDropped, n.FramesNoSignal,
                n.FormatChanges, n.Newest, n.Oldest);
        }
    }

    /// <summary>Copy the newest complete frame out.</summary>
    public unsafe FrameInfo Snapshot(Span<byte> destination, int timeoutMs = 2000)
    {
        // An empty span pins to a null pointer. Its length of zero is passed with it, so the
        // native side knows how much room it has.
        fixed (byte* p = &destination.GetPinnableReference())
        {
            Check(Native.InputSnapshot(Handle, p, (ulong)destination.Length,
                timeoutMs, out var n), "Taking a snapshot");
            return ToInfo(n);
        }
    }

    /// <summary>
    /// Put a CPU-side frame of any format in the buffer, for the cost tests.
    /// </summary>
    public unsafe void IngestTestFrame(ReadOnlySpan<byte> data, int width,
        int height, int rowBytes, FourCC pixelFormat, Packing packing,
        int phases)
    {
        fixed (byte* p = &data.GetPinnableReference())
        {
            Check(Native.IngestTestFrame(Handle, p, width, height, rowBytes,
                pixelFormat.Value, (int)packing, phases), "Ingesting a test frame");
        }
    }

    /// <summary>
    /// Copy the stored frame at an index, without converting it.
    /// False when the frame is already gone.
    /// </summary>
    public unsafe bool TryCopyFrame(long index, Span<byte> destination,
        int rowBytes, out FrameInfo info)
    {
        fixed (byte* p = &destination.GetPinnableReference())
        {
            // The header is converted even when the copy fails, so info is only meaningful when
            // the method returns true.
            int n = Native.FrameCopy(Handle, index, p, rowBytes, out var i);
            info = ToInfo(i);
            // ErrorGone means the frame is already gone and becomes false; every other negative
            // result throws.
            if (n == Native.ErrorGone)
                return false;
            Check(n, "Copying a frame");
            return true;
        }
    }

    /// <summary>
    /// Convert the stored frame at an index to BGRA for the screen.
    /// False when the frame is already gone.
    /// </summary>
    public unsafe bool TryPreview(long index, int downscale, Span<byte> destination,
        int rowBytes, out FrameInfo info, PreviewColor color = PreviewColor.Bt709)
    {
        fixed (byte* p = &destination.GetPinnableReference())
        {
            int n = Native.FramePreviewBgra(Handle, index, downscale, (int)color,
                p, rowBytes, out var i);
            info = ToInfo(i);
            if (n == Native.ErrorGone)
                return false;
            Check(n, "Converting a frame");
            return true;
        }
    }

    // ---- output ------------------------------------------------------

    public int OpenOutput(int deviceIndex, FourCC displayMode,
        OutputSource source)
    {
        int n = Native.OutputOpen(Handle, deviceIndex, displayMode.Value,
            (int)source);
        // A non-negative result is the new channel, so only negative results are passed to Check.
        Check(n < 0 ? n : 0,
            $"Opening output {displayMode} on device {deviceIndex}");
        return n;
    }

    public void CloseOutput(int channel)
        => Check(Native.OutputClose(Handle, channel), "Closing the output");

    /// <summary>
    /// Keep the last frame on screen when there is nothing new to play.
    /// </summary>
    public void SetHoldLastPicture(int channel, bool hold)
    {
        Check(Native.OutputSetHold(Handle, channel, hold ? 1 : 0),
            "Setting what a missing frame shows");
    }

    public void SetSource(int channel, OutputSource source)
    {
        Check(Native.OutputSetSource(Handle, channel, (int)source),
            "Setting the output source");
    }

    /// <summary>
    /// Move a live channel to another phase of the stage period without
    /// touching the others.
    /// </summary>
    public void SetLivePhase(int channel, int phase)
    {
        Check(Native.OutputSetLivePhase(Handle, channel, phase),
            "Setting the live phase");
    }

    public OutputStatus Output(int channel)
    {
        Check(Native.OutputGetStatus(Handle, channel, out var n),
            "Reading the output status");
        return new((OutputSource)n.Source, new FourCC(n.DisplayMode),
            n.LivePhase, n.Buffered, n.FramesCompleted, n.FramesLate,
            n.FramesDropped, n.FramesBlack, n.ScheduleErrors, n.ShownIndex);
    }

    // ---- replay control ----------------------------------------------

    /// <summary>
    /// The moment to go to, in frames from the start of the timed range.
    /// </summary>
    public void Seek(int channel, double position)
        => Check(Native.ReplaySeek(Handle, channel, position), "Seeking");

    /// <summary>
    /// The frame a channel last showed, for stepping one frame on from
    /// where it is. -1 when nothing has been shown yet.
    /// </summary>
    public long LiveIndex(int channel)
        => Math.Max(-1L, Native.OutputLiveIndex(Handle, channel));

    public void SetSpeed(int channel, double speed)
        => Check(Native.ReplaySetSpeed(Handle, channel, speed), "Setting the speed");

    public void Step(int channel, int frames)
        => Check(Native.ReplayStep(Handle, channel, frames), "Stepping");

    /// <summary>Limit replay to a stretch.</summary>
    public void SetRange(int channel, double inPoint, double outPoint)
    {
        Check(Native.ReplaySetRange(Handle, channel, inPoint, outPoint),
            "Setting the replay range");
    }

    public ReplayState Replay(int channel)
    {
        Check(Native.ReplayGet(Handle, channel, out var n),
            "Reading the replay state");
        return new(n.Position, n.Speed, n.Clip, n.Loop != 0, n.ClipFrames,
            n.FollowLive != 0);
    }

    /// <summary>
    /// Play a saved clip: position, speed, loop and step apply to it.
    /// The clip must be open.
    /// </summary>
    public void LoadClip(int channel, int clip)
        => Check(Native.ReplayLoadClip(Handle, channel, clip), "Loading the clip");

    public void SetLoop(int channel, bool loop)
        => Check(Native.ReplaySetLoop(Handle, channel, loop ? 1 : 0), "Setting the loop");

    /// <summary>
    /// Write the frames between two buffer indices to a file and open it.
    /// Returns the clip slot.
    /// <paramref name="path"/> null keeps the clip in memory.
    /// </summary>
    public int SaveClip(long inPoint, long outPoint, string? path)
    {
        // A null path picks the in-memory save. Either way, a non-negative result is the clip
        // slot.
        int n = path == null
            ? Native.ClipSaveInMemory(Handle, inPoint, outPoint, nint.Zero)
            : Native.ClipSave(Handle, inPoint, outPoint, path);
        Check(n < 0 ? n : 0,
            path == null ? "Keeping the clip in RAM" : $"Saving the clip to {path}");
        return n;
    }

    /// <summary>
    /// Write an open clip to a file. <paramref name="frameDuration"/> and
    /// <paramref name="timeScale"/> stamp how long each frame is held, in
    /// that many ticks of <paramref name="timeScale"/> per second.
    /// <paramref name="progress"/> gives live progress and the means to
    /// cancel.
    /// </summary>
    public unsafe void ExportClip(int clip, string path, FourCC codec,
        long frameDuration, long timeScale, ExportProgress? progress = null)
    {
        // Without a progress object the export is handed a null pointer.
        double* slot = progress == null ? null : progress.Slot;
        Check(Native.ClipExport(Handle, clip, path, codec.Value, frameDuration, timeScale, slot),
            $"Exporting to {path}");
    }

    /// <summary>
    /// The codecs the engine can write, read once at startup.
    /// </summary>
    public static IReadOnlyList<ExportFormat> ExportFormats { get; } = ReadExportFormats();

    /// <summary>
    /// The formats material can be kept in: v210 first, then the ProRes
    /// 422 codecs the engine writes.
    /// </summary>
    public static IReadOnlyList<ExportFormat> KeepFormats { get; } =
    [
        .. ExportFormats
            .Where(f => f.Codec.ToString() is "v210" or "apch" or "apcn" or "apcs" or "apco")
            .OrderBy(f => f.Codec.ToString() == "v210" ? 0 : 1)
    ];

    /// <summary>
    /// An upper bound on a frame's size in bytes, in whole 16 KiB blocks:
    /// v210 by its row bytes, the other formats by their bits per pixel
    /// with a quarter's allowance.
    /// </summary>
    public static long FrameBudget(FourCC format, int width, int height, int rowBytes)
    {
        // Rounds up to whole 16384-byte blocks. For example, 1,000,000 bytes takes 62 blocks,
        // which is 1,015,808 bytes.
        long Aligned(double bytes)
            => (long)((bytes + 16384d - 1d) / 16384d) * 16384L;

        // v210, and a format whose name is empty, are sized from the real row bytes. A 1920x1080
        // v210 frame has 5120 row bytes and 5,529,600 bytes, rounded up to 5,537,792.
        if (format.ToString() is "v210" or "")
            return Aligned((double)rowBytes * height);

        var codec = KeepFormats.FirstOrDefault(k => k.Codec.ToString() == format.ToString());
        // A format with no bits per pixel falls back to 21.33. At 1920x1080 that is 5,528,736
        // bytes, or 6,910,920 with the quarter's allowance, rounded up to 6,914,048.
        double bpp = codec.BitsPerPixel > 0 ? codec.BitsPerPixel : 21.33;
        return Aligned(bpp * width * height / 8.0 * 1.25);
    }

    private static unsafe List<ExportFormat> ReadExportFormats()
    {
        static unsafe string Text(byte* p, int size)
        {
            var span = new ReadOnlySpan<byte>(p, size);
            // The native strings sit in fixed-size fields. Text stops at the first NUL, or runs to
            // the end of the field when there is none.
            int nul = span.IndexOf((byte)0);
            return System.Text.Encoding.UTF8.GetString(nul < 0 ? span : span[..nul]);
        }
        var list = new List<ExportFormat>();
        int n = Native.ExportFormatCount();
        for (int i = 0; i < n; i++)
        {
            // An entry that cannot be read is skipped, so positions in the list need not match the
            // native indices.
            if (Native.ExportFormatGet(i, out var info) == Native.Ok)
                list.Add(new ExportFormat(new FourCC(info.Codec),
                    Text(info.Name, 64), Text(info.Details, 64),
                    Text(info.Extension, 8), info.BitsPerPixel));
        }
        return list;
    }

    /// <summary>
    /// Open a range of a clip -- frames first through last -- as a clip
    /// of its own.
    /// </summary>
    public int SaveClipRange(int clip, long first, long last, string? path)
    {
        // Same result convention as SaveClip: a negative result throws, and anything else is the
        // new clip slot.
        int n = path == null
            ? Native.ClipSaveRangeInMemory(Handle, clip, first, last, nint.Zero)
            : Native.ClipSaveRange(Handle, clip, first, last, path);
        Check(n < 0 ? n : 0, "Cutting the clip");
        return n;
    }

    /// <summary>
    /// Open a file as a clip in the given format.
    /// </summary>
    public int OpenClip(string path, int width, int height, int rowBytes,
        FourCC pixelFormat, double phaseRate)
    {
        int n = Native.ClipOpen(Handle, path, width, height, rowBytes,
            pixelFormat.Value, phaseRate);
        // A non-negative result is the clip slot, so only negative results are passed to Check.
        Check(n < 0 ? n : 0, $"Opening the clip {path}");
        return n;
    }

    public ClipStatus Clip(int clip)
    {
        Check(Native.ClipGetStatus(Handle, clip, out var n),
            "Reading the clip status");
        return new ClipStatus(n.Frames, n.Written, n.Lost, (ClipState)n.State,
            n.Error, n.Width, n.Height, n.RowBytes, new FourCC(n.PixelFormat),
            n.PhaseRate);
    }

    public void CloseClip(int clip)
        => Check(Native.ClipClose(Handle, clip), "Closing the clip");

    public unsafe bool TryClipPreview(int clip, long frame, int downscale,
        Span<byte> destination, int rowBytes, PreviewColor color = PreviewColor.Bt709)
    {
        fixed (byte* p = &destination.GetPinnableReference())
        {
            int n = Native.ClipPreviewBgra(Handle, clip, frame, downscale,
                (int)color, p, rowBytes);
            // Unlike TryPreview, no header comes back here; ErrorGone still means the frame is gone
            // and becomes false.
            if (n == Native.ErrorGone)
                return false;
            Check(n, "Converting a clip frame");
            return true;
        }
    }

    /// <summary>Convert a v210 snapshot to BGRA, for saving a PNG.</summary>
    public static unsafe void ConvertV210ToBgra(ReadOnlySpan<byte> src,
        int srcRowBytes, int width, int height, int downscale,
        Span<byte> dst, int dstRowBytes, PreviewColor color = PreviewColor.Bt709)
    {
        // Both spans stay pinned for the whole conversion, and an empty one pins to a null
        // pointer.
        fixed (byte* sp = &src.GetPinnableReference())
        fixed (byte* dp = &dst.GetPinnableReference())
        {
            Check(Native.ConvertV210ToBgra(sp, srcRowBytes, width, height,
                downscale, (int)color, dp, dstRowBytes), "Converting v210");
        }
    }

    public static void OpenFolder(string path)
        => Check(Native.OpenFolder(path), "Opening the folder");

    /// <summary>
    /// Set the colorspace metadata of a window's output surface.
    /// </summary>
    public static void SetWindowColorSpace(nint handle, DisplayColorSpace space)
    {
        Check(Native.WindowColorSpace(handle, (int)space),
            "Setting the window colour space");
    }

    /// <summary>
    /// Row bytes of v210 frames: 128 bits per six pixels, padded to a
    /// multiple of 48 pixels.
    /// </summary>
    public static int V210RowBytes(int width) => (width + 47) / 48 * 128;

    public void Dispose()
    {
        // Dispose can run more than once. Clearing the handle makes later calls throw
        // ObjectDisposedException through Handle.
        if (_handle != nint.Zero)
        {
            Native.EngineDestroy(_handle);
            _handle = nint.Zero;
        }
    }

    /// <summary>
    /// Every instance call into the engine goes through here, so none reaches it after Dispose.
    /// </summary>
    private nint Handle => _handle == nint.Zero
        ? throw new ObjectDisposedException(nameof(ReplayEngine)) : _handle;

    private static FrameInfo ToInfo(Native.FrameInfo i)
    {
        return new FrameInfo(i.Index, i.CaptureFrame, i.Phase, i.Width,
            i.Height, i.RowBytes, new FourCC(i.PixelFormat), i.HwTimeUs,
            new Timecode(i.Timecode, i.TimecodeFlags, i.TimecodeRepeat));
    }

    /// <summary>One frame's header, for picking an in/out point.</summary>
    public bool TryGetFrameInfo(long index, out FrameInfo info)
    {
        int n = Native.FrameGetInfo(Handle, index, out var i);
        info = ToInfo(i);
        // Only an exact zero counts as success here, while Check lets any non-negative result
        // pass.
        return n == Native.Ok;
    }

    public bool TryGetClipFrameInfo(int clip, long frame, out FrameInfo info)
    {
        int n = Native.ClipFrameInfo(Handle, clip, frame, out var i);
        info = ToInfo(i);
        // As with TryGetFrameInfo, only a zero result counts, and the header is converted whatever
        // the result.
        return n == Native.Ok;
    }

    /// <summary>
    /// Zero and positive results both pass. Callers that return a positive result as a channel or
    /// slot rely on this.
    /// </summary>
    private static void Check(int result, string operation)
    {
        if (result < 0)
            throw new EngineException(operation, result);
    }
}
