/*
 * Wraps LibRaw through P/Invoke for full RAW decoding and embedded-preview extraction. A resolver
 * loads an application-local copy of the library before the platform search path. Every call
 * creates its own LibRaw handle and closes it in a finally block, together with any image memory
 * LibRaw allocated. Decode sets as-shot white balance, linear 16-bit sRGB output and no
 * auto-brightening before it unpacks and processes the file. It then resamples the result
 * bilinearly into normalized floats, polling cancellation through a progress callback and again
 * during resampling.
 */
using System.Runtime.InteropServices;

namespace Konbini.Core;

/// <summary>
/// Thin native boundary. One handle is confined to the caller; LibRaw globals
/// are never shared across threads or exposed outside Konbini.
/// </summary>
internal static class RawNative
{
    const string Library = "raw_r.dll";

    /// <summary>
    /// The resolver is registered once, when the type is first used, so it is in place before any
    /// import below is bound.
    /// </summary>
    static RawNative() => NativeLibrary.SetDllImportResolver(typeof(RawNative).Assembly, ResolveLibRaw);

    static IntPtr ResolveLibRaw(string name, System.Reflection.Assembly assembly, DllImportSearchPath? path)
    {
        // Returning IntPtr.Zero for other library names hands them back to the runtime's default
        // probing.
        if (name != Library) return IntPtr.Zero;
        var fileName = OperatingSystem.IsWindows()
            ? Library : OperatingSystem.IsMacOS() ? "libraw_r.dylib" : "libraw_r.so";
        // Prefer a copy beside the application before the normal search path.
        var local = Path.Combine(AppContext.BaseDirectory, fileName);
        // If the local copy does not load, NativeLibrary.Load searches normally and throws when
        // the library cannot be found.
        return NativeLibrary.TryLoad(local, out var handle) ? handle : NativeLibrary.Load(fileName, assembly, path);
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern nint libraw_init(uint flags);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_close(nint raw);
    [DllImport(Library, EntryPoint = "libraw_open_wfile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int libraw_open_wfile(nint raw, string path);
    [DllImport(Library, EntryPoint = "libraw_open_file", CallingConvention = CallingConvention.Cdecl)]
    private static extern int libraw_open_file(nint raw, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int libraw_unpack(nint raw);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int libraw_unpack_thumb(nint raw);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int libraw_dcraw_process(nint raw);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern nint libraw_dcraw_make_mem_image(nint raw, out int error);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern nint libraw_dcraw_make_mem_thumb(nint raw, out int error);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_dcraw_clear_mem(nint image);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_set_output_bps(nint raw, int value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_set_output_color(nint raw, int value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_set_no_auto_bright(nint raw, int value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_set_gamma(nint raw, int index, float value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern float libraw_get_cam_mul(nint raw, int index);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_set_user_mul(nint raw, int index, float value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int libraw_adjust_to_raw_inset_crop(nint raw, uint mask, float maxCrop);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void libraw_set_progress_handler(nint raw, Progress callback, nint context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern nint libraw_strerror(int error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Progress(nint context, int stage, int iteration, int expected);

    /// <summary>
    /// Windows paths go through the wide-character entry point. Other platforms pass the path as
    /// UTF-8.
    /// </summary>
    private static int Open(nint raw, string path) =>
        OperatingSystem.IsWindows() ? libraw_open_wfile(raw, path) : libraw_open_file(raw, path);

    /// <summary>
    /// Any nonzero LibRaw code becomes an InvalidDataException carrying LibRaw's own message, or a
    /// generic one if none is returned.
    /// </summary>
    private static void Check(int error)
    {
        if (error != 0)
            throw new InvalidDataException(Marshal.PtrToStringAnsi(libraw_strerror(error)) ?? "RAW decoding failed");
    }

    /// <summary>Decodes LibRaw's stable, nondestructive 16-bit linear RGB output.</summary>
    public static unsafe PixelImage Decode(string path, int edge, CancellationToken cancellation)
    {
        var raw = libraw_init(0);
        if (raw == nint.Zero) throw new OutOfMemoryException("could not allocate RAW decoder");
        nint memory = nint.Zero;
        // Keep the unmanaged callback alive for every native call that can
        // invoke it. LibRaw treats a failed progress callback as cancellation,
        // so cancelling a stale preview returns promptly without globals.
        Progress progress = (_, _, _, _) => cancellation.IsCancellationRequested ? 1 : 0;
        try
        {
            libraw_set_progress_handler(raw, progress, nint.Zero);
            // The progress handler is installed before opening so that unpacking and processing
            // can both be interrupted.
            Check(Open(raw, path));
            // Crop to the camera's inset area, limited to a conservative edge cap.
            libraw_adjust_to_raw_inset_crop(raw, 1, 0.55f);
            // The camera's as-shot multipliers are copied back as user multipliers, so processing
            // applies the as-shot white balance.
            for (var component = 0; component < 4; component++)
            {
                var multiplier = libraw_get_cam_mul(raw, component);
                // A missing fourth multiplier reuses the first green one; the
                // other three must be present rather than guessed.
                if (component == 3)
                {
                    if (!float.IsFinite(multiplier) || multiplier <= 0)
                        multiplier = libraw_get_cam_mul(raw, 1);
                }
                if (component < 3 && (!float.IsFinite(multiplier) || multiplier <= 0))
                    throw new InvalidDataException("as-shot white balance is unavailable");
                libraw_set_user_mul(raw, component, multiplier);
            }
            // 16-bit linear output keeps dark-edge precision, with sRGB primaries.
            libraw_set_output_bps(raw, 16);
            // The output buffer type is validated later, whatever these settings request.
            libraw_set_output_color(raw, 1);
            // LibRaw's default gamma is BT.709; the output here stays linear.
            libraw_set_gamma(raw, 0, 1);
            libraw_set_gamma(raw, 1, 1);
            // LibRaw's autobright curve is camera- and sample-dependent.
            libraw_set_no_auto_bright(raw, 1);
            Check(libraw_unpack(raw));
            Check(libraw_dcraw_process(raw));
            // A cancellation requested after processing has finished still stops here, before the
            // output image is built.
            cancellation.ThrowIfCancellationRequested();
            memory = libraw_dcraw_make_mem_image(raw, out var error);
            Check(error);
            if (memory == nint.Zero) throw new InvalidDataException("empty RAW image");

            // LibRaw's processed-image header holds, in order: type, height, width, colors, bits
            // and data size. Pixel data starts at byte 16.
            var type = Marshal.ReadInt32(memory);
            var height = (ushort)Marshal.ReadInt16(memory, 4);
            var width = (ushort)Marshal.ReadInt16(memory, 6);
            var colors = (ushort)Marshal.ReadInt16(memory, 8);
            var bits = (ushort)Marshal.ReadInt16(memory, 10);
            var dataSize = (uint)Marshal.ReadInt32(memory, 12);
            // The size check requires 3 channels × 2 bytes per pixel. For example, 6000×4000 needs
            // at least 144,000,000 bytes.
            if (type != 2 || colors != 3 || bits != 16 || width == 0 || height == 0 ||
                dataSize < (ulong)width * height * 6)
                throw new InvalidDataException("unsupported RAW output buffer");

            // Same downscale-only rule as PhotoReader.ResizeBitmap. For example, 6000×4000 at edge
            // 2048 gives a 2048×1365 output.
            var scale = Math.Min(1.0, edge / (double)Math.Max(width, height));
            var w = Math.Max(1, (int)Math.Round(width * scale));
            var h = Math.Max(1, (int)Math.Round(height * scale));
            var result = new float[checked(w * h * 3)];
            var source = (ushort*)(memory + 16);
            // Rows run in parallel on at most 8 threads. A cancelled token stops Parallel.For with
            // an OperationCanceledException.
            var parallel = new ParallelOptions { CancellationToken = cancellation,
                MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) };
            Parallel.For(0, h, parallel, y =>
            {
                // Pixel centers are mapped between the two grids. For example, when reducing 6000
                // to 1500 wide, output x = 0 samples source x 1.5: x0 = 1, x1 = 2, fx = 0.5.
                var sourceY = Math.Clamp((y + 0.5f) * height / h - 0.5f, 0, height - 1);
                var y0 = (int)sourceY;
                // Indices are clamped at the last row and column so the neighbour lookup never
                // reads past the buffer.
                var y1 = Math.Min(height - 1, y0 + 1);
                var fy = sourceY - y0;
                for (var x = 0; x < w; x++)
                {
                    var sourceX = Math.Clamp((x + 0.5f) * width / w - 0.5f, 0, width - 1);
                    var x0 = (int)sourceX;
                    var x1 = Math.Min(width - 1, x0 + 1);
                    var fx = sourceX - x0;
                    for (var c = 0; c < 3; c++)
                    {
                        var top = source[(y0 * width + x0) * 3 + c] * (1 - fx) +
                                  source[(y0 * width + x1) * 3 + c] * fx;
                        var bottom = source[(y1 * width + x0) * 3 + c] * (1 - fx) +
                                     source[(y1 * width + x1) * 3 + c] * fx;
                        // Dividing by 65535 maps the 16-bit linear values to 0–1.
                        result[(y * w + x) * 3 + c] = (top * (1 - fy) + bottom * fy) / 65535;
                    }
                }
            });
            // The native size is stored beside the resampled size.
            return new PixelImage(w, h, result, width, height);
        }
        finally
        {
            // LibRaw image memory is freed before the handle is closed. This runs on success, on a
            // thrown error and on cancellation.
            if (memory != nint.Zero) libraw_dcraw_clear_mem(memory);
            libraw_close(raw);
            // GC.KeepAlive keeps the progress delegate reachable until after libraw_close, so
            // native code never calls a collected delegate.
            GC.KeepAlive(progress);
        }
    }

    /// <summary>Extracts a small embedded JPEG preview when LibRaw can provide one.</summary>
    public static byte[] Thumbnail(string path)
    {
        // No progress handler is installed here, so extracting a preview cannot be cancelled.
        var raw = libraw_init(0);
        nint memory = nint.Zero;
        if (raw == nint.Zero) throw new OutOfMemoryException("could not allocate RAW decoder");
        try
        {
            // A file LibRaw cannot open throws, but a missing or unusable preview returns an empty
            // array.
            Check(Open(raw, path));
            if (libraw_unpack_thumb(raw) != 0) return Array.Empty<byte>();
            memory = libraw_dcraw_make_mem_thumb(raw, out var error);
            // Only a header type of 1 is copied out. Any other type, an error code or a null
            // buffer returns an empty array.
            if (error != 0 || memory == nint.Zero || Marshal.ReadInt32(memory) != 1) return Array.Empty<byte>();
            var size = Marshal.ReadInt32(memory, 12);
            // Sizes outside 1 to 32,000,000 bytes are rejected before allocating the managed
            // array.
            if (size is < 1 or > 32_000_000) return Array.Empty<byte>();
            var result = new byte[size];
            Marshal.Copy(memory + 16, result, 0, size);
            return result;
        }
        finally
        {
            if (memory != nint.Zero) libraw_dcraw_clear_mem(memory);
            if (raw != nint.Zero) libraw_close(raw);
        }
    }
}
