/*
 * Carries a license's active state, optional expiry, seat count and product name.
 */
using System;

internal record LicenseDetails2(bool IsActive, DateOnly? ExpiryDate, int? SeatCount, string? ProductName);
