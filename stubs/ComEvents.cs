// A plain stand-in for the runtime's part in COM events, which Mono does not do: where the runtime
// on Windows, when a handler is added to a COM object, reads ComEventInterfaceAttribute from the
// events interface and creates its event provider over the object, callers here ask this class.
namespace VsHelp.Stubs {
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public static class ComEvents {
        public static IVsHelpEvents_Event Provider(object comObject) {
            var events = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(IVsHelpEvents_Event), typeof(ComEventInterfaceAttribute));
            return (IVsHelpEvents_Event)Activator.CreateInstance(events.EventProvider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { comObject }, null);
        }
    }
}
