/*
 * Swaps the WCF default data contract serializer on an operation for NetDataContractSerializer,
 * whose messages carry CLR type and assembly names, and limits which of those names may become
 * types. The attribute, placed on an operation, replaces the operation's serializer behavior with
 * the subclass when a client proxy is built and when the service dispatcher is built. The
 * subclass's CreateSerializer overloads give each serializer a new ContractTypeBinder. That binder
 * loads every type named in a message and checks it recursively against an allowlist before the
 * serializer uses it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace CoreSWTranslator
{
    public class NetDataContractFormatAttribute : Attribute, IOperationBehavior
    {
        #region IOperationBehavior Members

        public void AddBindingParameters(OperationDescription description, System.ServiceModel.Channels.BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription description, System.ServiceModel.Dispatcher.ClientOperation proxy)
        {
            // Client and service make the same replacement, so both ends write and read the same
            // type-bearing format.
            ReplaceDataContractSerializerOperationBehavior(description);
        }

        public void ApplyDispatchBehavior(OperationDescription description, System.ServiceModel.Dispatcher.DispatchOperation dispatch)
        {
            ReplaceDataContractSerializerOperationBehavior(description);
        }

        public void Validate(OperationDescription description)
        {
        }

        private static void ReplaceDataContractSerializerOperationBehavior(OperationDescription description)
        {
            // Find yields null when the operation has no default behavior; the new behavior is
            // added either way.
            var dcsOperationBehavior = description.Behaviors.Find<DataContractSerializerOperationBehavior>();

            if (dcsOperationBehavior != null)
            {
                description.Behaviors.Remove(dcsOperationBehavior);
            }

            description.Behaviors.Add(new NetDataContractSerializerOperationBehavior(description));
        }

        #endregion
    }

    public class NetDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior
    {
        public NetDataContractSerializerOperationBehavior(OperationDescription operationDescription)
          : base(operationDescription)
        {
        }

        /// <summary>
        /// The type and knownTypes arguments are ignored because the serializer reads the concrete
        /// types from the message itself.
        /// </summary>
        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new NetDataContractSerializer(name, ns) { Binder = new ContractTypeBinder() };
        }

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
        {
            return new NetDataContractSerializer(name, ns) { Binder = new ContractTypeBinder() };
        }
    }

    /// <summary>
    /// Resolves the type names a message carries as the serializer would, but admits only the
    /// document types of the contract and the framework types they are built from (collections,
    /// primitives, enums and the values stored in attributes); any other type is refused before
    /// an instance of it is made.
    /// </summary>
    internal class ContractTypeBinder : SerializationBinder
    {
        private static readonly Assembly[] CollectionAssemblies = { typeof(List<>).Assembly, typeof(SortedDictionary<,>).Assembly, typeof(HashSet<>).Assembly };

        private static readonly Type[] FrameworkTypes =
        {
            typeof(object), typeof(string), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(Guid), typeof(Version), typeof(Nullable<>),
            typeof(System.ComponentModel.BindingList<>), typeof(System.Data.DataTable), typeof(System.Drawing.Color), typeof(System.Drawing.Font)
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // "0" is how the serializer names mscorlib.
            Assembly assembly = assemblyName == "0" ? typeof(int).Assembly : Assembly.Load(assemblyName);
            // Passing true makes an unknown type name throw instead of yielding null, so
            // IsAdmitted never sees null.
            Type type = assembly.GetType(typeName, true);
            // The check runs before the type is returned, so a refused type never reaches the
            // serializer.
            if (!IsAdmitted(type))
            {
                throw new SerializationException("Type " + type.FullName + " is not part of the service contract.");
            }
            return type;
        }

        private static bool IsAdmitted(Type type)
        {
            // Arrays, pointers and by-ref types are judged by their element type, so Guid[] is
            // admitted because Guid is.
            if (type.HasElementType)
            {
                return IsAdmitted(type.GetElementType());
            }
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                // A closed generic needs its definition and every argument admitted: for
                // List<Guid>, List<> passes as a System.Collections.Generic type from a collection
                // assembly and Guid is in FrameworkTypes.
                return IsAdmitted(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAdmitted);
            }
            // Nullable<int> passes because Nullable<> is listed and int is primitive; document
            // types pass by sharing the assembly of ICadAssembly.
            return type.Assembly == typeof(ICadAssembly).Assembly || type.IsPrimitive || type.IsEnum || FrameworkTypes.Contains(type)
                || CollectionAssemblies.Contains(type.Assembly) && (type.Namespace == "System.Collections.Generic" || type.Namespace == "System.Collections.ObjectModel");
        }
    }
}
