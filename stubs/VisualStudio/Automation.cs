// Stand-in for Visual Studio's automation objects (EnvDTE): one transparent proxy answers the
// members that the add-in and its wizard call, each from a plain delegate. Any other member
// throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    internal class Automation : RealProxy, IRemotingTypeInfo
    {
        private Dictionary<string, Func<object[], object>> m_members;

        private Automation(Type type, Dictionary<string, Func<object[], object>> members)
            : base(type)
        {
            m_members = members;
        }

        /// <summary>An object of interface T whose members are the named delegates.</summary>
        internal static T Create<T>(Dictionary<string, Func<object[], object>> members)
        {
            return (T)new Automation(typeof(T), members).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            Func<object[], object> member;
            if (!m_members.TryGetValue(call.MethodName, out member))
            {
                return new ReturnMessage(new NotImplementedException(call.MethodName), call);
            }
            object[] args = call.Args;
            object result = member(args);
            if (((MethodInfo)call.MethodBase).ReturnType == typeof(void))
            {
                result = null;
            }
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }

        public string TypeName { get; set; }

        /// <summary>Automation objects are cast between their interfaces (DTE to DTE2 and so on).</summary>
        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }
    }
}
