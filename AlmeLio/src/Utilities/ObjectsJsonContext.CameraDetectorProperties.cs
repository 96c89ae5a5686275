/*
 * Tells System.Text.Json's source-generated serializer how to read and write 81 properties of
 * objectsCameraDetector, as one part of the partial ObjectsJsonContext. A single static method
 * builds one JsonPropertyInfoValues descriptor per property. Each descriptor holds the exact C#
 * member name, the member's value type, and static lambdas that cast the untyped instance to
 * objectsCameraDetector before getting or setting the member. The method then passes every
 * descriptor, with the caller's JsonSerializerOptions, through
 * JsonMetadataServices.CreatePropertyInfo and returns the results as an array; that array's order
 * is the order in which keys are written. No state is kept between calls, so every call builds
 * fresh descriptors.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(global::ConfigurationData.objects))]
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Produces the JsonPropertyInfo array that describes objectsCameraDetector's members for
        /// one options instance; because it is private and static, only code inside
        /// ObjectsJsonContext can call it. Each descriptor below is a plain bag of values with no
        /// effect until it passes through CreatePropertyInfo at the end. At that point the options
        /// fill in every setting left null here: converter, naming policy, ignore condition and
        /// number handling. A member that has no descriptor in the returned array is neither read
        /// from nor written to JSON through this metadata.
        /// </summary>
        private static JsonPropertyInfo[] objectsCameraDetectorPropInit(JsonSerializerOptions options)
        {
            // This is the only member here whose value type is objectsCameraDetectorZonemaps
            // rather than a primitive, a string or a list. With Converter left null, reading and
            // writing it are handed to whatever metadata or converter the options resolve for that
            // type. If none can be resolved, serializing this member fails rather than silently
            // skipping it. It is first in the returned array, so it is the first key written for
            // each detector.
            var objectsCameraDetectorZonemapsProp = new JsonPropertyInfoValues<global::ConfigurationData.objectsCameraDetectorZonemaps>
            {
                // IsProperty, IsPublic and IsVirtual describe the member as a public, non-virtual
                // property, and DeclaringType must name the same type the Getter and Setter cast
                // to. The same flag values recur in every block below, so changing a flag in one
                // block affects only that one property. Because IgnoreCondition is null, the
                // options' DefaultIgnoreCondition decides omission; by default every value is
                // written, including null. IsExtensionData false means the member does not collect
                // unknown keys, and such keys are skipped under default options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).zonemaps,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).zonemaps = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "zonemaps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("zonemaps", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::ConfigurationData.objectsCameraDetectorZonemaps), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named int property and writes it as a plain JSON integer. Its
            // AttributeProviderFactory shows the lookup every block uses: a deferred GetProperty
            // call limited to instance members declared directly on objectsCameraDetector, with
            // the exact return type and no index parameters. If the member moved to a base class,
            // the lookup would return null and attributes on it would go unseen. On a rename, the
            // compiler flags the lambdas but not the two name strings, so those must be edited by
            // hand.
            var objectsCameraDetectorReolinkChannelProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkChannel,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkChannel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "reolinkChannel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("reolinkChannel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named int property. When a detector's JSON object lacks this key, the
            // Setter is never invoked, so the property keeps whatever value the instance already
            // held after construction. Reading {} and then writing the result therefore emits that
            // pre-existing value, not a value taken from the input. A key that is present always
            // overwrites it.
            var objectsCameraDetectorReolinkIntervalProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkInterval,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkInterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "reolinkInterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("reolinkInterval", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named int property. If one JSON object repeats this key, for example
            // with 1 and then 2, the Setter runs twice and 2 is kept, because System.Text.Json by
            // default does not reject duplicate property names. Nothing in this descriptor changes
            // that, so the last occurrence wins.
            var objectsCameraDetectorReolinkModeProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkMode,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "reolinkMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("reolinkMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named bool property. Only the JSON literals true and false are
            // accepted: a quoted "true", a 1 or a null token makes deserialization throw
            // JsonException rather than coercing the value. On writing, the Getter's result
            // becomes the bare literal true or false.
            var objectsCameraDetectorReolinkSSLProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkSSL,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).reolinkSSL = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "reolinkSSL",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("reolinkSSL", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps a second bool property whose PropertyName differs from the previous block's
            // only in its prefix. Matching of keys is case-sensitive unless the options set
            // PropertyNameCaseInsensitive. A key whose casing differs from PropertyName, such as
            // an all-lowercase spelling, is therefore not bound under default options; it is
            // skipped as unknown, and the property keeps its prior value.
            var objectsCameraDetectorHikvisionSSLProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionSSL,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionSSL = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "hikvisionSSL",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("hikvisionSSL", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named int property. Reading it needs a JSON number that fits Int32
            // with no fractional part: 75 is stored as 75, while 1.5 or 3000000000 makes
            // deserialization throw JsonException. A quoted "75" is also rejected under default
            // Strict number handling, since NumberHandling here is null and defers to the options.
            var objectsCameraDetectorHikvisionSensitivityProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionSensitivity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionSensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "hikvisionSensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("hikvisionSensitivity", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named int property. Because int cannot hold null, a JSON null for this
            // key makes deserialization throw JsonException instead of storing 0. To write 0, the
            // input must contain the number 0 explicitly, or omit the key and let the instance's
            // existing value stand.
            var objectsCameraDetectorHikvisionPortProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionPort,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionPort = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "hikvisionPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("hikvisionPort", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named int property. The Getter and Setter are static lambdas, so they
            // capture nothing and are not allocated per call. The explicit cast inside them throws
            // InvalidCastException if the serializer ever hands them an object that is not an
            // objectsCameraDetector. That can only happen if DeclaringType and the cast target are
            // allowed to drift apart.
            var objectsCameraDetectorHikvisionChannelProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionChannel,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).hikvisionChannel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "hikvisionChannel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("hikvisionChannel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the same-named int property, which has a camel-cased name. The Setter assigns
            // through a cast of obj. That compiles only because objectsCameraDetector is a class;
            // with a struct, the result of the cast would not be assignable. The write therefore
            // lands on the same instance the deserializer is filling, and no copy needs to be
            // stored back.
            var objectsCameraDetectorOnvifMotionTimeoutProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).onvifMotionTimeout,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).onvifMotionTimeout = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "onvifMotionTimeout",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("onvifMotionTimeout", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the ftpsnapshots bool property. The local variable is spelled FTPSnapshots, but
            // only PropertyName and the names inside the lambdas matter to the serializer, so the
            // JSON key is ftpsnapshots. Renaming the local variable has no effect on the wire
            // format, as long as the entry in the returned array is renamed to match.
            var objectsCameraDetectorFTPSnapshotsProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).ftpsnapshots,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).ftpsnapshots = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ftpsnapshots",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("ftpsnapshots", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps checkCorners, one of the camel-cased names among many all-lowercase neighbors;
            // each key is taken literally from PropertyName. Every PropertyName in this method
            // starts with a lowercase letter, so a CamelCase naming policy in the options would
            // leave all keys unchanged. A snake-case-lower policy, by contrast, would turn this
            // key into check_corners.
            var objectsCameraDetectorCheckCornersProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).checkCorners,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).checkCorners = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "checkCorners",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("checkCorners", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps motiontimeout, all lowercase. This key is distinct from the camel-cased
            // motion-timeout key two blocks earlier and from movementTimeout further down; the
            // letters themselves differ, not just the case. Even with case-insensitive matching
            // turned on, no two keys in this method differ only by case, so none of them can
            // collide with another.
            var objectsCameraDetectorMotiontimeoutProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).motiontimeout,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).motiontimeout = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "motiontimeout",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("motiontimeout", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the usesnapshoturi bool property. Under the default ignore condition, false is
            // written out like any other value. If the options chose WhenWritingDefault, a false
            // value would be omitted. Reading that output back would then leave the property at
            // whatever value the fresh instance already had, which need not be false.
            var objectsCameraDetectorUsesnapshoturiProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).usesnapshoturi,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).usesnapshoturi = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "usesnapshoturi",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("usesnapshoturi", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the zonemap string property, whose key differs by one letter from the
            // object-valued zonemaps key in the first block. Keys are matched by their whole name,
            // so the two never bind to each other. A JSON null stores null. A number or boolean
            // token here throws JsonException, because strings are not coerced from other token
            // types.
            var objectsCameraDetectorZonemapProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).zonemap,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).zonemap = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "zonemap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("zonemap", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the zonenames List<string>. Because a Setter is present and the replacement
            // behavior is the default, reading builds a new list and assigns it, rather than
            // appending to an existing one. A JSON [] yields an empty list, null yields a null
            // reference, and ["a", null] keeps both entries in order, including the null element.
            var objectsCameraDetectorZonenamesProp = new JsonPropertyInfoValues<System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).zonenames,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).zonenames = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "zonenames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("zonenames", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(System.Collections.Generic.List<string>), System.Array.Empty<Type>(), null)
            };

            // Maps the zonemapid string property. JSON escape sequences are decoded on read and
            // re-escaped as needed on write. An empty string "" is stored as empty and written
            // back as "", which stays distinct from null; the serializer itself trims and
            // validates nothing.
            var objectsCameraDetectorZonemapidProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).zonemapid,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).zonemapid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "zonemapid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("zonemapid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the zonematch string property. When the Getter returns null, the default ignore
            // condition writes the key with a null value. With WhenWritingNull in the options the
            // key would be left out instead, and a later read would then keep the instance's prior
            // value for this property.
            var objectsCameraDetectorZonematchProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).zonematch,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).zonematch = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "zonematch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("zonematch", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the alertonfailure bool property. It is written as the bare literal true or
            // false in this array position, after the four string and list keys that begin with
            // zone. Its position in the returned array, not its position in the class, decides
            // where it appears in the output.
            var objectsCameraDetectorAlertonfailureProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).alertonfailure,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).alertonfailure = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "alertonfailure",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("alertonfailure", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps a string property whose key is simply type. In System.Text.Json this is an
            // ordinary key with no special meaning; nothing in this descriptor sets up
            // polymorphism or a type discriminator. Any JSON string, including one that looks like
            // a type name, is stored verbatim and not interpreted.
            var objectsCameraDetectorTypeProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).type,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).type = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("type", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the calibrationdelay int property. With Converter left null, a custom
            // JsonConverter<int> registered in the options would be used for this key and for
            // every other int property in this method. A converter attached to a single member, by
            // contrast, would have to be set through this field.
            var objectsCameraDetectorCalibrationdelayProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).calibrationdelay,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).calibrationdelay = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "calibrationdelay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("calibrationdelay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the maxsensitivity double property. Any JSON number is accepted: 5 is stored as
            // 5.0 and 1e-3 as 0.001. Writing uses the shortest form that round-trips, so 5.0 is
            // written as 5 and 0.25 as 0.25. A quoted number is rejected under default number
            // handling.
            var objectsCameraDetectorMaxsensitivityProp = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).maxsensitivity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).maxsensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "maxsensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("maxsensitivity", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), System.Array.Empty<Type>(), null)
            };

            // Maps the minsensitivity double property. Nothing in this metadata relates it to
            // maxsensitivity: an input with minsensitivity 80 and maxsensitivity 20 is stored
            // exactly as given. If the Getter returns NaN or an infinity, writing throws under
            // default Strict number handling, because JSON has no literal for those values.
            var objectsCameraDetectorMinsensitivityProp = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).minsensitivity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).minsensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "minsensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("minsensitivity", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), System.Array.Empty<Type>(), null)
            };

            // Maps the movementintervalnew double property. NumberHandling is null, so the options
            // decide whether quoted or named values are allowed. Only if they include
            // AllowNamedFloatingPointLiterals could the strings "NaN" or "Infinity" be read or
            // written here. Otherwise only plain JSON numbers pass.
            var objectsCameraDetectorMovementintervalnewProp = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).movementintervalnew,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).movementintervalnew = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "movementintervalnew",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("movementintervalnew", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), System.Array.Empty<Type>(), null)
            };

            // Maps the nomovementintervalnew double property, a distinct key from the previous one
            // even though it differs only by its leading characters. A quoted "2.5" fails with
            // JsonException unless the options allow reading numbers from strings, while the bare
            // number 2.5 is stored as 2.5.
            var objectsCameraDetectorNomovementintervalnewProp = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).nomovementintervalnew,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).nomovementintervalnew = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "nomovementintervalnew",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("nomovementintervalnew", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), System.Array.Empty<Type>(), null)
            };

            // Maps the color string property. Whatever string arrives, for example an empty string
            // or free text, is stored unchanged, because no converter is set and the built-in
            // string handling checks only that the token is a JSON string or null.
            var objectsCameraDetectorColorProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).color,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).color = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("color", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the recordondetect bool property. The Getter is called once per detector while
            // writing, and the Setter once per occurrence of the key while reading. If the key is
            // absent from the input, the Setter is not called at all.
            var objectsCameraDetectorRecordondetectProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).recordondetect,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).recordondetect = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "recordondetect",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("recordondetect", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the recordonalert bool property, which sits next to recordondetect in both
            // declaration and array order. It is therefore written immediately after it. Reading
            // does not depend on that order: keys may appear in any sequence in the input and
            // still bind.
            var objectsCameraDetectorRecordonalertProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).recordonalert,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).recordonalert = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "recordonalert",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("recordonalert", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the recordmode int property. The serializer accepts any Int32, from -2147483648
            // to 2147483647, and this descriptor adds no range or enumeration check. So a 99 in
            // the input is stored as 99, and any limit on allowed values must be enforced by the
            // code that reads the property.
            var objectsCameraDetectorRecordmodeProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).recordmode,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).recordmode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "recordmode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("recordmode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the processinterval int property. Negative and zero values pass through
            // unchanged: -1 is read as -1 and written back as -1. No clamping happens during
            // serialization.
            var objectsCameraDetectorProcessintervalProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).processinterval,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).processinterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "processinterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("processinterval", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the trackinterval int property. The local variable is called TrackingInterval,
            // but the key on the wire is trackinterval, taken from PropertyName. That key is
            // unrelated to the trackingTimeout key defined near the end of the method.
            var objectsCameraDetectorTrackingIntervalProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).trackinterval,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).trackinterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "trackinterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("trackinterval", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the autooff int property. The local variable name suggests a longer name, but
            // the wire key is autooff exactly, from PropertyName. Matching is case-sensitive by
            // default, so an input key of autoOff would not bind to it.
            var objectsCameraDetectorAutoOffIntervalProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).autooff,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).autooff = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "autooff",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("autooff", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps gain, the only float property here. A JSON value is stored as the nearest
            // float, so 0.1 is held approximately, yet it is written back as 0.1 because float
            // values are formatted with the shortest round-trippable text. Precision beyond about
            // seven significant digits is lost on read.
            var objectsCameraDetectorGainProp = new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).gain,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).gain = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "gain",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("gain", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(float), System.Array.Empty<Type>(), null)
            };

            // Maps the highlight bool property, the first of three adjacent bool keys that are
            // written consecutively in this order. Each reads only true or false, and none depends
            // on the value of the others during serialization.
            var objectsCameraDetectorHighlightProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).highlight,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).highlight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "highlight",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("highlight", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the blur bool property. If the options set DefaultIgnoreCondition to
            // WhenWritingDefault, a false value is left out of the output. True is always written.
            var objectsCameraDetectorBlurProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).blur,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).blur = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "blur",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("blur", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the grayscale bool property. A JSON key of Grayscale or GRAYSCALE binds here
            // only when the options enable case-insensitive matching; otherwise it is skipped as
            // unknown.
            var objectsCameraDetectorGrayscaleProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).grayscale,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).grayscale = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "grayscale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("grayscale", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the mintravel int property, the first of a run of integer keys with min and max
            // prefixes. Each of these is read and written independently of the others.
            var objectsCameraDetectorMintravelProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).mintravel,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).mintravel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "mintravel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("mintravel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the mintime int property. A JSON value of 2.0, which has a fractional part even
            // though it is zero, is not guaranteed to be accepted for an Int32 and should be
            // written as 2. The serializer writes it back as 2.
            var objectsCameraDetectorMintimeProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).mintime,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).mintime = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "mintime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("mintime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the minobjectwidth int property. It pairs by name with maxobjectwidth in the
            // next block, but the serializer enforces no ordering between them. A minimum of 500
            // with a maximum of 100 is stored exactly as given.
            var objectsCameraDetectorMinobjectwidthProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).minobjectwidth,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).minobjectwidth = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "minobjectwidth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("minobjectwidth", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the maxobjectwidth int property. It is written directly after minobjectwidth
            // because of its place in the returned array; inserting a new descriptor between them
            // would change the key order in the output, though not how input is read.
            var objectsCameraDetectorMaxobjectwidthProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).maxobjectwidth,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).maxobjectwidth = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "maxobjectwidth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("maxobjectwidth", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the minobjectheight int property. An input of 3000000000 exceeds Int32 and
            // throws JsonException. The whole deserialization then fails, not just this one key.
            var objectsCameraDetectorMinobjectheightProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).minobjectheight,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).minobjectheight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "minobjectheight",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("minobjectheight", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the maxobjectheight int property. Its Setter casts obj to objectsCameraDetector
            // and assigns the int directly. No conversion from long or double happens, so the JSON
            // number must already fit Int32.
            var objectsCameraDetectorMaxobjectheightProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).maxobjectheight,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).maxobjectheight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "maxobjectheight",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("maxobjectheight", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the threshold int property. A custom converter for int in the options would
            // apply here as well, because Converter is null. Otherwise the built-in Int32 handling
            // reads and writes plain integers such as 40.
            var objectsCameraDetectorThresholdProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).threshold,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).threshold = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "threshold",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("threshold", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the tripwires property as a single JSON string. The serializer treats any
            // structure inside that string as opaque text; supplying a JSON array or object for
            // this key instead of a string throws JsonException.
            var objectsCameraDetectorTripwiresProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).tripwires,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).tripwires = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "tripwires",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("tripwires", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the wirecountmode int property. No enumeration mapping applies, so the value is
            // read and written as a number such as 2. A string such as "2" is rejected under
            // default Strict number handling.
            var objectsCameraDetectorWirecountmodeProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).wirecountmode,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).wirecountmode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "wirecountmode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("wirecountmode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the wirealertmode int property. It shares the wire prefix with wirecountmode,
            // but keys bind only on an exact full-name match, so neither can receive the other's
            // value.
            var objectsCameraDetectorWirealertmodeProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).wirealertmode,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).wirealertmode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "wirealertmode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("wirealertmode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the haarcascade string property. The text is stored exactly as it arrives; the
            // serializer opens no file and resolves no path from it. JSON null yields null.
            var objectsCameraDetectorHaarcascadeProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).haarcascade,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).haarcascade = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "haarcascade",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("haarcascade", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the usegpu bool property. A missing key leaves the instance's existing value. A
            // JSON null for this key throws JsonException, because bool is a value type.
            var objectsCameraDetectorUsegpuProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).usegpu,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).usegpu = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "usegpu",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("usegpu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the speedmax int property. Like every other numeric key here, it is written as
            // a bare JSON number without quotes, unless the options' number handling asks for
            // numbers to be written as strings.
            var objectsCameraDetectorSpeedmaxProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).speedmax,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).speedmax = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "speedmax",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("speedmax", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the speedmin int property. Nothing here compares it with speedmax: speedmin 50
            // with speedmax 10 deserializes without complaint.
            var objectsCameraDetectorSpeedminProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).speedmin,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).speedmin = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "speedmin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("speedmin", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the distancex double property. An integer input such as 12 is stored as 12.0
            // and written back as 12; an exponent form such as 1.2e1 reads as the same value.
            var objectsCameraDetectorDistancexProp = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).distancex,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).distancex = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "distancex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("distancex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), System.Array.Empty<Type>(), null)
            };

            // Maps the distancey double property, which is independent of distancex. Writing a NaN
            // or infinite value throws under default Strict number handling, so that state cannot
            // be written to output unless the options allow named floating-point literals.
            var objectsCameraDetectorDistanceyProp = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).distancey,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).distancey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "distancey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("distancey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(double), System.Array.Empty<Type>(), null)
            };

            // Maps the speedunit string property, taken verbatim from the JSON string token. The
            // serializer checks no set of allowed unit names.
            var objectsCameraDetectorSpeedunitProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).speedunit,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).speedunit = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "speedunit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("speedunit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the framesizeindex int property. The serializer performs no bounds check, so -1
            // or a large index is stored exactly as read.
            var objectsCameraDetectorFramesizeindexProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).framesizeindex,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).framesizeindex = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "framesizeindex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("framesizeindex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps count, which is declared as bool rather than as a number, as both the generic
            // argument and the GetProperty type show. An input of 3 for this key throws
            // JsonException; only true or false are accepted.
            var objectsCameraDetectorCountProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).count,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).count = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "count",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("count", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the alertcount int property, a numeric key separate from the bool count key in
            // the previous block. Neither one affects how the other is read.
            var objectsCameraDetectorAlertcountProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).alertcount,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).alertcount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "alertcount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("alertcount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the alertcondition int property. Any Int32 is accepted and written back as a
            // bare integer; no enumeration names are mapped.
            var objectsCameraDetectorAlertconditionProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).alertcondition,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).alertcondition = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "alertcondition",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("alertcondition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the minpersonconfidence int property. A fractional input such as 0.5 is
            // rejected with JsonException, so a fractional value cannot be stored in this
            // property.
            var objectsCameraDetectorMinpersonconfidenceProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).minpersonconfidence,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).minpersonconfidence = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "minpersonconfidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("minpersonconfidence", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the ainorepeat bool property. Its Getter is invoked once per detector on write
            // and produces the literal true or false at this position, between minpersonconfidence
            // and confidence.
            var objectsCameraDetectorAinorepeatProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).ainorepeat,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).ainorepeat = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ainorepeat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("ainorepeat", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the confidence int property. Its key is a suffix of minpersonconfidence, but
            // matching compares whole names, so the two keys never bind to each other.
            var objectsCameraDetectorConfidenceProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).confidence,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).confidence = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "confidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("confidence", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the findobject string property. JSON null stores null, and the default ignore
            // condition writes that null back as a null value for this key.
            var objectsCameraDetectorFindobjectProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).findobject,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).findobject = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "findobject",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("findobject", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the aicrop bool property. Under case-sensitive default matching, an input key
            // of aiCrop is treated as unknown and ignored rather than bound here.
            var objectsCameraDetectorAicropProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).aicrop,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).aicrop = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "aicrop",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("aicrop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the aimaskzonemap string property, a distinct key from zonemap and zonemaps
            // even though it ends with the same letters. Whole-name matching keeps them apart.
            var objectsCameraDetectorAimaskzonemapProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).aimaskzonemap,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).aimaskzonemap = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "aimaskzonemap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("aimaskzonemap", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the aiinterval int property. Values such as 0 or negative numbers are stored
            // unchanged, because the serializer places no lower bound on Int32 fields.
            var objectsCameraDetectorAiintervalProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).aiinterval,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).aiinterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "aiinterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("aiinterval", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the aiident string property. Escaped characters in the JSON are decoded on
            // read; on write, characters that need escaping are escaped again according to the
            // options' encoder.
            var objectsCameraDetectorAiidentProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).aiident,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).aiident = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "aiident",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("aiident", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the aifilteronfailure bool property. Only JSON true or false bind; a quoted
            // value or a number throws JsonException during deserialization.
            var objectsCameraDetectorAifilteronfailureProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).aifilteronfailure,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).aifilteronfailure = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "aifilteronfailure",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("aifilteronfailure", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the aisnapshots bool property. Its key is a prefix of aisnapshotslabel in the
            // next block, but key lookup compares entire names, so each value goes only to its own
            // property.
            var objectsCameraDetectorAisnapshotsProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).aisnapshots,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).aisnapshots = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "aisnapshots",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("aisnapshots", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the aisnapshotslabel bool property. It is written immediately after
            // aisnapshots, because the returned array keeps the declaration order of these blocks.
            var objectsCameraDetectorAisnapshotslabelProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).aisnapshotslabel,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).aisnapshotslabel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "aisnapshotslabel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("aisnapshotslabel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the useai bool property. Any relationship between this flag and the other
            // ai-prefixed keys is not enforced here; each key is read and written independently.
            var objectsCameraDetectorUseaiProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).useai,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).useai = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "useai",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("useai", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the enabled bool property. When the key is absent from the input, the Setter is
            // skipped and the instance keeps its existing value. When the key is present with
            // false, false is assigned.
            var objectsCameraDetectorEnabledProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).enabled,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("enabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the heatmap bool property, which is written at this fixed position near the end
            // of the object, after enabled and before minPixelStability.
            var objectsCameraDetectorHeatmapProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).heatmap,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).heatmap = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "heatmap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("heatmap", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the camel-cased minPixelStability int property. A snake-case-lower naming
            // policy in the options would write it as min_pixel_stability and expect that spelling
            // on read, because JsonPropertyName is null and the policy applies.
            var objectsCameraDetectorMinPixelStabilityProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).minPixelStability,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).minPixelStability = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "minPixelStability",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("minPixelStability", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the camel-cased useHistory bool property. Under default options the input key
            // must be spelled useHistory exactly; usehistory would not bind.
            var objectsCameraDetectorUseHistoryProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).useHistory,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).useHistory = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "useHistory",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("useHistory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the maxPixelStability int property. No ordering against minPixelStability is
            // checked, so min 10 with max 5 is kept exactly as given.
            var objectsCameraDetectorMaxPixelStabilityProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).maxPixelStability,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).maxPixelStability = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "maxPixelStability",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("maxPixelStability", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the parallelProcess bool property. Serialization of this key neither starts nor
            // configures any parallel work; the key is simply read and written as a bool value.
            var objectsCameraDetectorParallelProcessProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).parallelProcess,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).parallelProcess = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "parallelProcess",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("parallelProcess", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Maps the backgroundSubtractor string property. Whatever text arrives is stored
            // verbatim; the serializer does not check it against a list of known names.
            var objectsCameraDetectorBackgroundSubtractorProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).backgroundSubtractor,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).backgroundSubtractor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "backgroundSubtractor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("backgroundSubtractor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the trackingTimeout int property. Its key is unrelated to trackinterval, which
            // is defined earlier; each binds only to its own exact name.
            var objectsCameraDetectorTrackingTimeoutProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).trackingTimeout,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).trackingTimeout = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "trackingTimeout",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("trackingTimeout", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the movementTimeout int property. It is distinct from the all-lowercase
            // motiontimeout key: both are written, and both are read separately.
            var objectsCameraDetectorMovementTimeoutProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).movementTimeout,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).movementTimeout = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "movementTimeout",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("movementTimeout", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps the tracker string property. A JSON object or array supplied for this key
            // throws JsonException, because only string or null tokens fit a string member.
            var objectsCameraDetectorTrackerProp = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).tracker,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).tracker = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "tracker",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("tracker", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<Type>(), null)
            };

            // Maps the maxObjects int property. Zero and negative values are accepted unchanged;
            // the serializer applies no minimum.
            var objectsCameraDetectorMaxObjectsProp = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).maxObjects,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).maxObjects = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "maxObjects",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("maxObjects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null)
            };

            // Maps tripRepeat, the last bool property. Its entry is last in the returned array, so
            // it is the final key written for each detector.
            var objectsCameraDetectorTripRepeatProp = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetector)obj).tripRepeat,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetector)obj).tripRepeat = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "tripRepeat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetProperty("tripRepeat", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null)
            };

            // Turns each descriptor into a JsonPropertyInfo bound to the given options and returns
            // the 81 of them as an array whose order matches the declarations above. That order
            // decides the key order on write; reading accepts the keys in any order. If a naming
            // policy in the options made two resulting names equal, creating the metadata would
            // fail rather than silently dropping one of them.
            return [
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorZonemapsProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorReolinkChannelProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorReolinkIntervalProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorReolinkModeProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorReolinkSSLProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorHikvisionSSLProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorHikvisionSensitivityProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorHikvisionPortProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorHikvisionChannelProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorOnvifMotionTimeoutProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorFTPSnapshotsProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorCheckCornersProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMotiontimeoutProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorUsesnapshoturiProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorZonemapProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorZonenamesProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorZonemapidProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorZonematchProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAlertonfailureProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorTypeProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorCalibrationdelayProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMaxsensitivityProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMinsensitivityProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMovementintervalnewProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorNomovementintervalnewProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorColorProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorRecordondetectProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorRecordonalertProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorRecordmodeProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorProcessintervalProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorTrackingIntervalProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAutoOffIntervalProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorGainProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorHighlightProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorBlurProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorGrayscaleProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMintravelProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMintimeProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMinobjectwidthProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMaxobjectwidthProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMinobjectheightProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMaxobjectheightProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorThresholdProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorTripwiresProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorWirecountmodeProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorWirealertmodeProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorHaarcascadeProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorUsegpuProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorSpeedmaxProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorSpeedminProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorDistancexProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorDistanceyProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorSpeedunitProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorFramesizeindexProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorCountProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAlertcountProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAlertconditionProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMinpersonconfidenceProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAinorepeatProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorConfidenceProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorFindobjectProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAicropProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAimaskzonemapProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAiintervalProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAiidentProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAifilteronfailureProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAisnapshotsProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorAisnapshotslabelProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorUseaiProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorEnabledProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorHeatmapProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMinPixelStabilityProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorUseHistoryProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMaxPixelStabilityProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorParallelProcessProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorBackgroundSubtractorProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorTrackingTimeoutProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMovementTimeoutProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorTrackerProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorMaxObjectsProp),
                JsonMetadataServices.CreatePropertyInfo(options, objectsCameraDetectorTripRepeatProp),
                ];
        }
    }
}
