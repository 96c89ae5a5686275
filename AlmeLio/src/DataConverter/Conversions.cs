using AlmeLio.Objects;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;

namespace AlmeLio.DataConverter
{
    // Converts the Agent XML configurations into proper JSON.
    // Using JSON with native C# objects and handles makes it
    // much cleaner, easier and faster to work with.
    // We apply an array flattening algorithm to correct
    // fields that can either be an array or single elements.
    public class Conversions
    {
        static List<VirtualCameraConfigEntry> _virtualCameraConfigEntries;

        public static List<VirtualCameraConfigEntry> VirtualCameraConfigEntries
        {
            get
            {
                // Loaded once from the embedded resource on first access. There is no locking, so
                // concurrent first reads may each deserialize the resource.
                if (_virtualCameraConfigEntries == null)
                {
                    _virtualCameraConfigEntries = Json.Deserialize<List<VirtualCameraConfigEntry>>(Helper.GetResourceText("virtualcameras.json"));
                }
                return _virtualCameraConfigEntries;
            }
        }

        /// <summary>
        /// Serializes an XML document into a compact JSON representation,
        /// stripping any CDATA wrappers from the values.
        /// </summary>
        /// <param name="xmlDoc">The XML document to serialize.</param>
        /// <returns>A JSON string representing the XML document without CDATA declarations.</returns>
        public static string SerializeXmlWithoutCData(XmlDocument xmlDoc, bool compress)
        {
            // Works on a clone so the caller's document keeps its CDATA sections.
            XmlDocument doc = (XmlDocument)xmlDoc.Clone();
            ReplaceCDataWithText(doc.DocumentElement);
            using var cms = new MemoryStream();
            var writer = new Utf8JsonWriter(cms, new JsonWriterOptions { Indented = !compress });
            try
            {
                writer.WriteStartObject();
                if (doc.DocumentElement != null)
                {
                    writer.WritePropertyName(doc.DocumentElement.Name);
                    WriteXmlElement(doc.DocumentElement, writer);
                }
                writer.WriteEndObject();
                writer.Flush();

                return Encoding.UTF8.GetString(cms.ToArray());
            }
            finally
            {
                if (writer != null) writer.Dispose();
            }
        }

        private static void WriteXmlElement(XmlElement element, Utf8JsonWriter writer)
        {
            // Check if this element has child elements (not just attributes).
            List<XmlElement> childElements = element.ChildNodes
                .Cast<XmlNode>()
                .Where(n => n.NodeType == XmlNodeType.Element)
                .Cast<XmlElement>()
                .ToList();

            // If element has no attributes and no child elements, serialize as a simple value.
            if (element.Attributes.Count == 0 && childElements.Count == 0)
            {
                // An element with no attributes and no children becomes a bare string, or null
                // when its text is empty. A property written as an object elsewhere can therefore
                // be null here.
                string text = element.InnerText;
                if (string.IsNullOrEmpty(text))
                    writer.WriteNullValue();
                else
                    writer.WriteStringValue(text);
                return;
            }

            // Complex element: has attributes or child elements.
            writer.WriteStartObject();

            // Serialize attributes with a "@" prefix.
            foreach (XmlAttribute attr in element.Attributes)
            {
                // The "@" marks attributes during writing and is removed in ConvertToJson. After
                // that an attribute and a child element with the same name produce duplicate
                // property names.
                writer.WriteString("@" + attr.Name, attr.Value);
            }

            if (childElements.Count == 0)
            {
                // Only simple text content exists.
                if (!string.IsNullOrEmpty(element.InnerText))
                {
                    writer.WriteString("#text", element.InnerText);
                }
            }
            else
            {
                // Group child elements by name.
                Dictionary<string, List<XmlElement>> groups = new Dictionary<string, List<XmlElement>>();
                // Keeps each name at the position of its first occurrence, because the Dictionary
                // is not relied on for ordering. Children with the same name are grouped even when
                // other elements sit between them.
                List<string> order = new List<string>();
                foreach (XmlElement child in childElements)
                {
                    if (!groups.ContainsKey(child.Name))
                    {
                        groups[child.Name] = new List<XmlElement>();
                        order.Add(child.Name);
                    }
                    groups[child.Name].Add(child);
                }

                foreach (string name in order)
                {
                    writer.WritePropertyName(name);
                    List<XmlElement> group = groups[name];
                    // A single child is written as a plain value and repeated children as an
                    // array. This is why one item and many items give different JSON shapes, which
                    // Flatten and EnsureArray later make uniform.
                    if (group.Count == 1)
                    {
                        WriteXmlElement(group[0], writer);
                    }
                    else
                    {
                        writer.WriteStartArray();
                        foreach (XmlElement child in group)
                        {
                            WriteXmlElement(child, writer);
                        }
                        writer.WriteEndArray();
                    }
                }

                // If the element has mixed content, add a "#text" property.
                IEnumerable<string> textNodes = element.ChildNodes
                    .Cast<XmlNode>()
                    .Where(n => n.NodeType == XmlNodeType.Text && !string.IsNullOrWhiteSpace(n.Value))
                    .Select(n => n.Value);
                // Whitespace-only text nodes are skipped, so indentation between child elements
                // never produces a "#text" property.
                string combinedText = string.Join("", textNodes);
                if (!string.IsNullOrEmpty(combinedText))
                {
                    writer.WriteString("#text", combinedText);
                }
            }

            writer.WriteEndObject();
        }

        private static void ReplaceCDataWithText(XmlNode node)
        {
            if (node == null) return;

            // Iterates backwards so that replacing a child does not shift the indices still to be
            // visited.
            for (int i = node.ChildNodes.Count - 1; i >= 0; i--)
            {
                XmlNode child = node.ChildNodes[i];
                if (child.NodeType == XmlNodeType.CDATA)
                {
                    // A CDATA section becomes an ordinary text node with the same value, so
                    // InnerText and the mixed-content text join include it.
                    XmlText textNode = node.OwnerDocument.CreateTextNode(child.Value);
                    node.ReplaceChild(textNode, child);
                }
                else
                {
                    ReplaceCDataWithText(child);
                }
            }
        }

        /// <summary>
        /// Converts an XML file to a compact JSON representation,
        /// processing attributes, text nodes, and multiple child elements.
        /// </summary>
        /// <param name="XMLFile">The path to the XML file.</param>
        /// <returns>A JSON string representing the XML document.</returns>
        private static string ConvertToJson(string XMLFile, bool compress=false)
        {
            XmlDocument xmlDoc = new XmlDocument()
            {
                XmlResolver = null // Prevent external entity resolution.
            };
            
            // Read the file content.
            string xmlContent = File.ReadAllText(XMLFile);
            
            // DTDs are rejected outright, so a file with a DOCTYPE fails to load and throws to the
            // caller.
            XmlReaderSettings secureSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 1024,
                MaxCharactersInDocument = 104857600 // 100MB limit
            };

            using (StringReader stringReader = new StringReader(xmlContent))
            using (XmlReader xmlReader = XmlReader.Create(stringReader, secureSettings))
            {
                xmlDoc.Load(xmlReader);
            }

            // Remove XML declaration if present.
            if (xmlDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                xmlDoc.RemoveChild(xmlDoc.FirstChild);

            // Remove Namespaces going forward.
            RemoveNamespaces(xmlDoc.DocumentElement);

            string output = SerializeXmlWithoutCData(xmlDoc, compress: compress);

            // Remove the "@" prefix from attribute names.
            output = Regex.Replace(output, @"""@([^""]+)"":", @"""$1"":");

            return output;
        }

        static void RemoveNamespaces(XmlElement element)
        {
            if (element.Attributes != null)
            {
                var attributesToRemove = new List<XmlAttribute>();

                foreach (XmlAttribute attribute in element.Attributes)
                {
                    // Removes both the default "xmlns" declaration and prefixed "xmlns:..."
                    // declarations. Prefixes stay in element names, because WriteXmlElement uses
                    // the qualified Name.
                    if (attribute.Name.StartsWith("xmlns"))
                    {
                        attributesToRemove.Add(attribute);
                    }
                }

                foreach (var attribute in attributesToRemove)
                {
                    element.Attributes.Remove(attribute);
                }
            }

            // Recursively process child elements
            foreach (var childNode in element.ChildNodes)
            {
                if (childNode is XmlElement childElement)
                {
                    RemoveNamespaces(childElement);
                }
            }
        }

        static void CheckContent()
        {
            // Ensure we don't move the new agent.json
            // over the old config.json if this is
            // a second run check.
            string legacyPath = Statics.AppDataPath + "JSON" + Statics.DS;
            string newPath = Statics.AppDataPath + "XML" + Statics.DS;

            // An existing config.json in the XML folder means the move was already done, so the
            // legacy files are left in place.
            if (File.Exists(newPath + "config.json")) return;

            if (File.Exists(legacyPath + "config.json"))
            {
                // Each move fails independently and is only logged, because TryMove does not
                // overwrite by default. A missing optional file therefore does not stop the others
                // from moving.
                Directory.CreateDirectory(newPath);
                TryMove(legacyPath + "config.json", newPath + "config.json");
                TryMove(legacyPath + "objects.json", newPath + "objects.json");
                TryMove(legacyPath + "layouts.json", newPath + "layouts.json");
                TryMove(legacyPath + "NetworkDeviceList.json", newPath + "NetworkDeviceList.json");
            }
        }

        static void TryMove(string src, string tgt, bool overwrite = false)
        {
            try
            {
                File.Move(src, tgt, overwrite);
            }
            catch(Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        /// <summary>
        /// Convert an XML based config from the Windows Agent 
        /// into a JSON C# based configuration class struture.
        /// Applies a Flatten function to make sure items which
        /// could be JSON Arrays or single JSON Items are always
        /// arrays for better control through the code.
        /// </summary>
        /// <returns>C# based configration class</returns>
        public static ConfigurationData.configuration GetConfiguration()
        {
            // Legacy JSON files must be moved before the lookup below, so that a moved config.json
            // takes priority over config.xml.
            CheckContent();

            string XMLConvertedPath = Statics.AppDataPath + "XML" + Statics.DS + "config.json";
            // Creates the XML folder so later writes into it, such as the network device list,
            // have a directory.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(XMLConvertedPath));
            
            // Converted JSON takes priority over the original XML. The XML is read only when no
            // JSON exists.
            if (File.Exists(XMLConvertedPath))
                return GetConfiguration(XMLConvertedPath,false);

            XMLConvertedPath = Statics.AppDataPath + "XML" + Statics.DS + "config.xml";
            if (File.Exists(XMLConvertedPath))
                return GetConfiguration(XMLConvertedPath, true);
            
            // With neither file present, a default configuration is returned and nothing is
            // written to disk.
            return new ConfigurationData.configuration();            
        }

        public static ConfigurationData.configuration GetConfiguration(string path, bool isXML)
        {
            if (isXML)
            {
                string jsonText = ConvertToJson(path);
                // Indexing with the root element name gives null if the root is named differently,
                // and the Flatten calls then do nothing.
                JsonNode jsonObj = JsonNode.Parse(jsonText)["configuration"];

                Flatten(ref jsonObj, "MediaDirectories", "Directory");
                Flatten(ref jsonObj, "Users", "User");
                Flatten(ref jsonObj, "FTPServers", "Server");
                Flatten(ref jsonObj, "RTMPServers", "RTMPServer");
                Flatten(ref jsonObj, "AIServers", "AIServer");
                return Json.Deserialize<ConfigurationData.configuration>(jsonObj.ToJsonString());
            }
            return Json.Deserialize<ConfigurationData.configuration>(File.ReadAllText(path));
        }

        /// <summary>
        /// Convert an XML based layouts file from the Windows Agent 
        /// into a JSON C# based configuration class struture.
        /// Applies a Flatten function to make sure items which
        /// could be JSON Arrays or single JSON Items are always
        /// arrays for better control through the code.
        /// </summary>
        /// <returns>C# based layout class</returns>
        public static ConfigurationData.layouts GetLayouts()
        {
            try
            {
                string XMLConvertedPath = Statics.AppDataPath + "XML" + Statics.DS + "layouts.json";
                if (File.Exists(XMLConvertedPath))
                    return GetLayouts(XMLConvertedPath, false);

                XMLConvertedPath = Statics.AppDataPath + "XML" + Statics.DS + "layouts.xml";
                if (File.Exists(XMLConvertedPath))
                    return GetLayouts(XMLConvertedPath, true);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // The bundled default layouts are used both when no file exists and when loading or
            // conversion throws.
            return Json.Deserialize<ConfigurationData.layouts>(Helper.GetResourceText("layouts.json"));
        }

        public static ConfigurationData.layouts GetLayouts(string path, bool isXML)
        {
            if (isXML)
            {
                string jsonText = ConvertToJson(path);
                JsonNode jsonObj = JsonNode.Parse(jsonText)["layouts"];
                // The layout list is made an array before each layout's rectangles are flattened,
                // so one layout and many layouts take the same path.
                JsonArray entries = EnsureArray(ref jsonObj, "layout");
                for (int i = 0; i < entries.Count; i++)
                {
                    var l = entries[i];
                    Flatten(ref l, "rectangles", "rectangle");
                }
                return Json.Deserialize<ConfigurationData.layouts>(jsonObj.ToJsonString());
            }
            return Json.Deserialize<ConfigurationData.layouts>(File.ReadAllText(path));
        }

        /// <summary>
        /// Convert an XML based objects file from the Windows Agent 
        /// into a JSON C# based configuration class struture.
        /// Applies a Flatten function to make sure items which
        /// could be JSON Arrays or single JSON Items are always
        /// arrays for better control through the code.
        /// </summary>
        /// <returns>C# based objects class</returns>
        public static ConfigurationData.objects GetObjects()
        {
            string XMLConvertedPath = Statics.AppDataPath + "XML" + Statics.DS + "objects.json";
            if (File.Exists(XMLConvertedPath))
                return GetObjects(XMLConvertedPath, false);

            XMLConvertedPath = Statics.AppDataPath + "XML" + Statics.DS + "objects.xml";
            if (File.Exists(XMLConvertedPath))
                return GetObjects(XMLConvertedPath, true);
            
            return new ConfigurationData.objects();
        }

        public static ConfigurationData.objects GetObjects(string path, bool isXML)
        {
            if (isXML)
            {
                string jsonText = ConvertToJson(path);
                JsonNode jsonObj = JsonNode.Parse(jsonText)["objects"];

                // These containers are optional, so each is flattened only when present.
                // JsonObject indexing returns null for missing keys.
                var o = jsonObj["UserViews"];
                if (o != null) Flatten(ref o, "entries", "entry");
                o = jsonObj["UserFilters"];
                if (o != null) Flatten(ref o, "entries", "entry");
                o = jsonObj["UserSettings"];
                if (o != null) Flatten(ref o, "entries", "entry");
                o = jsonObj["actions"];
                if (o != null) Flatten(ref o, "entries", "entry");
                o = jsonObj["locations"];
                if (o != null) Flatten(ref o, "entries", "entry");
                o = jsonObj["alertGroups"];
                if (o != null) Flatten(ref o, "entries", "entry");
                o = jsonObj["profiles"];
                if (o != null) Flatten(ref o, "entries", "profile");
                o = jsonObj["schedule"];
                if (o != null) Flatten(ref o, "entries", "entry");
                o = jsonObj["actions"];
                if (o != null) Flatten(ref o, "entries", "entry");
                Flatten(ref jsonObj, "cameras", "camera");
                Flatten(ref jsonObj, "microphones", "microphone");
                

                // Flatten above has already made "cameras" an array, so this returns it unchanged
                // and gives typed access to each camera for nested flattening.
                JsonArray cameras = EnsureArray(ref jsonObj, "cameras");
                for (int i = 0; i < cameras.Count; i++)
                {
                    var c = cameras[i];
                    // Nested sections are optional per camera, so each one is flattened only when
                    // present.
                    var j = c["detector"]?["zonemaps"];
                    if (j != null) Flatten(ref j, "entries", "entry");
                    j = c["alertevents"];
                    if (j != null) Flatten(ref j, "entries", "entry");
                    j = c["tasks"];
                    if (j != null) Flatten(ref j, "entries", "entry");
                    j = c["ptzschedule"];
                    if (j != null) Flatten(ref j, "entries", "entry");
                    j = c["ptzpatrol"];
                    if (j != null) Flatten(ref j, "entries", "entry");
                }

                JsonArray microphones = EnsureArray(ref jsonObj, "microphones");
                for (int i = 0; i < microphones.Count; i++)
                {
                    var m = microphones[i];
                    var j = m["alertevents"];
                    if (j != null) Flatten(ref j, "entries", "entry");
                    j = m["tasks"];
                    if (j != null) Flatten(ref j, "entries", "entry");
                }               

                var x = jsonObj["actions"];
                if (x != null)
                {
                    // Each action's "actionEntries" can only be reached after "entries" has been
                    // flattened above.
                    var actions = EnsureArray(ref x, "entries");
                    for (int i = 0; i < actions.Count; i++)
                    {
                        var a = actions[i];
                        if (a != null) Flatten(ref a, "actionEntries", "entry");
                    }
                }
                return Json.Deserialize<ConfigurationData.objects>(jsonObj.ToJsonString());
            }
            return Json.Deserialize<ConfigurationData.objects>(File.ReadAllText(path));
        }

        /// <summary>
        /// Convert an XML based network devices file from the Windows Agent 
        /// into a JSON C# based configuration class struture.
        /// Makes sure the device list is always an array.
        /// Also saves the XML provided converted to JSON with the same
        /// name as the XML.
        /// </summary>
        /// <param name="appDataPath">Path to the application data folder</param>
        /// <returns>C# based network devices class</returns>
        public static ConfigurationData.devices ConvertToNetworkDevices(string appDataPath)
        {
            string jsonPath = appDataPath + "XML" + Statics.DS + "NetworkDeviceList.json";
            string xmlPath = appDataPath + "XML" + Statics.DS + "NetworkDeviceList.xml";
            string jsonText;
            if (File.Exists(jsonPath))
            {
                jsonText = File.ReadAllText(jsonPath);
                return Json.Deserialize<ConfigurationData.devices>(jsonText);
            }
            else if (File.Exists(xmlPath))
            {
                jsonText = ConvertToJson(xmlPath);
            }
            else
            {
                return new ConfigurationData.devices() { device = new List<ConfigurationData.device>() };
            }            
            JsonNode jsonObj = JsonNode.Parse(jsonText)["devices"];
            EnsureArray(ref jsonObj, "device");
            jsonText = jsonObj.ToJsonString();
            ConfigurationData.devices output = Json.Deserialize<ConfigurationData.devices>(jsonText);
            // The JSON is written only after deserialization succeeds, so a file that fails to
            // convert leaves no JSON behind and is converted again on the next run.
            File.WriteAllText(jsonPath, jsonText);
            return output;
        }

        public static ConfigurationData.Faces ConvertToFaces(string appDataPath)
        {
            string jsonPath = appDataPath + "XML" + Statics.DS + "FaceDB.json";
            
            if (File.Exists(jsonPath))
            {
                // Stored face data goes through SanitizeStoredJson before deserializing. No XML
                // fallback exists, so a missing file gives an empty list.
                var json = Statics.SanitizeStoredJson(File.ReadAllText(jsonPath));
                return Json.Deserialize<ConfigurationData.Faces>(json);
            }
           
            return new ConfigurationData.Faces() { faces = new List<ConfigurationData.Face>() };
        }

        /// <summary>
        /// Flatten function supports the Flatten query per parent:child
        /// to convert the various oddities of the JSON representation of
        /// the XML by converting node-name property into an array. 
        /// This function also ensures it does not rerun any already flattened
        /// items for performance reasons. 
        /// </summary>
        /// <param name="jsonObj">Node associated with any of the array named items for logic checking</param>
        /// <param name="parent">Name of the parent of the JSON shared array representation, such as cameras</param>
        /// <param name="child">Name of the child representation when split between two entries in an array and one single item</param>
        private static void Flatten(ref JsonNode jsonObj, string parent, string child)
        {
            // Anything that is not an object, including a null node, is left untouched.
            if(jsonObj is JsonObject obj)
            {
                var child_node = obj[parent];
                // A JSON null (from an empty XML element) counts as absent, so an empty container
                // becomes an empty array instead of failing deserialization.
                if (child_node != null && (child_node is not JsonValue || child_node.GetValueKind() != JsonValueKind.Null))
                {
                    if (child_node is JsonArray)
                    {
                        // An array here means the section is already flattened, so running this
                        // again over the same node leaves it unchanged.
                        return;
                    }
                    if (child_node is JsonObject child_obj)
                    {
                        var child_object = child_obj[child];
                        if (child_object != null && (child_object is not JsonValue || child_object.GetValueKind() != JsonValueKind.Null))
                        {
                            if (child_object is JsonArray)
                            {
                                // Two or more same-named children were already grouped into an
                                // array by WriteXmlElement, so the wrapper object is replaced by
                                // that array. Example: {"cameras":{"camera":[a,b]}} becomes
                                // {"cameras":[a,b]}.
                                obj[parent] = child_object.DeepClone();
                            }
                            else
                            {
                                // A single child element serializes as an object rather than an
                                // array, so it is wrapped. Example: {"Users":{"User":u}} becomes
                                // {"Users":[u]}.
                                obj[parent] = new JsonArray(child_object.DeepClone());
                            }
                            return;
                        }
                        // The wrapper exists but lacks the expected child name (for instance it
                        // only held attributes), so it is treated as holding no items.
                        obj[parent] = new JsonArray();
                        return;
                    }
                    // A scalar value, such as an element with only text, becomes a one-item array.
                    obj[parent] = new JsonArray(child_node.DeepClone());               
                    return;
                }
                // A missing or null section is stored as an empty array, so callers can iterate it
                // without checking for null.
                obj[parent] = new JsonArray();
            }
        }

        /// <summary>
        /// Unlike Flatten, this does not unwrap a container object; it only makes the named
        /// property itself an array and returns it so callers can iterate it. This throws if
        /// jsonObj is not a JSON object.
        /// </summary>
        private static JsonArray EnsureArray(ref JsonNode jsonObj, string propertyName)
        {
            var node = jsonObj[propertyName];

            if (node is JsonArray arr)
                return arr;

            // The node is cloned before wrapping because a JsonNode can only have one parent at a
            // time.
            if (node != null && (node is not JsonValue || node.GetValueKind() != JsonValueKind.Null))
            {
                var converted = new JsonArray(node.DeepClone());
                jsonObj.AsObject()[propertyName] = converted;
                return converted;
            }

            var emptyArray = new JsonArray();
            jsonObj.AsObject()[propertyName] = emptyArray;
            return emptyArray;
        }

        public static void ConvertToPTZ()
        {
            string jsonPath = "D:\\test\\PTZ.json";
            string xmlPath = "D:\\test\\PTZ2.xml";
            string jsonText = ConvertToJson(xmlPath, true);
           
            Directory.CreateDirectory(Path.GetDirectoryName(jsonPath));

            JsonNode jsonObj = JsonNode.Parse(jsonText)["PTZSettings2"];

            // AsArray throws unless there are at least two Camera elements, because a single one
            // is written as an object.
            var cameras = jsonObj["Camera"].AsArray();
            for (int i = 0; i < cameras.Count; i++)
            {
                var c = cameras[i];
                Flatten(ref c, "Makes", "Make");
                Flatten(ref c, "ExtendedCommands", "Command");
            }

            jsonText = jsonObj.ToJsonString();

            var output = Json.Deserialize<ConfigurationData.PTZSettings>(jsonText);
            File.WriteAllText(jsonPath, jsonText);
        }
    }
}
