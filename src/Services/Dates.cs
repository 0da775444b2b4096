using System;
using System.Globalization;

namespace Landenia.Services;

/// Mise en forme des dates en fuseau de la session courante.
public static class Dates
{
    private static readonly CultureInfo fr = new("fr-CA");

    /// <summary>
    /// Null or unparseable input gives an empty string, and parsed times shift to local time.
    /// </summary>
    private static DateTime? Lire(string? iso) =>
        DateTimeOffset.TryParse(iso, out var d) ? d.LocalDateTime : null;

    public static string Jour(string? iso) => Lire(iso)?.ToString("d MMMM yyyy", fr) ?? "";

    public static string Courte(string? iso) => Lire(iso)?.ToString("d MMM, HH 'h' mm", fr) ?? "";
}
