/*
 * Declares the native entry points and fixed-address static fields of the partial class JtUtil.
 * None of it has a managed body, so each call here passes straight into native code, and each
 * field is plain storage that the rest of the class reads and writes. There are two families of
 * methods: those marked Unmanaged with PreserveSig and no DllImport, and those with DllImport, the
 * Cdecl convention and SetLastError, which go through the platform invoke marshaller. Pointer
 * arguments travel as raw addresses with no length or type checks, so callers must pass addresses
 * that stay put for the whole call, such as locals, stackalloc buffers or fixed blocks. Many names
 * are overloaded or share one signature with another name, so only the name and the argument types
 * choose the native body.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

internal partial class JtUtil
{
    /// <summary>
    /// Binds the Windows DecodePointer export, which reverses EncodePointer within the same
    /// process: DecodePointer(EncodePointer(p)) gives p back, and only values encoded in this
    /// process decode to their original address. The reliability contract lets it be called inside
    /// constrained execution regions. Under .NET Framework, SuppressUnmanagedCodeSecurity skips the
    /// unmanaged-code permission stack walk on each call.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [System.Security.SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* DecodePointer(void* _Ptr);
    
    /// <summary>
    /// Binds the Windows EncodePointer export, which mixes a per-process secret into an address, so
    /// the stored value is not usable as a pointer until DecodePointer turns it back. The secret
    /// belongs to this process, so an encoded value must never be saved to a file or handed to
    /// another process. Its attributes match DecodePointer, so both can run in the same constrained
    /// regions.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [System.Security.SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static unsafe extern void* EncodePointer(void* _Ptr);
     
    /// <summary>
    /// An untyped native pointer held in a static. FixedAddressValueType keeps the field's own
    /// storage at one address for its lifetime, so native code holding the address of this slot
    /// reaches the same place across garbage collections.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* ahw;
    
    /// <summary>
    /// A 32-bit integer slot with the same fixed-address guarantee. It is four bytes wide, not
    /// pointer sized, so any pointer to it must be an int pointer.
    /// </summary>
    [FixedAddressValueType]
    internal static int ahx;
    
    /// <summary>
    /// Its type is a pointer to a parameterless function pointer, so it addresses a slot holding a
    /// callback, or a position in a run of such slots, rather than a callback itself. It matches
    /// __onexitbegin_app_domain by type.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;
    
    /// <summary>
    /// Has the same element type as the field above, so when both point into one run of slots, the
    /// distance between them follows C# pointer arithmetic. With 8-byte function pointers in a
    /// 64-bit process, addresses 16 bytes apart give end minus begin equal to 2.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;
    
    /// <summary>
    /// An unsigned 64-bit size kept at a fixed address. Being ulong it never goes negative: in
    /// unchecked code, decrementing it from 0 wraps to 18446744073709551615 instead of -1, so
    /// comparisons against it must use unsigned values.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;
    
    /// <summary>
    /// Another fixed-address 32-bit integer. Changing its type would change the width that any
    /// pointer to this slot reads or writes.
    /// </summary>
    [FixedAddressValueType]
    internal static int aiw;
    
    /// <summary>
    /// A fixed-address static of type d.Progress. The fields aja, aji and ajk have the same type,
    /// so four separate values of it are kept, each at its own stable address.
    /// </summary>
    [FixedAddressValueType]
    internal static d.Progress aiy;
    
    /// <summary>
    /// Kept apart from aiy even though the two share a type. Each field marked this way gets its
    /// own fixed storage, so a pointer to aiy never reaches aja.
    /// </summary>
    [FixedAddressValueType]
    internal static d.Progress aja;
    /// <summary>
    /// A fixed-address 32-bit integer like aiw. Being signed, it holds -2147483648 through
    /// 2147483647.
    /// </summary>
    [FixedAddressValueType]
    internal static int ajf;
    /// <summary>
    /// A C# bool occupies one byte, so native code writing through a pointer to this slot must
    /// store a single byte, and 0 is read back as false.
    /// </summary>
    [FixedAddressValueType]
    internal static bool ajh;
    /// <summary>
    /// The third of the four d.Progress fields. Its address stays fixed independently of aiy and
    /// aja.
    /// </summary>
    [FixedAddressValueType]
    internal static d.Progress aji;
    /// <summary>
    /// The fourth d.Progress field, with the same attribute, so a pointer to it stays valid for the
    /// life of the field.
    /// </summary>
    [FixedAddressValueType]
    internal static d.Progress ajk;
    
    /// <summary>
    /// The native body is reached without naming a library. MethodImplOptions.Unmanaged marks the
    /// implementation as unmanaged code, and PreserveSig keeps the declared signature, so the
    /// returned std.bi pointer comes back as is, with no HRESULT-to-exception rewriting. The third
    /// argument is a signed 32-bit int, so a long or ulong count must be narrowed before the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bi* avn(std.bi* p0, std.bi* p1, int p2);
    
    /// <summary>
    /// Takes a std.bi pointer and hands back a std.bj pointer. C# has no implicit conversion
    /// between pointer types, so the result cannot stand in for a std.bi pointer without an
    /// explicit cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bj* avo(std.bi* p0);
    
    /// <summary>
    /// The native side returns a one-byte boolean. MarshalAs U1 makes the marshaller read only that
    /// byte; the default bool marshaling reads four bytes as a Win32 BOOL and could count unrelated
    /// upper bytes as true.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool avp(std.bk* p0, std.bk* p1);
    
    /// <summary>
    /// std.bl also appears as the second argument and the result of awe and awg, so a pointer of
    /// that type matches those declarations without a cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bm* avq(std.bl* p0);
    
    /// <summary>
    /// Has the same one-byte boolean return as avp, here for two std.bn pointers, and relies on the
    /// same U1 reading of the result.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool avr(std.bn* p0, std.bn* p1);
    
    /// <summary>
    /// std.bo is also taken and returned by awj and awl, which work on a std.bv pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bp* avs(std.bo* p0);
    
    /// <summary>
    /// The third two-pointer, one-byte boolean declaration in this run. As with avp and avr, both
    /// arguments share one type.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool avt(std.bq* p0, std.bq* p1);
    
    /// <summary>
    /// The ulong second argument is unsigned 64-bit, so an int variable must be converted first; in
    /// unchecked code a negative int wraps, so -1 becomes 18446744073709551615. The float pointer
    /// result carries no length, so only the caller can know how many floats may be read from it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe float* avu(std.br* p0, ulong p1);
    
    /// <summary>
    /// Has no result and no other arguments, so any outcome of the call shows up in native memory
    /// or state, never as a return value.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void avv(std.br* p0);
    
    /// <summary>
    /// Combines std.br and std.bs with a ulong. Its result has the same std.br pointer type that
    /// avu and avv accept.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.br* avw(std.br* p0, ulong p1, std.bs* p2);
    
    /// <summary>
    /// The result type equals the argument type, as with avy, awd and awi. C# still treats each std
    /// type as distinct, so a std.bs pointer cannot be passed where a std.bh pointer is expected.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bs* avx(std.bs* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bh* avy(std.bh* p0);
    
    /// <summary>
    /// Has the same void(std.bt*) signature as awc. The compiler cannot catch one being called in
    /// place of the other, so only the name selects which native body runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void avz(std.bt* p0);
    
    /// <summary>
    /// Has exactly the same signature as awb. beh adds an int pointer to this same pair of std.bt
    /// and std.bi types.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bi* awa(std.bt* p0, std.bi* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bi* awb(std.bt* p0, std.bi* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awc(std.bt* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bg* awd(std.bg* p0);
    
    /// <summary>
    /// The int* third argument is a bare address. Pass the address of a local, a stackalloc buffer
    /// or a fixed field, because a pointer into a movable managed object goes stale once the
    /// garbage collector relocates it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bl* awe(std.bu* p0, std.bl* p1, int* p2);
    
    /// <summary>
    /// Shares its void(std.bu*) signature with awh, so swapping the two still compiles.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awf(std.bu* p0);
    
    /// <summary>
    /// Uses the same std.bu and std.bl types as awe, without the int pointer. These are two
    /// separate names, not overloads, so the argument count does not choose between them.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bl* awg(std.bu* p0, std.bl* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awh(std.bu* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bf* awi(std.bf* p0);
    
    /// <summary>
    /// Mirrors awe on the std.bv and std.bo types: a first object pointer, a same-type pointer in
    /// and out, then an int address that must stay put for the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bo* awj(std.bv* p0, std.bo* p1, int* p2);
    
    /// <summary>
    /// awk and awm share the void(std.bv*) signature, as awf and awh do for std.bu.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awk(std.bv* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bo* awl(std.bv* p0, std.bo* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awm(std.bv* p0);
    
    /// <summary>
    /// The first of three declarations, awn, awo and awp, that take a pointer of the result type
    /// followed by two other std pointers, and return a pointer of the first argument's type.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.cg* awn(std.cg* p0, std.bw* p1, std.bx* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ch* awo(std.ch* p0, std.bz* p1, std.ca* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ci* awp(std.ci* p0, std.cb* p1, std.cc* p2);
    
    /// <summary>
    /// JtkPart** is the address of a pointer variable, so the caller passes the address of a
    /// JtkPart pointer it owns and the callee can store an address into it. The int* before it
    /// follows the same pass-by-address rule.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ct* awq(std.ct* p0, int* p1, JtkPart** p2);
    
    /// <summary>
    /// Takes std.bf first, the type that awi maps to itself, and a std.ct pointer third, the type
    /// that awq returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.cu* awr(std.bf* p0, std.cu* p1, std.ct* p2);
    
    /// <summary>
    /// Has the same three-part shape as awq, with JtkInstance** in the last place.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.cv* aws(std.cv* p0, int* p1, JtkInstance** p2);
    
    /// <summary>
    /// Pairs with aws the way awr pairs with awq: the std.cv type returned by aws is its third
    /// argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.cw* awt(std.bh* p0, std.cw* p1, std.cv* p2);
    
    /// <summary>
    /// The third declaration with this shape, here ending in JtkAssembly**.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.cx* awu(std.cx* p0, int* p1, JtkAssembly** p2);
    
    /// <summary>
    /// Takes std.bg first, the type awd maps to itself, and std.cx third, the type awu returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.cy* awv(std.bg* p0, std.cy* p1, std.cx* p2);
    
    /// <summary>
    /// aww, awx and awy each take a single std pointer and return nothing, so none of them can
    /// report an outcome through a result.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void aww(std.dw* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awx(std.dz* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awy(std.ec* p0);
    
    /// <summary>
    /// Cdecl makes the caller clean the stack after the call; this matters on 32-bit x86 and has no
    /// effect on 64-bit Windows, where one convention applies. SetLastError makes the marshaller
    /// save the thread's last error right after the call, and Marshal.GetLastWin32Error can read it
    /// until a later call replaces it.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void awz(JtkRefCounted* p0);
    
    /// <summary>
    /// Has the same void(JtkRefCounted*) signature as awz, so the compiler cannot catch a call to
    /// the wrong one of the pair.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axa(JtkRefCounted* p0);
    
    /// <summary>
    /// Takes no arguments. Its JtkCADExporter result has a counterpart in azt, which returns
    /// JtkCADImporter from the same empty parameter list.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkCADExporter* axb();
    
    /// <summary>
    /// The only declaration here that returns a JtkInstance pointer directly; aws works with
    /// JtkInstance** through its last argument instead.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkInstance* axc(JtkUnitHierarchy* p0);
    
    /// <summary>
    /// Has the same (JtkString*, int) parameters as axg, which returns a JtkPart instead. The int
    /// is signed 32-bit.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkAssembly* axd(JtkString* p0, int p1);
    
    /// <summary>
    /// The float* argument carries only an address, so the native side decides how many floats it
    /// reads, and the caller's buffer must hold at least that many.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkTransform* axe(float* p0);
    
    /// <summary>
    /// Each Binding enum crosses as its underlying integer. C# lets any value of that integer type
    /// be cast to the enum, so an unnamed value still goes through without a check.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkTriStripSet* axf(JtkShape.Binding p0, JtkShape.Binding p1, JtkShape.Binding p2);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkPart* axg(JtkString* p0, int p1);
    
    /// <summary>
    /// The first of four axh overloads. All of them take a JtkString* first and return
    /// JtkProperty*, and C# picks one by the types of the remaining arguments; this one takes a
    /// second JtkString* and two ints.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkProperty* axh(JtkString* p0, JtkString* p1, int p2, int p3);
    
    /// <summary>
    /// The only ten-argument overload, with six shorts. Plain int literals still bind here, because
    /// an int constant within range converts implicitly to short, as in axh(s, 1, 2, 3, 4, 5, 6, 0,
    /// 0, 0).
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkProperty* axh(JtkString* p0, short p1, short p2, short p3, short p4, short p5, short p6, int p7, int p8, int p9);
    
    /// <summary>
    /// A call such as axh(s, 3, 0, 0) picks this int overload over the float one below, because an
    /// exact int match beats the int-to-float conversion. axh(s, 3f, 0, 0) selects the float
    /// overload.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkProperty* axh(JtkString* p0, int p1, int p2, int p3);
    
    /// <summary>
    /// A double argument such as 2.5 does not bind here, because C# has no implicit double-to-float
    /// conversion and no axh overload takes a double. Write 2.5f or cast.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkProperty* axh(JtkString* p0, float p1, int p2, int p3);
    
    /// <summary>
    /// Takes one inheritance enum by value, which crosses as its underlying integer like the
    /// Binding values of axf.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkMaterial* axi(JtkAttrib.JtkFieldInheritanceType p0);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axj(JtkString* p0);
    
    /// <summary>
    /// sbyte* carries 8-bit code units, while C# strings hold 16-bit chars, so text must first be
    /// converted into a byte buffer. The type of that second argument is what selects this overload
    /// over the JtkString* one.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkString* axk(JtkString* p0, sbyte* p1);
    /// <summary>
    /// The first of four axl overloads, all taking and returning std.bd pointers. A second sbyte*
    /// selects this one, adding a third ulong selects the next, a second std.bd* selects the one
    /// after, and a lone std.bd* selects the last. azs has exactly this signature under another
    /// name.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* axl(std.bd* p0, sbyte* p1);
    
    /// <summary>
    /// Takes the nested std.fl._Bxty type. axv takes std.fa._Bxty, and the two are distinct types
    /// despite the shared nested name.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axm(std.fl._Bxty* p0);
    
    /// <summary>
    /// Returns nothing for a std.bd pointer. azy, by contrast, reports a one-byte boolean for the
    /// same type.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axn(std.bd* p0);  
    
    /// <summary>
    /// Returns an 8-bit character pointer. Reading it as a C# string needs a conversion such as new
    /// string(sbyte*) or Marshal.PtrToStringAnsi, and the garbage collector neither tracks nor
    /// frees the memory it points to.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* axo(std.bd* p0);
    
    /// <summary>
    /// A one-byte boolean for a std.be, the type that axt and axx pair with 16-bit char pointers.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool axp(std.be* p0);
    
    /// <summary>
    /// char* points to 16-bit UTF-16 units, the counterpart of the 8-bit sbyte* that axr takes
    /// below. A fixed statement over a string yields such a pointer directly.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axq(char* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axr(sbyte* p0);
    
    /// <summary>
    /// Adds a ulong to the sbyte* overload. An int length converts implicitly to ulong only when it
    /// is a non-negative constant, so an int variable needs an explicit cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* axl(std.bd* p0, sbyte* p1, ulong p2);
       
    /// <summary>
    /// The two axs overloads differ only in what the second argument points to. Passing &amp;p
    /// where p is an sbyte* selects this one, and passing &amp;p where p is a char* selects the one
    /// below. The third argument is another int address that must not move.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int axs(JtkString* p0, sbyte** p1, int* p2);
    
    /// <summary>
    /// Takes a 16-bit char pointer plus a ulong on std.be, the char-based match to the
    /// three-argument axl on std.bd.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.be* axt(std.be* p0, char* p1, ulong p2);
    
    /// <summary>
    /// The char** overload. Any char* reached through this argument points to 16-bit units, so it
    /// must be read with char-based APIs, not as bytes.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int axs(JtkString* p0, char** p1, int* p2);
  
    /// <summary>
    /// The axk overload whose second argument is already a JtkString*, so no byte conversion is
    /// needed. A one-argument form of axk comes later.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkString* axk(JtkString* p0, JtkString* p1);
    
    /// <summary>
    /// Returns an int for a JtkString. bdy has exactly this signature under another name.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int axu(JtkString* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axv(std.fa._Bxty* p0);
    
    /// <summary>
    /// Returns nothing for a std.be, the char-side match to axn on std.bd.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void axw(std.be* p0);
    
    /// <summary>
    /// The overload taking two std.bd pointers. azi, bxq and bxs have exactly this signature too,
    /// so among these four only the name decides which native body runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* axl(std.bd* p0, std.bd* p1);
    
    /// <summary>
    /// Returns a 16-bit char pointer for a std.be, the char-side match to axo. new string(char*)
    /// reads such a pointer up to its first zero char.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* axx(std.be* p0);
    
    /// <summary>
    /// axy and ayb share the shape (T*, T*, int) → T*, on std.fy and std.gb respectively.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.fy* axy(std.fy* p0, std.fy* p1, int p2);
    
    /// <summary>
    /// Returns an int pointer into native memory. The garbage collector neither tracks nor frees
    /// what it points to.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int* axz(std.fy* p0);
    
    /// <summary>
    /// A two-pointer, one-byte boolean for std.gd, the type that ayy returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool aya(std.gd* p0, std.gd* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gb* ayb(std.gb* p0, std.gb* p1, int p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ge* ayc(std.gb* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ayd(std.gc* p0, std.gc* p1);
    
    /// <summary>
    /// The first of two aye overloads. This one takes only a std.gf pointer; the three-argument
    /// form adds std.gm and std.gn pointers.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gf* aye(std.gf* p0);
    
    /// <summary>
    /// ayf and ayg share the signature (std.ga*, std.fy*) → std.fy*, so only the name separates
    /// them.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.fy* ayf(std.ga* p0, std.fy* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.fy* ayg(std.ga* p0, std.fy* p1);
    
    /// <summary>
    /// Takes a std.ga pointer and an int address. Like every int* here, the address must point at
    /// storage that cannot move during the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ayh(std.ga* p0, int* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ayi(std.ga* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ga* ayj(std.ga* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gg* ayk(std.gg* p0);
    
    /// <summary>
    /// The two-pointer ayl on std.ax. bxr has exactly this signature, and a one-argument ayl
    /// overload follows, so ayl(x) and ayl(x, y) reach different native bodies.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ax* ayl(std.ax* p0, std.ax* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ax* bxr(std.ax* p0, std.ax* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ax* ayl(std.ax* p0);
    
    /// <summary>
    /// Has the same shape as awe and awj: a std.gh first, a same-type std.gb pointer in and out,
    /// and an int address.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gb* aym(std.gh* p0, std.gb* p1, int* p2);
    
    /// <summary>
    /// ayn and ayq share void(std.gh*), as ayv and ayx share void(std.gl*).
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ayn(std.gh* p0);
    
    /// <summary>
    /// Has the same signature as ayp below, so a mix-up between the two compiles silently.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gb* ayo(std.gh* p0, std.gb* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gb* ayp(std.gh* p0, std.gb* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ayq(std.gh* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gj* ayr(std.gi* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ays(std.gk* p0, std.gk* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.fz* ayt(std.fz* p0);
    
    /// <summary>
    /// JtkHierarchy** lets the callee write a pointer into a caller variable. Pass the address of a
    /// local pointer, not a field of a movable object.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gi* ayu(std.gl* p0, std.gi* p1, JtkHierarchy** p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ayv(std.gl* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gi* ayw(std.gl* p0, std.gi* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ayx(std.gl* p0);
    
    /// <summary>
    /// The last argument is a std._Container_base0 pointer. C# pointer types have no inheritance,
    /// so any other std pointer must be cast explicitly to pass here.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gd* ayy(std.gd* p0, int* p1, std._Container_base0* p2);
    
    /// <summary>
    /// The three-argument aye overload. The std.gm and std.gn pointers select it over the
    /// single-argument form.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gf* aye(std.gf* p0, std.gm* p1, std.gn* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.gu* ayz(std.gu* p0, std.go* p1, std.gp* p2);
    
    /// <summary>
    /// Uses the same kinds of argument as ayu and awq in a different order: the JtkHierarchy**
    /// comes before the int*. The two addresses have different types, so swapping them is a compile
    /// error.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.hb* aza(std.hb* p0, JtkHierarchy** p1, int* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.hc* azb(std.fz* p0, std.hc* p1, std.hb* p2);
    
    /// <summary>
    /// A float* with no count, as in axe, so only the native side knows how many elements it
    /// touches.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void azc(float* p0);
    
    /// <summary>
    /// std.ga** is the address of a std.ga pointer variable, which lets the callee hand a std.ga
    /// pointer back through it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.hd* azd(std.hd* p0, int* p1, std.ga** p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.he* aze(std.ax* p0, std.he* p1, std.hd* p2);
    
    /// <summary>
    /// The two std.fy arguments are passed by value, so the callee works on copies, unlike the
    /// pointer arguments on either side. Any change it makes to them is not seen in the caller's
    /// variables.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ga* azf(std.ga* p0, std.fy p1, std.fy p2, std.gg* p3);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void azg(std.hu* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void azh(std.hx* p0);

    /// <summary>
    /// One of the four (std.bd*, std.bd*) → std.bd* declarations, together with axl, bxq and bxs.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* azi(std.bd* p0, std.bd* p1);
    
    /// <summary>
    /// Returns an int and also takes an int*, so the result and the argument are separate channels.
    /// SetLastError keeps the thread's last error available after the call.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azj(JtkPMISectionGroup* p0, int* p1);
    
    /// <summary>
    /// Takes untyped void* and int arguments, so the compiler checks only their count and widths,
    /// and a misordered pair of void* arguments still compiles.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* __RTDynamicCast(void* p0, int p1, void* p2, void* p3, int p4);
    
    /// <summary>
    /// Takes three differently typed pointers, so a misordered argument is a compile error rather
    /// than a silent mix-up.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azk(JtkReference* p0, JtkHierarchy* p1, JtkReferenceMap* p2);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void azl(JtkReference* p0);

    /// <summary>
    /// Takes and returns a JtkReference pointer, while azl takes the same type and returns nothing.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkReference* azm(JtkReference* p0);

    /// <summary>
    /// The TypeID enum crosses as its underlying integer. Casting an arbitrary integer to
    /// JtkEntity.TypeID compiles, so nothing on this side limits the value to named members.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azn(JtkEntity* p0, JtkEntity.TypeID p1);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azo(JtkReferenceLink* p0, JtkHierarchy** p1);
    
    /// <summary>
    /// The int sits between the reference and the JtkReferenceLink** address. Being signed, it
    /// accepts negative values, which cross unchanged.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azp(JtkReference* p0, int p1, JtkReferenceLink** p2);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azq(JtkReference* p0);
    
    /// <summary>
    /// The first of two azr overloads on JtkReference*. A JtkString* second argument selects this
    /// one, and a JtkEntityList** selects the later one.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azr(JtkReference* p0, JtkString* p1);
   
    /// <summary>
    /// The single-argument axk overload. With three forms, axk(s), axk(s, text) and axk(s, other)
    /// each bind to a different native body.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkString* axk(JtkString* p0);

    /// <summary>
    /// Has exactly the (std.bd*, sbyte*) → std.bd* signature of the first axl overload, so the two
    /// are told apart only by name.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* azs(std.bd* p0, sbyte* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* bxq(std.bd* p0, std.bd* p1);
    
    /// <summary>
    /// Has the same empty parameter list as axb, returning the importer type where axb returns the
    /// exporter.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkCADImporter* azt();
    
    /// <summary>
    /// One of several C++ runtime exception helpers here that take void* and int arguments. The
    /// compiler checks only the count and widths of those arguments, so it accepts them in the
    /// wrong order.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);
    
    /// <summary>
    /// Matches __CxxUnregisterExceptionObject by name, and both take a void* as their first
    /// argument.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// azu and bbw share the signature (JtkPMIReference*, int*) → int.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azu(JtkPMIReference* p0, int* p1);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void azv(JtkPMIReference* p0);

    /// <summary>
    /// Takes and returns a JtkPMIReference pointer; bdz takes a second JtkPMIReference pointer as
    /// well.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkPMIReference* azw(JtkPMIReference* p0);
    
    /// <summary>
    /// Its first argument is a plain int rather than an object pointer. The int* must point at
    /// storage that stays put for the call.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int PK_ENTITY_ask_class(int p0, int* p1);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkString* azx(JtkEntity* p0, JtkString* p1);

    /// <summary>
    /// The one-argument axl overload on std.bd, selected when no second argument is given.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* axl(std.bd* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool azy(std.bd* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(ulong p0);
    
    /// <summary>
    /// delete is not a C# keyword, so it needs no @ prefix. A pointer and a ulong size travel
    /// together in the same call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, ulong p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.it* azz(std.ir* p0); 
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool baa(std.iu* p0, std.iu* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iv* bab(std.iv* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iw* bac(std.iv* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iy* bad(std.ix* p0);
    
    /// <summary>
    /// bae and baf share the two-std.iz, one-byte boolean signature, so only the name separates
    /// them.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool bae(std.iz* p0, std.iz* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool baf(std.iz* p0, std.iz* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iy* bag(std.iz* p0);
    
    /// <summary>
    /// Returns JtkHierarchy**, a pointer to a pointer: dereferencing it once gives a JtkHierarchy
    /// pointer, the kind that bbc and bbe take by address.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkHierarchy** bah(std.ja* p0, int* p1);
    
    /// <summary>
    /// The two bai overloads differ by their std.iz or std.ix second argument and the matching
    /// result type. The argument's type picks one, and bak repeats the same split.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iz* bai(std.jb* p0, std.iz* p1, int* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ix* bai(std.jb* p0, std.ix* p1, int* p2);
    
    /// <summary>
    /// Returns a ulong. Storing it in an int or a long needs an explicit cast, and values above
    /// 9223372036854775807 do not fit in a long.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ulong baj(std.jb* p0);
      
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iz* bak(std.jb* p0, std.iz* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ix* bak(std.jb* p0, std.ix* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iz* bal(std.jb* p0, std.iz* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jd* bam(std.jc* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool ban(std.je* p0, std.je* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iw* bao(std.jf* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool bap(std.jg* p0, std.jg* p1);
    
    /// <summary>
    /// The std._Default_sentinel argument is passed by value, unlike the pointer to that type that
    /// bbf takes and returns, so the callee receives its own copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool baq(std.jh* p0, std._Default_sentinel p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ja* bar(std.iq* p0, std.bd* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iq* bas(std.iq* p0, std.iq* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iq* bat(std.iq* p0);
    
    /// <summary>
    /// bau and bav differ only by the trailing std.bd pointer, the same split as between baz and
    /// bba and between bcm and bcn.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ir* bau(std.ji* p0, std.ir* p1, std.bd* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ir* bav(std.ji* p0, std.ir* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void baw(std.ji* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkHierarchy** bax(std.ip* p0, std.bd* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ip* bay(std.ip* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jc* baz(std.jj* p0, std.jc* p1, std.bd* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jc* bba(std.jj* p0, std.jc* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bbb(std.jj* p0);
    
    /// <summary>
    /// Takes a JtkHierarchy** and returns a std.bd pointer; bax goes the other way, taking a std.bd
    /// pointer and returning JtkHierarchy**.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* bbc(std.io* p0, JtkHierarchy** p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.io* bbd(std.io* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jf* bbe(std.jk* p0, std.jf* p1, JtkHierarchy** p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std._Default_sentinel* bbf(std.jk* p0, std._Default_sentinel* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.iv* bbg(std.jk* p0, std.iv* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jf* bbh(std.jk* p0, std.jf* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bbi(std.jk* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bd* bxs(std.bd* p0, std.bd* p1);
    
    /// <summary>
    /// bbj, bbk, bbl and bbm repeat the three-pointer shape of awn through awp on other std types,
    /// returning a pointer of the first argument's type.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jy* bbj(std.jy* p0, std.jn* p1, std.jo* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jz* bbk(std.jz* p0, std.jl* p1, std.jm* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ka* bbl(std.ka* p0, std.jp* p1, std.jq* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.jh* bbm(std.jh* p0, std.jr* p1, std.js* p2);
    
    /// <summary>
    /// bbn, bbo, bbp and bbq each take one std pointer and return nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bbn(std.kq* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bbo(std.ks* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bbp(std.ku* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bbq(std.kw* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bbr(std.jb* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ln* bbs(std.ln* p0, std.ln* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkTraverser* bbt();

    /// <summary>
    /// Declared in the shape of the C setlocale: an int category and an 8-bit locale string,
    /// returning an 8-bit string. In standard C, a null locale queries without changing anything, a
    /// null result means the request was refused, and the returned text may be overwritten by the
    /// next call, so copy it out at once.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* setlocale(int p0, sbyte* p1);
    
    /// <summary>
    /// The two bbu overloads both take a JtkEnvironment.Options first. bbu(opt, 1) selects this int
    /// form, and bbu(opt, s) with a JtkString* selects the next one.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int bbu(JtkEnvironment.Options p0, int p1);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bbu(JtkEnvironment.Options p0, JtkString* p1);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkReferenceMap* bbv();
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bbw(JtkPMIReference* p0, int* p1);

    /// <summary>
    /// The int second argument is signed 32-bit, so a count held in a ulong must be narrowed with a
    /// cast before it can be passed.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkEntity* bbx(JtkEntityList* p0, int p1);

    /// <summary>
    /// The JtkEntityList** overload of azr, selected by passing the address of a JtkEntityList
    /// pointer. bbx accepts that same JtkEntityList pointer type.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int azr(JtkReference* p0, JtkEntityList** p1);

    /// <summary>
    /// Takes no arguments and returns nothing, so the call itself reports nothing, though
    /// SetLastError still records the thread's last error afterwards.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void bby();

    /// <summary>
    /// The uint argument is unsigned 32-bit. A negative int must be cast and then wraps, so
    /// unchecked((uint)-1) is 4294967295.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern int bbz(uint p0);
    
    /// <summary>
    /// Takes two JtkEntityFactory option enums and an 8-bit string. The enums cross as their
    /// underlying integers, and the sbyte* needs byte text, as with axk.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
         CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bca(JtkEntityFactory.parasolidOption p0, JtkEntityFactory.environmentOption p1,
        sbyte* p2);
    
    /// <summary>
    /// bcb, bcc and bcd all take an mj pointer first, and bcd's JtkPMIPolygonGlyph argument is the
    /// type bcb returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkPMIPolygonGlyph* bcb(mj* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bcc(mj* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe mj* bcd(mj* p0, JtkPMIPolygonGlyph* p1);
    
    /// <summary>
    /// Takes a ulong and returns a SavedJtkAssociation**. bcf returns a ulong for the same std.mk
    /// type, and bcg takes a SavedJtkAssociation** back.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Selmevex.Core.Component.Cad.Implementation.Formats.SavedJtkAssociation** bce(std.mk* p0, ulong p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ulong bcf(std.mk* p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bcg(std.mk* p0, Selmevex.Core.Component.Cad.Implementation.Formats.SavedJtkAssociation** p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.mk* bch(std.mk* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.mi* bci(std.ml* p0);
    
    /// <summary>
    /// bcj and bck share the two-std.mm, one-byte boolean signature.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool bcj(std.mm* p0, std.mm* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool bck(std.mm* p0, std.mm* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.fx* bcl(std.fx* p0);
    
    /// <summary>
    /// The three-argument form of the bcm and bcn pair; only the trailing std.bd pointer separates
    /// them.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ml* bcm(std.mn* p0, std.ml* p1, std.bd* p2);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ml* bcn(std.mn* p0, std.ml* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.ms* bco(std.ms* p0, std.mo* p1, std.mp* p2);
    
    /// <summary>
    /// std.mk** lets the callee store a std.mk pointer into a caller variable, the type that bce
    /// through bch work on.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.mi* bcp(std.mi* p0, std.bd* p1, std.mk** p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.mw* bcq(std.mn* p0, std.mw* p1, std.mi* p2);
    
    /// <summary>
    /// A one-byte boolean for a std.bd and an 8-bit string. As with avp, U1 reads just that byte.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool bcs(std.bd* p0, sbyte* p1);
    
    /// <summary>
    /// bcu and bcv both map a double to a one-byte boolean. The double is passed by value, and NaN,
    /// infinity or negative zero arrive unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool bcu(double p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool bcv(double p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bcw(std.nf* p0);

    /// <summary>
    /// Three separate double* parameters, each needing its own stable double; passing one address
    /// three times makes all three refer to a single location. bda, bdl, bdn, bex and bez use the
    /// same pattern.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bcx(JtkPMIReferencePoint* p0, double* p1, double* p2, double* p3);

    /// <summary>
    /// double** is the address of a double pointer variable, so the callee can hand back a pointer
    /// to native doubles whose count this signature does not give. bcz has the same form.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bcy(JtkPMIReferencePlane* p0, double** p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bcz(JtkPMIReferenceAxis* p0, double** p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bda(JtkPMICoordinateSystem* p0, double* p1, double* p2, double* p3);

    /// <summary>
    /// Mixes int*, int** and float**. The single-star arguments address caller ints, and the
    /// double-star ones address caller pointer variables of the matching type.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdb(JtkPMIPolygonGlyph* p0, int* p1, int* p2, int** p3, float** p4);

    /// <summary>
    /// Takes an untyped pointer and returns nothing; bdd below takes the same kind of pointer
    /// through DllImport and returns an int.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bdc(void* p0);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdd(void* p0);

    /// <summary>
    /// Has twelve parameters: the glyph, then four int*, three int** and four float**. They are
    /// matched only by position, so an argument misplaced among pointers of the same type still
    /// compiles.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bde(JtkPMIPolygonGlyph* p0, int* p1, int* p2, int* p3, int* p4, int** p5,
        int** p6, int** p7, float** p8, float** p9, float** p10, float** p11);

    /// <summary>
    /// Takes two plain ints followed by a JtkPMIGlyph**, with no object pointer in first place,
    /// unlike most PMI declarations here.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdf(int p0, int p1, JtkPMIGlyph** p2);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdg(JtkPMIVisualEntity* p0, int p1, int* p2, int* p3, int* p4, int** p5, int** p6,
        double** p7);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdh(JtkPMIVisualEntity* p0, int p1, JtkString* p2, double* p3, int* p4,
        double* p5, int* p6);

    /// <summary>
    /// Has the same signature as bdv, so only the name separates the two.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdi(JtkPMIVisualEntity* p0, int* p1);

    /// <summary>
    /// The bool* arguments address C# bools, which are one byte each, so the native side must write
    /// single bytes. Like the int* and float** arguments, each needs storage that stays put during
    /// the call.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdj(JtkPMIVisualEntity* p0, int* p1, int* p2, int* p3, int* p4, int** p5, int** p6,
        int** p7, bool* p8, bool* p9, bool* p10, float** p11, float** p12, float** p13, float** p14);

    /// <summary>
    /// Mixes single and double pointers across twelve parameters; bdt below mirrors this list
    /// position by position.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdk(JtkPMIVisualEntity* p0, int* p1, int* p2, int* p3, int** p4, int** p5,
        double** p6, int** p7, JtkPMIPolylineStyle** p8, int* p9, double** p10, uint** p11);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdl(JtkPMIVisualEntity* p0, double* p1, double* p2, double* p3);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdm(JtkPMIGenericEntity* p0, int* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdn(JtkPMIVisualEntity* p0, double* p1, double* p2, double* p3);
    
    /// <summary>
    /// Takes nothing and returns a new type pointer, as axb, azt, bbt and bbv do with their own
    /// types.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkLineStripSet* bdo();

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdp(JtkPMIEntity* p0, int p1);

    /// <summary>
    /// bdq and bee share the signature (JtkPMIEntity*, JtkString*) → int.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdq(JtkPMIEntity* p0, JtkString* p1);

    /// <summary>
    /// bdr, bed and beg share the signature (JtkPMIEntity*) → int, so only the name picks the
    /// native body.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdr(JtkPMIEntity* p0);
    
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkPMIEntity* bds(JtkEntity.TypeID p0, JtkUnitHierarchy* p1);
    
    /// <summary>
    /// Each parameter after the entity is one pointer level below the same position in bdk: int
    /// where bdk has int*, int* where it has int**, double* where it has double**, and so on.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdt(JtkPMIVisualEntity* p0, int p1, int p2, int p3, int* p4, int* p5, double* p6,
        int* p7, JtkPMIPolylineStyle* p8, int p9, double* p10, uint* p11);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* bdu(ulong p0);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdv(JtkPMIVisualEntity* p0, int* p1);

    /// <summary>
    /// Has the same int, int, JtkString*, int pattern after the object as bet, here on a
    /// JtkPMIVisualEntity.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdw(JtkPMIVisualEntity* p0, int p1, int p2, JtkString* p3, int p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdx(JtkPMIGenericEntity* p0, JtkString* p1, JtkString* p2, int p3);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bdy(JtkString* p0);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkPMIReference* bdz(JtkPMIReference* p0, JtkPMIReference* p1);

    /// <summary>
    /// The JtkPMIFCFDatumGroup argument is passed by value in the middle of the list, unlike the
    /// JtkString pointer at the end.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bea(JtkPMIFeatureControlFrame* p0, int p1, JtkPMIFCFDatumGroup p2, int p3,
        JtkString* p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int beb(JtkPMIFeatureControlFrame* p0, int* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bec(JtkPMIGenericEntity* p0, int* p1, JtkString* p2);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bed(JtkPMIEntity* p0);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bee(JtkPMIEntity* p0, JtkString* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bef(JtkPMIGenericEntity* p0, int p1, JtkString* p2, JtkString* p3, int* p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int beg(JtkPMIEntity* p0);

    /// <summary>
    /// Adds an int* to the (std.bt*, std.bi*) → std.bi* pair shared by awa and awb.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.bi* beh(std.bt* p0, std.bi* p1, int* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.nt* bei(std.nt* p0, sbyte* p1);

    /// <summary>
    /// bej, bek, beu, bev and bew all take a JtkPMIModelViewList pointer first, the type that bel
    /// returns.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bej(JtkPMIModelViewList* p0, JtkPMIModelView* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bek(JtkPMIModelViewList* p0, int p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe JtkPMIModelViewList* bel(JtkUnitHierarchy* p0);

    /// <summary>
    /// bem and ben share one signature: three doubles and a JtkPMIPropertyVisibility, all passed by
    /// value.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bem(JtkPMISection* p0, double p1, double p2, double p3,
        JtkPMIPropertyVisibility p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ben(JtkPMISection* p0, double p1, double p2, double p3,
        JtkPMIPropertyVisibility p4);
    
    /// <summary>
    /// Passes four doubles by value after the view, where bep and beq take three.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int beo(JtkPMIModelView* p0, double p1, double p2, double p3, double p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bep(JtkPMIModelView* p0, double p1, double p2, double p3);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int beq(JtkPMIModelView* p0, double p1, double p2, double p3);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ber(JtkPMIModelView* p0, int p1);

    /// <summary>
    /// The first of two bes overloads. This five-argument form lacks the trailing int* of the later
    /// one, so bes(v, i, &amp;a, &amp;b, s) binds here, and adding &amp;c binds there.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bes(JtkPMIModelView* p0, int p1, int* p2, int* p3, JtkString* p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bet(JtkPMIModelView* p0, int p1, int p2, JtkString* p3, int p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int beu(JtkPMIModelViewList* p0, int p1, JtkPMIEntity** p2);

    /// <summary>
    /// bev and bew share the signature (JtkPMIModelViewList*, int*) → int.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bev(JtkPMIModelViewList* p0, int* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bew(JtkPMIModelViewList* p0, int* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bex(JtkPMIModelView* p0, double* p1, double* p2, double* p3);

    /// <summary>
    /// Takes four separate double* where bex and bez take three, and each must address its own
    /// stable double.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bey(JtkPMIModelView* p0, double* p1, double* p2, double* p3, double* p4);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bez(JtkPMIModelView* p0, double* p1, double* p2, double* p3);

    /// <summary>
    /// The six-argument bes. bfb has the same parameter pattern on a JtkPMIDesignGroup.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bes(JtkPMIModelView* p0, int p1, int* p2, int* p3, JtkString* p4, int* p5);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bfa(JtkPMIModelView* p0, int* p1);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bfb(JtkPMIDesignGroup* p0, int p1, int* p2, int* p3, JtkString* p4, int* p5);

    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int bfc(JtkPMIDesignGroup* p0, int* p1);

    /// <summary>
    /// The only declaration here that takes nothing and returns a double.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern double bfd();

    /// <summary>
    /// The C++ runtime's throw entry: it raises the object at p0, described by the throw
    /// information at p1, and does not return to its caller normally.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void bfe(std.exception_ptr* p0);

    /// <summary>
    /// Takes two exception_ptr pointers and returns one, while bfe takes one and returns nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.exception_ptr* bff(std.exception_ptr* p0, std.exception_ptr* p1);
    
    /// <summary>
    /// Takes an _EXCEPTION_POINTERS pointer, the structure Windows passes to exception filters, and
    /// returns an int result.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Takes no arguments and returns an untyped pointer, which callers can store or compare but
    /// cannot dereference without a cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();
    
    /// <summary>
    /// The C runtime cleanup call: it runs registered exit handlers and flushes streams without
    /// ending the process, so execution continues after it returns.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();
    
    /// <summary>
    /// The Windows Sleep call, with a uint count of milliseconds; Sleep(0) gives up the rest of the
    /// current time slice.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);
    
    /// <summary>
    /// The C abort: it ends the process abnormally without running exit handlers, and no managed
    /// finally blocks or finalizers run afterwards.
    /// </summary>
    [DllImport("", EntryPoint = "", SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static extern void abort();
    
    /// <summary>
    /// Sets up the C runtime's stack buffer-overrun cookie. Code compiled with that check reads the
    /// cookie, so it must be set before such code runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __security_init_cookie();

    /// <summary>
    /// _Init_thread_wait, _Init_thread_notify, _Init_thread_lock and _Init_thread_unlock are C++
    /// runtime helpers for one-time static initialization across threads. This one is the only one
    /// of the four that takes an argument, an unsigned 32-bit value.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _Init_thread_wait(uint p0);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _Init_thread_notify();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _Init_thread_unlock();

    /// <summary>
    /// Lock and unlock must bracket each use. A path that takes the lock without releasing it
    /// stalls every later thread that needs it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _Init_thread_lock();
}
