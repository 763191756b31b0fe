// Replacement for a part of WCF that Mono leaves out: Mono's data contract serializer behavior
// does not hand an operation's known types (those its contract's [ServiceKnownType] attributes
// name) to the serializer, so a request typed by an abstract class can't carry its concrete
// classes. Used by the channel factory here and by the IIS stand-in's service host.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;

namespace System.ServiceModel.Configuration
{
    public class ServiceKnownTypes : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription _operation;

        private ServiceKnownTypes(OperationDescription operation) : base(operation)
        {
            _operation = operation;
        }

        public static void AddTo(ContractDescription contract)
        {
            foreach (OperationDescription operation in contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new ServiceKnownTypes(operation));
            }
        }

        private IList<Type> KnownTypes(IList<Type> knownTypes)
        {
            return (knownTypes ?? new Type[0]).Union(_operation.KnownTypes).ToList();
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, KnownTypes(knownTypes));
        }

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, KnownTypes(knownTypes));
        }
    }
}
