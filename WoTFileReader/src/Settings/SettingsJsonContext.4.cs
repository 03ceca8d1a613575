/*
 * Holds part of a source-generated System.Text.Json context: the write path and constructor
 * metadata for ChartDefinition, and the type metadata for ChartFilter.
 * ChartDefinitionSerializeHandler writes a ChartDefinition straight to a Utf8JsonWriter. It passes
 * enum and nullable values to this context's type infos and hands each nested filter to
 * ChartFilterSerializeHandler. ChartDefinitionCtorParamInit lists the init members that a
 * parameterized creator fills when reading. The ChartFilter property resolves its metadata lazily
 * through Options, which can reach Create_ChartFilter to build it.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using WoTFileReader.Statistics;

namespace WoTFileReader.Settings;

/// <summary>
/// Source-generated JSON context. Using the source generator (instead of
/// reflection) makes serialization work under Native AOT, where reflection-
/// based STJ is unsupported.
/// </summary>
internal partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
    /// <summary>
    /// Writes one ChartDefinition as a JSON object in a fixed property order, without reflection.
    /// The first sixteen properties are always written. The later string and int? properties are
    /// written only when they hold a value.
    /// </summary>
    private void ChartDefinitionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::WoTFileReader.Statistics.ChartDefinition? value)
    {
        // A null definition becomes a JSON null literal rather than an empty object, and nothing
        // else is written.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // Name is written as a plain string with no null check here; the constructor metadata
        // below marks it non-nullable.
        writer.WriteString(PropName_Name, value.Name);
        writer.WritePropertyName(PropName_Dimension);
        // Serializing with the context's StatDimension type info, rather than the generic
        // overload, keeps the call free of reflection. The enum's JSON form is whatever that
        // metadata defines.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Dimension, StatDimension);
        writer.WritePropertyName(PropName_Metric);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Metric, StatMetric);
        writer.WritePropertyName(PropName_Kind);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, ChartKind);
        writer.WritePropertyName(PropName_Sort);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Sort, StatSort);
        // Top, MinBattles and RollingWindow are plain ints, so they are written as numbers
        // directly, with no type info lookup.
        writer.WriteNumber(PropName_Top, value.Top);
        writer.WriteNumber(PropName_MinBattles, value.MinBattles);
        writer.WritePropertyName(PropName_Filter);
        // The property name is already written, so the filter handler must emit exactly one JSON
        // value here, or the writer is left expecting one.
        ChartFilterSerializeHandler(writer, value.Filter);
        writer.WriteBoolean(PropName_IncludeWithoutResult, value.IncludeWithoutResult);
        writer.WritePropertyName(PropName_SplitBy);
        // SplitBy is a nullable enum written through NullableStatDimension, so the key is always
        // present even when it has no value, unlike the optional fields further down.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.SplitBy, NullableStatDimension);
        writer.WritePropertyName(PropName_SplitLayout);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.SplitLayout, SplitLayout);
        writer.WritePropertyName(PropName_CompareFilter);
        // CompareFilter is marked nullable in the metadata below but is still passed to the same
        // handler as Filter; its key is always written.
        ChartFilterSerializeHandler(writer, value.CompareFilter);
        writer.WritePropertyName(PropName_CompareLayout);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.CompareLayout, CompareLayout);
        writer.WritePropertyName(PropName_Values);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Values, ValueMode);
        writer.WriteNumber(PropName_RollingWindow, value.RollingWindow);
        writer.WritePropertyName(PropName_MetricY);
        // MetricY reuses the StatMetric type info that Metric uses, so both metrics share one JSON
        // representation.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.MetricY, StatMetric);
        {
            // Each optional field sits in its own block so that every one can reuse the local name
            // __value. A null string skips the key entirely instead of writing null, so output for
            // a sparse definition stays short.
            var __value = value.Player;
            if (__value != null)
            {
                writer.WriteString(PropName_Player, __value);
            }
        }

        {
            var __value = value.Vehicle;
            if (__value != null)
            {
                writer.WriteString(PropName_Vehicle, __value);
            }
        }

        {
            var __value = value.Mode;
            if (__value != null)
            {
                writer.WriteString(PropName_Mode, __value);
            }
        }

        {
            // For the int? fields, HasValue decides whether the key is written. When it is, the
            // value goes through NullableInt32, which at that point always holds a number.
            var __value = value.MinTier;
            if (__value.HasValue)
            {
                writer.WritePropertyName(PropName_MinTier);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableInt32);
            }
        }

        {
            var __value = value.MaxTier;
            if (__value.HasValue)
            {
                writer.WritePropertyName(PropName_MaxTier);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableInt32);
            }
        }

        {
            var __value = value.VehicleClass;
            if (__value != null)
            {
                writer.WriteString(PropName_VehicleClass, __value);
            }
        }

        {
            var __value = value.Nation;
            if (__value != null)
            {
                writer.WriteString(PropName_Nation, __value);
            }
        }

        {
            var __value = value.FromYear;
            if (__value.HasValue)
            {
                writer.WritePropertyName(PropName_FromYear);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableInt32);
            }
        }

        {
            var __value = value.ToYear;
            if (__value.HasValue)
            {
                writer.WritePropertyName(PropName_ToYear);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableInt32);
            }
        }

        {
            var __value = value.CompareWith;
            if (__value != null)
            {
                writer.WriteString(PropName_CompareWith, __value);
            }
        }

        // Closes the object opened above; every early exit before this point happens before
        // WriteStartObject, so the writer is never left unbalanced.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes 26 creator parameters, positions 0 through 25, in the same order the serializer
    /// writes the properties. The Position values index the args array handed to the object
    /// creator, so reordering an entry without matching the creator mixes up values. Every entry
    /// has IsMemberInitializer set, so each is filled as an object-initializer member rather than a
    /// true constructor argument. IsNullable follows the nullability of each type: Name and Filter
    /// are false, while CompareFilter and the trailing optional fields are true.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ChartDefinitionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Each Name pairs the parameter with the ChartDefinition property of the same name.
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Dimension",
            ParameterType = typeof(global::WoTFileReader.Statistics.StatDimension),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Metric",
            ParameterType = typeof(global::WoTFileReader.Statistics.StatMetric),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Kind",
            ParameterType = typeof(global::WoTFileReader.Statistics.ChartKind),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Sort",
            ParameterType = typeof(global::WoTFileReader.Statistics.StatSort),
            Position = 4,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Top",
            ParameterType = typeof(int),
            Position = 5,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "MinBattles",
            ParameterType = typeof(int),
            Position = 6,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Filter",
            ParameterType = typeof(global::WoTFileReader.Statistics.ChartFilter),
            Position = 7,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "IncludeWithoutResult",
            ParameterType = typeof(bool),
            Position = 8,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "SplitBy",
            ParameterType = typeof(global::WoTFileReader.Statistics.StatDimension?),
            Position = 9,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "SplitLayout",
            ParameterType = typeof(global::WoTFileReader.Statistics.SplitLayout),
            Position = 10,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "CompareFilter",
            ParameterType = typeof(global::WoTFileReader.Statistics.ChartFilter),
            Position = 11,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "CompareLayout",
            ParameterType = typeof(global::WoTFileReader.Statistics.CompareLayout),
            Position = 12,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Values",
            ParameterType = typeof(global::WoTFileReader.Statistics.ValueMode),
            Position = 13,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "RollingWindow",
            ParameterType = typeof(int),
            Position = 14,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "MetricY",
            ParameterType = typeof(global::WoTFileReader.Statistics.StatMetric),
            Position = 15,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Player",
            ParameterType = typeof(string),
            Position = 16,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Vehicle",
            ParameterType = typeof(string),
            Position = 17,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Mode",
            ParameterType = typeof(string),
            Position = 18,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "MinTier",
            ParameterType = typeof(int?),
            Position = 19,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "MaxTier",
            ParameterType = typeof(int?),
            Position = 20,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "VehicleClass",
            ParameterType = typeof(string),
            Position = 21,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Nation",
            ParameterType = typeof(string),
            Position = 22,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "FromYear",
            ParameterType = typeof(int?),
            Position = 23,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "ToYear",
            ParameterType = typeof(int?),
            Position = 24,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "CompareWith",
            ParameterType = typeof(string),
            Position = 25,
            IsNullable = true,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// Caches the ChartFilter metadata in _ChartFilter after the first access. The lookup goes
    /// through Options.GetTypeInfo, so it follows the options' resolver chain instead of calling
    /// Create_ChartFilter directly.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.Statistics.ChartFilter> ChartFilter => _ChartFilter ?? (_ChartFilter = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.Statistics.ChartFilter>)Options.GetTypeInfo(typeof(global::WoTFileReader.Statistics.ChartFilter)));

    /// <summary>
    /// Builds ChartFilter metadata for the given options. A converter registered at runtime for
    /// ChartFilter takes precedence; only when none exists is object metadata assembled from the
    /// generated pieces.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.Statistics.ChartFilter> Create_ChartFilter(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::WoTFileReader.Statistics.ChartFilter>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WoTFileReader.Statistics.ChartFilter> jsonTypeInfo))
        {
            // ObjectCreator is null, so deserialization always uses the parameterized path. All
            // sixteen values are collected into args first, then the object is built in one
            // object-initializer expression, which lets its init-only members be set.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WoTFileReader.Statistics.ChartFilter> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::WoTFileReader.Statistics.ChartFilter()
                {
                    // The indexes args[0] through args[15] must match the positions given by
                    // ChartFilterCtorParamInit. For example, args[3] and args[4] are read as
                    // MinTier and MaxTier, so swapping two entries there swaps which tier bound
                    // receives which value.
                    Players = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[0],
                    Vehicles = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[1],
                    Modes = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[2],
                    MinTier = (global::System.Int32?)args[3],
                    MaxTier = (global::System.Int32?)args[4],
                    Classes = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[5],
                    Nations = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[6],
                    FromYear = (global::System.Int32?)args[7],
                    ToYear = (global::System.Int32?)args[8],
                    Maps = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[9],
                    Outcomes = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[10],
                    Survival = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[11],
                    Spots = (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[12],
                    LastBattles = (global::System.Nullable<global::System.Int32>)args[13],
                    FromDate = (global::System.Nullable<global::System.DateTime>)args[14],
                    ToDate = (global::System.Nullable<global::System.DateTime>)args[15],
                },
                PropertyMetadataInitializer = _ => ChartFilterPropInit(options),
                ConstructorParameterMetadataInitializer = ChartFilterCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::WoTFileReader.Statistics.ChartFilter).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = ChartFilterSerializeHandler,
            };

            // The ConstructorAttributeProviderFactory above is a lambda, so its reflection lookup
            // of the parameterless constructor runs only if attribute data is actually requested.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::WoTFileReader.Statistics.ChartFilter>(options, objectInfo);
            // A null NumberHandling means this type uses the number-handling setting of the
            // JsonSerializerOptions instead of a type-level override.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so metadata from a runtime converter is also tagged as coming from
        // this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
