/*
 * Puts a native macOS blur or glass view behind an Avalonia window's content by messaging the
 * Objective-C runtime directly. Attach checks the platform and the reduce-transparency setting,
 * then gets the window's NSWindow content view. It prefers NSGlassEffectView on macOS 26 and
 * later, falls back to NSVisualEffectView, sizes the new view to the content view's bounds and
 * adds it as a subview. Attach returns null whenever a step fails, and Dispose detaches and
 * releases the view.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace ValvoRo.CrossPlatform;

internal sealed class MacGlass : IDisposable
{
    /// <summary>
    /// Four doubles in sequence, so it can be passed to and returned from objc_msgSend by value as
    /// a frame rectangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public double X, Y, Width, Height;
    }

    const string ObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Native view owned by this instance from alloc until Dispose; zero means nothing is attached.
    /// </summary>
    IntPtr view;
    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    static extern IntPtr sel_registerName(string name);
    /// <summary>
    /// The same objc_msgSend entry point is declared once per signature, because the marshaller
    /// needs the exact argument and return types of each message.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern IntPtr Get(IntPtr target, IntPtr selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern byte Flag(IntPtr target, IntPtr selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern Rect Bounds(IntPtr target, IntPtr selector);
    // On x86_64 a 32-byte struct comes back through a hidden pointer, which only the stret variant expects.
    [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
    static extern Rect BoundsStret(IntPtr target, IntPtr selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern IntPtr Init(IntPtr target, IntPtr selector, Rect frame);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern void Number(IntPtr target, IntPtr selector, IntPtr value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern void Scalar(IntPtr target, IntPtr selector, double value);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern void Add(IntPtr target, IntPtr selector, IntPtr child, IntPtr position, IntPtr relative);

    static IntPtr Sel(string name) => sel_registerName(name);

    /// <summary>
    /// True on any non-macOS platform; on macOS only when NSWorkspace resolves and its BOOL reply
    /// is nonzero.
    /// </summary>
    public static bool ReduceTransparency =>
        !OperatingSystem.IsMacOS() || objc_getClass("NSWorkspace") != IntPtr.Zero && Flag(Get(objc_getClass("NSWorkspace"), Sel("sharedWorkspace")), Sel("accessibilityDisplayShouldReduceTransparency")) != 0;

    public static MacGlass? Attach(Window window)
    {
        if (!OperatingSystem.IsMacOS() || ReduceTransparency) return null;
        var handle = window.TryGetPlatformHandle();
        if (handle?.HandleDescriptor != "NSWindow" || handle.Handle == IntPtr.Zero) return null;
        var parent = Get(handle.Handle, Sel("contentView"));
        if (parent == IntPtr.Zero) return null;
        // If the newer class is missing, native stays false and the older view is used instead.
        var glass = OperatingSystem.IsMacOSVersionAtLeast(26) ? objc_getClass("NSGlassEffectView") : IntPtr.Zero;
        var native = glass != IntPtr.Zero;
        if (!native) glass = objc_getClass("NSVisualEffectView");
        if (glass == IntPtr.Zero) return null;
        var material = new MacGlass();
        material.view = Init(Get(glass, Sel("alloc")), Sel("initWithFrame:"), RuntimeInformation.ProcessArchitecture == Architecture.X64 ? BoundsStret(parent, Sel("bounds")) : Bounds(parent, Sel("bounds")));
        // Nothing has been added to the window yet, so returning here leaves it unchanged.
        if (material.view == IntPtr.Zero) return null;
        if (native) Scalar(material.view, Sel("setCornerRadius:"), 16);
        else { Number(material.view, Sel("setBlendingMode:"), 0); Number(material.view, Sel("setMaterial:"), 13); Number(material.view, Sel("setState:"), 0); }
        Number(material.view, Sel("setAutoresizingMask:"), 18);
        Add(parent, Sel("addSubview:positioned:relativeTo:"), material.view, new IntPtr(-1), IntPtr.Zero);
        if (Program.Preview) Console.WriteLine("Mac material: " + (native ? "NSGlassEffectView" : "NSVisualEffectView"));
        return material;
    }

    /// <summary>
    /// Zeroing view makes a second call a no-op; removeFromSuperview drops the parent's reference
    /// and release balances the alloc in Attach.
    /// </summary>
    public void Dispose() { if (view == IntPtr.Zero) return; Get(view, Sel("removeFromSuperview")); Get(view, Sel("release")); view = IntPtr.Zero; }
}
