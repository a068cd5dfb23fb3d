// Stand-in for the host program's SDK: COM helpers and the base of COM document retrievers.
using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int OperationUnavailable = unchecked((int)0x800401E3);

        /// <summary>
        /// Binds to the running program registered under the ProgID. This machine has no COM, so the
        /// answer is always the one for no running instance.
        /// </summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running instance of {progId}", OperationUnavailable);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>A dynamic view of the object's properties and methods, reached by reflection.</summary>
        public static dynamic AsReflectionDynamicWrapper(object target) => new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.InvokeMethod, null, target, args);
                return true;
            }
        }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>A document retriever for one program: asked only for the processes it checks for.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        DocumentInfo IDocumentRetreiver.GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocument(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocument(ApplicationInfo application);
    }
}
