using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using System.Text.Json.Serialization;
using SuperSocket.Channel;
using FENREVIA.Framework.Backend.Exceptions;
using Microsoft.EntityFrameworkCore;
using System.Reflection;

namespace FENREVIA.Framework.Backend.RequestHandlers;

/// <summary>
/// Keys are caller-chosen Guids that are echoed back in Results. Each value maps CLR property names
/// to raw JSON values.
/// </summary>
public class UpdateSqlRequestDTO
{
    public string Type { get; set; } = "";
    /// <summary>
    /// An Added key is used only as a result key and is never written to the entity.
    /// </summary>
    public Dictionary<Guid, Dictionary<string, object>> Added { get; set; } = [];
    public Dictionary<Guid, Dictionary<string, object>> Updated { get; set; } = [];
}
public class UpdateSqlResponseDTO
{
    /// <summary>
    /// There is one entry per key from Added and Updated. A key present in both shares a single
    /// entry.
    /// </summary>
    public Dictionary<Guid, UdateSqlRequestResultDTO> Results { get; set; } = [];
}
public class UdateSqlRequestResultDTO
{
    public UpdateSqlRequestStatus Status { get; set; }
    /// <summary>
    /// Error is omitted from the JSON output on success.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Error { get; set; }
}

/// <summary>
/// TEntity needs a parameterless constructor so that added rows can be created before their
/// properties are set.
/// </summary>
public abstract class UpdateSqlRequestHandler<TEntity> : WebSocketRequestHandler<UpdateSqlRequestDTO, UpdateSqlResponseDTO>
    where TEntity : BaseModel, new()
{

    /// <summary>
    /// Only Nullable&lt;T&gt; properties are handled here, when given null or a JSON null. A JSON
    /// null for a string property instead reaches the generic path in UpdateProperty and becomes
    /// null.
    /// </summary>
    private bool TryToSetNullValue(PropertyInfo propertyInfo, TEntity entity, object? value)
    {
        // The generic type name is compared, so any Nullable<T> matches, e.g. Guid?, int? or
        // DateTime?.
        if (propertyInfo.PropertyType.Name == "Nullable`1")
        {
            // The property is nullable
            if (value == null || (value is System.Text.Json.JsonElement jsonElement && jsonElement.ValueKind == System.Text.Json.JsonValueKind.Null))
            {
                // Set the property to null
                propertyInfo.SetValue(entity, null);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Guid properties accept only a string that parses as a Guid. Anything else throws instead of
    /// falling through to later setters, including a JSON null on a non-nullable Guid.
    /// </summary>
    private bool TryToSetGuidValue(PropertyInfo propertyInfo, TEntity entity, object? value)
    {
        // Check if the property type is valid
        if (propertyInfo.PropertyType == typeof(Guid) || propertyInfo.PropertyType == typeof(Guid?))
        {
            // Parse the value as a Guid
            if (value is string stringValue && Guid.TryParse(stringValue, out var guidValue))
            {
                propertyInfo.SetValue(entity, guidValue);
                return true;
            }
            else if (value is System.Text.Json.JsonElement jsonElement)
            {
                // Handle JsonElement case
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.String && Guid.TryParse(jsonElement.GetString(), out var jsonGuidValue))
                {
                    propertyInfo.SetValue(entity, jsonGuidValue);
                    return true;
                }
            }

            // If the value cannot be parsed as a Guid, throw an exception
            throw new InvalidTypeException($"Invalid type for property '{propertyInfo.Name}'. Expected Guid.");
        }
        return false;
    }

    /// <summary>
    /// Each numeric type accepts its exact CLR type or a JSON number that converts. E.g. 1.5 sent
    /// to an int property throws because TryGetInt32 fails. Strings that hold numbers are rejected,
    /// and the other numeric types fall through with false.
    /// </summary>
    private bool TryToSetNumericValue(PropertyInfo propertyInfo, TEntity entity, object? value)
    {
        // Check if the property type is valid
        if (propertyInfo.PropertyType == typeof(float) || propertyInfo.PropertyType == typeof(float?))
        {
            // Parse the value as a Float
            if (value is float floatValue)
            {
                propertyInfo.SetValue(entity, floatValue);
                return true;
            }
            else if (value is System.Text.Json.JsonElement jsonElement)
            {
                // Handle JsonElement case
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Number && jsonElement.TryGetSingle(out var jsonFloatValue))
                {
                    propertyInfo.SetValue(entity, jsonFloatValue);
                    return true;
                }
            }

            // If the value cannot be parsed as a Float, throw an exception
            throw new InvalidTypeException($"Invalid type for property '{propertyInfo.Name}'. Expected float.");
        }

        if (propertyInfo.PropertyType == typeof(int) || propertyInfo.PropertyType == typeof(int?))
        {
            // Parse the value as an Int
            if (value is int intValue)
            {
                propertyInfo.SetValue(entity, intValue);
                return true;
            }
            else if (value is System.Text.Json.JsonElement jsonElement)
            {
                // Handle JsonElement case
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Number && jsonElement.TryGetInt32(out var jsonIntValue))
                {
                    propertyInfo.SetValue(entity, jsonIntValue);
                    return true;
                }
            }

            // If the value cannot be parsed as an Int, throw an exception
            throw new InvalidTypeException($"Invalid type for property '{propertyInfo.Name}'. Expected int.");
        }

        if (propertyInfo.PropertyType == typeof(decimal) || propertyInfo.PropertyType == typeof(decimal?))
        {
            // Parse the value as a Decimal
            if (value is decimal decimalValue)
            {
                propertyInfo.SetValue(entity, decimalValue);
                return true;
            }
            else if (value is System.Text.Json.JsonElement jsonElement)
            {
                // Handle JsonElement case
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Number && jsonElement.TryGetDecimal(out var jsonDecimalValue))
                {
                    propertyInfo.SetValue(entity, jsonDecimalValue);
                    return true;
                }
            }

            // If the value cannot be parsed as a Decimal, throw an exception
            throw new InvalidTypeException($"Invalid type for property '{propertyInfo.Name}'. Expected decimal.");
        }

        if (propertyInfo.PropertyType == typeof(double) || propertyInfo.PropertyType == typeof(double?))
        {
            // Parse the value as a Double
            if (value is double doubleValue)
            {
                propertyInfo.SetValue(entity, doubleValue);
                return true;
            }
            else if (value is System.Text.Json.JsonElement jsonElement)
            {
                // Handle JsonElement case
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Number && jsonElement.TryGetDouble(out var jsonDoubleValue))
                {
                    propertyInfo.SetValue(entity, jsonDoubleValue);
                    return true;
                }
            }

            // If the value cannot be parsed as a Double, throw an exception
            throw new InvalidTypeException($"Invalid type for property '{propertyInfo.Name}'. Expected double.");
        }

        return false;
    }



    /// <summary>
    /// &amp;&amp; binds tighter than ||, so either an empty CLR string or an empty JSON string
    /// clears the value.
    /// </summary>
    private bool TryToSetDateTimeValue(PropertyInfo propertyInfo, TEntity entity, object? value)
    {
        // Check if the property type is valid
        if (propertyInfo.PropertyType == typeof(DateTime) || propertyInfo.PropertyType == typeof(DateTime?))
        {
            // Parse the value as a DateTime
            if (value is string stringValue && string.IsNullOrEmpty(stringValue) || value is System.Text.Json.JsonElement jsonElement && jsonElement.ValueKind == System.Text.Json.JsonValueKind.String && string.IsNullOrEmpty(jsonElement.GetString()))
            {
                // For a non-nullable DateTime, reflection turns this null into default(DateTime).
                propertyInfo.SetValue(entity, null);
                return true;
            }

            if (value is DateTime dateTimeValue)
            {
                propertyInfo.SetValue(entity, dateTimeValue);
                return true;
            }
            else if (value is System.Text.Json.JsonElement jsonElement2)
            {
                // Handle JsonElement case
                if (jsonElement2.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(jsonElement2.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var jsonDateTimeValue))
                {
                    // The invariant culture keeps parsing independent of server settings. A
                    // non-empty plain CLR string is never parsed and ends in the exception below.
                    propertyInfo.SetValue(entity, jsonDateTimeValue);
                    return true;
                }
            }

            // If the value cannot be parsed as a DateTime, throw an exception
            throw new InvalidTypeException($"Invalid type for property '{propertyInfo.Name}'. Expected DateTime.");
        }
        return false;
    }

    /// <summary>
    /// Property names must match the CLR name exactly, and unknown names are skipped. Setters run
    /// in the order null, Guid, DateTime, numeric. A typed setter throws on a mismatch, so later
    /// steps only see other property types. What remains takes JSON strings and booleans as they
    /// are and deserializes numbers to the property type, e.g. long. JSON objects and arrays become
    /// null. Non-JSON values must already match the property type, otherwise SetValue throws.
    /// </summary>
    private void UpdateProperty(TEntity entity, string propertyName, object? value)
    {
        // Get the type of the entity
        var entityType = typeof(TEntity);

        // Get the property from the entity
        PropertyInfo? propertyInfo = entityType.GetProperty(propertyName);

        // Check if the property exists
        if (propertyInfo != null)
        {

            // Check if the value is null
            if (TryToSetNullValue(propertyInfo, entity, value))
            {
                return;
            }

            if (TryToSetGuidValue(propertyInfo, entity, value))
            {
                return;
            }

            if (TryToSetDateTimeValue(propertyInfo, entity, value))
            {
                return;
            }

            if (TryToSetNumericValue(propertyInfo, entity, value))
            {
                return;
            }


            // Check if the value is a JsonElement
            if (value is System.Text.Json.JsonElement jsonElement)
            {
                // Convert the JsonElement to the appropriate type based on its ValueKind
                propertyInfo.SetValue(entity, jsonElement.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => jsonElement.GetString(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.Number => System.Text.Json.JsonSerializer.Deserialize(jsonElement, propertyInfo.PropertyType),
                    _ => null,
                });
            }
            else
            {
                // Set the property value directly
                propertyInfo.SetValue(entity, value);
            }
        }

    }

    /// <summary>
    /// Applies all adds and updates, then saves once. Failures for single entities go into Results
    /// instead of being thrown, and only a missing DbSet throws.
    /// </summary>
    public override async Task<UpdateSqlResponseDTO> HandleRequest(RequestHandlerContext rhContext, UpdateSqlRequestDTO request)
    {
        UpdateSqlResponseDTO response = new();

        // Get the DbSet for the specified type
        DbSet<TEntity>? dbSet = rhContext.Database.GetDbSet<TEntity>();
        // request.Type is used only in this message. The set is always chosen by TEntity.
        if (dbSet == null)
            throw new RequestHandlerException($"DbSet for type '{request.Type}' not found.");


        // Add new entities
        foreach (KeyValuePair<Guid, Dictionary<string, object?>> addedEntity in request.Added)
        {
            // A failing add is recorded and skipped. AddAsync runs only after every property was
            // set, so a half-built entity is never tracked.
            try
            {
                // Create an empty entity instance
                TEntity entity = new();

                // Update the entity properties with the provided data
                foreach (KeyValuePair<string, object?> property in addedEntity.Value)
                {
                    UpdateProperty(entity, property.Key, property.Value);
                }

                // Add the entity to the database
                await dbSet.AddAsync(entity);

            }
            catch (Exception e)
            {
                response.Results[addedEntity.Key] = new UdateSqlRequestResultDTO
                {
                    Status = UpdateSqlRequestStatus.Error,
                    Error = e.Message
                };
            }
        }

        // Update existing entities
        foreach (KeyValuePair<Guid, Dictionary<string, object?>> updatedEntity in request.Updated)
        {
            try
            {



                // Get the existing entity from the database
                TEntity? entity = dbSet.Get(updatedEntity.Key);
                // A missing id is reported as an error for this key only.
                if (entity == null)
                    throw new RequestHandlerException($"Entity with ID '{updatedEntity.Key}' not found.");

                // Update the entity properties with the provided data
                foreach (KeyValuePair<string, object?> property in updatedEntity.Value)
                {
                    UpdateProperty(entity, property.Key, property.Value);
                }

                // Update the entity in the database
                dbSet.Update(entity);
            }
            catch (Exception e)
            {
                // The properties set before the failure are not saved either
                if (dbSet.Local.FirstOrDefault(local => local.Id == updatedEntity.Key) is TEntity failed)
                    rhContext.Database.Entry(failed).State = EntityState.Detached;
                // If the entity is not tracked, nothing needs undoing before the error is
                // recorded.
                response.Results[updatedEntity.Key] = new UdateSqlRequestResultDTO
                {
                    Status = UpdateSqlRequestStatus.Error,
                    Error = e.Message
                };
            }
        }

        // Removed entities are skipped and not added to the result dictionary

        // Save changes to the database
        try
        {
            // A single save commits every add and update that did not fail above.
            await rhContext.Database.SaveChangesAsync();
            // Loop through the added entities and add a success status
            foreach (KeyValuePair<Guid, Dictionary<string, object?>> addedEntity in request.Added)
            {
                // Keys that already failed keep their own error, and only the rest are marked
                // Success.
                if (!response.Results.ContainsKey(addedEntity.Key))
                    response.Results[addedEntity.Key] = new UdateSqlRequestResultDTO
                    {
                        Status = UpdateSqlRequestStatus.Success
                    };
            }

            //Loop through the updated entities and add a success status
            foreach (KeyValuePair<Guid, Dictionary<string, object?>> updatedEntity in request.Updated)
            {
                if (!response.Results.ContainsKey(updatedEntity.Key))
                    response.Results[updatedEntity.Key] = new UdateSqlRequestResultDTO
                    {
                        Status = UpdateSqlRequestStatus.Success
                    };
            }

        }
        catch (Exception e)
        {
            // Loop through the added entities and add an error status
            foreach (KeyValuePair<Guid, Dictionary<string, object?>> addedEntity in request.Added)
            {
                // Keys that failed earlier keep their own message. All others get the save error,
                // even when a single row caused it.
                if (!response.Results.ContainsKey(addedEntity.Key))
                    response.Results[addedEntity.Key] = new UdateSqlRequestResultDTO
                    {
                        Status = UpdateSqlRequestStatus.Error,
                        Error = e.Message
                    };
            }

            //Loop through the updated entities and add an error status
            foreach (KeyValuePair<Guid, Dictionary<string, object?>> updatedEntity in request.Updated)
            {
                if (!response.Results.ContainsKey(updatedEntity.Key))
                    response.Results[updatedEntity.Key] = new UdateSqlRequestResultDTO
                    {
                        Status = UpdateSqlRequestStatus.Error,
                        Error = e.Message
                    };
            }


        }

        return response;
    }
}
