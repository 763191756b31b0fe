// Replacement for the part of WCF's contract description that Mono leaves out: the types that a
// contract's [ServiceKnownType(methodName, declaringType)] attributes name are not added to its
// operations, so a request typed by an abstract class can't carry its concrete classes. Used by the
// channel factory here and by the IIS stand-in's service host.
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel.Description;

namespace System.ServiceModel.Configuration
{
    public static class ServiceKnownTypes
    {
        public static void AddTo(ContractDescription contract)
        {
            foreach (ServiceKnownTypeAttribute known in contract.ContractType.GetCustomAttributes(typeof(ServiceKnownTypeAttribute), true))
            {
                IEnumerable<Type> types = known.MethodName == null ? new[] { known.Type }
                    : (IEnumerable<Type>)known.DeclaringType.GetMethod(known.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { contract.ContractType });
                foreach (OperationDescription operation in contract.Operations)
                {
                    foreach (Type type in types)
                    {
                        if (!operation.KnownTypes.Contains(type))
                        {
                            operation.KnownTypes.Add(type);
                        }
                    }
                }
            }
        }
    }
}
