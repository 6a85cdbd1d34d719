#pragma warning disable CS8618
#pragma warning disable CS9113
#pragma warning disable CS8969

namespace DeskPilot.Contracts.Protocol
{
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.32716")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = false, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.MessageEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.AgentHelloPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.ServiceHelloPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.CommandExecutePayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.CommandAcceptedPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PowerActionRequestPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PowerActionProgressPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.ServiceStatusPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.AgentStatusPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.DeviceHelloPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.ServerHelloPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PublishCommandItem))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PublishCommandItem[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::DeskPilot.Contracts.Protocol.PublishCommandItem>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PairingStartRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PairingStartResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PairingConfirmRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PairingExchangeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PairingExchangeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.DeviceTokenRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.DeviceTokenResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.PairingStatusPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.CommandsPublishRequestPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.CommandsPublishResultPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.WakeRequestPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.WakeResultPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.DeviceNetworkInfoPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.NetworkInfoResultPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Errors.DeskPilotError))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Protocol.MessageType))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Commands.CommandType))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Commands.PrivilegedAction))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Execution.ExecutionState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Errors.ErrorCode))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DeskPilot.Contracts.Devices.DeviceKind))]
    public partial class DeskPilotJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CommandAcceptedPayloadPropInit(JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DeskPilot.Contracts.Protocol.CommandAcceptedPayload),
                Converter = null,
                Getter = static (obj) => ((global::DeskPilot.Contracts.Protocol.CommandAcceptedPayload)obj).ExecutionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExecutionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandAcceptedPayload).GetProperty("ExecutionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), [], null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            properties[0].IsRequired = true;
            return properties;
        }

        private void CommandAcceptedPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DeskPilot.Contracts.Protocol.CommandAcceptedPayload value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_executionId, value.ExecutionId);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CommandAcceptedPayloadCtorParamInit() => [
            new()
            {
                Name = "ExecutionId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        ];

        /// <summary>
        /// Metadata for type <see cref="global::DeskPilot.Contracts.Protocol.CommandCompletedPayload"/>.
        /// </summary>
        public JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandCompletedPayload> CommandCompletedPayload
        {
            get => _CommandCompletedPayload ??= (JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandCompletedPayload>)Options.GetTypeInfo(typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload));
        }

        private JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandCompletedPayload> Create_CommandCompletedPayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DeskPilot.Contracts.Protocol.CommandCompletedPayload>(options, out JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandCompletedPayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DeskPilot.Contracts.Protocol.CommandCompletedPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DeskPilot.Contracts.Protocol.CommandCompletedPayload() { ExecutionId = (global::System.Guid)args[0], Success = (bool)args[1], ExitCode = (global::System.Nullable<int>)args[2], DurationMs = (long)args[3], ErrorCode = (string)args[4], ErrorMessage = (string)args[5] },
                    PropertyMetadataInitializer = _ => DeskPilotJsonContext.CommandCompletedPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = CommandCompletedPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = CommandCompletedPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DeskPilot.Contracts.Protocol.CommandCompletedPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CommandCompletedPayloadPropInit(JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload),
                Converter = null,
                Getter = static (obj) => ((global::DeskPilot.Contracts.Protocol.CommandCompletedPayload)obj).ExecutionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExecutionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload).GetProperty("ExecutionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), [], null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            properties[0].IsRequired = true;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload),
                Converter = null,
                Getter = static (obj) => ((global::DeskPilot.Contracts.Protocol.CommandCompletedPayload)obj).Success,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Success",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload).GetProperty("Success", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload),
                Converter = null,
                Getter = static (obj) => ((global::DeskPilot.Contracts.Protocol.CommandCompletedPayload)obj).ExitCode,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExitCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload).GetProperty("ExitCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<int>), [], null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<int>>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload),
                Converter = null,
                Getter = static (obj) => ((global::DeskPilot.Contracts.Protocol.CommandCompletedPayload)obj).DurationMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DurationMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload).GetProperty("DurationMs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), [], null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload),
                Converter = null,
                Getter = static (obj) => ((global::DeskPilot.Contracts.Protocol.CommandCompletedPayload)obj).ErrorCode,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ErrorCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload).GetProperty("ErrorCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload),
                Converter = null,
                Getter = static (obj) => ((global::DeskPilot.Contracts.Protocol.CommandCompletedPayload)obj).ErrorMessage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ErrorMessage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandCompletedPayload).GetProperty("ErrorMessage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            return properties;
        }

        private void CommandCompletedPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DeskPilot.Contracts.Protocol.CommandCompletedPayload value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_executionId, value.ExecutionId);
            writer.WriteBoolean(PropName_success, value.Success);
            if (value.ExitCode is { } __value_ExitCode)
            {
                writer.WritePropertyName(PropName_exitCode);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_ExitCode, NullableInt32);
            }

            writer.WriteNumber(PropName_durationMs, value.DurationMs);

            if (value.ErrorCode != null)
            {
                writer.WriteString(PropName_errorCode, value.ErrorCode);
            }

            if (value.ErrorMessage != null)
            {
                writer.WriteString(PropName_errorMessage, value.ErrorMessage);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CommandCompletedPayloadCtorParamInit() => [
            new()
            {
                Name = "ExecutionId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Success",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ExitCode",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DurationMs",
                ParameterType = typeof(long),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ErrorCode",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ErrorMessage",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        ];

        /// <summary>
        /// Metadata for type <see cref="global::DeskPilot.Contracts.Protocol.CommandExecutePayload"/>.
        /// </summary>
        public JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandExecutePayload> CommandExecutePayload
        {
            get => _CommandExecutePayload ??= (JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandExecutePayload>)Options.GetTypeInfo(typeof(global::DeskPilot.Contracts.Protocol.CommandExecutePayload));
        }

        private JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandExecutePayload> Create_CommandExecutePayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DeskPilot.Contracts.Protocol.CommandExecutePayload>(options, out JsonTypeInfo<global::DeskPilot.Contracts.Protocol.CommandExecutePayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DeskPilot.Contracts.Protocol.CommandExecutePayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DeskPilot.Contracts.Protocol.CommandExecutePayload() { ExecutionId = (global::System.Guid)args[0], CommandId = (global::System.Guid)args[1], RequestedAt = (global::System.DateTimeOffset)args[2], ExpiresAt = (global::System.DateTimeOffset)args[3], Source = (string)args[4] },
                    PropertyMetadataInitializer = _ => DeskPilotJsonContext.CommandExecutePayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = CommandExecutePayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DeskPilot.Contracts.Protocol.CommandExecutePayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = CommandExecutePayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DeskPilot.Contracts.Protocol.CommandExecutePayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
