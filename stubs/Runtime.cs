// Stand-in for the C++ runtime's startup support and library types that the original mixed-mode
// image linked in. There is no native image behind this build, so the startup steps have nothing
// to act on: the opaque types are empty, flags and counters are plain fields, and the steps do
// nothing. It only lets Module1 compile and load; no job of the library runs through it.
using CrtImplementationDetails;

namespace CrtImplementationDetails
{
   internal static class Progress
   {
      internal enum State { Uninitialized }
   }

   internal struct LanguageSupport { }
   internal struct NativeHandleBlock { }
   internal struct RuntimeHandle { }
   internal struct ThisModule { }
}

namespace std
{
   internal struct NativeValue { }
   internal struct StdIterator { }
   internal struct exception { }
   internal struct logic_error { }
   internal struct StringHolder { }
   internal struct WideStringHolder { }
   internal struct BufferHolder { }
   internal struct StdVector { }
   internal struct VectorIterator { }
   internal struct TrivialHandle { }
   internal struct NodeAllocatorBase { }
   internal struct TreeHeader { }
   internal struct TreeNodeAllocator { }

   internal static class NodeAllocator
   {
      internal struct _Node { }
   }

   internal static class MapNodeTraits
   {
      internal struct _Node { }
   }
}

internal enum __enative_startup_state { __uninitialized }

internal struct _EXCEPTION_POINTERS { }
internal struct _s__ThrowInfo { }

internal unsafe static partial class Module1
{
   internal static uint __native_dllmain_reason = uint.MaxValue;
   internal static uint __native_vcclrit_reason = uint.MaxValue;
   internal static __enative_startup_state __native_startup_state;

   internal static bool initializedPerProcess;
   internal static bool initializedNative;
   internal static bool startedNativeRuntime;
   internal static int moduleUserCount;
   internal static delegate*<void>* __onexitbegin_m;
   internal static delegate*<void>* __onexitend_m;
   internal static uint __exit_list_size_m;

   static bool atExitInitialized;

   // No per-process or native part is linked in.
   internal static bool HasPerProcess() { return false; }
   internal static bool HasNative() { return false; }

   internal static void InitializeDefaultAppDomainCore() { }
   internal static void RunLoadStages(LanguageSupport* p) { }
   internal static void FinalTeardown() { }
   internal static void _app_exit_callback() { }
   internal static void _exit_callback() { }
   internal static int _atexit_m_appdomain(delegate*<void> func) { return 0; }
   internal static void OnExit() { }
   internal static void ReleaseBufferContents(std.BufferHolder* @this) { }

   internal static void InitializeAtExit() { atExitInitialized = true; }
   internal static bool IsAtExitInitialized() { return atExitInitialized; }
}
