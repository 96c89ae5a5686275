/*
 * Describes one configuration type, ConfigurationData.objectsCameraAlerts, to System.Text.Json
 * without reflection-based discovery of its members, and gives cached access to the type info for
 * ConfigurationData.objectsCameraAnalytics. objectsCameraAlertsPropInit builds one
 * JsonPropertyInfo per member: eighteen entries of string, int and bool values, each with static
 * getter and setter lambdas. objectsCameraAlertsSerializeHandler writes the same eighteen members
 * straight to a Utf8JsonWriter in the same order. Its JSON keys come from the shared PropName_*
 * fields rather than from the property table. The objectsCameraAnalytics property resolves its
 * type info once through the context's options and keeps it in _objectsCameraAnalytics.
 */
using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the member metadata for objectsCameraAlerts, bound to the given options. Each
        /// entry pairs a PropertyName with a typed getter and setter, so reading and writing go
        /// through direct member access on the cast object. Array slot order follows declaration
        /// order in this method: executefile is 0 and zone is 17. It matches the write order in
        /// objectsCameraAlertsSerializeHandler, so a member added here needs a matching line there
        /// and a larger array.
        /// </summary>
        private static JsonPropertyInfo[] objectsCameraAlertsPropInit(JsonSerializerOptions options)
        {
            // The length of 18 must equal the number of infoN blocks below. A smaller array makes
            // the last assignment throw IndexOutOfRangeException. A larger one leaves null slots
            // in the returned array.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[18];
            // The shape of this block repeats for every member. Converter null lets the options
            // supply the default converter for the member's type. A null JsonPropertyName means
            // the PropertyName string is the base JSON name. IgnoreCondition and NumberHandling at
            // default leave those choices to the options. The static lambdas capture nothing, so
            // no closure objects are created per call.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).executefile,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).executefile = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "executefile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("executefile", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // CreatePropertyInfo combines the values above with the options passed in. The result
            // depends on those options, which is why the method takes them as a parameter instead
            // of building a shared array.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // Same pattern as info0 for arguments, also a string member. A null string read by
            // this getter is treated like any other value at this level; what is emitted for it is
            // decided later by the options or by the direct writer below.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).arguments,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).arguments = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "arguments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("arguments", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // Slot 1 corresponds to the second write in the serialize handler, keeping the two
            // lists aligned.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // First int member. The generic argument int must match both the member's type and the
            // typeof(int) passed to GetProperty in the factory. If the member's declared type were
            // changed, both spots and the WriteNumber call in the handler need to follow.
            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).minimuminterval,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).minimuminterval = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "minimuminterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("minimuminterval", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(int), global::System.Array.Empty<Type>(), null)
            };

            // Slot 2 holds minimuminterval; NumberHandling left at default means quoted numbers
            // such as "30" are accepted or rejected according to the options, not per member.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            // resetmode is another int member, built exactly like info2; only the getter, setter
            // and lookup name differ.
            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).resetmode,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).resetmode = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "resetmode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("resetmode", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(int), global::System.Array.Empty<Type>(), null)
            };

            // Slot 3 is filled with resetmode, the fourth member written by the handler.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            // debounce follows the same int pattern. Its getter boxes nothing itself; the typed
            // JsonPropertyInfoValues<int> keeps the value as int through the getter and setter.
            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).debounce,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).debounce = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "debounce",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("debounce", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(int), global::System.Array.Empty<Type>(), null)
            };

            // Slot 4 is debounce.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            // groupname returns to the string pattern used by info0 and info1.
            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).groupname,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).groupname = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "groupname",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("groupname", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // Slot 5 is groupname.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            // First bool member. With the default converter a JSON true or false maps directly.
            // Whether other token kinds are rejected is up to that converter and the options.
            var info6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).active,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).active = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "active",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("active", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(bool), global::System.Array.Empty<Type>(), null)
            };

            // Slot 6 is active, written with WriteBoolean in the handler.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

            // mode is a string member, following the info0 pattern with its own lookup name.
            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).mode,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).mode = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("mode", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // Slot 7 is mode.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

            // trigger is a string member, same pattern.
            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).trigger,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).trigger = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "trigger",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("trigger", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // Slot 8 is trigger.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

            // playsound is a string member, same pattern.
            var info9 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).playsound,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).playsound = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "playsound",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("playsound", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // Slot 9 is playsound.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<string>(options, info9);

            // push is a bool member; the AttributeProviderFactory passes typeof(bool) so the
            // lookup only matches a bool property of that name.
            var info10 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).push,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).push = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "push",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("push", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(bool), global::System.Array.Empty<Type>(), null)
            };

            // Slot 10 is push.
            properties[10] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);

            // pushvideo is a bool member built like info10.
            var info11 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).pushvideo,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).pushvideo = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "pushvideo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("pushvideo", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(bool), global::System.Array.Empty<Type>(), null)
            };

            // Slot 11 is pushvideo.
            properties[11] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);

            // pushtemplate is a string member, same pattern as info0.
            var info12 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).pushtemplate,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).pushtemplate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "pushtemplate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("pushtemplate", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // Slot 12 is pushtemplate.
            properties[12] = JsonMetadataServices.CreatePropertyInfo<string>(options, info12);

            // pushaudio is a bool member built like info10.
            var info13 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).pushaudio,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).pushaudio = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "pushaudio",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("pushaudio", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(bool), global::System.Array.Empty<Type>(), null)
            };

            // Slot 13 is pushaudio.
            properties[13] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info13);

            // aidescribe is a bool member built like info10.
            var info14 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).aidescribe,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).aidescribe = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "aidescribe",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("aidescribe", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(bool), global::System.Array.Empty<Type>(), null)
            };

            // Slot 14 is aidescribe.
            properties[14] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info14);

            // aiframes is the last int member, built like info2.
            var info15 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).aiframes,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).aiframes = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "aiframes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("aiframes", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(int), global::System.Array.Empty<Type>(), null)
            };

            // Slot 15 is aiframes.
            properties[15] = JsonMetadataServices.CreatePropertyInfo<int>(options, info15);

            // videopreview is a bool member built like info10.
            var info16 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).videopreview,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).videopreview = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "videopreview",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("videopreview", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(bool), global::System.Array.Empty<Type>(), null)
            };

            // Slot 16 is videopreview.
            properties[16] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info16);

            // zone is the final member and a string. It fills the last index, 17, which is why the
            // array length is 18.
            var info17 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsCameraAlerts),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsCameraAlerts)obj).zone,
                Setter = static (obj, value) => ((ConfigurationData.objectsCameraAlerts)obj).zone = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "zone",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraAlerts).GetProperty("zone", 
                    global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, 
                    null, typeof(string), global::System.Array.Empty<Type>(), null)
            };

            // After this assignment every slot from 0 to 17 holds a non-null JsonPropertyInfo.
            properties[17] = JsonMetadataServices.CreatePropertyInfo<string>(options, info17);

            // Each call allocates and returns a fresh array; nothing is cached inside this method.
            return properties;
        }

        /// <summary>
        /// Exposes the type info for objectsCameraAnalytics as a strongly typed JsonTypeInfo, ready
        /// to pass to JsonSerializer overloads that take one.
        /// </summary>
        public JsonTypeInfo<ConfigurationData.objectsCameraAnalytics> objectsCameraAnalytics
        {
            // The first read asks the context's options for the type info and stores it in
            // _objectsCameraAnalytics. Later reads return the stored value because ??= skips the
            // right side once the field is non-null. The cast throws InvalidCastException if the
            // options return type info of a different generic type.
            get => _objectsCameraAnalytics ??= (JsonTypeInfo<ConfigurationData.objectsCameraAnalytics>)base.Options.GetTypeInfo(typeof(ConfigurationData.objectsCameraAnalytics));
        }

        /// <summary>
        /// Writes one alerts object as JSON directly, without going through the property table
        /// built above. Keys come from the PropName_* fields and values come straight from the
        /// object's members. Options such as ignore conditions or naming policy are not consulted
        /// here, so those settings have no effect on this path.
        /// </summary>
        private void objectsCameraAlertsSerializeHandler(Utf8JsonWriter writer, ConfigurationData.objectsCameraAlerts value)
        {
            // A null alerts object becomes a JSON null token instead of an object, so callers
            // never see a NullReferenceException from the member reads below.
            if (value == null)
            {
                // WriteNullValue emits a bare null in value position. The return that follows
                // prevents an unmatched WriteStartObject.
                writer.WriteNullValue();
                return;
            }

            // Opens the object; it is matched by the WriteEndObject at the end, and every write in
            // between emits one key/value pair.
            writer.WriteStartObject();
            // For string members, a null value is written as a JSON null under the key, not
            // skipped, so every key appears in the output whether or not it has a value.
            writer.WriteString(PropName_executefile, value.executefile);
            writer.WriteString(PropName_arguments, value.arguments);
            // Int members are written as JSON numbers. A minimuminterval of 30 produces the key
            // held in PropName_minimuminterval followed by the bare number 30, never a quoted
            // string.
            writer.WriteNumber(PropName_minimuminterval, value.minimuminterval);
            writer.WriteNumber(PropName_resetmode, value.resetmode);
            writer.WriteNumber(PropName_debounce, value.debounce);
            writer.WriteString(PropName_groupname, value.groupname);
            // Bool members become the literals true or false under their key.
            writer.WriteBoolean(PropName_active, value.active);
            writer.WriteString(PropName_mode, value.mode);
            writer.WriteString(PropName_trigger, value.trigger);
            writer.WriteString(PropName_playsound, value.playsound);
            writer.WriteBoolean(PropName_push, value.push);
            writer.WriteBoolean(PropName_pushvideo, value.pushvideo);
            writer.WriteString(PropName_pushtemplate, value.pushtemplate);
            writer.WriteBoolean(PropName_pushaudio, value.pushaudio);
            writer.WriteBoolean(PropName_aidescribe, value.aidescribe);
            // aiframes is the last number written. With value 0, the key is still emitted with 0,
            // because no member is skipped on default values.
            writer.WriteNumber(PropName_aiframes, value.aiframes);
            writer.WriteBoolean(PropName_videopreview, value.videopreview);
            writer.WriteString(PropName_zone, value.zone);
            // Closes the object. Keys appear in the fixed order of these eighteen writes, which
            // matches the slot order of the property array.
            writer.WriteEndObject();
        }
    }
}
