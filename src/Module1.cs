/*
 * Tracks load and unload of a module mixing native and managed code and declares the native
 * functions it calls. LoadNativeModule keeps a stage message in a GC handle held in a block's
 * first 4 bytes, counts a module user inside a constrained finally block and runs RunLoadStages;
 * on failure ReleaseAfterFailure undoes the count, then an exception carrying the last stored
 * message is raised. OnDomainUnload runs its teardown at most once until exitGuard is cleared. The
 * On* methods forward native filter events to PFAPI_EH, and the other helpers read vectors and
 * tree nodes at fixed offsets assuming 4-byte pointers.
 */
using CrtImplementationDetails;
using nfapi;
using ProtocolFilters;
using std;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using PFAPI_EH = pfapinet.PFAPI_EH;

internal unsafe static partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one address, so native code can hold
    /// pointers to them. exitGuard is set to 1 by the first OnDomainUnload that gets past its
    /// guard; later calls see 1 and do nothing until ResetExitGuard clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitGuard;

    [FixedAddressValueType]
    internal static Progress.State unloadState;

    [FixedAddressValueType]
    internal static bool hasExitHandler;

    [FixedAddressValueType]
    internal static Progress.State startupState;

    /// <summary>
    /// Must be nonzero for OnDomainUnload to do anything; ResetUnloadRegistration sets it back to
    /// 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadRegistered;

    [FixedAddressValueType]
    internal static Progress.State loadState;

    [FixedAddressValueType]
    internal static Progress.State registerState;

    /// <summary>
    /// Set to 32 by _initatexit_app_domain: 32 slots of 4 bytes fill the 128-byte buffer it
    /// allocates.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static RuntimeHandle runtimeHandle;

    /// <summary>
    /// Holds the start of that buffer as encoded by _encode_pointer, so it has to go through
    /// _decode_pointer before being dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Starts equal to __onexitbegin_app_domain, which marks the list as holding no entries.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitend_app_domain;

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void* _getFiberPtrId();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_amsg_exit@@YAXH@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void _amsg_exit(int ret);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void __security_init_cookie();

    [DllImport("*", CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void Sleep(uint dwMilliseconds);

    /// <summary>
    /// Called from LoadNativeModule's catch blocks with the message read from the handle block and
    /// the caught exception, which is null when the thrown object was not an Exception.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?kg@@YAXPBDPAVException@System@@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void ThrowModuleLoadException(string error, Exception ex);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?kg@@YAXPBD@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void ThrowModuleLoadException(string error);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?kh@@YAXXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void TerminateModuleLoad();

    /// <summary>
    /// Used by ReleaseAfterFailure when cleanup itself fails: the first argument is the load
    /// failure, the second the cleanup failure, and either may be null.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?ki@@YAXPAVException@System@@0@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void ThrowNestedModuleLoadException(Exception ex, Exception e);

    /// <summary>
    /// RegisterUnloadEvents passes OnDomainUnload here.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?kj@@YAXP8System@@AAXABVObject@2@PAVEventArgs@2@@Z@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void RegisterModuleUninitializer(EventHandler handler);

    /// <summary>
    /// Called from OnAppDomainExit only when startedNativeRuntime is set.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_cexit@@YAXXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void _cexit();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?terminate@@YAXXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void terminate();

    /// <summary>
    /// _initatexit_m and _initatexit_app_domain store their buffer pointers only in the encoded
    /// form this returns.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_encode_pointer@@YAPAXPAX@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void* _encode_pointer(void* p);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_decode_pointer@@YAPAXPAX@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void* _decode_pointer(void* p);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_encoded_null@@YAPAXXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void* _encoded_null();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int __FrameUnwindFilter(_EXCEPTION_POINTERS* pointers);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_invalid_parameter_noinfo", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void _invalid_parameter_noinfo();

    /// <summary>
    /// The ThisCall bindings below take the native object as their first argument, passed as the
    /// implicit this pointer.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAE@XZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* ConstructValue(std.NativeValue* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAE@ABU01@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* ConstructValue(std.NativeValue* @this, sbyte* other);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAE@ABV?$_Container_proxy@$00@1@ABU01@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* ConstructValue(std.NativeValue* @this, sbyte* first, sbyte* last);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAE@$$QAU01@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* ConstructValue(std.NativeValue* @this, std.NativeValue* source);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Value_init@?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAEXABV?$pair@$$CBDPAVPort@@@2@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void DestroyValue(std.NativeValue* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Value_init@?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAEXV?$_Frontargs@ABV12@@_Node@_Tree_traits@_Tmp_alloc_type@_Default_alloc?$?$>std1@@V?$piecewise_construct_t@$$V@3@@2@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* InitializeValue(std.NativeValue* @this, std.NativeValue* src);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Value_init@?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAEXABV?$pair@$$CBDPAVPort@@@2@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* AssignValue(std.NativeValue* @this, std.NativeValue* src);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Value_init@?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAEXV?$_Frontargs@ABV12@@_Node@_Tree_traits@_Tmp_alloc_type@_Default_alloc?$?$>std1@@V?$piecewise_construct_t@$$V@3@@2@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* AssignValue(std.NativeValue* @this, sbyte* src);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Construct@?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAEXIABIABU?$pair@$$CBDPAVPort1@@@2@@Z?$?AV?$_Default_alloc?$?$>std2@@Dstd@@QAEXIABDABU?$pair@$$CBDPAVPort@@@2@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* FillValue(std.NativeValue* @this, uint x, sbyte y);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAE@IABV?$_Container_proxy@$00@1@ABV12@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* CreateNode(std.NativeValue* @this, uint first, uint second);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Nextnode@std@@YAPAU?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@1@PAU21@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.StdIterator* NextNode(std.NativeValue* @this, std.StdIterator* _Pnode);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Prevnode@std@@YAPAU?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@1@PAU21@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.StdIterator* PreviousNode(std.NativeValue* @this, std.StdIterator* _Pnode);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?allocate@?$?AV?$_Default_alloc?$?$>std2@@D@std@@QAEPADI@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static sbyte* AllocateChars(std.NativeValue* @this, uint count);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Genptr@?$?AU?$_Tree_node_alias@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QBEABV?$_Container_proxy@$00@2@XZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static sbyte* GetCString(std.NativeValue* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?max_size@?$?AV?$_Default_alloc?$?$>std2@@D@std@@QBEIXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static uint GetMaxSize(std.NativeValue* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?size@?$?AU?$_Tree_node_alias@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QBEIXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static uint GetSize(std.NativeValue* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?reserve@std@@YAXAAV?$vector@KV?$allocator_PFHeaderField@@@1@I@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void ReserveCapacity(std.NativeValue* @this, uint capacity);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?empty@?$?AV_Compressed_pair@V?$_Wrap_alloc@V?$allocator@V?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@@std@@V?$_Tree_val@U?$_Tree_simple_types@V?$pair@$$CBDPAVPort@@@std@@@std@@@std@@$00@std@@QBE_NXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public extern static bool IsEmpty(std.NativeValue* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?size@?$?AV_Compressed_pair@V?$_Wrap_alloc@V?$allocator@V?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@@std@@V?$_Tree_val@U?$_Tree_simple_types@V?$pair@$$CBDPAVPort@@@std@@@std@@@std@@$00@std@@QBEIXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static uint FindChar(std.NativeValue* @this, sbyte ch, uint offset);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Umove_if_noexcept4@std@@YAPAU?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@1@PAU21@0@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* MoveNodes(std.NativeValue* @this, std.NativeValue* _Ptr, uint offset, uint count);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?c_str@basic_string@@QBEPBDXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static sbyte* GetStringData(std.NativeValue* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Raise_handler_set@std@@YAP6AXABVexception@1@@ZP6AXABV21@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static sbyte* GetExceptionMessage(std.exception* @this);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??H@YA_NABV?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@00@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public extern static bool AreEqual(std.NativeValue* x, std.NativeValue* y);

    /// <summary>
    /// Binds the Windows FormatMessageW, which writes the text for a message code into err, limited
    /// by size, and returns the number of characters written, or 0 on failure.
    /// </summary>
    [DllImport(@"C:\Windows\system32\KERNEL32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "FormatMessageW", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int FormatSystemMessage(uint flags, void* source, uint code, uint languageId, char* err, int size, void* arguments);

    /// <summary>
    /// Binds the Windows LocalFree, which releases a block obtained from the local heap.
    /// </summary>
    [DllImport(@"C:\Windows\system32\KERNEL32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "LocalFree", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void ReleaseLocalBuffer(sbyte* _Buf);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?PF_EnableFilter@@YAHKPAX@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int EnableFilter(ulong filterID);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?PF_ClearFilterFlags@@YAHK_NPAX@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int ClearFilterFlags(ulong filterID, _PF_FilterType filterType);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?PF_SetFilterMediaType@@YAHKW4_PF_FilterType@@K0K1PAX@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int SetFilterMediaType(ulong filterID, _PF_FilterType filterType, uint operationFlags, _PF_OpTarget operationTarget, _PF_FilterType protocol);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?PF_ObjectSendAll@@YAHKPAU_PFObject@@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int SendAllObjects(ulong filterID, PFObject* pObject);

    /// <summary>
    /// OnThreadStart and OnThreadEnd below forward to PFAPI_EH rather than calling these two
    /// bindings.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?threadStart@EventHandlerInternal@PFAPI_EH@@SAPAU_NF_EventHandler@2@XZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static NF_EventHandler* StartEventThread();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?threadEnd@EventHandlerInternal@PFAPI_EH@@SAXXZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void EndEventThread();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?PF_SetEvents@@YAHPBUPFEvents@@PAD@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int SetEvents(PFEvents* events, char* errStr);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?PF_AllocObject@@YAPAU_PFObject@@HH@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static PFObject* AllocateObject(int type, int headersNumber);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void* malloc(uint _Size);

    /// <summary>
    /// Returns a pointer to the first occurrence of c in src, or null when it does not occur.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strchr", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static sbyte* strchr(sbyte* src, int c);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??$?GDU?$char_traits@D@std@@V?$allocator@D@1@@std@@YA?AV?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@std@@@0@ABV10@00@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* ConcatStrings(std.NativeValue* result, std.NativeValue* left, std.NativeValue* right);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.NativeValue* ConcatStrings(std.NativeValue* result, std.NativeValue* left, sbyte* right);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?tolower@?$?AC@std@@YADD@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int tolower(int _Ch);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void __CxxUnregisterExceptionObject(void* exceptionObject, int rethrow);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int __CxxQueryExceptionSize();

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int __CxxDetectRethrow(void* exceptionPointers);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int __CxxExceptionFilter(void* exceptionPointers, void* type, int adjectives, void* buildObject);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void* @new(uint size);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.exception* ConstructException(std.exception* @this, std.exception* other);

    /// <summary>
    /// Raises a native C++ exception from an object and its throw information; control does not
    /// come back to the caller normally.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??1hash_set@V?$hash@V?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@V?$allocator@V?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@std@@@stdext@@@stdext@@QAE@XZ", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.exception* ConstructException(std.exception* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "?_Do_standardize@?$?AV?$hash_set@V?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@V?$allocator@V?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@std@@@stdext@@@stdext@@AAEXAAV?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@std@@@3@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void DestroyException(std.exception* @this);

    [DllImport("*", CallingConvention = CallingConvention.ThisCall, EntryPoint = "??0?$?AV?$_Tree_node@V?$pair@$$CBDPAVPort@@@std@@PAX@std@@QAE@ABV?$_Container_proxy@$00@1@PAV21@@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static std.exception* ConstructException(std.exception* @this, sbyte** message);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void free(void* ptr);

    /// <summary>
    /// DeleteBlock and delete bind the same entry point, so either releases a block the same way.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void DeleteBlock(void* _Ptr);

    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void delete(void* ptr);

    /// <summary>
    /// memmove_s copies count bytes and allows the two ranges to overlap; it fails without copying
    /// when count exceeds destinationSize.
    /// </summary>
    [DllImport("*", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memmove_s", SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int memmove_s(void* destination, uint destinationSize, void* source, uint count);

    /// <summary>
    /// Returns false only when __native_dllmain_reason is not uint.MaxValue,
    /// __native_vcclrit_reason is uint.MaxValue, and the dllmain reason is 0 or 1. For example, a
    /// dllmain reason of 1 with a vcclrit reason of uint.MaxValue gives false, a dllmain reason of
    /// 2 gives true, and a dllmain reason of uint.MaxValue gives true whatever the other value is.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeStartupPending()
    {
        if (__native_dllmain_reason != uint.MaxValue)
        {
            if (__native_vcclrit_reason == uint.MaxValue)
            {
                return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
            }

            return true;
        }

        return true;
    }

    /// <summary>
    /// Ignores cookie, keeps a constant alive and always returns 0, so registering it as an exit
    /// handler runs no teardown.
    /// </summary>
    internal static int OnProcessExitStub(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each pair of checks is evaluated as a unit, and the
    /// second pair is skipped when the first is true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // Initialization is needed when the per-process part exists and is not initialized, or
        // when the native part exists, is not initialized and native startup has not begun.
        return HasPerProcess() && !initializedPerProcess || HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    /// <summary>
    /// With unloadRegistered at 0, OnDomainUnload returns at once without touching exitGuard.
    /// </summary>
    internal static void ResetUnloadRegistration()
    {
        unloadRegistered = 0;
    }

    /// <summary>
    /// Clearing exitGuard lets the next OnDomainUnload win the Interlocked.Exchange again and
    /// repeat the teardown.
    /// </summary>
    internal static void ResetExitGuard()
    {
        exitGuard = 0;
    }

    internal static void ResetExitHandlerFlag()
    {
        hasExitHandler = false;
    }

    /// <summary>
    /// Returns loadState to Uninitialized, as the neighbouring reset methods do for the other
    /// progress states.
    /// </summary>
    internal static void ResetLoadState()
    {
        loadState = Progress.State.Uninitialized;
    }

    internal static void ResetStartupState()
    {
        startupState = Progress.State.Uninitialized;
    }

    internal static void ResetRegisterState()
    {
        registerState = Progress.State.Uninitialized;
    }

    internal static void ResetUnloadState()
    {
        unloadState = Progress.State.Uninitialized;
    }

    internal static void InitializeDefaultAppDomain(LanguageSupport* p)
    {
        // Stores this stage's message in the handle block before the work starts, so if
        // InitializeDefaultAppDomainCore throws, a later GetHandleTarget on the same block reports
        // this stage.
        SetHandleTarget((NativeHandleBlock*)p, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultAppDomainCore();
    }

    [DebuggerStepThrough]
    internal static void RegisterUnloadEvents(LanguageSupport* p)
    {
        // Same pattern: the message is stored first so a failure while registering is reported
        // with it.
        SetHandleTarget((NativeHandleBlock*)p, "The C++ module failed to load during registration for the unload events.\n");
        // Registers OnDomainUnload as the module's uninitializer; it still does nothing until
        // unloadRegistered is nonzero.
        RegisterModuleUninitializer(OnDomainUnload);
    }

    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// cookie is ignored and the method always returns 0.
    /// </summary>
    internal static int OnAppDomainExit(void* cookie)
    {
        _exit_callback();
        // These flags are cleared after the exit callback runs, so NeedsInitialization reports
        // this domain as needing initialization again.
        initializedPerProcess = false;
        // Only a domain that started the native runtime calls _cexit and returns
        // __native_startup_state to __uninitialized; otherwise the native startup state is left
        // untouched.
        if (startedNativeRuntime)
        {
            _cexit();
            // Resetting the startup state after _cexit, together with clearing
            // startedNativeRuntime and initializedNative, lets NeedsInitialization treat the
            // native part as uninitialized again.
            __native_startup_state = __enative_startup_state.__uninitialized;
            startedNativeRuntime = false;
        }

        initializedNative = false;
        return 0;
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnDomainUnload(object source, EventArgs arguments)
    {
        // The && short-circuits: when unloadRegistered is 0 the Exchange never runs, so exitGuard
        // stays 0. Otherwise only the call that swaps 0 to 1 proceeds; concurrent or repeated
        // calls get 1 back and skip.
        if (unloadRegistered != 0 && Interlocked.Exchange(ref exitGuard, 1) == 0)
        {
            // moduleUserCount counts users of the native module. The decrement is captured before
            // the exit callback runs, so only the caller that drops it to zero performs the final
            // teardown after the callback.
            bool lastUser = Interlocked.Decrement(ref moduleUserCount) == 0;
            // Runs for every call that passed the guard, whether or not it was the last user.
            _app_exit_callback();
            if (lastUser)
            {
                FinalTeardown();
            }
        }
    }

    /// <summary>
    /// Undoes LoadNativeModule's user count after a failed load, runs the app exit callback and, if
    /// the count reached zero, FinalTeardown. Any failure in that cleanup is raised together with
    /// innerException, which may be null.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void ReleaseAfterFailure(LanguageSupport* p, Exception innerException)
    {
        try
        {
            // Decrementing before the callback mirrors OnDomainUnload, so both paths decide the
            // last user from the same counter in the same order.
            bool lastUser = Interlocked.Decrement(ref moduleUserCount) == 0;
            RunAppExitCallback();
            if (lastUser)
            {
                FinalTeardown();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            // Covers thrown objects that are not Exception; null stands in the place of the
            // cleanup exception.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void LoadNativeModule(LanguageSupport* p)
    {
        // Becomes true only after moduleUserCount has been incremented, and tells the catch blocks
        // whether cleanup is owed.
        bool counted = false;
        // Prepares the outer try region so its catch code is ready before the protected code runs.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // First message stored; it stays in the block unless a later stage stores its own, and
            // it is what the catch blocks report.
            SetHandleTarget((NativeHandleBlock*)p, "The C++ module failed to load.\n");
            // The increment sits in a finally block of a constrained region, so it cannot be cut
            // off by a thread abort between the increment and setting counted; this keeps counted
            // in step with moduleUserCount.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref moduleUserCount);
                counted = true;
            }

            // Anything RunLoadStages throws lands in the catch blocks below with counted already
            // true.
            RunLoadStages(p);
        }
        catch (Exception ex)
        {
            // Rollback happens only when the increment really happened; otherwise moduleUserCount
            // would be decremented without a matching increment.
            if (counted)
            {
                ReleaseAfterFailure(p, ex);
            }

            // The exception message is whatever SetHandleTarget stored last in this block, so the
            // stage that failed decides the text.
            ThrowModuleLoadException(GetHandleTarget((NativeHandleBlock*)p), ex);
        }
        catch
        {
            if (counted)
            {
                ReleaseAfterFailure(p, null);
            }

            // Same as above for thrown objects that are not Exception, with null passed as the
            // inner exception.
            ThrowModuleLoadException(GetHandleTarget((NativeHandleBlock*)p), null);
        }
    }

    /// <summary>
    /// AllocateHandle and FreeHandle treat the LanguageSupport pointer as a handle block whose
    /// first 4 bytes hold the handle value.
    /// </summary>
    internal static LanguageSupport* AllocateHandle(LanguageSupport* p)
    {
        AllocGcHandle((NativeHandleBlock*)p);
        return p;
    }

    internal static void FreeHandle(LanguageSupport* p)
    {
        FreeGcHandle((NativeHandleBlock*)p);
    }

    [DebuggerStepThrough]
    internal static NativeHandleBlock* AllocGcHandle(NativeHandleBlock* p)
    {
        // The handle starts with a null target, so GetHandleTarget returns null until
        // SetHandleTarget stores a string. Only the 32-bit value of the handle is kept, written
        // into the block's first 4 bytes.
        GCHandle handle = GCHandle.Alloc(null);
        *(int*)p = GCHandle.ToIntPtr(handle).ToInt32();
        return p;
    }

    [DebuggerStepThrough]
    internal static void FreeGcHandle(NativeHandleBlock* p)
    {
        // Rebuilds the handle from the stored value, frees it, then zeroes the slot; the block
        // needs AllocGcHandle again before SetHandleTarget or GetHandleTarget can use it.
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        handle.Free();
        *(int*)p = 0;
    }

    [DebuggerStepThrough]
    internal static NativeHandleBlock* SetHandleTarget(NativeHandleBlock* p, string s)
    {
        // Replacing the target leaves the previous string for the garbage collector; the block
        // keeps the same handle value.
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        handle.Target = s;
        return p;
    }

    internal static string GetHandleTarget(NativeHandleBlock* p)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)p));
        // The cast gives null when no string was stored, and throws InvalidCastException if the
        // target holds some other type.
        return (string)handle.Target;
    }

    internal static void RegisterAtExitCallback()
    {
        // Passes the address of OnExit to _atexit_m_appdomain.
        _atexit_m_appdomain(&OnExit);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureAtExitInitialized()
    {
        // Initializes only when not already done, then checks again, so the result reports whether
        // initialization actually took effect.
        if (!IsAtExitInitialized())
        {
            InitializeAtExit();
        }

        return IsAtExitInitialized();
    }

    [DebuggerStepThrough]
    internal static int _initatexit_m()
    {
        // Stays 0 when the exit machinery cannot be initialized; in that case no buffer is
        // allocated and the list fields keep their previous values.
        int initialized = 0;
        if (EnsureAtExitInitialized())
        {
            // AllocHGlobal throws OutOfMemoryException rather than returning null when memory runs
            // out.
            IntPtr buffer = Marshal.AllocHGlobal(128);
            // The list pointer is kept encoded; code reading it must call _decode_pointer first.
            __onexitbegin_m = (delegate*<void>*)_encode_pointer(buffer.ToPointer());
            // Begin equal to end means no entries yet.
            __onexitend_m = __onexitbegin_m;
            // 128 bytes at 4 bytes per slot gives 32 slots.
            __exit_list_size_m = 32u;
            initialized = 1;
        }

        return initialized;
    }

    [DebuggerStepThrough]
    internal static int _initatexit_app_domain()
    {
        // Unlike _initatexit_m, this returns 1 even when initialization fails, in which case the
        // app-domain list fields keep their previous values.
        if (EnsureAtExitInitialized())
        {
            IntPtr buffer = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(buffer.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }

        return 1;
    }

    [DebuggerStepThrough]
    internal static ValueType GetHandleValue(RuntimeHandle* handle)
    {
        // Reads the first 4 bytes of the handle as a raw handle value; 0 means none and gives
        // null, otherwise the rebuilt GCHandle is returned boxed as a ValueType.
        uint value = *(uint*)handle;
        if (value != 0u)
        {
            return GCHandle.FromIntPtr(new IntPtr(value));
        }

        return null;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // The module that defines ThisModule; ResolveMethodPointer resolves tokens against it.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    internal static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // The pointer's value is used as a method token of this module, and the native entry point
        // of the resolved method is returned; a value that is not a valid method token here makes
        // ResolveMethodHandle throw.
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }

    /// <summary>
    /// Does nothing with either argument.
    /// </summary>
    internal static void delete(void* ptr, void* p)
    {
    }

    internal static sbyte* GetWhatMessage(logic_error* e)
    {
        // Reads the message text stored 12 bytes into the native object; the offset is tied to
        // that object's layout and must move with it.
        return GetCString((std.NativeValue*)((byte*)e + 12));
    }

    /// <summary>
    /// Both string holders are released by passing the holder's own address to DestroyValue.
    /// </summary>
    internal static void ReleaseWStringHolder(WideStringHolder* @this)
    {
        DestroyValue((std.NativeValue*)@this);
    }

    internal static void ReleaseXStringHolder(StringHolder* @this)
    {
        DestroyValue((std.NativeValue*)@this);
    }

    internal static void OnThreadStart(EventHandlerInternal* @this)
    {
        PFAPI_EH.threadStart();
    }

    internal static void OnThreadEnd(EventHandlerInternal* @this)
    {
        PFAPI_EH.threadEnd();
    }

    internal static void OnTcpConnectRequest(EventHandlerInternal* @this, ulong id, _NF_TCP_CONN_INFO* pConnInfo)
    {
        PFAPI_EH.tcpConnectRequest(id, pConnInfo);
    }

    internal static void OnTcpConnected(EventHandlerInternal* @this, ulong id, _NF_TCP_CONN_INFO* pConnInfo)
    {
        PFAPI_EH.tcpConnected(id, pConnInfo);
    }

    internal static void OnTcpClosed(EventHandlerInternal* @this, ulong id, _NF_TCP_CONN_INFO* pConnInfo)
    {
        PFAPI_EH.tcpClosed(id, pConnInfo);
    }

    internal static void OnUdpCreated(EventHandlerInternal* @this, ulong id, _NF_UDP_CONN_INFO* pConnInfo)
    {
        PFAPI_EH.udpCreated(id, pConnInfo);
    }

    internal static void OnUdpConnectRequest(EventHandlerInternal* @this, ulong id, _NF_UDP_CONN_REQUEST* pConnReq)
    {
        PFAPI_EH.udpConnectRequest(id, pConnReq);
    }

    internal static void OnUdpClosed(EventHandlerInternal* @this, ulong id, _NF_UDP_CONN_INFO* pConnInfo)
    {
        PFAPI_EH.udpClosed(id, pConnInfo);
    }

    internal static void OnDataAvailable(EventHandlerInternal* @this, ulong id, PFObject* pObject)
    {
        PFAPI_EH.dataAvailable(id, pObject);
    }

    internal static _PF_DATA_PART_CHECK_RESULT OnDataPartAvailable(EventHandlerInternal* @this, ulong id, PFObject* pObject)
    {
        return PFAPI_EH.dataPartAvailable(id, pObject);
    }

    /// <summary>
    /// The status is cast to _NF_STATUS without checking, so any value PFAPI_EH returns passes
    /// through as is.
    /// </summary>
    internal static _NF_STATUS OnTcpPostReceive(EventHandlerInternal* @this, ulong id, sbyte* buf, int len)
    {
        return (_NF_STATUS)PFAPI_EH.tcpPostReceive(id, buf, len);
    }

    internal static _NF_STATUS OnTcpPostSend(EventHandlerInternal* @this, ulong id, sbyte* buf, int len)
    {
        return (_NF_STATUS)PFAPI_EH.tcpPostSend(id, buf, len);
    }

    internal static _NF_STATUS OnTcpSetConnectionState(EventHandlerInternal* @this, ulong id, int suspended)
    {
        return (_NF_STATUS)PFAPI_EH.tcpSetConnectionState(id, suspended);
    }

    internal static _NF_STATUS OnUdpPostReceive(EventHandlerInternal* @this, ulong id, byte* remoteAddress, sbyte* buf, int len)
    {
        return (_NF_STATUS)PFAPI_EH.udpPostReceive(id, remoteAddress, buf, len);
    }

    internal static _NF_STATUS OnUdpPostSend(EventHandlerInternal* @this, ulong id, byte* remoteAddress, sbyte* buf, int len)
    {
        return (_NF_STATUS)PFAPI_EH.udpPostSend(id, remoteAddress, buf, len);
    }

    internal static _NF_STATUS OnUdpSetConnectionState(EventHandlerInternal* @this, ulong id, int suspended)
    {
        return (_NF_STATUS)PFAPI_EH.udpSetConnectionState(id, suspended);
    }

    internal static void ReleaseBuffer(BufferHolder* @this)
    {
        ReleaseBufferContents(@this);
        // The block at offset 4 is deleted after ReleaseBufferContents, then the pointer is nulled
        // so the holder never keeps a freed address; C++ delete of a null pointer does nothing.
        delete(*(void**)((byte*)@this + 4));
        *(void**)((byte*)@this + 4) = null;
    }

    /// <summary>
    /// The storage pointer at offset 4 is freed only when set; then the pointers at offsets 4, 8
    /// and 12 are all nulled, so GetVectorSize reports 0 afterwards.
    /// </summary>
    internal static void ResetVector(StdVector* @this)
    {
        void* first = *(void**)((byte*)@this + 4);
        if (first != null)
        {
            delete(first);
        }

        *(void**)((byte*)@this + 4) = null;
        *(void**)((byte*)@this + 8) = null;
        *(void**)((byte*)@this + 12) = null;
    }

    internal static uint GetVectorSize(StdVector* @this)
    {
        byte* first = *(byte**)((byte*)@this + 4);
        // Element count is the byte distance between the pointers at offsets 8 and 4, shifted
        // right by 2 for 4-byte elements: 0x1000 and 0x100C are 12 bytes apart, giving 3. A null
        // first pointer gives 0 without reading offset 8.
        int size = (first == null) ? 0 : (int)(*(byte**)((byte*)@this + 8) - first) >> 2;
        return (uint)size;
    }

    /// <summary>
    /// count is ignored; the block is released with a single delete whatever its size.
    /// </summary>
    internal static void DeallocateNode(NodeAllocatorBase* @this, NodeAllocator._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    internal static sbyte* GetNodeValue(MapNodeTraits._Node* _Pnode)
    {
        // Returns the address 48 bytes into the node; DestroyTree reads the byte after it, at
        // offset 49, as its stop marker.
        return (sbyte*)((byte*)_Pnode + 48);
    }

    internal static MapNodeTraits._Node** GetLeftLink(MapNodeTraits._Node* _Pnode)
    {
        // The links sit at offsets 0, 4 and 8 of a node, and these three accessors return the
        // addresses of those slots, not the pointers stored in them.
        return (MapNodeTraits._Node**)_Pnode;
    }

    internal static MapNodeTraits._Node** GetParentLink(MapNodeTraits._Node* _Pnode)
    {
        return (MapNodeTraits._Node**)((byte*)_Pnode + 4);
    }

    internal static MapNodeTraits._Node** GetRightLink(MapNodeTraits._Node* _Pnode)
    {
        return (MapNodeTraits._Node**)((byte*)_Pnode + 8);
    }

    /// <summary>
    /// Frees a subtree: the side behind offset 8 is freed by recursion and the chain through offset
    /// 0 by the loop, so recursion depth follows only the offset-8 side. A node whose byte at
    /// offset 49 is nonzero ends the walk and is not freed. For a root with A at offset 0 and B at
    /// offset 8, B's subtree goes first, then the root, then the loop continues with A.
    /// </summary>
    internal static void DestroyTree(TreeHeader* @this, MapNodeTraits._Node* _Rootnode)
    {
        MapNodeTraits._Node* node = _Rootnode;
        if (*((sbyte*)_Rootnode + 49) == 0)
        {
            do
            {
                DestroyTree(@this, *(MapNodeTraits._Node**)((byte*)node + 8));
                // The offset-0 link is read before the node is deleted; reading it afterwards
                // would touch freed memory.
                node = *(MapNodeTraits._Node**)node;
                StringHolder* value = (StringHolder*)((byte*)_Rootnode + 12);
                // The value at offset 12 is destroyed while the node memory is still allocated.
                DestroyValue((std.NativeValue*)value);
                delete(_Rootnode);
                _Rootnode = node;
            }
            while (*((sbyte*)node + 49) == 0);
        }
    }

    internal static MapNodeTraits._Node** GetHeadLink(TreeHeader* @this)
    {
        // Follows the pointer at offset 4 of the header and returns the address 4 bytes into the
        // node it points to, the same slot GetParentLink returns for that node.
        return (MapNodeTraits._Node**)(*(byte**)((byte*)@this + 4) + 4);
    }

    internal static void DeallocateNodeWithCount(TreeNodeAllocator* @this, MapNodeTraits._Node* _Ptr, uint count)
    {
        // count is ignored, as in DeallocateNode.
        delete(_Ptr);
    }

    internal static void DestroyNodeValue(TreeNodeAllocator* @this, MapNodeTraits._Node* _Ptr)
    {
        // Destroys only the value at offset 12, the same one DestroyTree destroys; the node memory
        // itself is not freed here.
        StringHolder* value = (StringHolder*)((byte*)_Ptr + 12);
        DestroyValue((std.NativeValue*)value);
    }

    /// <summary>
    /// An iterator here holds the vector's address at offset 0 and an element pointer at offset 4;
    /// the begin iterator takes the pointer at the vector's offset 4.
    /// </summary>
    internal static VectorIterator* MakeBeginIterator(StdVector* @this, VectorIterator* _Result)
    {
        PFHeaderField** first = *(PFHeaderField***)((byte*)@this + 4);
        *(void**)_Result = null;
        // A first pointer beyond the last one is reported to the invalid-parameter handler; equal
        // pointers, as in an empty vector, pass the check.
        if (first > *(PFHeaderField***)((byte*)@this + 8))
        {
            _invalid_parameter_noinfo();
        }

        *(void**)_Result = @this;
        *(PFHeaderField***)((byte*)_Result + 4) = first;
        return _Result;
    }

    internal static VectorIterator* MakeEndIterator(StdVector* @this, VectorIterator* _Result)
    {
        // The end iterator takes the pointer at offset 8; the same ordering check as in
        // MakeBeginIterator runs before the iterator is filled.
        PFHeaderField** last = *(PFHeaderField***)((byte*)@this + 8);
        *(void**)_Result = null;
        if (*(PFHeaderField***)((byte*)@this + 4) > last)
        {
            _invalid_parameter_noinfo();
        }

        *(void**)_Result = @this;
        *(PFHeaderField***)((byte*)_Result + 4) = last;
        return _Result;
    }

    /// <summary>
    /// Writes *_Val into _Count consecutive slots and returns the slot after the last: with _Count
    /// 3 it fills _Ptr[0] to _Ptr[2] and returns _Ptr + 3. A count of 0 writes nothing and returns
    /// _Ptr.
    /// </summary>
    internal static PFHeaderField** CopyFillRange(StdVector* @this, PFHeaderField** _Ptr, uint _Count, PFHeaderField** _Val)
    {
        PFHeaderField** current = _Ptr;
        uint remaining = _Count;
        if (_Count > 0u)
        {
            do
            {
                *current = *_Val;
                remaining -= 1;
                current++;
            }
            while (remaining > 0u);
        }

        return _Ptr + _Count;
    }

    internal static void DeallocateBuffer(TrivialHandle* @this, PFHeaderField** _Ptr, uint count)
    {
        // count is ignored; the whole buffer goes to one delete.
        delete(_Ptr);
    }

    internal static PFHeaderField** CopyRangeForward(StdVector* @this, PFHeaderField** _First, PFHeaderField** _Last, PFHeaderField** _Ptr)
    {
        // Element count from the byte span: 12 bytes between _First and _Last give 3 elements, 12
        // bytes to copy, and an end of _Ptr + 3.
        uint count = (uint)(((byte*)_Last - (byte*)_First) >> 2);
        int byteCount = (int)count * 4;
        PFHeaderField** end = (PFHeaderField**)((byte*)_Ptr + byteCount);
        if (count > 0u)
        {
            // The destination size passed equals the byte count, so memmove_s never rejects the
            // copy, and overlapping ranges are copied correctly.
            memmove_s(_Ptr, (uint)byteCount, _First, (uint)byteCount);
        }

        // For an empty range the result is _Ptr itself.
        return end;
    }

    /// <summary>
    /// _Dest marks the end of the destination: the range is copied so it ends at _Dest, and the
    /// start of the copy is returned. With two elements the copy fills the 8 bytes before _Dest and
    /// the result is _Dest - 2.
    /// </summary>
    internal static PFHeaderField** CopyRangeBackward(PFHeaderField** _First, PFHeaderField** _Last, PFHeaderField** _Dest)
    {
        int count = (int)(((byte*)_Last - (byte*)_First) >> 2);
        int byteCount = count * 4;
        PFHeaderField** result = (PFHeaderField**)((byte*)_Dest - byteCount);
        if (count > 0)
        {
            // memmove_s handles overlap, so a range can be shifted toward higher addresses inside
            // one buffer.
            memmove_s(result, (uint)byteCount, _First, (uint)byteCount);
        }

        return result;
    }
}
