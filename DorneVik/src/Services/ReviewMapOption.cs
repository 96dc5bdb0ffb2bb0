/*
 * Declares a positional record, so each map option is immutable and can be deconstructed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneVik.Services;

public sealed record ReviewMapOption(string Id, string Name, string Format);
