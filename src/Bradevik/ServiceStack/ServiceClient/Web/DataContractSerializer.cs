/*
 * Writes objects to XML text through one shared DataContractSerializer built for BatchRequest.
 * Parse encodes to UTF-8 bytes and decodes them back to a string, while SerializeToString writes
 * through an XmlTextWriter into a StringBuilder. The one-argument Parse passes false for
 * indentXml. Both writing paths rewrap any failure as a SerializationException naming the object's
 * runtime type.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Bradevik.ServiceStack.ServiceClient.Web
{
    public class DataContractSerializer
    {
        public static DataContractSerializer Instance = new DataContractSerializer();

        System.Runtime.Serialization.DataContractSerializer serializer =
            new System.Runtime.Serialization.DataContractSerializer(typeof(Elnero.Splash.Player.Common.Mobile.BatchRequest));

        public string Parse<XmlDto>(XmlDto from, bool indentXml)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, from);
                    // GetBuffer returns the whole internal buffer, which can be longer than the
                    // data. Position marks the end of what WriteObject wrote, so only those bytes
                    // are decoded.
                    return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Position);
                }
            }
            catch (Exception ex)
            {
                throw new SerializationException(String.Format(
                    "Error serializing object of type {0}", from.GetType().FullName), ex);
            }
        }

        public string SerializeToString<XmlDto>(XmlDto from)
        {
            var writer = new StringBuilder();

            try
            {
                using (var xwriter = new XmlTextWriter(new StringWriter(writer)))
                {
                    serializer.WriteObject(xwriter, from);
                    return writer.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new SerializationException(String.Format(
                    "Error serializing object of type {0}", from.GetType().FullName), ex);
            }
        }

        public string Parse<XmlDto>(XmlDto from)
        {
            return Parse<XmlDto>(from, false);
        }
    }
}
