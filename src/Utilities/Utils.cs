using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelroLia.Utilities
{
    public static class Utils
    {
        //names of the reply objects' root values as the IFSF XML carries them
        private static readonly Dictionary<string, string> AttributeNames = new Dictionary<string, string>
        {
            { "xsiTag", "xmlns:xsi" },
            { "Schema", "xsi:noNamespaceSchemaLocation" },
            { "MessageType", "RequestType" }     //FDC messages keep MessageType
        };

        public static string MD5(string text)
        {
            // This returns uppercase hex of the UTF-8 bytes.
            return System.Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        //the single top-level member is the root element: its plain values become attributes, the rest elements; lists repeat their element
        public static string XMLFromObject(object data)
        {
            // The object must have exactly one top-level member, because the XML conversion needs
            // a single root element.
            JObject json = JObject.FromObject(data);
            foreach (JProperty root in json.Properties())
            {
                // Only direct children of the root are turned into attributes. Values nested
                // deeper stay elements.
                foreach (JProperty p in ((JObject)root.Value).Properties().ToList())
                {
                    if (p.Value.Type != JTokenType.Object && p.Value.Type != JTokenType.Array)
                    {
                        string name;
                        // MessageType becomes RequestType under any root except FDCMessage. Names
                        // not in the table are kept as they are.
                        if (!AttributeNames.TryGetValue(p.Name, out name) || (p.Name == "MessageType" && root.Name == "FDCMessage")) name = p.Name;
                        // The "@" prefix is what makes Json.NET write the value as an attribute.
                        p.Replace(new JProperty("@" + name, p.Value));
                    }
                }
            }
            return JsonConvert.DeserializeXmlNode(json.ToString(Formatting.None)).OuterXml;
        }
    }
}
