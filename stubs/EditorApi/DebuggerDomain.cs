// Stand-in for the script editor's debugger domain API (IXVEVO.Utt.DebuggerDomain.Interface): only
// the member that the plug-in calls, written from that caller.
using System;
using System.Collections.Generic;

namespace IXVEVO.Utt.DebuggerDomain.Interface
{
    /// <summary>
    /// Keeps the types that the editor's data contract serializer accepts where another type is
    /// declared.
    /// </summary>
    public static class UttDebuggerDomainDataContractSerializerOperationBehavior
    {
        private static readonly Dictionary<Type, HashSet<Type>> _knownTypes = new Dictionary<Type, HashSet<Type>>();

        public static void AddKnownType(Type declaredType, Type knownType)
        {
            lock (_knownTypes)
            {
                if (!_knownTypes.TryGetValue(declaredType, out HashSet<Type> known))
                {
                    known = new HashSet<Type>();
                    _knownTypes.Add(declaredType, known);
                }
                known.Add(knownType);
            }
        }
    }
}
