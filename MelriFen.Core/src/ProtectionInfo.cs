namespace MelriFen.Core;

/// <summary>Reads a column's protections for the results page and the report.</summary>
public static class ProtectionInfo
{
    public static bool IsEncrypted(ColumnProfile column) => column.Protections.Any(p => p.Kind == ProtectionKind.AlwaysEncrypted);

    public static bool IsMasked(ColumnProfile column) => column.Protections.Any(p => p.Kind == ProtectionKind.DynamicMask);

    /// <summary>What protects the column, in words: "Always Encrypted (Deterministic)", "Masked: email()", a label.</summary>
    public static string Describe(ColumnProfile column)
    {
        var parts = column.Protections.Select(p => p.Kind == ProtectionKind.AlwaysEncrypted
            ? $"Always Encrypted ({p.Detail})"
            : $"Masked: {p.Detail}").ToList();
        if (column.SensitivityLabel is not null) parts.Add($"Labelled {column.SensitivityLabel}");
        return parts.Count == 0 ? "None" : string.Join("; ", parts);
    }

    /// <summary>
    /// Encryption keeps the data from anyone without the key; a mask only hides it from queries,
    /// so anyone granted UNMASK, or able to infer values through filters, still reads it; a label
    /// protects nothing by itself.
    /// </summary>
    public static string StrengthOf(ColumnProfile column) =>
        IsEncrypted(column) ? "Strong" : IsMasked(column) ? "Weak" : "None";
}
