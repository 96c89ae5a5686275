/*
 * Describes to System.Text.Json how to read and write the configuration type `objects` and its
 * `objectsActions` member through prebuilt metadata instead of discovering members by reflection
 * at run time. objectsPropInit assembles one property descriptor per member of `objects`, and
 * objectsSerializeHandler writes the same fifteen members straight to a Utf8JsonWriter in a fixed
 * order, handing each nested member to that type's own handler. The objectsActions property
 * fetches the typed metadata from Options once and caches it. Create_objectsActions builds that
 * metadata for a given options instance: a helper is tried first, and if it fails the object is
 * described by a parameterless constructor, a deferred property initializer and its serialize
 * handler. Both paths tag the result with this context as its originating resolver.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using static ConfigurationData;

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns fifteen property descriptors for `objects`, one per member, in the same order
        /// that objectsSerializeHandler writes them. Each descriptor pairs a static getter and
        /// setter that cast the untyped instance to `objects`, so handing one of them any other
        /// type fails with an InvalidCastException at access time.
        /// </summary>
        private static JsonPropertyInfo[] objectsPropInit(JsonSerializerOptions options)
        {
            // The length has to equal the number of slots filled below; a member of `objects`
            // without a slot here gets no property metadata, and a slot index at or above 15
            // throws IndexOutOfRangeException.
            var properties = new JsonPropertyInfo[15];

            // PropertyName is the CLR name and JsonPropertyName is null, so the JSON key comes
            // from the options' naming policy; with default options `Version` stays `Version`. A
            // null Converter means the options' int converter is used. The
            // AttributeProviderFactory looks the property up by name and exact type among members
            // declared on `objects` itself (DeclaredOnly), public or not, and the lookup is
            // deferred until attributes are requested.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).Version,
                Setter = static (obj, value) => ((objects)obj).Version = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("Version", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(int), Array.Empty<Type>(), null),
            };
            // Binds the value bag to these options and yields a live JsonPropertyInfo; a Version
            // of 3 is read and written as the JSON number 3, not the string "3".
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // Slots 1 to 3 (Views, Plans, Layouts) are plain strings. With IgnoreCondition left
            // null, whether a null string is skipped is decided by the options' default ignore
            // condition rather than per property.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).Views,
                Setter = static (obj, value) => ((objects)obj).Views = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Views",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("Views", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).Plans,
                Setter = static (obj, value) => ((objects)obj).Plans = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Plans",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("Plans", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).Layouts,
                Setter = static (obj, value) => ((objects)obj).Layouts = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Layouts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("Layouts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // TripWiresDirected (slot 4) is a bool, so when its key is missing from the JSON
            // input, the value already on the instance is left in place.
            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).TripWiresDirected,
                Setter = static (obj, value) => ((objects)obj).TripWiresDirected = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TripWiresDirected",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("TripWiresDirected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(bool), Array.Empty<Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // Slots 5 to 7 and 10 to 14 are nested configuration objects. Only the reference is
            // got or set here; the shape of each nested type is described by its own type info,
            // not by this array.
            var info5 = new JsonPropertyInfoValues<objectsUserSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).UserSettings,
                Setter = static (obj, value) => ((objects)obj).UserSettings = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserSettings",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("UserSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsUserSettings), Array.Empty<Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<objectsUserSettings>(options, info5);

            var info6 = new JsonPropertyInfoValues<objectsUserViews>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).UserViews,
                Setter = static (obj, value) => ((objects)obj).UserViews = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserViews",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("UserViews", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsUserViews), Array.Empty<Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<objectsUserViews>(options, info6);

            var info7 = new JsonPropertyInfoValues<objectsUserFilters>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).UserFilters,
                Setter = static (obj, value) => ((objects)obj).UserFilters = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserFilters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("UserFilters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsUserFilters), Array.Empty<Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<objectsUserFilters>(options, info7);

            // cameras and microphones (slots 8 and 9) are lists. The setter replaces the whole
            // list reference rather than adding to an existing list, and the key keeps the
            // lower-case CLR name, e.g. `cameras`.
            var info8 = new JsonPropertyInfoValues<List<objectsCamera>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).cameras,
                Setter = static (obj, value) => ((objects)obj).cameras = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "cameras",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("cameras", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(List<objectsCamera>), Array.Empty<Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<List<objectsCamera>>(options, info8);

            var info9 = new JsonPropertyInfoValues<List<objectsMicrophone>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).microphones,
                Setter = static (obj, value) => ((objects)obj).microphones = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "microphones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("microphones", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(List<objectsMicrophone>), Array.Empty<Type>(), null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<List<objectsMicrophone>>(options, info9);

            var info10 = new JsonPropertyInfoValues<objectsSchedule>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).schedule,
                Setter = static (obj, value) => ((objects)obj).schedule = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "schedule",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("schedule", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsSchedule), Array.Empty<Type>(), null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<objectsSchedule>(options, info10);

            var info11 = new JsonPropertyInfoValues<objectsActions>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).actions,
                Setter = static (obj, value) => ((objects)obj).actions = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "actions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("actions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsActions), Array.Empty<Type>(), null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<objectsActions>(options, info11);

            var info12 = new JsonPropertyInfoValues<objectsLocations>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).locations,
                Setter = static (obj, value) => ((objects)obj).locations = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "locations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("locations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsLocations), Array.Empty<Type>(), null),
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<objectsLocations>(options, info12);

            var info13 = new JsonPropertyInfoValues<objectsAlertGroups>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).alertGroups,
                Setter = static (obj, value) => ((objects)obj).alertGroups = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "alertGroups",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("alertGroups", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsAlertGroups), Array.Empty<Type>(), null),
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo<objectsAlertGroups>(options, info13);

            // profiles fills the last slot, index 14, which is the highest index an array of
            // length 15 allows.
            var info14 = new JsonPropertyInfoValues<objectsProfiles>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objects),
                Converter = null,
                Getter = static obj => ((objects)obj).profiles,
                Setter = static (obj, value) => ((objects)obj).profiles = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "profiles",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objects).GetProperty("profiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(objectsProfiles), Array.Empty<Type>(), null),
            };
            properties[14] = JsonMetadataServices.CreatePropertyInfo<objectsProfiles>(options, info14);

            // Each call builds new descriptors, so no JsonPropertyInfo is shared between two
            // options instances.
            return properties;
        }

        /// <summary>
        /// Writes `objects` as a single JSON object directly, without consulting the descriptors
        /// from objectsPropInit. The key texts come from the PropName_ constants and the order is
        /// fixed by the statements below, so renaming or reordering a member needs matching edits
        /// here and in objectsPropInit to keep both in step.
        /// </summary>
        private void objectsSerializeHandler(Utf8JsonWriter writer, objects? value)
        {
            // A null instance becomes a bare JSON null and nothing more. That keeps the writer
            // valid when a caller has just written a property name and expects exactly one value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every write below must sit between this start and the matching WriteEndObject.
            writer.WriteStartObject();

            // Scalars take one call each: Version as a number, the three strings, then
            // TripWiresDirected as true or false. With Version 3 and TripWiresDirected false, the
            // output holds the number 3 and the literal false under their PropName_ keys.
            writer.WriteNumber(PropName_Version, value.Version);
            writer.WriteString(PropName_Views, value.Views);
            writer.WriteString(PropName_Plans, value.Plans);
            writer.WriteString(PropName_Layouts, value.Layouts);
            writer.WriteBoolean(PropName_TripWiresDirected, value.TripWiresDirected);
            // Each nested member is written as a key followed by a call to that type's handler.
            // Each handler has to emit exactly one JSON value (an object, array or null).
            // Otherwise the writer refuses the next property name, because two names may not
            // follow each other.
            writer.WritePropertyName(PropName_UserSettings);
            objectsUserSettingsSerializeHandler(writer, value.UserSettings);
            writer.WritePropertyName(PropName_UserViews);
            objectsUserViewsSerializeHandler(writer, value.UserViews);
            writer.WritePropertyName(PropName_UserFilters);
            objectsUserFiltersSerializeHandler(writer, value.UserFilters);
            // The two lists go to list handlers. A null list is passed through unchanged, so how a
            // missing list appears in the output is decided by that handler.
            writer.WritePropertyName(PropName_cameras);
            ListobjectsCameraSerializeHandler(writer, value.cameras);
            writer.WritePropertyName(PropName_microphones);
            ListobjectsMicrophoneSerializeHandler(writer, value.microphones);
            writer.WritePropertyName(PropName_schedule);
            objectsScheduleSerializeHandler(writer, value.schedule);
            writer.WritePropertyName(PropName_actions);
            objectsActionsSerializeHandler(writer, value.actions);
            writer.WritePropertyName(PropName_locations);
            objectsLocationsSerializeHandler(writer, value.locations);
            writer.WritePropertyName(PropName_alertGroups);
            objectsAlertGroupsSerializeHandler(writer, value.alertGroups);
            // profiles is written last, matching its position as slot 14 in objectsPropInit.
            writer.WritePropertyName(PropName_profiles);
            objectsProfilesSerializeHandler(writer, value.profiles);

            // Closes the object opened above and returns the writer to the depth it had on entry,
            // so the caller can carry on with its next property.
            writer.WriteEndObject();
        }

        /// <summary>
        /// On first access, asks Options for the objectsActions metadata and stores it in
        /// _objectsActions; later reads return the cached instance without another lookup. The cast
        /// expects typed metadata for objectsActions and throws InvalidCastException if Options
        /// returns anything else.
        /// </summary>
        public JsonTypeInfo<objectsActions> objectsActions
             => _objectsActions ??= (JsonTypeInfo<objectsActions>)Options.GetTypeInfo(typeof(objectsActions));

        /// <summary>
        /// Produces the objectsActions type info for one options instance. A successful helper
        /// result takes precedence over the object description assembled below, and both outcomes
        /// leave through the same final step.
        /// </summary>
        private JsonTypeInfo<objectsActions> Create_objectsActions(JsonSerializerOptions options)
        {
            // When this helper reports success, its type info is used as it stands, and none of
            // the constructor, property or handler wiring below applies to it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<objectsActions>(options, out JsonTypeInfo<objectsActions> jsonTypeInfo))
            {
                // Otherwise objectsActions is described as a plain object created through its
                // parameterless constructor, with no constructor parameters to bind.
                // PropertyMetadataInitializer ignores the argument it is given and builds
                // descriptors from the captured options, so they match the options this type info
                // is created for. SerializeHandler supplies the direct writing path.
                var objectInfo = new JsonObjectInfoValues<objectsActions>
                {
                    ObjectCreator = () => new objectsActions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsActionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(objectsActions).GetConstructor(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, Array.Empty<Type>(), null),
                    SerializeHandler = objectsActionsSerializeHandler
                };

                // Combines the creator, the deferred property initializer and the serialize
                // handler into typed metadata bound to these options; objectsActionsPropInit runs
                // only when the properties are first needed.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<objectsActions>(options, objectInfo);
                // Null means no setting at type level, so numbers inside objectsActions follow the
                // NumberHandling of the options.
                jsonTypeInfo.NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?);
            }

            // Assigned on both paths, including the one where the helper supplied the metadata.
            // The returned type info therefore always reports this context as the resolver that
            // produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
