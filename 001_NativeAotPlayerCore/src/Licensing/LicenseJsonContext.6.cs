/*
 * Supplies System.Text.Json metadata for PagedResultDto over PromotionMaterial and over
 * PointLedgerEntry, two closed types that both carry Items, TotalCount, PageIndex, PageSize and
 * HasNextPage. The object-info factory combines a constructor delegate, property and
 * constructor-parameter initializers and a direct-write serialize handler into one JsonTypeInfo.
 * Properties are read through getters, but their setters throw, so incoming JSON values reach the
 * object only through the five-argument constructor. The public property at the end caches the
 * type info it obtains from Options, so the factory runs on first use and later reads reuse the
 * stored instance.
 */
#pragma warning disable

namespace NativeAotPlayer.Core.Licensing
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class LicenseJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Produces the PromotionMaterial page metadata. When the options already hold a converter
        /// for this type, that converter's info is taken instead of building object metadata, and
        /// in both cases this context is then recorded as the resolver.
        /// </summary>
        [return: NotNull]
        [ExcludeFromCodeCoverage]
        private JsonTypeInfo<PagedResultDto<PromotionMaterial>> Create_PagedResultDtoPromotionMaterial(JsonSerializerOptions options)
        {
            // The out value is only filled on success, so the block below must assign jsonTypeInfo
            // before it is used at the end.
            if (!TryGetTypeInfoForRuntimeCustomConverter<PagedResultDto<PromotionMaterial>>(options, out JsonTypeInfo<PagedResultDto<PromotionMaterial>> jsonTypeInfo))
            {
                // ObjectCreator is null because there is no parameterless path: deserialization
                // collects member values into an args array indexed by constructor position and
                // then calls the delegate. For example {"TotalCount":10} puts 10 in args[1], and
                // the casts would throw if positions and types drifted from the parameter list.
                JsonObjectInfoValues<PagedResultDto<PromotionMaterial>> objectInfo = new JsonObjectInfoValues<PagedResultDto<PromotionMaterial>>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new PagedResultDto<PromotionMaterial>((IReadOnlyList<NativeAotPlayer.Core.Licensing.PromotionMaterial>)args[0], (int)args[1], (int)args[2], (int)args[3], (bool)args[4]),
                    PropertyMetadataInitializer = _ => PagedResultDtoPromotionMaterialPropInit(options),
                    ConstructorParameterMetadataInitializer = PagedResultDtoPromotionMaterialCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(PagedResultDto<PromotionMaterial>).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(IReadOnlyList<NativeAotPlayer.Core.Licensing.PromotionMaterial>), typeof(int), typeof(int), typeof(int), typeof(bool)], modifiers: null),
                    SerializeHandler = PagedResultDtoPromotionMaterialSerializeHandler
                };
                // Merges creator, property list, constructor parameters and serialize handler into
                // one object info bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<PagedResultDto<PromotionMaterial>>(options, objectInfo);
                // A null NumberHandling leaves this type with whatever number handling the options
                // specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver that produced the info, whichever branch supplied
            // it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the five property descriptors for the PointLedgerEntry page, one per public
        /// init-only property, each with a getter that casts the boxed object back to the page
        /// type.
        /// </summary>
        [return: NotNull]
        [ExcludeFromCodeCoverage]
        private static JsonPropertyInfo[] PagedResultDtoPointLedgerEntryPropInit(JsonSerializerOptions options)
        {
            // Setter throws because Items is init-only; the value is supplied through constructor
            // parameter 0 instead.
            var objectInfo = new JsonPropertyInfoValues<IReadOnlyList<PointLedgerEntry>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PagedResultDto<PointLedgerEntry>),
                Converter = null,
                Getter = static obj => ((PagedResultDto<PointLedgerEntry>)obj).Items,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Items",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PagedResultDto<PointLedgerEntry>).GetProperty("Items", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder : null, returnType : typeof(IReadOnlyList<PointLedgerEntry>), types : global::System.Type.EmptyTypes, modifiers : null),
            };
            // Creates the Items property info from the values above under the given options.
            var property_Items = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<PointLedgerEntry>>(options, objectInfo);
            // Both flags mark Items as non-nullable, so when the options respect nullable
            // annotations a null list is rejected on read and on write instead of passing through.
            property_Items.IsGetNullable = false;
            property_Items.IsSetNullable = false;

            // TotalCount is an int, so no nullability flags are set after creation as they were
            // for Items.
            var objectInfo0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PagedResultDto<PointLedgerEntry>),
                Converter = null,
                Getter = static obj => ((PagedResultDto<PointLedgerEntry>)obj).TotalCount,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TotalCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PagedResultDto<PointLedgerEntry>).GetProperty("TotalCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder : null, returnType : typeof(int), types : global::System.Type.EmptyTypes, modifiers : null),
            };
            // Creates the TotalCount property info; PageIndex, PageSize and HasNextPage below
            // follow the same getter-only pattern.
            var property_TotalCount = JsonMetadataServices.CreatePropertyInfo<int>(options, objectInfo0);
            var objectInfo1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PagedResultDto<PointLedgerEntry>),
                Converter = null,
                Getter = static obj => ((PagedResultDto<PointLedgerEntry>)obj).PageIndex,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PageIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PagedResultDto<PointLedgerEntry>).GetProperty("PageIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder : null, returnType : typeof(int), types : global::System.Type.EmptyTypes, modifiers : null),
            };
            // Creates the PageIndex property info from its values.
            var property_PageIndex = JsonMetadataServices.CreatePropertyInfo<int>(options, objectInfo1);
            var objectInfo2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PagedResultDto<PointLedgerEntry>),
                Converter = null,
                Getter = static obj => ((PagedResultDto<PointLedgerEntry>)obj).PageSize,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PageSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PagedResultDto<PointLedgerEntry>).GetProperty("PageSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder : null, returnType : typeof(int), types : global::System.Type.EmptyTypes, modifiers : null),
            };
            // Creates the PageSize property info from its values.
            var property_PageSize = JsonMetadataServices.CreatePropertyInfo<int>(options, objectInfo2);
            var objectInfo3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PagedResultDto<PointLedgerEntry>),
                Converter = null,
                Getter = static obj => ((PagedResultDto<PointLedgerEntry>)obj).HasNextPage,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasNextPage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PagedResultDto<PointLedgerEntry>).GetProperty("HasNextPage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder : null, returnType : typeof(bool), types : global::System.Type.EmptyTypes, modifiers : null),
            };
            // Creates the HasNextPage property info, the only bool member and the last of the
            // five.
            var property_HasNextPage = JsonMetadataServices.CreatePropertyInfo<bool>(options, objectInfo3);

            // The array lists properties in declaration order, matching constructor positions 0 to
            // 4.
            JsonPropertyInfo[] properties = [property_Items, property_TotalCount, property_PageIndex, property_PageSize, property_HasNextPage];

            return properties;
        }
        /// <summary>
        /// Writes a PointLedgerEntry page straight to the writer: a null page becomes JSON null,
        /// otherwise one object with up to five members, using the stored PropName fields for the
        /// names.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void PagedResultDtoPointLedgerEntrySerializeHandler(Utf8JsonWriter writer, PagedResultDto<PointLedgerEntry> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Items is read once into a local so the null check and the write see the same value.
            var __value_Items = value.Items;
            // A null Items list is omitted entirely rather than written as null, so such output
            // has four members.
            if (__value_Items != null)
            {
                writer.WritePropertyName(PropName_items);
                // The list itself is written by its own handler, which in turn handles each
                // PointLedgerEntry.
                IReadOnlyListPointLedgerEntrySerializeHandler(writer, __value_Items);
            }

            // The three ints are written as plain JSON numbers, for example TotalCount 42 becomes
            // 42 and not "42".
            writer.WriteNumber(PropName_totalCount, value.TotalCount);
            writer.WriteNumber(PropName_pageIndex, value.PageIndex);
            writer.WriteNumber(PropName_pageSize, value.PageSize);
            writer.WriteBoolean(PropName_hasNextPage, value.HasNextPage);
            // Closes the object opened above; every path past the null check writes exactly one
            // start and one end.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the constructor parameters that deserialization binds JSON members to.
        /// Position must agree with the args index used by the creator delegate, and Name ties each
        /// parameter to its property.
        /// </summary>
        [return: NotNull]
        [ExcludeFromCodeCoverage]
        private static JsonParameterInfoValues[] PagedResultDtoPointLedgerEntryCtorParamInit()
        {
            return
            [
                new JsonParameterInfoValues
                {
                    // This name must match the property name so the Items member in JSON lands in
                    // constructor position 0.
                    Name = "Items",
                    ParameterType = typeof(IReadOnlyList<PointLedgerEntry>),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "TotalCount",
                    ParameterType = typeof(int),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "PageIndex",
                    ParameterType = typeof(int),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "PageSize",
                    ParameterType = typeof(int),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "HasNextPage",
                    ParameterType = typeof(bool),
                    Position = 4,
                    HasDefaultValue = true,
                    DefaultValue = (bool)false,
                    IsNullable = false,
                },
            ];
        }
        /// <summary>
        /// First access asks Options for the type info, which runs the resolver and the factory
        /// above, and stores the result; later accesses return the stored instance without calling
        /// GetTypeInfo again.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PagedResultDto<PromotionMaterial>> PagedResultDtoPromotionMaterial => _PagedResultDtoPromotionMaterial ?? (_PagedResultDtoPromotionMaterial = (JsonTypeInfo<PagedResultDto<PromotionMaterial>>)Options.GetTypeInfo(typeof(PagedResultDto<PromotionMaterial>)));
    }
}
#pragma warning restore
