/*
 * Declares managed bindings for a COM help-viewer object and connects its outgoing events to .NET
 * delegates. Callers create the object through DExploreAppObj, whose coclass DExploreAppObjClass
 * forwards each method call to the COM server by dispatch id. Subscribing to OnFilterChanged or
 * OnCollectionChanged goes, through the ComEventInterface mapping on IVsHelpEvents_Event, to
 * IVsHelpEvents_EventProvider. The provider finds one connection point on the source object,
 * advises a new IVsHelpEvents_SinkHelper for each handler, and keeps the sinks in one list under a
 * lock. The server then calls a sink's IVsHelpEvents methods, and the sink forwards the call to
 * the single delegate it holds.
 */
namespace VsHelp {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Receives event calls from the connection point, and ClassInterfaceType.None means COM sees
    /// only IVsHelpEvents. Each instance carries at most one delegate, because the provider creates
    /// a separate sink per subscription and sets only one of the two delegate fields.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public sealed class IVsHelpEvents_SinkHelper : IVsHelpEvents {
        /// <summary>
        /// Public so the provider can assign it after Advise and compare it against the handler
        /// passed to remove.
        /// </summary>
        public IVsHelpEvents_OnFilterChangedEventHandler m_OnFilterChangedDelegate;
        public IVsHelpEvents_OnCollectionChangedEventHandler m_OnCollectionChangedDelegate;
        /// <summary>
        /// Cookie written by Advise; Unadvise needs this exact value to detach this sink and no
        /// other.
        /// </summary>
        public int m_dwCookie;
        /// <summary>
        /// A sink made for the collection event has a null filter delegate, so this call does
        /// nothing for it; the check also covers an event that arrives between Advise and the
        /// delegate assignment.
        /// </summary>
        public void OnFilterChanged(string bstrNewFilter) {
            if ((m_OnFilterChangedDelegate != null)) {
                m_OnFilterChangedDelegate(bstrNewFilter);
                return;
            }
        }

        /// <summary>
        /// Same null-guarded forwarding as OnFilterChanged, passing both strings through unchanged.
        /// </summary>
        public void OnCollectionChanged(string bstrNewCollection, string bstrNewFilter) {
            if ((m_OnCollectionChangedDelegate != null)) {
                m_OnCollectionChangedDelegate(bstrNewCollection, bstrNewFilter);
                return;
            }
        }

        /// <summary>
        /// Internal, so only this assembly creates sinks; each starts with cookie 0 and no
        /// delegates until the provider fills them.
        /// </summary>
        internal IVsHelpEvents_SinkHelper() {
            m_dwCookie = 0;
            m_OnFilterChangedDelegate = null;
            m_OnCollectionChangedDelegate = null;
        }
    }

    internal sealed partial class IVsHelpEvents_EventProvider : IVsHelpEvents_Event, IDisposable {
        /// <summary>
        /// The constructor casts without a check, so a source that does not implement
        /// IConnectionPointContainer throws InvalidCastException when the provider is built.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Holds one sink per live subscription for both events together; it is null before the
        /// first Init and again after the last sink is removed.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// A null value means there is no connection yet, and the add methods treat that as the
        /// signal to call Init.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Looks up the connection point for the id built from the sixteen bytes below and starts
        /// an empty sink list. The add methods call it lazily under the lock, so a provider with no
        /// subscribers never queries the container; if FindConnectionPoint throws, the field stays
        /// null and the next add tries again.
        /// </summary>
        private void Init() {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint;
            Guid tmpGuid;
            tmpGuid = new Guid(new byte[] {
                        144,
                        68,
                        126,
                        80,
                        140,
                        90,
                        211,
                        17,
                        184,
                        151,
                        0,
                        192,
                        79,
                        121,
                        248,
                        2});
            this.m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out connectionPoint);
            this.m_ConnectionPoint = connectionPoint;
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public void add_OnFilterChanged(IVsHelpEvents_OnFilterChangedEventHandler handler) {
            // Locking on this serializes every add and remove on the provider, so Init, the sink
            // list and the connection point change together.
            lock (this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }

                // Every call advises a fresh sink, so adding the same handler twice yields two
                // sinks and the handler runs twice per event. From an empty provider, the first
                // add runs Init, Advise fills the cookie, and the list count becomes 1.
                IVsHelpEvents_SinkHelper sink = new IVsHelpEvents_SinkHelper();
                // Advise writes the cookie straight into the sink's field, and the delegate is
                // assigned only afterwards.
                this.m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
                sink.m_OnFilterChangedDelegate = handler;
                this.m_aEventSinkHelpers.Add(sink);
            }
        }

        /// <summary>
        /// Detaches only the first sink whose filter delegate equals handler, meaning the same
        /// target and method, and then stops. A handler that was never added, or a call made after
        /// the list was released, does nothing. Sinks for the collection event are skipped because
        /// their filter delegate is null.
        /// </summary>
        public void remove_OnFilterChanged(IVsHelpEvents_OnFilterChangedEventHandler handler) {
            lock (this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int tmpCount;
                    tmpCount = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < tmpCount); i = (i + 1)) {
                        IVsHelpEvents_SinkHelper tmpCurrentEventSinkHelper = ((IVsHelpEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if ((((tmpCurrentEventSinkHelper.m_OnFilterChangedDelegate != null) 
                                    && tmpCurrentEventSinkHelper.m_OnFilterChangedDelegate.Equals(handler)))) {
                            // RemoveAt inside the loop is harmless because break follows at once;
                            // tmpCount still holds the count from before the removal.
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(tmpCurrentEventSinkHelper.m_dwCookie);
                            // tmpCount counts sinks of both events before removal, so 1 means this
                            // was the very last one. With one filter handler and one collection
                            // handler, tmpCount is 2, and removing the filter handler keeps the
                            // connection.
                            if ((tmpCount == 1)) {
                                // Releases the runtime wrapper's reference to the connection
                                // point; clearing both fields makes the next add call Init again.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors add_OnFilterChanged but stores the collection delegate; sinks for both events
        /// share one list and one connection point.
        /// </summary>
        public void add_OnCollectionChanged(IVsHelpEvents_OnCollectionChangedEventHandler handler) {
            lock (this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }

                IVsHelpEvents_SinkHelper sink = new IVsHelpEvents_SinkHelper();
                this.m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
                sink.m_OnCollectionChangedDelegate = handler;
                this.m_aEventSinkHelpers.Add(sink);
            }
        }

        /// <summary>
        /// Mirrors remove_OnFilterChanged, matching on the collection delegate; the last-sink test
        /// still counts sinks of both events.
        /// </summary>
        public void remove_OnCollectionChanged(IVsHelpEvents_OnCollectionChangedEventHandler handler) {
            lock (this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int tmpCount;
                    tmpCount = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < tmpCount); i = (i + 1)) {
                        IVsHelpEvents_SinkHelper tmpCurrentEventSinkHelper = ((IVsHelpEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if ((((tmpCurrentEventSinkHelper.m_OnCollectionChangedDelegate != null) 
                                    && tmpCurrentEventSinkHelper.m_OnCollectionChangedDelegate.Equals(handler)))) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(tmpCurrentEventSinkHelper.m_dwCookie);
                            if ((tmpCount == 1)) {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores only the container and makes no COM calls until the first handler is added.
        /// </summary>
        public IVsHelpEvents_EventProvider(object source) {
            this.m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(source));
        }

        /// <summary>
        /// Runs Finalize directly, then calls SuppressFinalize so the garbage collector does not
        /// run the finalizer a second time.
        /// </summary>
        public void Dispose() {
            Finalize();
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Runtime-implemented class for the COM object with this CLSID. FCanCreate allows
    /// instantiation, and ComSourceInterfaces names IVsHelpEvents in the null-separated,
    /// double-null-terminated list of source interfaces behind its two events.
    /// </summary>
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FPreDeclId | TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FAppObject)]
    [Guid("4A79114D-19E4-11D3-B86B-00C04F79F802")]
    [ComSourceInterfaces("VsHelp.IVsHelpEvents\0\0")]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class DExploreAppObjClass : Help, DExploreAppObj, IVsHelpEvents_Event {
        /// <summary>
        /// These extern InternalCall methods have no managed body; the runtime forwards each call
        /// to the COM object, matching the Help member with the same DispId.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Contents();
        
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Index();
        
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Search();
        
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void IndexResults();
        
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SearchResults();
        
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void DisplayTopicFromId([In(), MarshalAs(UnmanagedType.BStr)] string bstrFile, [In()] uint Id);
        
        [DispId(7)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void DisplayTopicFromURL([In(), MarshalAs(UnmanagedType.BStr)] string pszURL);
        
        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void DisplayTopicFromURLEx([In(), MarshalAs(UnmanagedType.BStr)] string pszURL, [In(), MarshalAs(UnmanagedType.Interface)] IVsHelpTopicShowEvents pIVsHelpTopicShowEvents);
        
        [DispId(9)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void DisplayTopicFromKeyword([In(), MarshalAs(UnmanagedType.BStr)] string pszKeyword);
        
        [DispId(10)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void DisplayTopicFromF1Keyword([In(), MarshalAs(UnmanagedType.BStr)] string pszKeyword);
        
        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void DisplayTopicFrom_OLD_Help([In(), MarshalAs(UnmanagedType.BStr)] string bstrFile, [In()] uint Id);
        
        [DispId(12)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SyncContents([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(13)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void CanSyncContents([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(14)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern string GetNextTopic([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(15)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern string GetPrevTopic([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(16)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void FilterUI();
        
        [DispId(17)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void CanShowFilterUI();
        
        [DispId(18)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Close();
        
        [DispId(19)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SyncIndex([In(), MarshalAs(UnmanagedType.BStr)] string bstrKeyword, [In()] int fShow);
        
        [DispId(20)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void SetCollection([In(), MarshalAs(UnmanagedType.BStr)] string bstrCollection, [In(), MarshalAs(UnmanagedType.BStr)] string bstrFilter);
        
        /// <summary>
        /// Dispatch ids jump from 20 to 27, so they must stay exactly as declared rather than being
        /// renumbered. The result comes back as an IDispatch object.
        /// </summary>
        [DispId(27)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern object GetObject([In(), MarshalAs(UnmanagedType.BStr)] string bstrMoniker, [In(), MarshalAs(UnmanagedType.BStr)] string bstrOptions);

        /// <summary>
        /// Adding or removing a handler here reaches IVsHelpEvents_EventProvider through the
        /// ComEventInterface attribute on IVsHelpEvents_Event.
        /// </summary>
        public virtual extern event IVsHelpEvents_OnFilterChangedEventHandler OnFilterChanged;

        public virtual extern event IVsHelpEvents_OnCollectionChangedEventHandler OnCollectionChanged;
    }

    /// <summary>
    /// Dual interface, so it can be called through its vtable or through IDispatch. As with any
    /// ComImport interface, member order must follow the COM vtable, and reordering members would
    /// make calls land on the wrong method.
    /// </summary>
    [ComImport()]
    [Guid("4A791148-19E4-11D3-B86B-00C04F79F802")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface Help {
        [DispId(1)]
        void Contents();
        
        [DispId(2)]
        void Index();
        
        [DispId(3)]
        void Search();
        
        [DispId(4)]
        void IndexResults();
        
        [DispId(5)]
        void SearchResults();
        
        [DispId(6)]
        void DisplayTopicFromId([In(), MarshalAs(UnmanagedType.BStr)] string bstrFile, [In()] uint Id);
        
        [DispId(7)]
        void DisplayTopicFromURL([In(), MarshalAs(UnmanagedType.BStr)] string pszURL);
        
        [DispId(8)]
        void DisplayTopicFromURLEx([In(), MarshalAs(UnmanagedType.BStr)] string pszURL, [In(), MarshalAs(UnmanagedType.Interface)] IVsHelpTopicShowEvents pIVsHelpTopicShowEvents);
        
        [DispId(9)]
        void DisplayTopicFromKeyword([In(), MarshalAs(UnmanagedType.BStr)] string pszKeyword);
        
        [DispId(10)]
        void DisplayTopicFromF1Keyword([In(), MarshalAs(UnmanagedType.BStr)] string pszKeyword);
        
        [DispId(11)]
        void DisplayTopicFrom_OLD_Help([In(), MarshalAs(UnmanagedType.BStr)] string bstrFile, [In()] uint Id);
        
        [DispId(12)]
        void SyncContents([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(13)]
        void CanSyncContents([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(14)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetNextTopic([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(15)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPrevTopic([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL);
        
        [DispId(16)]
        void FilterUI();
        
        [DispId(17)]
        void CanShowFilterUI();
        
        [DispId(18)]
        void Close();
        
        [DispId(19)]
        void SyncIndex([In(), MarshalAs(UnmanagedType.BStr)] string bstrKeyword, [In()] int fShow);
        
        [DispId(20)]
        void SetCollection([In(), MarshalAs(UnmanagedType.BStr)] string bstrCollection, [In(), MarshalAs(UnmanagedType.BStr)] string bstrFilter);
        
        [DispId(27)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetObject([In(), MarshalAs(UnmanagedType.BStr)] string bstrMoniker, [In(), MarshalAs(UnmanagedType.BStr)] string bstrOptions);
    }

    /// <summary>
    /// The coclass interface: `new DExploreAppObj()` creates the viewer's object through DExploreAppObjClass.
    /// </summary>
    [ComImport()]
    [Guid("4A791148-19E4-11D3-B86B-00C04F79F802")]
    [CoClass(typeof(DExploreAppObjClass))]
    public interface DExploreAppObj : Help, IVsHelpEvents_Event {
    }

    /// <summary>
    /// Outgoing interface that the COM server calls on each advised sink. It is marked dispatchable
    /// only, so the server reaches it through IDispatch.
    /// </summary>
    [Guid("507E4490-5A8C-11D3-B897-00C04F79F802")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [ComImport()]
    public interface IVsHelpEvents {
        void OnFilterChanged([In(), MarshalAs(UnmanagedType.BStr)] string bstrNewFilter);
        
        void OnCollectionChanged([In(), MarshalAs(UnmanagedType.BStr)] string bstrNewCollection, [In(), MarshalAs(UnmanagedType.BStr)] string bstrNewFilter);
    }

    /// <summary>
    /// Hidden from COM; the parameters mirror IVsHelpEvents.OnFilterChanged so a sink can pass the
    /// string straight through.
    /// </summary>
    [ComVisible(false)]
    public delegate void IVsHelpEvents_OnFilterChangedEventHandler([In(), MarshalAs(UnmanagedType.BStr)] string bstrNewFilter);

    /// <summary>
    /// Hidden from COM; the parameters mirror IVsHelpEvents.OnCollectionChanged in the same order.
    /// </summary>
    [ComVisible(false)]
    public delegate void IVsHelpEvents_OnCollectionChangedEventHandler([In(), MarshalAs(UnmanagedType.BStr)] string bstrNewCollection, [In(), MarshalAs(UnmanagedType.BStr)] string bstrNewFilter);

    /// <summary>
    /// Pairs the source interface with the provider type, so the runtime routes event add and
    /// remove calls on a COM object to an IVsHelpEvents_EventProvider built around that object.
    /// </summary>
    [ComVisible(false)]
    [ComEventInterface(typeof(IVsHelpEvents), typeof(IVsHelpEvents_EventProvider))]
    public interface IVsHelpEvents_Event {
        event IVsHelpEvents_OnFilterChangedEventHandler OnFilterChanged;

        event IVsHelpEvents_OnCollectionChangedEventHandler OnCollectionChanged;
    }

    /// <summary>
    /// A dual interface with one method and one read-only property.
    /// </summary>
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    [Guid("B9B0983A-364C-4866-873F-D5ED190138FB")]
    public interface IVsHelpOwner {
        [DispId(1)]
        void BringHelpToTop([In()] int hwndHelpApp);

        /// <summary>
        /// The getter repeats DispId 10 and marshals its result as an IDispatch object.
        /// </summary>
        [DispId(10)]
        object AutomationObject {
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }

    /// <summary>
    /// An implementation is passed to DisplayTopicFromURLEx, through which the COM server can call
    /// back with a topic URL and an IDispatch object.
    /// </summary>
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [Guid("D1AAC64A-6A25-4274-B2C6-BC3B840B6E54")]
    public interface IVsHelpTopicShowEvents {
        void OnBeforeTopicShow([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL, [In(), MarshalAs(UnmanagedType.IDispatch)] object pWB);
        
        void OnTopicShowComplete([In(), MarshalAs(UnmanagedType.BStr)] string bstrURL, [In(), MarshalAs(UnmanagedType.IDispatch)] object pWB);
    }
}
