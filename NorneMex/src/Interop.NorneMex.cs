#pragma warning disable 1591
namespace NorneMex
{
    /// <summary>
    /// Guid is the class id the runtime uses to create the COM object when this class or
    /// JALREREN_MA is instantiated. ComSourceInterfaces names the event interface in the
    /// double-null-terminated list form the attribute expects. ClassInterfaceType.None generates no
    /// class interface, so callers see only the implemented interfaces.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("A5FACADC-57AD-4A48-B76A-47E0C9EDA376")]
    [System.Runtime.InteropServices.ComSourceInterfaces("NorneMex._DUCS_MAEvents\0\0")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate | System.Runtime.InteropServices.TypeLibTypeFlags.FControl)]
    public class JALREREN_MAClass : _DUCS_MA, JALREREN_MA, _DUCS_MAEvents_Event
    {
        /// <summary>
        /// DispIds 1 to 6 here must equal those on _DUCS_MA, since a call through either type is
        /// dispatched by that number; the path goes in and the result comes back as BSTRs.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern string Load([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FullPath);

        /// <summary>
        /// Takes no argument; its only output is the returned string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern string Free();

        /// <summary>
        /// Cfg is sent as a BSTR and the reply comes back as a string; the managed side neither
        /// parses nor checks either one.
        /// </summary>
        [System.Runtime.InteropServices.DispId(3)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern string eftp_create([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Cfg);

        /// <summary>
        /// The only member with no return value, so unlike the other five it hands the caller no
        /// result string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(4)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void eftp_destroy([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string pvSelf);

        /// <summary>
        /// OutBuffer is marshalled both ways: the caller's string goes in as a BSTR, and the
        /// variable is then set to the string the COM side leaves there, separately from the
        /// returned string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(5)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern string eftp_do([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Self, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string InBuffer, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string OutBuffer);

        /// <summary>
        /// Takes the same first two arguments as eftp_do but has no OutBuffer, so its whole output
        /// is the returned string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(6)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern string eftp_do_fr([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Self, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string InBuffer);
    }

    /// <summary>
    /// Sink for the event interface; since _DUCS_MAEvents declares no members, this sink carries
    /// only its cookie, and FHidden marks it as hidden in type-library browsers.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public sealed class _DUCS_MAEvents_SinkHelper : _DUCS_MAEvents
    {
        /// <summary>
        /// Identifies one advise on the connection point; Unadvise hands it back, so it must hold
        /// the value the connection point issued for this sink.
        /// </summary>
        public int m_dwCookie;

        internal _DUCS_MAEvents_SinkHelper()
        {
            m_dwCookie = 0;
        }
    }

    /// <summary>
    /// Provider named by ComEventInterface on _DUCS_MAEvents_Event; it is built around the COM
    /// object as container, looks up the connection point in Init, and tears it down through
    /// Unadvise from Dispose or the finalizer.
    /// </summary>
    internal sealed class _DUCS_MAEvents_EventProvider : _DUCS_MAEvents_Event, System.IDisposable
    {
        /// <summary>
        /// Sets the connection point and the sink list together; Unadvise depends on this, because
        /// it walks the list only once m_ConnectionPoint is non-null.
        /// </summary>
        private void Init()
        {
            // The 16 bytes are the source interface id, in the byte order that System.Guid's
            // byte-array constructor reads.
            System.Guid sourceInterfaceId = new System.Guid(new byte[] { 0x9a, 0x43, 0x1c, 0x6f, 0x1, 0x69, 0x9d, 0x43, 0xa1, 0xae, 0x16, 0x82, 0xc0, 0x41, 0x14, 0xbb });
            // The ComTypes signature returns no HRESULT, so a failed lookup throws here, before
            // the list is created.
            m_ConnectionPointContainer.FindConnectionPoint(ref sourceInterfaceId, out m_ConnectionPoint);
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }
        /// <summary>
        /// Only stores the container; no connection point is looked up here. The cast queries the
        /// COM object for IConnectionPointContainer and throws InvalidCastException if the object
        /// lacks it.
        /// </summary>
        public _DUCS_MAEvents_EventProvider(object container)
        {
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)container;
        }
        public void Dispose()
        {
            // Unadvise runs first, and finalization is then suppressed so the finalizer does not
            // repeat the teardown.
            Unadvise();
            System.GC.SuppressFinalize(this);
        }
        ~_DUCS_MAEvents_EventProvider()
        {
            // Runs only when Dispose was never called; the null check in Unadvise makes a repeated
            // call harmless in either case.
            Unadvise();
        }
        /// <summary>
        /// Disconnects every sink helper by its cookie, then releases the connection point. Init
        /// has not run while m_ConnectionPoint is unset, and then there is nothing to undo.
        /// </summary>
        private void Unadvise()
        {
            if (m_ConnectionPoint == null)
                return;
            foreach (_DUCS_MAEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
                m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
            // Drops the runtime's reference only after all sinks are disconnected, since the
            // Unadvise calls above need the object to still be usable.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
            // Clearing the field makes any later call return at the null check.
            m_ConnectionPoint = null;
        }
        /// <summary>
        /// Set once in the constructor and read only by Init.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Sink helpers whose cookies are unadvised on teardown; null until Init runs.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Null before Init and again after Unadvise, so it also serves as the flag for whether
        /// teardown has work to do.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
    }
}
#pragma warning restore 1591
namespace NorneMex
{
    /// <summary>
    /// The coclass interface: the terminal's default interface under the coclass's name.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("CD84CB29-63F1-4CDE-81B6-C6462D628457")]
    [System.Runtime.InteropServices.CoClass(typeof(JALREREN_MAClass))]
    public interface JALREREN_MA : _DUCS_MA, _DUCS_MAEvents_Event
    {
    }

    /// <summary>
    /// The event source interface named on the coclass; the library raises no events that the
    /// wrapper handles.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("6F1C439A-6901-439D-A1AE-1682C04114BB")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface _DUCS_MAEvents
    {
    }

    /// <summary>
    /// Links this hidden interface to the event interface and the provider type; the runtime uses
    /// the provider to connect handlers, and with no members declared here there are none to
    /// connect.
    /// </summary>
    [System.Runtime.InteropServices.ComEventInterface(typeof(_DUCS_MAEvents), typeof(_DUCS_MAEvents_EventProvider))]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public interface _DUCS_MAEvents_Event
    {
    }

    /// <summary>
    /// Shares its Guid with JALREREN_MA. As an IDispatch interface, each call is resolved by DispId
    /// rather than by vtable slot, so member order here does not decide which method runs.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    [System.Runtime.InteropServices.Guid("CD84CB29-63F1-4CDE-81B6-C6462D628457")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface _DUCS_MA
    {
        /// <summary>
        /// DispId 1 matches Load on JALREREN_MAClass; the path is sent and the result returned as
        /// BSTRs.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string Load([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FullPath);

        [System.Runtime.InteropServices.DispId(2)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string Free();

        [System.Runtime.InteropServices.DispId(3)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string eftp_create([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Cfg);

        /// <summary>
        /// No return value; pvSelf is sent as a BSTR and nothing comes back.
        /// </summary>
        [System.Runtime.InteropServices.DispId(4)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void eftp_destroy([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string pvSelf);

        /// <summary>
        /// OutBuffer is by reference, so the caller's variable is replaced with the string the COM
        /// side returns in it.
        /// </summary>
        [System.Runtime.InteropServices.DispId(5)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string eftp_do([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Self, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string InBuffer, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string OutBuffer);

        /// <summary>
        /// Same as eftp_do without OutBuffer; the whole output is the returned string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(6)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string eftp_do_fr([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Self, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string InBuffer);

    }
}
