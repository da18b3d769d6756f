/*
 * Builds a lookup of DataContractSerializer instances, one for each concrete subclass of a given
 * base type, found by scanning that base type's own assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Bradevik.ServiceStack.ServiceClient.Web
{
    public class DataContractSerializerHelper
    {
        internal static Dictionary<Type, System.Runtime.Serialization.DataContractSerializer>
            CreateSerializers(Type baseType)
        {
            var serializers = new Dictionary<Type, System.Runtime.Serialization.DataContractSerializer>();

            var types = GetDerivedTypesOf(baseType, baseType.Assembly.GetTypes());
            foreach (var type in types)
            {
                serializers.Add(type, new System.Runtime.Serialization.DataContractSerializer(type));
            }

            return serializers;
        }

        private static List<Type> GetDerivedTypesOf(
            Type baseType, IEnumerable<Type> types)
        {
            // IsSubclassOf leaves out the base type itself, and abstract types are dropped, so
            // each key is a concrete descendant. GetTypes lists each type once, so Add never meets
            // a duplicate key.
            return types.Where(t => !t.IsAbstract && t.IsSubclassOf(baseType)).ToList();
        }
    }
}
