#nullable enable

namespace NativeAotPlayer.Core.Licensing
{
    internal partial class LicenseJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NativeAotPlayer.Core.Licensing.CommonAddressRequest> CommonAddressRequest
        {
            get => _CommonAddressRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NativeAotPlayer.Core.Licensing.CommonAddressRequest>)Options.GetTypeInfo(typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NativeAotPlayer.Core.Licensing.CommonAddressRequest> Create_CommonAddressRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::NativeAotPlayer.Core.Licensing.CommonAddressRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NativeAotPlayer.Core.Licensing.CommonAddressRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::NativeAotPlayer.Core.Licensing.CommonAddressRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::NativeAotPlayer.Core.Licensing.CommonAddressRequest((global::System.Nullable<global::System.Guid>)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.String)args[3], (global::System.String)args[4]),
                    PropertyMetadataInitializer = _ => CommonAddressRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = CommonAddressRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String)], modifiers: null),
                    SerializeHandler = CommonAddressRequestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CommonAddressRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommonAddressRequest)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.Guid>), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommonAddressRequest)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest).GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommonAddressRequest)obj).Url,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Url",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest).GetProperty("Url", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommonAddressRequest)obj).Platform,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Platform",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest).GetProperty("Platform", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommonAddressRequest)obj).Remark,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Remark",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommonAddressRequest).GetProperty("Remark", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
            return properties;
        }

        private void CommonAddressRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::NativeAotPlayer.Core.Licensing.CommonAddressRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::System.Nullable<global::System.Guid> __value_Id = value.Id;
            if (__value_Id != null)
            {
                writer.WritePropertyName(PropName_id);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Id, NullableGuid);
            }

            global::System.String? __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, (global::System.String?)__value_Name);
            }

            global::System.String? __value_Url = value.Url;
            if (__value_Url != null)
            {
                writer.WriteString(PropName_url, (global::System.String?)__value_Url);
            }

            global::System.String? __value_Platform = value.Platform;
            if (__value_Platform != null)
            {
                writer.WriteString(PropName_platform, (global::System.String?)__value_Platform);
            }

            global::System.String? __value_Remark = value.Remark;
            if (__value_Remark != null)
            {
                writer.WriteString(PropName_remark, (global::System.String?)__value_Remark);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CommissionTierRulePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommissionTierRule)obj).Tier,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Tier",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule).GetProperty("Tier", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Int32), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommissionTierRule)obj).MinimumValidPaidAmount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MinimumValidPaidAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule).GetProperty("MinimumValidPaidAmount", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Decimal), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Decimal>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommissionTierRule)obj).RatePercent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "RatePercent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule).GetProperty("RatePercent", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Decimal), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Decimal>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommissionTierRule)obj).IsActive,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsActive",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule).GetProperty("IsActive", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule),
                Converter = null,
                Getter = static obj => ((global::NativeAotPlayer.Core.Licensing.CommissionTierRule)obj).EffectiveFrom,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "EffectiveFrom",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NativeAotPlayer.Core.Licensing.CommissionTierRule).GetProperty("EffectiveFrom", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.DateTime>), types: new global::System.Type[] { }, modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTime>>(options, info4);
            return properties;
        }
        private void CommissionTierRuleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::NativeAotPlayer.Core.Licensing.CommissionTierRule? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_tier, value.Tier);
            writer.WriteNumber(PropName_minimumValidPaidAmount, value.MinimumValidPaidAmount);
            writer.WriteNumber(PropName_ratePercent, value.RatePercent);
            writer.WriteBoolean(PropName_isActive, value.IsActive);
            global::System.Nullable<global::System.DateTime> __value_EffectiveFrom = value.EffectiveFrom;
            if (__value_EffectiveFrom != null)
            {
                writer.WritePropertyName(PropName_effectiveFrom);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_EffectiveFrom, NullableDateTime);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CommissionTierRuleCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Tier",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "MinimumValidPaidAmount",
                ParameterType = typeof(decimal),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "RatePercent",
                ParameterType = typeof(decimal),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "IsActive",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false
            },
            new()
            {
                Name = "EffectiveFrom",
                ParameterType = typeof(global::System.Nullable<global::System.DateTime>),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };
    }
}
