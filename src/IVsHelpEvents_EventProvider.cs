namespace VsHelp {
    using System.Runtime.InteropServices;

    internal sealed partial class IVsHelpEvents_EventProvider {
        // C# reserves the accessor names add_X and remove_X for the methods of that name in
        // VsHelp.cs, so the events are implemented explicitly and hand on to them.
        event IVsHelpEvents_OnFilterChangedEventHandler IVsHelpEvents_Event.OnFilterChanged {
            add { add_OnFilterChanged(value); }
            remove { remove_OnFilterChanged(value); }
        }

        event IVsHelpEvents_OnCollectionChangedEventHandler IVsHelpEvents_Event.OnCollectionChanged {
            add { add_OnCollectionChanged(value); }
            remove { remove_OnCollectionChanged(value); }
        }

#pragma warning disable CS0465 // Dispose calls this method by name; it is no destructor.
        /// <summary>
        /// Unadvises every sink still listed and releases the connection point, as the last
        /// removal does. With no connection made it does nothing.
        /// </summary>
        public void Finalize() {
            lock (this) {
                if ((this.m_ConnectionPoint != null)) {
                    foreach (IVsHelpEvents_SinkHelper sink in this.m_aEventSinkHelpers) {
                        this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                    }

                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
        }
    }
}
