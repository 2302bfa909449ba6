using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace TelveTor.Windows.Vision;

/// <summary>A camera as the picker shows it; <see cref="Index"/> is what the companion is
/// given as <c>--camera</c>.</summary>
public sealed record CameraInfo(int Index, string Name);

/// <summary>
/// The cameras in DirectShow's video-input order. The companion opens its camera with
/// OpenCV's DirectShow backend (<c>cv2.VideoCapture(index, cv2.CAP_DSHOW)</c>), whose index
/// is the position in this same enumeration, so a camera's place here is the index the
/// companion opens. Media Foundation, OpenCV's other Windows backend, may order them
/// differently, which is why the list does not come from WMI or Media Foundation.
/// </summary>
public static class CameraList
{
    private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");

    public static IReadOnlyList<CameraInfo> List()
    {
        var cameras = new List<CameraInfo>();
        ICreateDevEnum devices;
        try { devices = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum, throwOnError: true)!)!; }
        catch (COMException) { return cameras; }   // no DirectShow (an N edition of Windows): no cameras to offer
        try
        {
            var category = VideoInputDeviceCategory;
            // S_FALSE, with no enumerator, when the category is empty.
            if (devices.CreateClassEnumerator(ref category, out var monikers, 0) != 0 || monikers is null)
                return cameras;
            try
            {
                var one = new IMoniker[1];
                // Every device takes an index, named or not, or later indices would shift.
                while (monikers.Next(1, one, IntPtr.Zero) == 0)
                {
                    try { cameras.Add(new CameraInfo(cameras.Count, FriendlyName(one[0]) ?? $"Camera {cameras.Count + 1}")); }
                    finally { Marshal.ReleaseComObject(one[0]); }
                }
            }
            finally { Marshal.ReleaseComObject(monikers); }
        }
        finally { Marshal.ReleaseComObject(devices); }
        return cameras;
    }

    private static string? FriendlyName(IMoniker moniker)
    {
        var iid = typeof(IPropertyBag).GUID;
        try
        {
            moniker.BindToStorage(null!, null, ref iid, out var storage);
            try { return ((IPropertyBag)storage).Read("FriendlyName", out var name, IntPtr.Zero) == 0 ? name as string : null; }
            finally { Marshal.ReleaseComObject(storage); }
        }
        catch (COMException) { return null; }
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator(ref Guid category, out IEnumMoniker? enumerator, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object? value, IntPtr errorLog);
    }
}
