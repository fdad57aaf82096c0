/*
 * Declares P/Invoke bindings to a native library that builds a scene in memory and writes it to a
 * cache file. Scenes, groups, geometry, transforms, materials, property attributes and data all
 * travel as opaque IntPtr handles, and each of these kinds has a Create function that returns a
 * handle and a Destroy function that takes one. Nodes are linked by passing one handle into
 * another handle's Add function. Geometry is filled through a stream handle that OpenStream
 * returns and CloseStream takes back, with Begin, vertex, triangle-index and End calls made
 * against that stream. Every entry point uses stdcall, with display names sent as UTF-16 and
 * internal names as narrow ANSI strings.
 */
namespace CustomTabSample;

using System;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api.Interop.ComApi;

internal static class NativeNwcInterop
{
    /// <summary>
    /// Every DllImport below resolves against this file name, so changing it retargets all of the
    /// bindings at once.
    /// </summary>
    internal const string LibraryName = "nwcreate_22.dll";
    internal const string ProductYear = "2025";
    internal const bool IsSupported = true;
    /// <summary>
    /// The DllImport attributes share this constant, but the callback delegate's attribute names
    /// StdCall directly, so switching conventions means changing both places.
    /// </summary>
    private const CallingConvention ApiCallingConvention = CallingConvention.StdCall;

    /// <summary>
    /// The marshaller turns a delegate of this type into a native function pointer whose message
    /// argument arrives as a UTF-16 string. The native side holds only that pointer, so the caller
    /// must keep the delegate instance referenced for as long as it stays registered. Otherwise
    /// garbage collection can free the thunk that the library later calls.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    internal delegate void ErrorCallbackWide(int severity, [MarshalAs(UnmanagedType.LPWStr)] string message, IntPtr userData);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcApiErrorInitialise();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcApiErrorTerminate();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern int LiNwcApiInitialise();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcApiTerminate();

    /// <summary>
    /// Because the parameter is nullable, a null handler can be passed, and the marshaller sends it
    /// as a null function pointer.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcApiSetErrorHandlerWide(ErrorCallbackWide? handler, IntPtr userData);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcSceneCreate();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcSceneDestroy(IntPtr scene);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcSceneAddNode(IntPtr scene, IntPtr node);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcSceneSetLinearUnits(IntPtr scene, int units);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcSceneSetWorldUpVector(IntPtr scene, double x, double y, double z);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcSceneSetWorldFrontVector(IntPtr scene, double x, double y, double z);

    /// <summary>
    /// Both file names cross as null-terminated UTF-16 strings. The progress callback and its user
    /// data are raw pointers, so a managed caller must supply an already-marshalled function
    /// pointer or IntPtr.Zero.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention, CharSet = CharSet.Unicode)]
    internal static extern int LiNwcSceneWriteCache(IntPtr scene, [MarshalAs(UnmanagedType.LPWStr)] string originalFileName, [MarshalAs(UnmanagedType.LPWStr)] string fileName, IntPtr progressCallback, IntPtr userData);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcGroupCreate();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGroupDestroy(IntPtr group);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGroupAddNode(IntPtr group, IntPtr node);

    /// <summary>
    /// UnmanagedType.I1 sends the bool as a single byte rather than the four-byte Win32 BOOL that
    /// bool parameters get by default. The other bool setters in this class use the same rule.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGroupSetInsert(IntPtr group, [MarshalAs(UnmanagedType.I1)] bool value);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGroupSetComposite(IntPtr group, [MarshalAs(UnmanagedType.I1)] bool value);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGroupSetCollection(IntPtr group, [MarshalAs(UnmanagedType.I1)] bool value);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention, CharSet = CharSet.Unicode)]
    internal static extern void LiNwcNodeSetName(IntPtr node, [MarshalAs(UnmanagedType.LPWStr)] string name);

    /// <summary>
    /// The user-facing name is marshalled as UTF-16 and the internal name as an ANSI string.
    /// Characters in the internal name that the ANSI code page cannot represent are replaced during
    /// conversion.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention, CharSet = CharSet.Unicode)]
    internal static extern void LiNwcNodeSetClassName(IntPtr node, [MarshalAs(UnmanagedType.LPWStr)] string userName, [MarshalAs(UnmanagedType.LPStr)] string internalName);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcNodeSetEnableAutoMerge(IntPtr node, [MarshalAs(UnmanagedType.I1)] bool enabled);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcNodeAddAttribute(IntPtr node, IntPtr attribute);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcGeometryCreate();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGeometryDestroy(IntPtr geometry);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcGeometryOpenStream(IntPtr geometry);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGeometryCloseStream(IntPtr geometry, IntPtr stream);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGeometryStreamBegin(IntPtr stream, uint vertexProperties);

    /// <summary>
    /// Takes one vertex's coordinates as three doubles and returns an int, the same type that
    /// LiNwcGeometryStreamTriangleIndex accepts as its index.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern int LiNwcGeometryStreamIndexedVertex(IntPtr stream, double x, double y, double z);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGeometryStreamTriangleIndex(IntPtr stream, int index);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcGeometryStreamEnd(IntPtr stream);

    /// <summary>
    /// SizeConst fixes the marshalled length at sixteen doubles, so the array passed must hold at
    /// least sixteen elements. [In] copies the values to native memory only and copies nothing
    /// back.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcTransformCreateAffine([In, MarshalAs(UnmanagedType.LPArray, SizeConst = 16)] double[] matrix, [MarshalAs(UnmanagedType.I1)] bool reverses);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcTransformDestroy(IntPtr transform);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcMaterialCreate();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcMaterialDestroy(IntPtr material);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcMaterialSetDiffuseColor(IntPtr material, double r, double g, double b);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcMaterialSetAmbientColor(IntPtr material, double r, double g, double b);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcMaterialSetTransparency(IntPtr material, double transparency);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcPropertyAttributeCreate();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcPropertyAttributeDestroy(IntPtr attribute);

    /// <summary>
    /// Follows the same split as LiNwcNodeSetClassName, with a wide user name and an ANSI internal
    /// name. The value is a raw handle, of the kind LiNwcDataCreate returns.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention, CharSet = CharSet.Unicode)]
    internal static extern void LiNwcPropertyAttributeAddProperty(IntPtr attribute, [MarshalAs(UnmanagedType.LPWStr)] string userName, [MarshalAs(UnmanagedType.LPStr)] string internalName, IntPtr value);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention, CharSet = CharSet.Unicode)]
    internal static extern void LiNwcAttributeSetName(IntPtr attribute, [MarshalAs(UnmanagedType.LPWStr)] string name);

    /// <summary>
    /// Mirrors the node class-name setter but targets an attribute handle, so the same encoding
    /// rules apply to both names.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention, CharSet = CharSet.Unicode)]
    internal static extern void LiNwcAttributeSetClassName(IntPtr attribute, [MarshalAs(UnmanagedType.LPWStr)] string userName, [MarshalAs(UnmanagedType.LPStr)] string internalName);

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern IntPtr LiNwcDataCreate();

    [DllImport(LibraryName, CallingConvention = ApiCallingConvention)]
    internal static extern void LiNwcDataDestroy(IntPtr data);

    /// <summary>
    /// The value is marshalled as a null-terminated UTF-16 string that exists only for the duration
    /// of the call.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = ApiCallingConvention, CharSet = CharSet.Unicode)]
    internal static extern void LiNwcDataSetWideString(IntPtr data, [MarshalAs(UnmanagedType.LPWStr)] string value);
}
