/*
 * Represents a license key as either a free marker or a paid name and code, and converts between
 * that form and the text "Free" or "name|code".
 */
using Oblatix.CyveTor.Server;
using System;

internal record LicenseKey(LicenseKeyKind Kind, string? Name, string? Code) {
    public static readonly LicenseKey Empty = new(LicenseKeyKind.Free, null, null);

    /// <summary>
    /// Redeclaring the positional property trims surrounding whitespace, so " ab " is stored as
    /// "ab".
    /// </summary>
    public string? Name { get; } = Name?.Trim();

    public string? Code { get; } = Code?.Trim();

    public static LicenseKey Create(string? name, string? code) {
        return new LicenseKey(LicenseKeyKind.Paid, name, code);
    }

    public static LicenseKey? Parse(string? input) {
        if (string.IsNullOrWhiteSpace(input)) {
            return null;
        }

        if (input == "Free") {
            return new LicenseKey(LicenseKeyKind.Free, null, null);
        }

        // Only the first two pieces are used, so " A | B | C" gives Name "A" and Code "B" after
        // trimming.
        var parts = input.Split("|", StringSplitOptions.None);

        return new LicenseKey(LicenseKeyKind.Paid, parts[0], parts[1]);
    }

    public string FormatKey() {
        if (Kind == LicenseKeyKind.Free) {
            return "Free";
        }

        if (Kind == LicenseKeyKind.Paid) {
            if (!string.IsNullOrEmpty(Name)) {
                if (!string.IsNullOrEmpty(Code)) {
                    return $"{Name}|{Code}";
                }
            }
        }

        // A paid key lacking a name or code formats as an empty string.
        return string.Empty;
    }
}
