/*
 * Declares the managed view of the protonreplay native library. It has blittable structs laid out
 * field for field like their C counterparts, and source-generated LibraryImport entry points for
 * devices, engine lifetime, capture input, frame access, output, replay, clip saving and export,
 * shuttle polling and conversion. Per-engine calls take the nint returned by EngineCreate as their
 * first argument. Most int results are status codes compared with Ok, and the negative ones match
 * the codes EngineException describes. Structs are filled through out parameters, and raw pointers
 * passed in must stay valid until each call returns.
 */
using System.Runtime.InteropServices;

namespace ProtonReplay.Engine;

/// <summary>Raw P/Invoke surface.</summary>
internal static partial class Native
{
    /// <summary>
    /// This is a bare library name, so the runtime adds the platform's usual prefix and extension
    /// when it looks for the native binary.
    /// </summary>
    private const string Lib = "protonreplay";

    /// <summary>
    /// Success status for the status-returning imports. Failures are negative and line up with the
    /// codes EngineException turns into messages.
    /// </summary>
    public const int Ok = 0;
    /// <summary>
    /// EngineException describes this value as a frame no longer in the buffer, and naming it lets
    /// a caller test for that one result without a bare number.
    /// </summary>
    public const int ErrorGone = -5;

    // ---- structs (must mirror the C layouts) ------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct DeviceInfo
    {
        /// <summary>
        /// The names are inline fixed byte buffers, not pointers, so the native side copies text
        /// straight into the struct and reading them needs unsafe code. The two 128-byte names end
        /// at 256, so PersistentId needs no padding and the struct is 304 bytes.
        /// </summary>
        public fixed byte DisplayName[128];
        public fixed byte ModelName[128];
        public long PersistentId;
        public long TopologicalId;
        public int SubDeviceIndex;
        public int SubDeviceCount;
        public uint ProfileId;
        public uint Duplex;
        public uint InputConnections;
        public uint OutputConnections;
        public uint Flags;
        public int MinPrerollFrames;
    }

    /// <summary>
    /// Sequential layout uses natural alignment, so field order and widths decide the padding.
    /// Inserting, reordering or resizing a field shifts every later offset, and the native writer
    /// would then fill the wrong members.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InputStatus
    {
        public int Running;
        public int Signal;
        public uint DisplayMode;
        public uint PixelFormat;
        public uint DetectedFlags;
        public uint DetectedColorspace;
        public int DetectedEotf;
        public int Width;
        public int Height;
        public int RowBytes;
        public long FrameDuration;
        public long TimeScale;
        public int Packing;
        public int Phases;
        public int SlotWidth;
        public int SlotHeight;
        public int SlotRowBytes;
        public int MemoryLocked;
        public ulong SlotCount;
        public ulong SlotCapacity;
        public ulong RingBytes;
        public ulong EncodeLost;
        public ulong DecodeFailed;
        public ulong DecodeSlow;
        public ulong DecodeWorstUs;
        public ulong DiskSlots;
        public ulong DiskWritten;
        public ulong DiskLost;
        /// <summary>
        /// DiskError is a 4-byte int between 8-byte counters. DiskLost ends at 160 and DiskError
        /// takes 160 to 163, so FramesCaptured is padded to 168.
        /// </summary>
        public int DiskError;
        public ulong FramesCaptured;
        public ulong FramesDropped;
        public ulong FramesNoSignal;
        public ulong FormatChanges;
        /// <summary>
        /// Newest and Oldest are signed 64-bit values, the same type as the index taken by
        /// FrameGetInfo, FrameCopy and FramePreviewBgra.
        /// </summary>
        public long Newest;
        public long Oldest;
    }

    /// <summary>
    /// Returned as an out parameter by InputSnapshot, FrameGetInfo, ClipFrameInfo, FrameCopy and
    /// FramePreviewBgra.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameInfo
    {
        public long Index;
        public long CaptureFrame;
        public int Phase;
        public int Width;
        public int Height;
        public int RowBytes;
        public uint PixelFormat;
        /// <summary>
        /// The seven fields before HwTimeUs end at offset 36, and an 8-byte long must be 8-aligned,
        /// so 4 bytes of padding put it at 40.
        /// </summary>
        public long HwTimeUs;
        public uint Timecode;
        /// <summary>
        /// TimecodeFlags, TimecodeRepeat and the ushort Reserved fill exactly the 4 bytes after
        /// Timecode, so the struct ends at 56 with no tail padding.
        /// </summary>
        public byte TimecodeFlags;
        public byte TimecodeRepeat;
        public ushort Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OutputStatus
    {
        /// <summary>
        /// The four 4-byte fields fill 16 bytes, so the ulong counters start 8-aligned with no
        /// padding.
        /// </summary>
        public int Source;
        public uint DisplayMode;
        public int LivePhase;
        public uint Buffered;
        public ulong FramesCompleted;
        public ulong FramesLate;
        public ulong FramesDropped;
        public ulong FramesBlack;
        public ulong ScheduleErrors;
        public long ShownIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ReplayState
    {
        public double Position;
        public double Speed;
        public int Clip;
        public int Loop;
        public long ClipFrames;
        public int FollowLive;
        /// <summary>
        /// Reserved fills the 4 bytes after FollowLive. That makes the struct exactly 40 bytes, and
        /// it must stay for the layout to match.
        /// </summary>
        public int Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ExportFormatInfo
    {
        /// <summary>
        /// Codec has the same uint type as ClipExport's codec argument.
        /// </summary>
        public uint Codec;
        public fixed byte Name[64];
        public fixed byte Details[64];
        public fixed byte Extension[8];
        /// <summary>
        /// Codec plus the three inline buffers take 4 + 64 + 64 + 8 = 140 bytes, so BitsPerPixel is
        /// padded to 144 and the struct is 152 bytes.
        /// </summary>
        public double BitsPerPixel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ClipStatus
    {
        public long Frames;
        public long Written;
        public long Lost;
        public int State;
        public int Error;
        public int Width;
        public int Height;
        public int RowBytes;
        public uint PixelFormat;
        /// <summary>
        /// Three longs and six 4-byte fields end at 48, so PhaseRate is 8-aligned without padding.
        /// </summary>
        public double PhaseRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ShuttleState
    {
        public int Connected;
        public int OpenResult;
        public int Ring;
        public int Jog;
        public uint Buttons;
        public uint Pressed;
        public uint Reports;
        public int ReportLength;
        /// <summary>
        /// Eight 4-byte fields come before the two inline buffers, so the struct is 32 + 8 + 64 =
        /// 104 bytes with no padding.
        /// </summary>
        public fixed byte LastReport[8];
        public fixed byte Product[64];
    }

    // ---- imports ----------------------------------------------------------

    [LibraryImport(Lib, EntryPoint = "prn_decklink_version")]
    public static partial nint DeckLinkVersion();

    [LibraryImport(Lib, EntryPoint = "prn_device_generation")]
    public static partial ulong DeviceGeneration();

    /// <summary>
    /// The device queries take no engine handle, so they do not depend on any engine instance.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_device_count")]
    public static partial int DeviceCount();

    [LibraryImport(Lib, EntryPoint = "prn_device_info_get")]
    public static unsafe partial int DeviceInfoGet(int index, out DeviceInfo info);

    /// <summary>
    /// Returns the handle that each per-engine import below takes first. bufferBytes is unsigned
    /// 64-bit, so sizes above 4 GB fit.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_engine_create")]
    public static partial nint EngineCreate(ulong bufferBytes, uint flags);

    /// <summary>
    /// Has no status result, so a failure here cannot be reported to the caller.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_engine_destroy")]
    public static partial void EngineDestroy(nint engine);

    /// <summary>
    /// packing and phases appear in the same order on IngestTestFrame, and InputStatus reports
    /// Packing and Phases back.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_input_start")]
    public static partial int InputStart(nint engine, int deviceIndex, int packing, int phases);

    [LibraryImport(Lib, EntryPoint = "prn_input_stop")]
    public static partial int InputStop(nint engine);

    [LibraryImport(Lib, EntryPoint = "prn_input_get_status")]
    public static unsafe partial int InputGetStatus(nint engine, out InputStatus status);

    [LibraryImport(Lib, EntryPoint = "prn_ring_close_disk")]
    public static partial int RingCloseDisk(nint engine);

    /// <summary>
    /// The path is marshalled as a temporary null-terminated UTF-8 copy that is freed when the call
    /// returns, so the native side must copy it to keep it.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_ring_open_disk", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int RingOpenDisk(nint engine, string path, ulong bytes);

    [LibraryImport(Lib, EntryPoint = "prn_clip_set_format")]
    public static partial int ClipSetFormat(nint engine, uint fourcc);

    /// <summary>
    /// The format getters return the fourcc itself rather than a status, so they have no way to
    /// report failure through the result.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_clip_get_format")]
    public static partial uint ClipGetFormat(nint engine);

    [LibraryImport(Lib, EntryPoint = "prn_ring_set_seconds")]
    public static partial int RingSetSeconds(nint engine, double seconds);

    [LibraryImport(Lib, EntryPoint = "prn_ring_set_format")]
    public static partial int RingSetFormat(nint engine, uint fourcc);

    [LibraryImport(Lib, EntryPoint = "prn_ring_get_format")]
    public static partial uint RingGetFormat(nint engine);

    /// <summary>
    /// [In] marshals the array one way, so native changes are not copied back. No length is passed,
    /// so the array must hold every entry the native function reads.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_input_set_quad_order")]
    public static partial int InputSetQuadOrder(nint engine,
        [In] int[] order);

    /// <summary>
    /// dst is a raw pointer with an explicit dstSize, and it must stay pinned or unmanaged until
    /// the call returns.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_input_snapshot")]
    public static unsafe partial int InputSnapshot(nint engine, void* dst, ulong dstSize,
        int timeoutMs, out FrameInfo info);

    [LibraryImport(Lib, EntryPoint = "prn_frame_get_info")]
    public static unsafe partial int FrameGetInfo(nint engine, long index, out FrameInfo info);

    [LibraryImport(Lib, EntryPoint = "prn_clip_frame_info")]
    public static unsafe partial int ClipFrameInfo(nint engine, int clip, long frame,
        out FrameInfo info);

    /// <summary>
    /// Unlike InputSnapshot, FrameCopy gets no destination size, only a row stride. The caller must
    /// size dst for the frame's full height at dstRowBytes per row.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_frame_copy")]
    public static unsafe partial int FrameCopy(nint engine, long index, void* dst,
        int dstRowBytes, out FrameInfo info);

    /// <summary>
    /// BGRA uses 4 bytes per pixel, so dstRowBytes must be at least four times the output width.
    /// downscale and colorimetry are also taken by ClipPreviewBgra and ConvertV210ToBgra.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_frame_preview_bgra")]
    public static unsafe partial int FramePreviewBgra(nint engine, long index, int downscale,
        int colorimetry, void* dst, int dstRowBytes, out FrameInfo info);

    /// <summary>
    /// Takes a caller-supplied frame with the same packing and phases parameters as InputStart.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_ingest_test_frame")]
    public static unsafe partial int IngestTestFrame(nint engine, void* data, int width, int height,
        int rowBytes, uint pixelFormat, int packing, int phases);

    [LibraryImport(Lib, EntryPoint = "prn_output_open")]
    public static partial int OutputOpen(nint engine, int deviceIndex, uint displayMode, int source);

    /// <summary>
    /// From here, output and replay imports take an int channel in addition to the engine handle.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_output_close")]
    public static partial int OutputClose(nint engine, int channel);
    [LibraryImport(Lib, EntryPoint = "prn_output_get_status")]
    public static unsafe partial int OutputGetStatus(nint engine, int channel, out OutputStatus status);
    [LibraryImport(Lib, EntryPoint = "prn_output_set_hold")]
    public static partial int OutputSetHold(nint engine, int channel, int hold);
    [LibraryImport(Lib, EntryPoint = "prn_output_set_source")]
    public static partial int OutputSetSource(nint engine, int channel, int source);
    [LibraryImport(Lib, EntryPoint = "prn_output_set_live_phase")]
    public static partial int OutputSetLivePhase(nint engine, int channel, int phase);
    /// <summary>
    /// Returns a long index rather than a status code, the same type as FrameInfo.Index and
    /// InputStatus.Newest.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_output_live_index")]
    public static partial long OutputLiveIndex(nint engine, int channel);
    [LibraryImport(Lib, EntryPoint = "prn_replay_get")]
    public static unsafe partial int ReplayGet(nint engine, int channel, out ReplayState state);
    [LibraryImport(Lib, EntryPoint = "prn_replay_seek")]
    public static partial int ReplaySeek(nint engine, int channel, double position);
    [LibraryImport(Lib, EntryPoint = "prn_replay_set_speed")]
    public static partial int ReplaySetSpeed(nint engine, int channel, double speed);
    [LibraryImport(Lib, EntryPoint = "prn_replay_step")]
    public static partial int ReplayStep(nint engine, int channel, int frames);
    /// <summary>
    /// Replay positions are doubles while ClipSave takes long points, and C# casts from double to
    /// long truncate toward zero: 12.7 becomes 12.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_replay_set_range")]
    public static partial int ReplaySetRange(nint engine, int channel, double inPoint, double outPoint);
    [LibraryImport(Lib, EntryPoint = "prn_replay_load_clip")]
    public static partial int ReplayLoadClip(nint engine, int channel, int clip);
    [LibraryImport(Lib, EntryPoint = "prn_replay_set_loop")]
    public static partial int ReplaySetLoop(nint engine, int channel, int loop);
    [LibraryImport(Lib, EntryPoint = "prn_clip_save", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int ClipSave(nint engine, long inPoint, long outPoint, string path);
    [LibraryImport(Lib, EntryPoint = "prn_clip_save_range", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int ClipSaveRange(nint engine, int clip, long first, long last, string path);
    /// <summary>
    /// Binds the same native function as ClipSaveRange, with the path typed as nint, so a raw
    /// pointer value is passed in place of a marshalled string.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_clip_save_range")]
    public static partial int ClipSaveRangeInMemory(nint engine, int clip, long first, long last, nint noPath);
    [LibraryImport(Lib, EntryPoint = "prn_export_format_count")]
    public static partial int ExportFormatCount();
    /// <summary>
    /// Formats are fetched one at a time by index, with the count from ExportFormatCount.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_export_format_get")]
    public static unsafe partial int ExportFormatGet(int index, out ExportFormatInfo info);
    /// <summary>
    /// Shares prn_clip_save with ClipSave, passing the path as a raw nint instead of a string.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_clip_save", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int ClipSaveInMemory(nint engine, long inPoint, long outPoint, nint noPath);
    /// <summary>
    /// width, height, rowBytes, pixelFormat and phaseRate mirror the fields ClipGetStatus reports
    /// back in ClipStatus.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_clip_open", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int ClipOpen(nint engine, string path, int width, int height,
        int rowBytes, uint pixelFormat, double phaseRate);
    [LibraryImport(Lib, EntryPoint = "prn_clip_get_status")]
    public static unsafe partial int ClipGetStatus(nint engine, int clip, out ClipStatus status);
    [LibraryImport(Lib, EntryPoint = "prn_clip_close")]
    public static partial int ClipClose(nint engine, int clip);
    /// <summary>
    /// Unlike FramePreviewBgra, this returns no FrameInfo, only a status.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_clip_preview_bgra")]
    public static unsafe partial int ClipPreviewBgra(nint engine, int clip, long frame,
        int downscale, int colorimetry, void* dst, int dstRowBytes);
    /// <summary>
    /// progress is a raw pointer the native call may write through, so it must point at memory that
    /// stays fixed for the whole call.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_clip_export", StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial int ClipExport(nint engine, int clip, string path, uint codec,
        long frameDuration, long timeScale, double* progress);
    /// <summary>
    /// The shuttle imports take no engine handle, and ShuttleStop returns no status.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_shuttle_start")]
    public static partial int ShuttleStart();
    [LibraryImport(Lib, EntryPoint = "prn_shuttle_stop")]
    public static partial void ShuttleStop();
    [LibraryImport(Lib, EntryPoint = "prn_shuttle_poll")]
    public static unsafe partial int ShuttlePoll(out ShuttleState state);
    /// <summary>
    /// In standard v210 packing six pixels take 16 bytes, so a 1920-pixel row needs 1920 / 6 × 16 =
    /// 5120 bytes. srcRowBytes is passed separately from width.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_convert_v210_to_bgra")]
    public static unsafe partial int ConvertV210ToBgra(void* src, int srcRowBytes, int width, int height,
        int downscale, int colorimetry, void* dst, int dstRowBytes);
    /// <summary>
    /// The path is marshalled as a temporary UTF-8 copy, like RingOpenDisk.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_open_folder", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int OpenFolder(string path);
    /// <summary>
    /// Takes an nint handle that is not the engine handle, so it works apart from any engine.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "prn_window_color_space")]
    public static partial int WindowColorSpace(nint handle, int space);
}
