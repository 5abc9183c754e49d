/*
 * Builds a sample of every exported class in the contracts library with non-default values, and
 * checks that web-default System.Text.Json writes it, reads it back and writes the same text
 * again. A member lost on reading would change the second text, and a member left null would show
 * as :null in the first.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using DrataBex.Contracts.Incidents;

namespace DrataBex.Contracts.Tests;

/// <summary>Every DTO of the library travels through System.Text.Json web defaults unchanged.</summary>
public sealed class WireContractTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Static classes count as abstract and generic definitions cannot be built, so both are
    /// skipped; the envelope is added closed over one item type.
    /// </summary>
    public static IEnumerable<object[]> Dtos() => typeof(CloseReportData).Assembly.GetExportedTypes()
        .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition)
        .Append(typeof(IncidentListEnvelope<ApiIncidentListItem>))
        .Select(t => new object[] { t });

    [Theory]
    [MemberData(nameof(Dtos))]
    public void RoundTripsThroughWebJson(Type type)
    {
        object sample = Sample(type, 0);
        string json = JsonSerializer.Serialize(sample, type, Web);

        object? back = JsonSerializer.Deserialize(json, type, Web);

        Assert.Equal(json, JsonSerializer.Serialize(back, type, Web));
        Assert.DoesNotContain(":null", json);
    }

    /// <summary>Fills every constructor argument and settable property with a non-default value.</summary>
    private static object Sample(Type type, int depth)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string)) return "text";
        if (type == typeof(bool)) return true;
        if (type.IsPrimitive) return Convert.ChangeType(7, type);
        if (type == typeof(DateTime)) return new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        if (type == typeof(DateTimeOffset)) return new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
        if (type == typeof(JsonElement)) return JsonDocument.Parse("{\"code\":[\"A||B\"]}").RootElement;
        if (type.IsArray)
        {
            var array = Array.CreateInstance(type.GetElementType()!, 1);
            array.SetValue(Sample(type.GetElementType()!, depth + 1), 0);
            return array;
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type)!;
            list.Add(Sample(type.GetGenericArguments()[0], depth + 1));
            return list;
        }

        // Arrays and lists are handled before this check, so a type that contains itself fails
        // here instead of recursing forever.
        Assert.True(depth < 10, "Nesting too deep at " + type);
        // The constructor with the most parameters is used, then every public setter is written
        // again, so positional and init-only properties are filled either way.
        ConstructorInfo constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        object instance = constructor.Invoke(constructor.GetParameters().Select(p => Sample(p.ParameterType, depth + 1)).ToArray());
        foreach (PropertyInfo property in type.GetProperties().Where(p => p.SetMethod?.IsPublic == true))
        {
            property.SetValue(instance, Sample(property.PropertyType, depth + 1));
        }

        return instance;
    }
}
