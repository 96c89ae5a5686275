/*
 * Supplies System.Text.Json metadata and array writers for ten List types whose elements are
 * ConfigurationData classes, all built on one pattern. A public property hands out each list's
 * JsonTypeInfo by looking it up once through the context's Options and caching it in a backing
 * field. A Create_ method builds that metadata. Unless the runtime-converter check yields type
 * info, it describes the list with a creator for an empty List and a serialize handler. In both
 * cases it marks this context as the originating resolver. The serialize handlers write a JSON
 * array and pass every element to the per-element handler of its type, so the element shape is
 * decided there.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ConfigurationData;
namespace AlmeLio.Utilities;
internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// The first read asks Options.GetTypeInfo for List&lt;objectsCameraPtzpatrolEntry&gt; and
    /// stores the result in the backing field. Later reads return the field through ??, so the
    /// lookup repeats only while it keeps yielding null. GetTypeInfo returns the non-generic
    /// JsonTypeInfo, and the cast narrows it to the typed form this property exposes.
    /// </summary>
    public JsonTypeInfo<List<objectsCameraPtzpatrolEntry>> ListobjectsCameraPtzpatrolEntry => _ListobjectsCameraPtzpatrolEntry ?? (_ListobjectsCameraPtzpatrolEntry = (JsonTypeInfo<List<objectsCameraPtzpatrolEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsCameraPtzpatrolEntry>)));

    /// <summary>
    /// Builds the metadata for List&lt;objectsCameraPtzpatrolEntry&gt; from the given options.
    /// Whichever branch produces it, the returned info has this context set as OriginatingResolver
    /// before it leaves the method.
    /// </summary>
    private JsonTypeInfo<List<objectsCameraPtzpatrolEntry>> Create_ListobjectsCameraPtzpatrolEntry(JsonSerializerOptions options)
    {
        // When the check succeeds, its out value is used as is and the list description below is
        // skipped. Only when it fails does the method assemble its own list metadata.
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsCameraPtzpatrolEntry>>(options, out var jsonTypeInfo))
        {
            // ObjectCreator gives deserialization an empty List to fill with read elements.
            // SerializeHandler is the writer this metadata exposes for the serialization side.
            JsonCollectionInfoValues<List<objectsCameraPtzpatrolEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsCameraPtzpatrolEntry>>
            {
                ObjectCreator = () => new List<objectsCameraPtzpatrolEntry>(),
                SerializeHandler = ListobjectsCameraPtzpatrolEntrySerializeHandler
            };
            // CreateListInfo combines the options, the creator and the handler into list metadata
            // whose element type is objectsCameraPtzpatrolEntry.
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsCameraPtzpatrolEntry>, objectsCameraPtzpatrolEntry>(options, jsonCollectionInfoValues);
            // A null NumberHandling sets no override at the list level, so whatever number
            // handling the options carry applies.
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes a patrol-entry list as one JSON array, or a JSON null for a null list. For example, a
    /// list of two entries becomes an opening bracket, the two element outputs in order, and a
    /// closing bracket, while an empty list becomes [].
    /// </summary>
    private void ListobjectsCameraPtzpatrolEntrySerializeHandler(Utf8JsonWriter writer, List<objectsCameraPtzpatrolEntry> value)
    {
        // A null list is kept distinct from an empty one. It writes null and returns before any
        // array token is opened.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        // Walks by index from 0 to Count - 1, so elements appear in list order. Each element,
        // including a null one, is left to the element handler to write.
        for (int i = 0; i < value.Count; i++)
        {
            objectsCameraPtzpatrolEntrySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Same cached lookup as the patrol-entry property, here for
    /// List&lt;objectsCameraPtzscheduleEntry&gt;. The lookup repeats only while the stored value is
    /// still null.
    /// </summary>
    public JsonTypeInfo<List<objectsCameraPtzscheduleEntry>> ListobjectsCameraPtzscheduleEntry => _ListobjectsCameraPtzscheduleEntry ?? (_ListobjectsCameraPtzscheduleEntry = (JsonTypeInfo<List<objectsCameraPtzscheduleEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsCameraPtzscheduleEntry>)));

    private JsonTypeInfo<List<objectsCameraPtzscheduleEntry>> Create_ListobjectsCameraPtzscheduleEntry(JsonSerializerOptions options)
    {
        // A successful runtime-converter check supplies the type info directly. Otherwise the list
        // description below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsCameraPtzscheduleEntry>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsCameraPtzscheduleEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsCameraPtzscheduleEntry>>
            {
                ObjectCreator = () => new List<objectsCameraPtzscheduleEntry>(),
                SerializeHandler = ListobjectsCameraPtzscheduleEntrySerializeHandler
            };
            // List metadata for objectsCameraPtzscheduleEntry elements, made from the empty-list
            // creator and the array writer given just above.
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsCameraPtzscheduleEntry>, objectsCameraPtzscheduleEntry>(options, jsonCollectionInfoValues);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Null writes JSON null. Otherwise it writes an array with one element-handler call per entry,
    /// so three entries produce [a,b,c] in list order.
    /// </summary>
    private void ListobjectsCameraPtzscheduleEntrySerializeHandler(Utf8JsonWriter writer, List<objectsCameraPtzscheduleEntry> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsCameraPtzscheduleEntrySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsCameraTasksEntry&gt;. After the first non-null
    /// lookup, it returns the stored value without touching Options again.
    /// </summary>
    public JsonTypeInfo<List<objectsCameraTasksEntry>> ListobjectsCameraTasksEntry => _ListobjectsCameraTasksEntry ?? (_ListobjectsCameraTasksEntry = (JsonTypeInfo<List<objectsCameraTasksEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsCameraTasksEntry>)));

    private JsonTypeInfo<List<objectsCameraTasksEntry>> Create_ListobjectsCameraTasksEntry(JsonSerializerOptions options)
    {
        // Only a failed check leads to the list description. Either way, the resolver assignment
        // that follows still runs.
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsCameraTasksEntry>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsCameraTasksEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsCameraTasksEntry>>
            {
                ObjectCreator = () => new List<objectsCameraTasksEntry>(),
                SerializeHandler = ListobjectsCameraTasksEntrySerializeHandler
            };
            // Pairs List<objectsCameraTasksEntry> with its element type, so the metadata knows
            // what each array item is.
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsCameraTasksEntry>, objectsCameraTasksEntry>(options, jsonCollectionInfoValues);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes camera task entries as a JSON array. The null check comes first, so a null list never
    /// opens an array.
    /// </summary>
    private void ListobjectsCameraTasksEntrySerializeHandler(Utf8JsonWriter writer, List<objectsCameraTasksEntry> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsCameraTasksEntrySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsLocationsEntry&gt;, filled from Options.GetTypeInfo
    /// on first use.
    /// </summary>
    public JsonTypeInfo<List<objectsLocationsEntry>> ListobjectsLocationsEntry => _ListobjectsLocationsEntry ?? (_ListobjectsLocationsEntry = (JsonTypeInfo<List<objectsLocationsEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsLocationsEntry>)));

    /// <summary>
    /// Same construction as the other list types, applied to location entries.
    /// </summary>
    private JsonTypeInfo<List<objectsLocationsEntry>> Create_ListobjectsLocationsEntry(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsLocationsEntry>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsLocationsEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsLocationsEntry>>
            {
                ObjectCreator = () => new List<objectsLocationsEntry>(),
                SerializeHandler = ListobjectsLocationsEntrySerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsLocationsEntry>, objectsLocationsEntry>(options, jsonCollectionInfoValues);
            // No list-level number handling override, leaving the options' setting in charge.
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Emits location entries in list order between array brackets. An empty list gives [] and a
    /// null list gives null.
    /// </summary>
    private void ListobjectsLocationsEntrySerializeHandler(Utf8JsonWriter writer, List<objectsLocationsEntry> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsLocationsEntrySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsMicrophone&gt;. Unlike its neighbours, the element
    /// type here is not an Entry class.
    /// </summary>
    public JsonTypeInfo<List<objectsMicrophone>> ListobjectsMicrophone => _ListobjectsMicrophone ?? (_ListobjectsMicrophone = (JsonTypeInfo<List<objectsMicrophone>>)(object)base.Options.GetTypeInfo(typeof(List<objectsMicrophone>)));

    private JsonTypeInfo<List<objectsMicrophone>> Create_ListobjectsMicrophone(JsonSerializerOptions options)
    {
        // Falls back to building list metadata only when the runtime-converter check returns
        // false.
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsMicrophone>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsMicrophone>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsMicrophone>>
            {
                ObjectCreator = () => new List<objectsMicrophone>(),
                SerializeHandler = ListobjectsMicrophoneSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsMicrophone>, objectsMicrophone>(options, jsonCollectionInfoValues);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Array writer for microphones. Each item is written by objectsMicrophoneSerializeHandler, so
    /// changing the per-item shape happens there and not in this loop.
    /// </summary>
    private void ListobjectsMicrophoneSerializeHandler(Utf8JsonWriter writer, List<objectsMicrophone> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsMicrophoneSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsMicrophoneAlerteventsEntry&gt;, resolved through
    /// Options on first read.
    /// </summary>
    public JsonTypeInfo<List<objectsMicrophoneAlerteventsEntry>> ListobjectsMicrophoneAlerteventsEntry => _ListobjectsMicrophoneAlerteventsEntry ?? (_ListobjectsMicrophoneAlerteventsEntry = (JsonTypeInfo<List<objectsMicrophoneAlerteventsEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsMicrophoneAlerteventsEntry>)));

    private JsonTypeInfo<List<objectsMicrophoneAlerteventsEntry>> Create_ListobjectsMicrophoneAlerteventsEntry(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsMicrophoneAlerteventsEntry>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsMicrophoneAlerteventsEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsMicrophoneAlerteventsEntry>>
            {
                ObjectCreator = () => new List<objectsMicrophoneAlerteventsEntry>(),
                SerializeHandler = ListobjectsMicrophoneAlerteventsEntrySerializeHandler
            };
            // Builds list metadata for alert-event entries from the creator and handler set just
            // above.
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsMicrophoneAlerteventsEntry>, objectsMicrophoneAlerteventsEntry>(options, jsonCollectionInfoValues);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes alert-event entries as an array. A null list yields a single JSON null token instead.
    /// </summary>
    private void ListobjectsMicrophoneAlerteventsEntrySerializeHandler(Utf8JsonWriter writer, List<objectsMicrophoneAlerteventsEntry> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsMicrophoneAlerteventsEntrySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsMicrophoneTasksEntry&gt;.
    /// </summary>
    public JsonTypeInfo<List<objectsMicrophoneTasksEntry>> ListobjectsMicrophoneTasksEntry => _ListobjectsMicrophoneTasksEntry ?? (_ListobjectsMicrophoneTasksEntry = (JsonTypeInfo<List<objectsMicrophoneTasksEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsMicrophoneTasksEntry>)));

    private JsonTypeInfo<List<objectsMicrophoneTasksEntry>> Create_ListobjectsMicrophoneTasksEntry(JsonSerializerOptions options)
    {
        // If the runtime-converter check returns type info, that info is kept and the list
        // description below is not built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsMicrophoneTasksEntry>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsMicrophoneTasksEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsMicrophoneTasksEntry>>
            {
                ObjectCreator = () => new List<objectsMicrophoneTasksEntry>(),
                SerializeHandler = ListobjectsMicrophoneTasksEntrySerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsMicrophoneTasksEntry>, objectsMicrophoneTasksEntry>(options, jsonCollectionInfoValues);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Array writer for microphone task entries, one element-handler call per index up to Count.
    /// </summary>
    private void ListobjectsMicrophoneTasksEntrySerializeHandler(Utf8JsonWriter writer, List<objectsMicrophoneTasksEntry> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsMicrophoneTasksEntrySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsProfilesProfile&gt;, filled on first non-null
    /// lookup.
    /// </summary>
    public JsonTypeInfo<List<objectsProfilesProfile>> ListobjectsProfilesProfile => _ListobjectsProfilesProfile ?? (_ListobjectsProfilesProfile = (JsonTypeInfo<List<objectsProfilesProfile>>)(object)base.Options.GetTypeInfo(typeof(List<objectsProfilesProfile>)));

    private JsonTypeInfo<List<objectsProfilesProfile>> Create_ListobjectsProfilesProfile(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsProfilesProfile>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsProfilesProfile>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsProfilesProfile>>
            {
                ObjectCreator = () => new List<objectsProfilesProfile>(),
                SerializeHandler = ListobjectsProfilesProfileSerializeHandler
            };
            // List metadata whose element type is objectsProfilesProfile, built from the
            // empty-list creator and the writer above.
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsProfilesProfile>, objectsProfilesProfile>(options, jsonCollectionInfoValues);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes profiles as a JSON array in list order. A null list writes null and returns at once.
    /// </summary>
    private void ListobjectsProfilesProfileSerializeHandler(Utf8JsonWriter writer, List<objectsProfilesProfile> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsProfilesProfileSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsProfilesProfileEntry&gt;. The lookup runs again
    /// only while the stored value is null.
    /// </summary>
    public JsonTypeInfo<List<objectsProfilesProfileEntry>> ListobjectsProfilesProfileEntry => _ListobjectsProfilesProfileEntry ?? (_ListobjectsProfilesProfileEntry = (JsonTypeInfo<List<objectsProfilesProfileEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsProfilesProfileEntry>)));

    private JsonTypeInfo<List<objectsProfilesProfileEntry>> Create_ListobjectsProfilesProfileEntry(JsonSerializerOptions options)
    {
        // Builds list metadata only when the runtime-converter check finds nothing.
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsProfilesProfileEntry>>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<objectsProfilesProfileEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsProfilesProfileEntry>>
            {
                ObjectCreator = () => new List<objectsProfilesProfileEntry>(),
                SerializeHandler = ListobjectsProfilesProfileEntrySerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsProfilesProfileEntry>, objectsProfilesProfileEntry>(options, jsonCollectionInfoValues);
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Array writer for profile entries. WriteStartArray and WriteEndArray bracket the element
    /// calls, so the output stays balanced for any Count, including zero.
    /// </summary>
    private void ListobjectsProfilesProfileEntrySerializeHandler(Utf8JsonWriter writer, List<objectsProfilesProfileEntry> value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            objectsProfilesProfileEntrySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached typed accessor for List&lt;objectsProfilesProfilePTZScheduleEntry&gt;, looked up
    /// through Options.GetTypeInfo on first read.
    /// </summary>
    public JsonTypeInfo<List<objectsProfilesProfilePTZScheduleEntry>> ListobjectsProfilesProfilePTZScheduleEntry => _ListobjectsProfilesProfilePTZScheduleEntry ?? (_ListobjectsProfilesProfilePTZScheduleEntry = (JsonTypeInfo<List<objectsProfilesProfilePTZScheduleEntry>>)(object)base.Options.GetTypeInfo(typeof(List<objectsProfilesProfilePTZScheduleEntry>)));

    /// <summary>
    /// Builds metadata for the profile PTZ schedule list, following the same steps as the other
    /// Create_ methods.
    /// </summary>
    private JsonTypeInfo<List<objectsProfilesProfilePTZScheduleEntry>> Create_ListobjectsProfilesProfilePTZScheduleEntry(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<objectsProfilesProfilePTZScheduleEntry>>(options, out var jsonTypeInfo))
        {
            // Its SerializeHandler is ListobjectsProfilesProfilePTZScheduleEntrySerializeHandler.
            // ObjectCreator starts deserialization from an empty list.
            JsonCollectionInfoValues<List<objectsProfilesProfilePTZScheduleEntry>> jsonCollectionInfoValues = new JsonCollectionInfoValues<List<objectsProfilesProfilePTZScheduleEntry>>
            {
                ObjectCreator = () => new List<objectsProfilesProfilePTZScheduleEntry>(),
                SerializeHandler = ListobjectsProfilesProfilePTZScheduleEntrySerializeHandler
            };
            // Element type is objectsProfilesProfilePTZScheduleEntry, combined with the options
            // and the values set just above.
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<objectsProfilesProfilePTZScheduleEntry>, objectsProfilesProfilePTZScheduleEntry>(options, jsonCollectionInfoValues);
            // Null means no list-level number handling override for this type either.
            jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
        }
        ((JsonTypeInfo)jsonTypeInfo).OriginatingResolver = (IJsonTypeInfoResolver)this;
        // The returned info carries this context as its originating resolver, whichever branch
        // created it.
        return jsonTypeInfo;
    }
}
