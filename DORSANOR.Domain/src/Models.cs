/*
 * Immutable records for a customer's vehicle and a customer comment, each tied to its customer by
 * CustomerId; trailing optional strings default to empty.
 */
using System;

namespace DORSANOR.Domain;

/// <summary>
/// As a record, equality compares every field, so identical ids with differing notes are unequal.
/// </summary>
public sealed record CustomerVehicle(
    Guid VehicleId,
    Guid CustomerId,
    string Vin,
    string Registration,
    string Make,
    string Model,
    string Generation,
    string Year,
    string Engine,
    string Note,
    string EngineCode = "",
    string EcuManufacturer = "",
    string EcuFamily = "",
    string Hw = "",
    string Sw = "");

public sealed record CustomerComment(
    Guid CommentId,
    Guid CustomerId,
    string Body,
    DateTimeOffset CreatedAt,
    DateTimeOffset? EditedAt,
    string Author = "");
