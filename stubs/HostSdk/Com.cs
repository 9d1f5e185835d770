// Host SDK stand-in: the host's COM helpers. There is no COM here, so no program's instance is ever running.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>Answers as the host does when no instance of the program runs.</summary>
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: no running instance of {progId}.", MK_E_UNAVAILABLE);
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Late-bound member access on a COM object through reflection.</summary>
        public static dynamic AsDynamic(object target) => target == null ? null : new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper : DynamicObject
        {
            private readonly object target;

            public ReflectionDynamicWrapper(object target) => this.target = target;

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
