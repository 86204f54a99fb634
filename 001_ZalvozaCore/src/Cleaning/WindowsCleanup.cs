using System.Runtime.InteropServices;

namespace Zalvoza.Core.Cleaning;

// Flushes Windows' own scratch dirs the way Disk Cleanup does: COM
// IEmptyVolumeCache handlers registered under
//   HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\<name>
// with a CLSID as the default value. Going through the handlers directly
// avoids cleanmgr.exe's GUI.

public sealed record WindowsCleanupResult(long Bytes, IReadOnlyList<string> Errors);

public static class WindowsCleanup
{
	private const string HandlersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";
	private const int S_OK = 0;
	// winerror.h E_ABORT — what our callback returns to make a handler stop
	private const int E_ABORT = unchecked((int)0x80004004);

	public static WindowsCleanupResult Measure(IReadOnlyList<string> handlers, CancellationToken ct = default)
		=> MeasureCore(handlers, ct);

	public static WindowsCleanupResult Purge(IReadOnlyList<string> handlers, Action<long>? progress, CancellationToken ct = default)
		=> PurgeCore(handlers, progress, ct);

	public static bool IsRegistered(string handler) => IsRegisteredCore(handler);

	private static WindowsCleanupResult MeasureCore(IReadOnlyList<string> handlers, CancellationToken ct)
	{
		var errors = new List<string>();
		long total = 0;
		foreach (var h in handlers)
		{
			// Cancellation is checked only between handlers; a handler already running stops when
			// the callback returns E_ABORT.
			if (ct.IsCancellationRequested) break;
			total += RunOne(h, purge: false, progress: null, ct, errors);
		}
		return new(total, errors);
	}

	private static WindowsCleanupResult PurgeCore(IReadOnlyList<string> handlers, Action<long>? progress, CancellationToken ct)
	{
		var errors = new List<string>();
		long freed = 0;
		foreach (var h in handlers)
		{
			if (ct.IsCancellationRequested) break;
			// callback reports this handler's slice; offset by what earlier ones
			// freed so the running total is monotonic across handlers
			long before = freed;
			// The lambda captures a fresh "before" each iteration, so each handler keeps its own
			// offset. If earlier handlers freed 100 and this one reports 30, progress sees 130.
			freed += RunOne(h, purge: true,
				progress: progress == null ? null : (long f) => progress(before + f),
				ct, errors);
		}
		return new(freed, errors);
	}

	// The VolumeCaches subkey being absent is normal; it just means the
	// handler isn't there.
	private static bool IsRegisteredCore(string handler)
	{
		using var handlerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HandlersKey + @"\" + handler);
		if (handlerKey?.GetValue(null) is not string s || !Guid.TryParse(s, out var clsid)) return false;

		// CLSID\{guid}\InProcServer32 must resolve too, otherwise the handler
		// can't be instantiated.
		using var engine = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid:B}\InProcServer32");
		return engine != null;
	}

	private static long RunOne(string name, bool purge, Action<long>? progress, CancellationToken ct, List<string> errors)
	{
		using var handlerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HandlersKey + @"\" + name);
		// A missing key, or a default value that isn't a GUID, skips the handler without recording
		// an error.
		if (handlerKey?.GetValue(null) is not string s || !Guid.TryParse(s, out var clsid)) return 0;

		object? holder = null;
		try
		{
			// A CLSID that can't be resolved is skipped silently.
			if (Type.GetTypeFromCLSID(clsid) is not { } t) return 0;
			holder = Activator.CreateInstance(t);

			var iecv = holder as IEmptyVolumeCache;
			if (iecv == null) { errors.Add(name + ": no IEmptyVolumeCache"); return 0; }

			// The volume is always the one holding the system directory; the fallback applies only
			// when no root can be taken from that path.
			string volume = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
			// The raw handle stays valid because handlerKey is disposed only when this method
			// returns, after Deactivate has run.
			IntPtr hk = handlerKey.Handle.DangerousGetHandle();
			uint flags = 0;
			int hr;
			// Prefer IEmptyVolumeCache2.InitializeEx, which also gets the key name.
			if (holder is IEmptyVolumeCache2 iecv2)
			{
				hr = iecv2.InitializeEx(hk, volume, name, out var disp, out var desc, out var btn, ref flags);
				// The returned strings are caller-owned and unused here, so they are freed at
				// once; null pointers are skipped.
				Free(disp); Free(desc); Free(btn);
			}
			else { hr = iecv.Initialize(hk, volume, out var disp, out var desc, ref flags); Free(disp); Free(desc); }
			if (hr != S_OK)
			{
				// A success code other than S_OK means the handler has nothing
				// to do; skip it silently. Failures are reported.
				if (hr < 0) errors.Add($"{name}: Initialize 0x{hr:X8}");
				return 0;
			}

			try
			{
				var cb = new Callback(ct, progress);

				// E_ABORT means we asked the handler to stop, so drop the partial
				hr = iecv.GetSpaceUsed(out ulong used, cb);
				if (hr < 0)
				{
					if (hr != E_ABORT) errors.Add($"{name}: GetSpaceUsed 0x{hr:X8}");
					return 0;
				}
				// Clamp, because casting a ulong above long.MaxValue directly would give a
				// negative count.
				long measured = used > long.MaxValue ? long.MaxValue : (long)used;
				// Measuring returns the size. A purge with nothing to free, or one cancelled after
				// the scan, reports 0 freed.
				if (!purge || measured == 0 || ct.IsCancellationRequested) return purge ? 0 : measured;

				// Ask the handler to free exactly what it just measured.
				hr = iecv.Purge(used, cb);
				// A handler may succeed without ever calling PurgeProgress. Freed then stays 0,
				// and the measured amount is reported instead.
				if (hr >= 0) return cb.Freed > 0 ? cb.Freed : measured;

				// cancel mid-purge: the callback already carries the byte count
				if (hr != E_ABORT) errors.Add($"{name}: Purge 0x{hr:X8}");
				return cb.Freed;
			}
			finally { iecv.Deactivate(out _); }
		}
		catch (Exception ex) when (
			ex is COMException
			|| ex is InvalidCastException
			|| ex is UnauthorizedAccessException)
		{
			// Other exception types propagate to the caller and abandon the remaining handlers.
			errors.Add($"{name}: 0x{ex.HResult:X8} {ex.Message}");
			return 0;
		}
		finally
		{
			// FinalReleaseComObject drops the wrapper however many casts referenced it, so the
			// handler is released on every return path.
			if (holder != null && Marshal.IsComObject(holder)) Marshal.FinalReleaseComObject(holder);
		}
	}

	private static void Free(IntPtr p) { if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p); }

	/// <summary>
	/// ComVisible lets the handler call back into this object through a COM wrapper.
	/// </summary>
	[ComVisible(true)]
	private sealed class Callback(CancellationToken ct, Action<long>? progress) : IEmptyVolumeCacheCallBack
	{
		public long Freed { get; private set; }
		public int ScanProgress(ulong spaceUsed, uint flags, string status) => ct.IsCancellationRequested ? E_ABORT : S_OK;
		public int PurgeProgress(ulong spaceFreed, ulong spaceToFree, uint flags, string status)
		{
			// Same clamp as for the measured size.
			Freed = spaceFreed > long.MaxValue ? long.MaxValue : (long)spaceFreed;
			progress?.Invoke(Freed); // this handler's slice so far
			return ct.IsCancellationRequested ? E_ABORT : S_OK;
		}
	}

	[ComImport, Guid("8FCE5227-04DA-11d1-A004-00805F8ABE06"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IEmptyVolumeCache
	{
		[PreserveSig] int Initialize(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string pcwszVolume,
			out IntPtr ppwszDisplayName, out IntPtr ppwszDescription, ref uint pdwFlags);
		[PreserveSig] int GetSpaceUsed(out ulong pdwlSpaceUsed, IEmptyVolumeCacheCallBack picb);
		[PreserveSig] int Purge(ulong dwlSpaceToFree, IEmptyVolumeCacheCallBack picb);
		[PreserveSig] int ShowProperties(IntPtr hwnd);
		[PreserveSig] int Deactivate(out uint pdwFlags);
	}

	/// <summary>
	/// Does not inherit IEmptyVolumeCache. ComImport slots follow declaration order, so the five
	/// base methods are repeated in the same order and InitializeEx must stay after them.
	/// </summary>
	[ComImport, Guid("02b7e3ba-4db3-11d2-b2d9-00c04f8eec8c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IEmptyVolumeCache2
	{
		[PreserveSig] int Initialize(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string pcwszVolume,
			out IntPtr ppwszDisplayName, out IntPtr ppwszDescription, ref uint pdwFlags);
		[PreserveSig] int GetSpaceUsed(out ulong pdwlSpaceUsed, IEmptyVolumeCacheCallBack picb);
		[PreserveSig] int Purge(ulong dwlSpaceToFree, IEmptyVolumeCacheCallBack picb);
		[PreserveSig] int ShowProperties(IntPtr hwnd);
		[PreserveSig] int Deactivate(out uint pdwFlags);
		[PreserveSig] int InitializeEx(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string pcwszVolume,
			[MarshalAs(UnmanagedType.LPWStr)] string pcwszKeyName,
			out IntPtr ppwszDisplayName, out IntPtr ppwszDescription, out IntPtr ppwszBtnText, ref uint pdwFlags);
	}

	[ComImport, Guid("6E793361-73C6-11D0-8469-00AA00442901"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IEmptyVolumeCacheCallBack
	{
		[PreserveSig] int ScanProgress(ulong dwlSpaceUsed, uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pcwszStatus);
		[PreserveSig] int PurgeProgress(ulong dwlSpaceFreed, ulong dwlSpaceToFree, uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pcwszStatus);
	}
}
