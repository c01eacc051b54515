/*
 * Supplies System.Text.Json contract metadata and direct write routines for several
 * ZentaRio.Bridge message types: an OkResponse that wraps a device list, PageArgs and PageEvent,
 * plus a cached accessor for PageResult. Each Create_ method builds a JsonTypeInfo from three
 * parts: a constructor delegate that receives arguments by position, a property initializer that
 * sets JSON order and nullability, and a serialize handler that writes the object straight to a
 * Utf8JsonWriter. Each public accessor resolves its type once through Options and caches the
 * result. The Order values in the property initializers and the write sequence in the handlers
 * must stay in step so both paths give the same field order.
 */
namespace ZentaRio.Bridge
{
    public sealed partial class ProtocolJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the contract for OkResponse&lt;IReadOnlyList&lt;Device&gt;&gt;. Instances are
        /// created only through the two-argument (Id, Data) constructor, because ObjectCreator is
        /// null. Properties are described lazily by OkResponseIReadOnlyListDevicePropInit, and
        /// writing goes through OkResponseIReadOnlyListDeviceSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>> Create_OkResponseIReadOnlyListDevice(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a runtime converter registered for this type, that converter's
            // type info is returned as is, and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>> jsonTypeInfo))
            {
                // The constructor delegate reads args by the Position values declared in
                // OkResponseIReadOnlyListDeviceCtorParamInit: 0 is Id as int and 1 is Data. If
                // either the positions or the casts are changed without the other, an
                // InvalidCastException is thrown at read time.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>((int)args[0], (global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>)args[1]),
                    PropertyMetadataInitializer = _ => OkResponseIReadOnlyListDevicePropInit(options),
                    ConstructorParameterMetadataInitializer = OkResponseIReadOnlyListDeviceCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(int), typeof(global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>)], modifiers: null),
                    SerializeHandler = OkResponseIReadOnlyListDeviceSerializeHandler,
                };

                // The options are passed here and to every property, so converters and naming come
                // from the same JsonSerializerOptions that asked for this type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null value means no type-level number handling is set here, so the options'
                // own NumberHandling setting applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, including the runtime-converter one, so the info
            // reports this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the three JSON properties. The array slots are Id, Data and Ok, but the Order
        /// values written later rearrange the output to Id (default order 0), Ok (1) and Data (2).
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] OkResponseIReadOnlyListDevicePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of properties filled in below. An extra
            // property needs a larger array, or the code fails with IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // Id is init-only, so its setter throws. Reading JSON gives Id its value through
            // constructor position 0 instead, which means the setter is never used on that path.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Data is also init-only and is set through constructor position 1. Its getter is what
            // the metadata path uses when writing.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>)obj).Data,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>).GetProperty("Data", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Order 2 places Data after Ok (Order 1) and Id (no Order, so 0). This matches the
            // write sequence in the serialize handler.
            properties[1].Order = 2;

            // Ok has a null Setter and is not a constructor parameter. It is written out but
            // cannot be filled from JSON, so any incoming Ok value is not stored.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>)obj).Ok,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>>).GetProperty("Ok", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Order 1 places Ok between Id and Data.
            properties[2].Order = 1;

            return properties;
        }
        /// <summary>
        /// Writes an OkResponse directly without going through property metadata. Null produces a
        /// JSON null. Otherwise the object is written with Id, then Ok, then Data only when Data is
        /// not null.
        /// </summary>
        private void OkResponseIReadOnlyListDeviceSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZentaRio.Bridge.OkResponse<global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>> value)
        {
            // A null response becomes the JSON literal null instead of an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The write sequence Id, Ok, Data mirrors the Order values 0, 1 and 2. If the
            // properties are reordered, both places must change together.
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteBoolean(PropName_ok, value.Ok);

            var data = value.Data;
            // When Data is null, the property is left out completely instead of being written as
            // null. A response with no list therefore comes out as just Id and Ok.
            if (data != null)
            {
                writer.WritePropertyName(PropName_data);
                // The list is handed to IReadOnlyListDeviceSerializeHandler, which writes the
                // array value under the property name written just above.
                IReadOnlyListDeviceSerializeHandler(writer, data);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor parameter metadata. The Name values let JSON properties be matched to
        /// parameters, and the Position values must match the indexes used by the constructor
        /// delegate in Create_OkResponseIReadOnlyListDevice.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] OkResponseIReadOnlyListDeviceCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Neither parameter has a default value. Id is not nullable, while Data is marked
                // IsNullable, so a null or missing list is allowed through to the constructor.
                Name = "Id",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Data",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::ZentaRio.Bridge.Device>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };


        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageArgs> PageArgs
        {
            // Resolves the PageArgs contract through Options and stores the first result in
            // _PageArgs. The ??= has no lock, so concurrent first calls may each do the lookup and
            // the last one stored is kept.
            get => _PageArgs ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageArgs>)Options.GetTypeInfo(typeof(global::ZentaRio.Bridge.PageArgs));
        }

        /// <summary>
        /// Builds the contract for PageArgs. It follows the same pattern as the OkResponse builder,
        /// with a single constructor argument, Path.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageArgs> Create_PageArgs(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZentaRio.Bridge.PageArgs>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageArgs> jsonTypeInfo))
            {
                // args[0] is cast to string for the single Path parameter.
                // ConstructorAttributeProviderFactory looks for a constructor taking exactly one
                // string, so the signature and this lookup must change together.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZentaRio.Bridge.PageArgs> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZentaRio.Bridge.PageArgs((string)args[0]),
                    PropertyMetadataInitializer = _ => PageArgsPropInit(options),
                    ConstructorParameterMetadataInitializer = PageArgsCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::ZentaRio.Bridge.PageArgs).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string)], modifiers: null),
                    SerializeHandler = PageArgsSerializeHandler,
                };

                // The metadata is created from the options and object info described above. Its
                // properties are supplied lazily by PageArgsPropInit.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // The same null setting leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // The info is tied back to this context, including when a runtime converter was found.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the single Path property of PageArgs.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PageArgsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // One slot only. It must grow if PageArgs gains serialized properties.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // Path is init-only. Reading JSON sets it through constructor position 0, so the
            // throwing setter is not used on that path.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.PageArgs),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.PageArgs)obj).Path,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.PageArgs).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Path is declared non-nullable for both reading and writing. When the options enforce
            // nullable annotations, a null Path read from or written to JSON raises an error.
            properties[0].IsGetNullable = false;
            // The non-nullable declaration also covers setting Path from JSON input.
            properties[0].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Writes PageArgs directly. Null gives a JSON null, and a non-null instance becomes an
        /// object that may be empty.
        /// </summary>
        private void PageArgsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZentaRio.Bridge.PageArgs value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var pathValue = value.Path;
            // A null Path is left out instead of written as null. A PageArgs with a null Path is
            // therefore written as an empty object {}.
            if (pathValue != null)
            {
                writer.WriteString(PropName_path, pathValue);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Declares Path as constructor parameter 0, with no default and not nullable, which
        /// matches the one-argument constructor delegate.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PageArgsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // The Name matches the Path property, so a JSON Path value is routed to this
                // constructor argument.
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };


        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageEvent> PageEvent
        {
            // Resolves and caches the PageEvent contract in _PageEvent. It follows the same
            // unlocked lazy pattern as PageArgs.
            get => _PageEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageEvent>)Options.GetTypeInfo(typeof(global::ZentaRio.Bridge.PageEvent));
        }

        /// <summary>
        /// Builds the contract for PageEvent. It uses the four-argument constructor (Id, Index,
        /// Path, Blank), and a fifth property, Event, is written but never taken from JSON.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageEvent> Create_PageEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZentaRio.Bridge.PageEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageEvent> jsonTypeInfo))
            {
                // The casts follow the parameter positions in PageEventCtorParamInit: 0 and 1 as
                // int, 2 as string, and 3 as bool. Event is absent from the constructor.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZentaRio.Bridge.PageEvent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZentaRio.Bridge.PageEvent((int)args[0], (int)args[1], (string)args[2], (bool)args[3]),
                    PropertyMetadataInitializer = _ => PageEventPropInit(options),
                    ConstructorParameterMetadataInitializer = PageEventCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::ZentaRio.Bridge.PageEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(int), typeof(int), typeof(string), typeof(bool)], modifiers: null),
                    SerializeHandler = PageEventSerializeHandler,
                };

                // The metadata is created from the options and object info. Property details come
                // lazily from PageEventPropInit.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null value leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // The info is linked back to this context in both branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the five PageEvent properties. The Order values give the JSON sequence Id (0),
        /// Event (1), Index (2), Path (3) and Blank (4), which is different from the array slot
        /// order.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PageEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Five slots, one for each property filled in below. The length and the number of
            // properties must agree.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // Id is init-only and is set through constructor position 0. It has no Order, so it
            // takes 0 and is written first.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.PageEvent),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.PageEvent)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.PageEvent).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Index is init-only and is set through constructor position 1.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.PageEvent),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.PageEvent)obj).Index,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Index",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.PageEvent).GetProperty("Index", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Order 2 places Index after Event (1) and before Path (3).
            properties[1].Order = 2;

            // Path is init-only and is set through constructor position 2.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.PageEvent),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.PageEvent)obj).Path,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.PageEvent).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Order 3 places Path after Index.
            properties[2].Order = 3;
            // Path is non-nullable for reading and writing. When the options enforce nullable
            // annotations, a null Path is rejected in either direction.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // Blank uses WhenWritingDefault, so false is never written. Only true appears in the
            // output, and this matches the check in PageEventSerializeHandler.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.PageEvent),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.PageEvent)obj).Blank,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Blank",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.PageEvent).GetProperty("Blank", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Order 4 makes Blank the last property written.
            properties[3].Order = 4;

            // Event has a null Setter and no constructor parameter. It goes out with each
            // PageEvent but is not restored when JSON is read.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZentaRio.Bridge.PageEvent),
                Converter = null,
                Getter = static obj => ((global::ZentaRio.Bridge.PageEvent)obj).Event,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Event",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZentaRio.Bridge.PageEvent).GetProperty("Event", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // Order 1 places Event right after Id.
            properties[4].Order = 1;
            // Only the getter is declared non-nullable, because Event has no setter and is never
            // read from JSON.
            properties[4].IsGetNullable = false;

            return properties;
        }
        /// <summary>
        /// Writes PageEvent directly in the same sequence as the Order values: Id, Event, Index,
        /// Path, Blank. Null Event or Path values are left out, and Blank is written only when it
        /// is true.
        /// </summary>
        private void PageEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZentaRio.Bridge.PageEvent value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Id has no null or default check, so it is always written, including when its value
            // is 0.
            writer.WriteNumber(PropName_id, value.Id);

            var eventValue = value.Event;
            // A null Event is left out instead of written as null.
            if (eventValue != null)
            {
                writer.WriteString(PropName_event, eventValue);
            }

            // Index is always written, including 0, because no ignore condition applies to it.
            writer.WriteNumber(PropName_index, value.Index);

            var pathValue = value.Path;
            // A null Path is skipped here, just as in PageArgsSerializeHandler.
            if (pathValue != null)
            {
                writer.WriteString(PropName_path, pathValue);
            }

            bool blankValue = value.Blank;
            // This compares against default(bool), which mirrors WhenWritingDefault. For example,
            // Blank = false writes nothing, while Blank = true writes the blank property with the
            // value true.
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(default, blankValue))
            {
                writer.WriteBoolean(PropName_blank, blankValue);
            }

            // The object is closed after whichever optional properties passed their checks.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter metadata for the PageEvent constructor. The positions 0 to 3 must match the
        /// casts in the constructor delegate.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PageEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Id, Index and Path have no defaults. Blank declares the default false, so JSON
                // that omits Blank, which is what the writer produces for false, still builds a
                // PageEvent with Blank set to false.
                Name = "Id",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Index",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Blank",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageResult> PageResult
        {
            // Resolves the PageResult contract through Options and caches it in _PageResult. The
            // cast is valid because the lookup is for the same PageResult type.
            get => _PageResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZentaRio.Bridge.PageResult>)Options.GetTypeInfo(typeof(global::ZentaRio.Bridge.PageResult));
        }
    }
}
