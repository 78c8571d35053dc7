namespace MelriFen.Licensing;

/// <summary>
/// Everything about the licensing *account* the apps need, in one place: the account,
/// product and policy ids, the verify key, and the service and pricing addresses.
/// </summary>
public sealed record LicensingConfig
{
    /// <summary>Base URL of the API.</summary>
    public string ApiBaseUrl { get; init; } = "https://api.keygen.sh";

    public required string AccountId { get; init; }

    public required string ProductId { get; init; }
    public required string TrialPolicyId { get; init; }
    public required string PaidPolicyId { get; init; }
    /// <summary>
    /// The key is expected as hex text.
    /// </summary>
    public required string PublicKeyHex { get; init; }

    /// <summary>Empty or "production" for the live account; anything else is a sandbox.</summary>
    public string Environment { get; init; } = "";

    /// <summary>Base URL of the licensing service.</summary>
    public required string ServiceBaseUrl { get; init; }

    /// <summary>Button target for pricing — a page, not an API.</summary>
    public string PricingUrl { get; init; } = "https://shop.example/products/scanner/pricing.html#pricing";

    /// <summary>
    /// scanner.lic/.dat lifetime — one average Gregorian year (365.2425 days).
    /// </summary>
    public int LicenseFileTtlSeconds { get; init; } = 31_556_952;

    /// <summary>
    /// Interval between online refreshes, separate from the file's hard expiry set by
    /// LicenseFileTtlSeconds.
    /// </summary>
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Only a blank value or "production" in any letter case counts as live; "Production " with a
    /// trailing space is a sandbox.
    /// </summary>
    public bool IsSandbox => !string.IsNullOrWhiteSpace(Environment) && !Environment.Equals("production", StringComparison.OrdinalIgnoreCase);

    /// <summary>The pinned account/product/policies/key.</summary>
    public static LicensingConfig NorbedexDefaults(string environment, string serviceBaseUrl) => new()
    {
        AccountId = "YOUR_KEYGEN_ACCOUNT_ID",
        ProductId = "YOUR_KEYGEN_PRODUCT_ID",
        TrialPolicyId = "YOUR_KEYGEN_TRIAL_POLICY_ID",
        PaidPolicyId = "YOUR_KEYGEN_PAID_POLICY_ID",
        PublicKeyHex = "YOUR_KEYGEN_PUBLIC_KEY_HEX",
        Environment = environment,
        ServiceBaseUrl = serviceBaseUrl
    };
}
