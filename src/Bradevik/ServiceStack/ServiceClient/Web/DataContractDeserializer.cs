/*
 * Turns an XML string back into an object through one shared DataContractSerializer built for
 * BatchResponse. The generic Parse casts the result of the Type-taking overload, and any failure
 * comes out as a SerializationException.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Bradevik.ServiceStack.ServiceClient.Web
{
    public class DataContractDeserializer
    {
        public static DataContractDeserializer Instance = new DataContractDeserializer();

        /// <summary>
        /// Built once per instance for BatchResponse. ReadObject below always uses it, whatever
        /// type Parse is given.
        /// </summary>
        System.Runtime.Serialization.DataContractSerializer serializer =
            new System.Runtime.Serialization.DataContractSerializer(typeof(Elnero.Splash.Player.Common.Mobile.BatchResponse));

        public To Parse<To>(string xml)
        {
            Type type = typeof(To);
            return (To)this.Parse(xml, type);
        }

        public object Parse(string xml, Type type)
        {
            try
            {
                // Thrown inside the try, so callers receive null or empty input as a
                // SerializationException wrapping this ArgumentNullException.
                if (String.IsNullOrEmpty(xml))
                    throw new ArgumentNullException("xml");

                var bytes = Encoding.UTF8.GetBytes(xml);
                using (var stream = new MemoryStream(bytes))
                {
                    return serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new SerializationException(
                    "DeserializeDataContract: Error converting type: " + ex.Message, ex);
            }
        }
    }
}
