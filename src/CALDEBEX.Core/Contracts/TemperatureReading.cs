/*
 * Immutable temperature value in degrees Celsius with a nullable source label.
 */
namespace CALDEBEX.Core.Contracts;

public record TemperatureReading(string? Source, double Celsius);
