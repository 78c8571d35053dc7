namespace MelriFen.Core;

/// <summary>Reads a data source and describes it; every source type has one.</summary>
public interface ISourceConnector
{
    Task<SourceProfile> ProfileAsync(ScanOptions options, CancellationToken cancellationToken);
}

/// <summary>How much a scan reads and where it reports its progress.</summary>
public sealed class ScanOptions
{
    /// <summary>Rows read per table for the sample measures.</summary>
    public int SampleSize { get; init; } = 1000;
    public IProgress<string>? Progress { get; init; }
    public int CommandTimeoutSeconds { get; init; } = 60;
}

/// <summary>What a connector found in one data source: the facts the rules read.</summary>
public sealed class SourceProfile
{
    public string SourceType { get; set; } = "";
    public string SourceName { get; set; } = "";
    public List<TableProfile> Tables { get; set; } = [];
    /// <summary>Tables that live in another source and can't be read from here.</summary>
    public List<string> LinkedTables { get; set; } = [];
    public int ForeignKeyCount { get; set; }
    /// <summary>False for sources with no constraint layer (a workbook), where keys can't be declared.</summary>
    public bool SupportsConstraints { get; set; } = true;
    /// <summary>Null when the source can't tell.</summary>
    public bool? EncryptedAtRest { get; set; }
    /// <summary>Principals granted UNMASK on the whole database.</summary>
    public List<string> UnmaskPrincipals { get; set; } = [];
}

public sealed class TableProfile
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string FullName => Schema.Length == 0 ? Name : $"{Schema}.{Name}";
    /// <summary>A declared table; false for a sheet range that only acts as one.</summary>
    public bool IsFormalTable { get; set; } = true;
    public bool IsHidden { get; set; }
    public bool HasPrimaryKey { get; set; }
    public long RowCount { get; set; }
    public List<ColumnProfile> Columns { get; set; } = [];
    public int SampledRows { get; set; }
    /// <summary>Rows in the sample that repeat an earlier sampled row exactly.</summary>
    public int DuplicateRows { get; set; }
    /// <summary>Why the table couldn't be read; null when it was.</summary>
    public string? ProfilingError { get; set; }
    public int MergedCellRanges { get; set; }
    public int ErrorCells { get; set; }
    public int BlankRowsInside { get; set; }
}

public enum ProtectionKind { AlwaysEncrypted, DynamicMask }

/// <summary>One protection on a column, with the source's own description (a mask function, an encryption type).</summary>
public sealed record ColumnProtection(ProtectionKind Kind, string Detail);

public sealed class ColumnProfile
{
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsNullable { get; set; }
    public int? MaxLength { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsForeignKey { get; set; }
    /// <summary>Cells that hold a value of some type (workbooks count these themselves).</summary>
    public int NonBlankValues { get; set; }
    public int MixedTypeValues { get; set; }
    public string? DominantValueType { get; set; }
    public List<ColumnProtection> Protections { get; set; } = [];
    public string? SensitivityLabel { get; set; }
    /// <summary>Principals granted UNMASK on this column alone.</summary>
    public List<string> UnmaskPrincipals { get; set; } = [];

    // Measured from the sample by SampleProfiler.
    public int BlankValues { get; set; }
    public int DistinctValues { get; set; }
    /// <summary>Sampled values that look like an email address, phone number or national id.</summary>
    public int PersonalValues { get; set; }
    public DateTime? NewestDate { get; set; }
}
