/*
 * GPU usage % and edge temperature for the FPS overlay, read once a second on a background thread
 * through the vendor's driver library: NVML (nvml.dll / libnvidia-ml.so) for NVIDIA, ADL
 * (atiadlxx.dll, Windows only) for AMD. Where no library loads or the first read fails, Available
 * stays false and the overlay shows frame time instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CW_NativeOptionsAudioVideo;

internal static class GpuMonitor
{
    /// <summary>
    /// Gate guards only _thread in EnsureStarted and Shutdown; the volatile fields are written by
    /// the sampling thread and read by the overlay without locking.
    /// </summary>
    private static readonly object Gate = new();
    private static Thread? _thread;
    private static volatile bool _running, _available;
    private static volatile int _usage, _temp;

    public static bool Available => _available;
    public static int UsagePercent => _usage;
    public static int TempCelsius => _temp;

    /// <summary>Starts the sampling thread once; later calls do nothing until Shutdown.</summary>
    public static void EnsureStarted()
    {
        lock (Gate)
        {
            if (_thread != null) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "CWMod_GpuMonitor" };
            _thread.Start();
        }
    }

    public static void Shutdown()
    {
        Thread? t;
        // The thread is detached under the lock and joined outside it, so the lock is not held
        // while waiting; Join(500) waits at most half a second, and the loop's 100 ms naps usually
        // let it finish in that time.
        lock (Gate) { t = _thread; _thread = null; _running = false; }
        t?.Join(500);
        // Cleared here as well, so Available reads false at once even if the thread is still
        // finishing.
        _available = false;
    }

    private static void Loop()
    {
        Func<bool>? sample = null;
        Action? close = null;
        try
        {
            // NVML is tried on every system and ADL only on Windows after NVML fails; each Try
            // sets sample and close only when it returns true.
            if (!TryNvml(out sample, out close) && !(OperatingSystem.IsWindows() && TryAdl(out sample, out close)))
            {
                NativeOptionsAudioVideoPlugin.Log?.LogInfo("GPU: no hay NVML ni ADL; el contador muestra el tiempo de frame.");
                return;
            }
            // Each pass takes one sample, then sleeps about a second; one failed read or a cleared
            // _running ends monitoring until the next EnsureStarted.
            while (_running && sample!())
            {
                _available = true;
                // Short naps so Shutdown's join returns quickly.
                for (int i = 0; i < 10 && _running; i++) Thread.Sleep(100);
            }
        }
        catch (Exception e) { NativeOptionsAudioVideoPlugin.Log?.LogWarning("GPU: " + e.Message); }
        finally
        {
            _available = false;
            // close releases the driver session opened by the Try method; its exceptions are
            // swallowed so the finally block cannot throw.
            try { close?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// GetExport throws when the symbol is missing, and Loop's catch logs that and ends sampling.
    /// </summary>
    private static T Fn<T>(IntPtr lib, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));

    /// <summary>
    /// Names are tried in order and the first library that loads wins; zero means none loaded.
    /// </summary>
    private static IntPtr Load(params string[] names)
    {
        foreach (var n in names)
            if (NativeLibrary.TryLoad(n, out var lib)) return lib;
        return IntPtr.Zero;
    }

    // --- NVIDIA NVML (return code 0 = success) ---
    private delegate int NvNoArg();
    private delegate int NvHandle(uint index, out IntPtr device);
    private delegate int NvUtil(IntPtr device, out NvUtilization rates);
    private delegate int NvTemp(IntPtr device, int sensor, out uint celsius);
    [StructLayout(LayoutKind.Sequential)] private struct NvUtilization { public uint Gpu, Memory; }

    private static bool TryNvml(out Func<bool>? sample, out Action? close)
    {
        sample = null; close = null;
        var lib = OperatingSystem.IsWindows()
            ? Load("nvml.dll", @"C:\Program Files\NVIDIA Corporation\NVSMI\nvml.dll")
            : Load("libnvidia-ml.so.1", "libnvidia-ml.so");
        if (lib == IntPtr.Zero || Fn<NvNoArg>(lib, "nvmlInit_v2")() != 0) return false;
        var shutdown = Fn<NvNoArg>(lib, "nvmlShutdown");
        // Only device index 0 is sampled; if its handle can't be read, the session opened by init
        // is shut down before returning false.
        if (Fn<NvHandle>(lib, "nvmlDeviceGetHandleByIndex_v2")(0, out var dev) != 0) { shutdown(); return false; }
        close = () => shutdown();
        var util = Fn<NvUtil>(lib, "nvmlDeviceGetUtilizationRates");
        var temp = Fn<NvTemp>(lib, "nvmlDeviceGetTemperature");
        // Sensor 0 is NVML_TEMPERATURE_GPU, the die's edge reading.
        sample = () =>
        {
            // Both reads must return 0; either failure returns false and stops the loop.
            if (util(dev, out var u) != 0 || temp(dev, 0, out var c) != 0) return false;
            _usage = (int)u.Gpu;
            _temp = (int)c;
            return true;
        };
        return true;
    }

    // --- AMD ADL, Overdrive 5 activity and temperature (return code 0 = ADL_OK) ---
    private delegate IntPtr AdlMalloc(int size);
    private delegate int AdlCreate(AdlMalloc malloc, int connectedOnly, out IntPtr context);
    private delegate int AdlCtx(IntPtr context);
    private delegate int AdlInt(IntPtr context, out int value);
    private delegate int AdlAdapterInt(IntPtr context, int adapter, out int value);
    private delegate int AdlActivity(IntPtr context, int adapter, ref AdlPmActivity activity);
    private delegate int AdlTemp(IntPtr context, int adapter, int controller, ref AdlTemperature temperature);
    /// <summary>
    /// Field order must match the native layout, since the struct is passed by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct AdlPmActivity { public int Size, Engine, Memory, Vddc, Percent, Level, BusSpeed, BusLanes, MaxBusLanes, Reserved; }
    [StructLayout(LayoutKind.Sequential)] private struct AdlTemperature { public int Size, MilliCelsius; }
    // Kept in a static so the collector never frees the callback the driver holds.
    private static readonly AdlMalloc Malloc = Marshal.AllocHGlobal;

    private static bool TryAdl(out Func<bool>? sample, out Action? close)
    {
        sample = null; close = null;
        // The DLL name is chosen by process bitness.
        var lib = Load(Environment.Is64BitProcess ? "atiadlxx.dll" : "atiadlxy.dll");
        if (lib == IntPtr.Zero || Fn<AdlCreate>(lib, "ADL2_Main_Control_Create")(Malloc, 1, out var ctx) != 0) return false;
        var destroy = Fn<AdlCtx>(lib, "ADL2_Main_Control_Destroy");
        // First active adapter.
        var active = Fn<AdlAdapterInt>(lib, "ADL2_Adapter_Active_Get");
        int adapter = -1;
        // If the count call fails, adapter stays -1 and the context is destroyed below.
        if (Fn<AdlInt>(lib, "ADL2_Adapter_NumberOfAdapters_Get")(ctx, out var count) == 0)
            for (int i = 0; i < count && adapter < 0; i++)
                if (active(ctx, i, out var on) == 0 && on != 0) adapter = i;
        if (adapter < 0) { destroy(ctx); return false; }
        close = () => destroy(ctx);
        var activity = Fn<AdlActivity>(lib, "ADL2_Overdrive5_CurrentActivity_Get");
        var temp = Fn<AdlTemp>(lib, "ADL2_Overdrive5_Temperature_Get");
        sample = () =>
        {
            // Fresh structs with Size filled in are built for every read.
            var a = new AdlPmActivity { Size = Marshal.SizeOf<AdlPmActivity>() };
            var t = new AdlTemperature { Size = Marshal.SizeOf<AdlTemperature>() };
            if (activity(ctx, adapter, ref a) != 0 || temp(ctx, adapter, 0, ref t) != 0) return false;
            _usage = a.Percent;
            // Integer division truncates, so 65500 millidegrees gives 65.
            _temp = t.MilliCelsius / 1000;
            return true;
        };
        return true;
    }
}
