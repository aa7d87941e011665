/*
 * Turns database rows and entities into the DTOs returned by the owner admin repository. Row
 * readers such as ReadPrintRoute, ReadAuthUser and ReadSubscriptionPlan mostly go through small
 * getters that look columns up by name and turn NULL into an empty string, zero, false or null
 * instead of throwing. Coupon mapping derives an outlet list, a display label, current
 * redeemability and a readable description from the entity. Credit policy settings are read from a
 * key/value dictionary, with a fallback for each key. IsMenuLiveNow decides from dates, weekdays
 * and a time window whether a menu is live, and two private snapshot classes hold per-client and
 * per-outlet health figures.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories
{
    public partial class OwnerAdminRepository : IOwnerAdminRepository
    {
        /// <summary>
        /// Groups the four keys that ReadCreditPolicySettings reads from the settings dictionary.
        /// </summary>
        private static readonly string[] CreditPolicyKeys =
        {
            CreditPolicyRequireCustomerMobileKey,
            CreditPolicyRequireApprovalKey,
            CreditPolicyRequireReasonKey,
            CreditPolicyMaxAmountKey
        };

        /// <summary>
        /// Maps one GST amendment row. TaxRuleId, EffectiveTo, SubmittedAt, ReviewedAt and
        /// ActivatedTaxRuleId are checked for DBNull and become null. EffectiveFrom,
        /// NotificationDate and CreatedAt are read with GetDateTime directly, so those three
        /// columns must be non-null. CessPercent goes through GetDecimal, so a NULL cess reads as
        /// 0, not null.
        /// </summary>
        private static GstAmendmentDto ReadGstAmendment(IDataRecord reader)
        {
            // Id goes through Convert.ToInt64, so the column can come back as any integer type the
            // provider uses.
            return new GstAmendmentDto
            {
                Id = Convert.ToInt64(reader["Id"]),
                TaxRuleId = reader["TaxRuleId"] is DBNull ? (int?)null : Convert.ToInt32(reader["TaxRuleId"]),
                RuleName = GetString(reader, "RuleName"),
                GstType = GetString(reader, "GstType"),
                GstPercent = GetDecimal(reader, "GstPercent"),
                CessPercent = GetDecimal(reader, "CessPercent"),
                EffectiveFrom = reader.GetDateTime(reader.GetOrdinal("EffectiveFrom")),
                EffectiveTo = reader["EffectiveTo"] is DBNull ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("EffectiveTo")),
                HsnSacScope = GetString(reader, "HsnSacScope"),
                NotificationNumber = GetString(reader, "NotificationNumber"),
                NotificationDate = reader.GetDateTime(reader.GetOrdinal("NotificationDate")),
                SourceUrl = GetString(reader, "SourceUrl"),
                EvidenceReference = GetString(reader, "EvidenceReference"),
                ChangeSummary = GetString(reader, "ChangeSummary"),
                Status = GetString(reader, "Status"),
                AffectedProductCount = GetInt32(reader, "AffectedProductCount"),
                CreatedBy = GetString(reader, "CreatedBy"),
                CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt")),
                SubmittedBy = GetString(reader, "SubmittedBy"),
                SubmittedAt = reader["SubmittedAt"] is DBNull ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("SubmittedAt")),
                ReviewedBy = GetString(reader, "ReviewedBy"),
                ReviewedAt = reader["ReviewedAt"] is DBNull ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("ReviewedAt")),
                ReviewNote = GetString(reader, "ReviewNote"),
                ActivatedTaxRuleId = reader["ActivatedTaxRuleId"] is DBNull ? (int?)null : Convert.ToInt32(reader["ActivatedTaxRuleId"]),
                EvidenceFileName = GetString(reader, "EvidenceFileName"),
                EvidenceSha256 = GetString(reader, "EvidenceSha256"),
                OutletCount = GetInt32(reader, "OutletCount"),
                AcknowledgedOutletCount = GetInt32(reader, "AcknowledgedOutletCount"),
                RequiresAttention = GetBoolean(reader, "RequiresAttention")
            };
        }

        /// <summary>
        /// Builds the coupon DTO and adds two derived values: whether the coupon can be redeemed
        /// right now, and a readable description. quotedDiscount is passed straight through and is
        /// 0 when the caller supplies no quote.
        /// </summary>
        private static DiscountCouponDto ToDiscountCouponDto(DiscountCoupon coupon, decimal quotedDiscount = 0m)
        {
            // Both StartsAt and ExpiresAt are compared with this UTC instant, so they must be
            // stored in UTC for the check to hold.
            var now = DateTime.UtcNow;
            // Redeemable needs all four conditions: the coupon is active, it has started, it has
            // not passed ExpiresAt (the expiry instant itself still counts), and uses are left.
            // With MaxRedemptions 10, a RedeemedCount of 9 passes and 10 fails. No MaxRedemptions
            // means no usage limit.
            var isCurrentlyRedeemable = coupon.IsActive
                && coupon.StartsAt <= now
                && (!coupon.ExpiresAt.HasValue || coupon.ExpiresAt.Value >= now)
                && (!coupon.MaxRedemptions.HasValue || coupon.RedeemedCount < coupon.MaxRedemptions.Value);

            // Format 0.## drops trailing zeros and rounds to two places: 12.50 prints as 12.5,
            // 50.00 as 50 and 12.345 as 12.35. Only percent coupons, matched ignoring case, get a
            // % sign.
            var valueText = coupon.DiscountType.Equals(DiscountCouponTypes.Percent, StringComparison.OrdinalIgnoreCase)
                ? $"{coupon.Value:0.##}%"
                : $"{coupon.Value:0.##}";
            // Each optional fragment either starts with a comma and a space or is empty, so the
            // description joins them directly with no separator logic.
            var capText = coupon.MaximumDiscount.HasValue
                ? $", cap {coupon.MaximumDiscount.Value:0.##}"
                : string.Empty;
            // A MinimumSubtotal of 0 or less counts as no minimum and is left out of the text.
            var minimumText = coupon.MinimumSubtotal > 0m
                ? $", min bill {coupon.MinimumSubtotal:0.##}"
                : string.Empty;
            var usageText = coupon.MaxRedemptions.HasValue
                ? $", {coupon.RedeemedCount}/{coupon.MaxRedemptions.Value} used"
                : string.Empty;
            // MaxRedemptionsPerCustomer takes precedence over SingleUsePerCustomer. With a limit
            // of 2 the text reads max 2 per customer, even if the single-use flag is also set.
            var perCustomerText = coupon.MaxRedemptionsPerCustomer.HasValue
                ? $", max {coupon.MaxRedemptionsPerCustomer.Value} per customer"
                : coupon.SingleUsePerCustomer ? ", single use per customer" : string.Empty;

            // OutletIds lists the CSV ids first and then OutletId, without removing duplicates,
            // while OutletName comes from CouponOutletLabel, which counts distinct ids. Names fall
            // back to empty strings when Customer, Category or Product is null. Worked
            // description: a percent coupon with Value 10, cap 100, minimum 500 and 3 of 50 uses
            // gives 10%, then the lower-cased DiscountType and discount, then cap 100, min bill
            // 500, 3/50 used.
            return new DiscountCouponDto
            {
                Id = coupon.Id,
                OutletId = coupon.OutletId,
                OutletIds = CouponOutletIds(coupon).ToList(),
                OutletIdsCsv = coupon.OutletIdsCsv,
                OutletName = CouponOutletLabel(coupon),
                CustomerId = coupon.CustomerId,
                CustomerName = coupon.Customer?.Name ?? string.Empty,
                CustomerPhone = coupon.CustomerPhone,
                CategoryId = coupon.CategoryId,
                CategoryName = coupon.Category?.Name ?? string.Empty,
                ProductId = coupon.ProductId,
                ProductName = coupon.Product?.Name ?? string.Empty,
                Code = coupon.Code,
                Name = coupon.Name,
                DiscountType = coupon.DiscountType,
                Value = coupon.Value,
                MaximumDiscount = coupon.MaximumDiscount,
                MinimumSubtotal = coupon.MinimumSubtotal,
                MaxRedemptions = coupon.MaxRedemptions,
                RedeemedCount = coupon.RedeemedCount,
                MaxRedemptionsPerCustomer = coupon.MaxRedemptionsPerCustomer,
                FirstOrderOnly = coupon.FirstOrderOnly,
                SingleUsePerCustomer = coupon.SingleUsePerCustomer,
                ApprovalThresholdAmount = coupon.ApprovalThresholdAmount,
                ApprovalThresholdPercent = coupon.ApprovalThresholdPercent,
                ActiveDaysCsv = coupon.ActiveDaysCsv,
                ActiveStartTime = coupon.ActiveStartTime,
                ActiveEndTime = coupon.ActiveEndTime,
                StartsAt = coupon.StartsAt,
                ExpiresAt = coupon.ExpiresAt,
                IsActive = coupon.IsActive,
                IsCurrentlyRedeemable = isCurrentlyRedeemable,
                QuotedDiscount = quotedDiscount,
                Description = $"{valueText} {coupon.DiscountType.ToLowerInvariant()} discount{capText}{minimumText}{usageText}{perCustomerText}"
            };
        }

        /// <summary>
        /// Cleans an outlet id list: null becomes empty, ids of zero or below are dropped,
        /// duplicates are removed and the rest are sorted ascending. So [5, 0, 3, 5, -1] becomes
        /// [3, 5].
        /// </summary>
        private static List<int> NormalizeOutletIds(IEnumerable<int> outletIds)
        {
            return (outletIds ?? Enumerable.Empty<int>())
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
        }

        /// <summary>
        /// Lazily yields every positive integer in OutletIdsCsv, then OutletId if it is set.
        /// Entries are trimmed, and parts that fail to parse or are not positive are skipped. So '
        /// 4, x,0,7' with OutletId 4 yields 4, 7, 4.
        /// </summary>
        private static IEnumerable<int> CouponOutletIds(DiscountCoupon coupon)
        {
            if (!string.IsNullOrWhiteSpace(coupon.OutletIdsCsv))
            {
                foreach (var part in coupon.OutletIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (int.TryParse(part, out var outletId) && outletId > 0)
                    {
                        yield return outletId;
                    }
                }
            }

            // OutletId is yielded even when the CSV already holds it, so callers that need unique
            // ids apply Distinct.
            if (coupon.OutletId.HasValue)
            {
                yield return coupon.OutletId.Value;
            }
        }

        /// <summary>
        /// Labels the coupon's outlet scope from the distinct ids. None gives All outlets. One
        /// gives the Outlet navigation's name, or text such as Outlet 7 when that navigation is
        /// null. More than one gives a count, so CSV 3,5 plus OutletId 3 reads 2 outlets.
        /// </summary>
        private static string CouponOutletLabel(DiscountCoupon coupon)
        {
            var outletIds = CouponOutletIds(coupon).Distinct().ToList();
            if (outletIds.Count == 0)
            {
                return "All outlets";
            }

            if (outletIds.Count == 1)
            {
                return coupon.Outlet?.Name ?? $"Outlet {outletIds[0]}";
            }

            return $"{outletIds.Count} outlets";
        }

        /// <summary>
        /// Maps a print route row. The HasColumn checks let the same reader accept result sets with
        /// or without the layout and routing columns. A missing column takes the same value
        /// PrintRoute uses by default: All, Thermal80, Standard, density 3, font scale 100, 32
        /// characters, safe width 0, or empty text. Native printer fields are not read here;
        /// ApplyNativeProfile fills them from an entity or a request.
        /// </summary>
        private static PrintRouteDto ReadPrintRoute(IDataRecord reader)
        {
            return new PrintRouteDto
            {
                Id = GetInt32(reader, "Id"),
                OutletId = GetNullableInt32(reader, "OutletId"),
                OutletName = GetString(reader, "OutletName"),
                RouteName = GetString(reader, "RouteName"),
                PrintType = GetString(reader, "PrintType"),
                ServiceMode = HasColumn(reader, "ServiceMode") ? GetString(reader, "ServiceMode") : "All",
                StationName = HasColumn(reader, "StationName") ? GetString(reader, "StationName") : string.Empty,
                CounterName = HasColumn(reader, "CounterName") ? GetString(reader, "CounterName") : string.Empty,
                CategoryIdsCsv = HasColumn(reader, "CategoryIdsCsv") ? GetString(reader, "CategoryIdsCsv") : string.Empty,
                DeviceAlias = HasColumn(reader, "DeviceAlias") ? GetString(reader, "DeviceAlias") : string.Empty,
                PrinterName = GetString(reader, "PrinterName"),
                ConnectionType = GetString(reader, "ConnectionType"),
                Address = GetString(reader, "Address"),
                Copies = GetInt32(reader, "Copies"),
                PaperProfile = HasColumn(reader, "PaperProfile") ? GetString(reader, "PaperProfile") : "Thermal80",
                PrintTemplate = HasColumn(reader, "PrintTemplate") ? GetString(reader, "PrintTemplate") : "Standard",
                PrintDensity = HasColumn(reader, "PrintDensity") ? GetInt32(reader, "PrintDensity") : 3,
                FontScale = HasColumn(reader, "FontScale") ? GetInt32(reader, "FontScale") : 100,
                LineWidthChars = HasColumn(reader, "LineWidthChars") ? GetInt32(reader, "LineWidthChars") : 32,
                SafeWidthMm = HasColumn(reader, "SafeWidthMm") ? GetInt32(reader, "SafeWidthMm") : 0,
                IsDefault = GetBoolean(reader, "IsDefault"),
                IsActive = GetBoolean(reader, "IsActive")
            };
        }

        /// <summary>
        /// Copies the ten native printer settings from a stored route onto the DTO as they are,
        /// nulls included. No defaults or validation are applied.
        /// </summary>
        private static void ApplyNativeProfile(PrintRouteDto target, PrintRoute source)
        {
            target.PrinterModel = source.PrinterModel;
            target.NativePrinterLanguage = source.NativePrinterLanguage;
            target.NativePrinterDpi = source.NativePrinterDpi;
            target.NativePrintRotation = source.NativePrintRotation;
            target.NativeMediaTracking = source.NativeMediaTracking;
            target.NativeRollGapTenthsMm = source.NativeRollGapTenthsMm;
            target.NativeOffsetXTenthsMm = source.NativeOffsetXTenthsMm;
            target.NativeOffsetYTenthsMm = source.NativeOffsetYTenthsMm;
            target.NativePrintSpeed = source.NativePrintSpeed;
            target.NativePrintDarkness = source.NativePrintDarkness;
        }

        /// <summary>
        /// Makes the same ten assignments, taken from an upsert request. A native field added to
        /// one overload needs adding to the other.
        /// </summary>
        private static void ApplyNativeProfile(PrintRouteDto target, PrintRouteUpsertDto source)
        {
            target.PrinterModel = source.PrinterModel;
            target.NativePrinterLanguage = source.NativePrinterLanguage;
            target.NativePrinterDpi = source.NativePrinterDpi;
            target.NativePrintRotation = source.NativePrintRotation;
            target.NativeMediaTracking = source.NativeMediaTracking;
            target.NativeRollGapTenthsMm = source.NativeRollGapTenthsMm;
            target.NativeOffsetXTenthsMm = source.NativeOffsetXTenthsMm;
            target.NativeOffsetYTenthsMm = source.NativeOffsetYTenthsMm;
            target.NativePrintSpeed = source.NativePrintSpeed;
            target.NativePrintDarkness = source.NativePrintDarkness;
        }

        /// <summary>
        /// Maps a login result row. A NULL ExpiresAt becomes default(DateTime). User columns are
        /// read only when IsSuccess is true, so a failed login row never goes through ReadAuthUser.
        /// </summary>
        private static LoginResultDto ReadLoginResult(IDataRecord reader)
        {
            var isSuccess = GetBoolean(reader, "IsSuccess");
            var expiresAtOrdinal = reader.GetOrdinal("ExpiresAt");
            return new LoginResultDto
            {
                IsSuccess = isSuccess,
                Message = GetString(reader, "Message"),
                ExpiresAt = reader.IsDBNull(expiresAtOrdinal) ? default : reader.GetDateTime(expiresAtOrdinal),
                User = isSuccess ? ReadAuthUser(reader) : null
            };
        }

        /// <summary>
        /// Maps the signed-in user. ClientTenantId is optional and is null when the column is
        /// absent. OutletIds is a comma list parsed with int.Parse: '1, 4,9' gives [1, 4, 9], an
        /// empty or NULL column gives an empty list, and any non-integer entry throws
        /// FormatException.
        /// </summary>
        private static AuthUserDto ReadAuthUser(IDataRecord reader)
        {
            return new AuthUserDto
            {
                UserId = GetInt32(reader, "UserId"),
                StaffUserId = GetNullableInt32(reader, "StaffUserId"),
                ClientTenantId = HasColumn(reader, "ClientTenantId") ? GetNullableInt32(reader, "ClientTenantId") : null,
                UserName = GetString(reader, "UserName"),
                DisplayName = GetString(reader, "DisplayName"),
                RoleCode = GetString(reader, "RoleCode"),
                RoleName = GetString(reader, "RoleName"),
                UserType = GetString(reader, "UserType"),
                OutletIds = SplitCsv(GetString(reader, "OutletIds")).Select(int.Parse).ToList(),
                PermissionCodes = SplitCsv(GetString(reader, "PermissionCodes"))
            };
        }

        /// <summary>
        /// Builds the credit policy from stored key/value text. A key that is missing or fails to
        /// parse falls back to: require mobile true, require approval true, require reason false,
        /// max amount 0.
        /// </summary>
        private static CreditPolicySettingsDto ReadCreditPolicySettings(IReadOnlyDictionary<string, string> values)
        {
            return new CreditPolicySettingsDto
            {
                RequireCustomerMobile = ReadSettingBool(values, CreditPolicyRequireCustomerMobileKey, true),
                RequireApproval = ReadSettingBool(values, CreditPolicyRequireApprovalKey, true),
                RequireReason = ReadSettingBool(values, CreditPolicyRequireReasonKey, false),
                MaxCreditAmount = ReadSettingDecimal(values, CreditPolicyMaxAmountKey, 0m)
            };
        }

        /// <summary>
        /// bool.TryParse accepts only true or false, in any letter case. Values such as yes or 1
        /// return the fallback.
        /// </summary>
        private static bool ReadSettingBool(IReadOnlyDictionary<string, string> values, string key, bool fallback)
        {
            if (!values.TryGetValue(key, out var raw) || !bool.TryParse(raw, out var parsed))
            {
                return fallback;
            }

            return parsed;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, so '1,500.50' reads as
        /// 1500.50. A negative parsed value is raised to 0, so '-20' gives 0. Text that fails to
        /// parse returns the fallback without clamping.
        /// </summary>
        private static decimal ReadSettingDecimal(IReadOnlyDictionary<string, string> values, string key, decimal fallback)
        {
            if (!values.TryGetValue(key, out var raw)
                || !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            {
                return fallback;
            }

            return Math.Max(0m, parsed);
        }

        /// <summary>
        /// Splits on commas, trims each entry and drops empty ones: ' a, ,b ' gives [a, b]. value
        /// must not be null; callers pass GetString results or coalesce to empty first.
        /// </summary>
        private static List<string> SplitCsv(string value)
        {
            return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>
        /// Maps a subscription plan row. Prices stay null when the column is NULL, so an absent
        /// price is kept apart from 0. AppEntitlementsJson must hold JSON text: the literal null
        /// gives an empty list, while an empty string, which is also what a NULL column becomes,
        /// makes Deserialize throw.
        /// </summary>
        private static SubscriptionPlanDto ReadSubscriptionPlan(IDataRecord reader)
        {
            return new SubscriptionPlanDto
            {
                Code = GetString(reader, "Code"),
                Name = GetString(reader, "Name"),
                Description = GetString(reader, "Description"),
                MonthlyPrice = GetNullableDecimal(reader, "MonthlyPrice"),
                QuarterlyPrice = GetNullableDecimal(reader, "QuarterlyPrice"),
                AnnualPrice = GetNullableDecimal(reader, "AnnualPrice"),
                Currency = GetString(reader, "Currency"),
                MaxOutlets = GetInt32(reader, "MaxOutlets"),
                MaxUsers = GetInt32(reader, "MaxUsers"),
                MaxDevicesPerOutlet = GetInt32(reader, "MaxDevicesPerOutlet"),
                IsActive = GetBoolean(reader, "IsActive"),
                IsPublished = GetBoolean(reader, "IsPublished"),
                IsFeatured = GetBoolean(reader, "IsFeatured"),
                IsCustomQuote = GetBoolean(reader, "IsCustomQuote"),
                BadgeText = GetString(reader, "BadgeText"),
                OfferText = GetString(reader, "OfferText"),
                CallToActionText = GetString(reader, "CallToActionText"),
                AccentTheme = GetString(reader, "AccentTheme"),
                DisplayOrder = GetInt32(reader, "DisplayOrder"),
                IncludedFeatureCodes = SplitCsv(GetString(reader, "IncludedFeatureCodes")),
                AppEntitlements = JsonSerializer.Deserialize<List<SubscriptionAppEntitlementDto>>(GetString(reader, "AppEntitlementsJson"))
                    ?? new List<SubscriptionAppEntitlementDto>()
            };
        }

        /// <summary>
        /// Each getter below looks its column up by name, and GetOrdinal throws when the column is
        /// absent, so optional columns need HasColumn first. NULL maps to a neutral value: an empty
        /// string, 0, false or a default date, or null in the nullable variants.
        /// </summary>
        private static string GetString(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
        }

        private static int GetInt32(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            // Convert.ToInt32 accepts whatever numeric type the provider returns, such as long or
            // decimal. A value outside the int range throws OverflowException.
            return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
        }

        private static long GetInt64(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? 0L : Convert.ToInt64(reader.GetValue(ordinal));
        }

        private static int? GetNullableInt32(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));
        }

        private static decimal GetDecimal(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal));
        }

        private static decimal? GetNullableDecimal(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToDecimal(reader.GetValue(ordinal));
        }

        private static DateTime GetDateTime(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            // A NULL date becomes DateTime.MinValue; the overload below lets the caller choose the
            // substitute.
            return reader.IsDBNull(ordinal) ? default : Convert.ToDateTime(reader.GetValue(ordinal));
        }

        private static DateTime GetDateTime(IDataRecord reader, string name, DateTime fallback)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? fallback : Convert.ToDateTime(reader.GetValue(ordinal));
        }

        private static bool GetBoolean(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            // NULL reads as false. Other values go through Convert.ToBoolean, which accepts bool,
            // numbers (nonzero is true) and True/False text.
            return !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal));
        }

        /// <summary>
        /// Keeps NULL distinct from false, for three-state flags.
        /// </summary>
        private static bool? GetNullableBoolean(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToBoolean(reader.GetValue(ordinal));
        }

        private static DateTime? GetNullableDateTime(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal));
        }

        /// <summary>
        /// Scans the row's column names one by one, ignoring case. Each call walks all fields, so
        /// ReadPrintRoute does one full scan per optional column for every row.
        /// </summary>
        private static bool HasColumn(IDataRecord reader, string name)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether a menu is live at the given moment. Checks run in order, and the first
        /// to fail returns false: inactive, not yet started, already ended, wrong weekday, then
        /// outside the time window. today is compared with the .Date of each bound, so it should
        /// carry no time part; both bounds count as live days.
        /// </summary>
        private static bool IsMenuLiveNow(
            bool isActive,
            DateTime? activeFrom,
            DateTime? activeTo,
            string activeDaysCsv,
            string activeStartTime,
            string activeEndTime,
            DateTime today,
            string currentDayCode,
            TimeSpan currentTime)
        {
            if (!isActive)
            {
                return false;
            }

            if (activeFrom.HasValue && activeFrom.Value.Date > today)
            {
                return false;
            }

            if (activeTo.HasValue && activeTo.Value.Date < today)
            {
                return false;
            }

            // An empty or null ActiveDaysCsv means every day. Otherwise currentDayCode must match
            // one entry, ignoring case.
            var activeDays = SplitCsv(activeDaysCsv ?? string.Empty);
            if (activeDays.Count > 0 && !activeDays.Contains(currentDayCode, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            // If either time is missing or fails to parse, or the two are equal (such as 00:00 to
            // 00:00), the menu runs all day.
            var hasStart = TimeSpan.TryParse(activeStartTime, out var startTime);
            var hasEnd = TimeSpan.TryParse(activeEndTime, out var endTime);
            if (!hasStart || !hasEnd || startTime == endTime)
            {
                return true;
            }

            // A same-day window includes both ends: 09:00 to 17:00 is live at 17:00 and not at
            // 17:01.
            if (startTime < endTime)
            {
                return currentTime >= startTime && currentTime <= endTime;
            }

            // A start later than the end wraps past midnight: 22:00 to 02:00 is live at 23:30 and
            // at 01:00 but not at 12:00.
            return currentTime >= startTime || currentTime <= endTime;
        }

        /// <summary>
        /// Holds per-client health figures for the owner workspace; most property names match
        /// OwnerClientExceptionDto. The defaults describe a client with no data yet: PendingSetup,
        /// plan TRIAL named Free trial, max outlets 1, max users 5, max devices per outlet 2, GST
        /// registered and the GENERAL_RETAIL profile.
        /// </summary>
        private sealed class ClientTenantHealthSnapshot
        {
            public bool OwnerIsActive { get; set; }
            public DateTime? OwnerLinkedAt { get; set; }
            public DateTime? OwnerLastLoginAt { get; set; }
            public int OutletCount { get; set; }
            public int ActiveOutletCount { get; set; }
            public DateTime? FirstOutletCreatedAt { get; set; }
            public int StaffUserCount { get; set; }
            public int ActiveStaffUserCount { get; set; }
            public DateTime? FirstStaffUserCreatedAt { get; set; }
            public int MenuCount { get; set; }
            public int ActiveMenuCount { get; set; }
            public DateTime? FirstMenuCreatedAt { get; set; }
            public int ActiveCategoryCount { get; set; }
            public int ActiveProductCount { get; set; }
            public int PricedProductCount { get; set; }
            public int HsnMappedProductCount { get; set; }
            public int UomConfiguredProductCount { get; set; }
            public int CostedProductCount { get; set; }
            public int ReorderConfiguredProductCount { get; set; }
            public int CommissionProductCount { get; set; }
            public int StockedProductCount { get; set; }
            public int ActiveSupplierCount { get; set; }
            public int CompletedGrnCount { get; set; }
            public int ActiveCustomerCount { get; set; }
            public int OperatingExpenseCount { get; set; }
            public int VariantProductCount { get; set; }
            public int SerialTrackedProductCount { get; set; }
            public int AvailableSerialCount { get; set; }
            public int BatchTrackedProductCount { get; set; }
            public int ActiveBatchCount { get; set; }
            public int PrintRouteCount { get; set; }
            public int OnlinePrintBridgeCount { get; set; }
            public int RegisteredHubCount { get; set; }
            public int HubCoveredOutletCount { get; set; }
            public int OperationalHubCount { get; set; }
            public int OnlineHubCount { get; set; }
            /// <summary>
            /// Hub queue counters are long, as on the DTO, while the other counts are int.
            /// </summary>
            public long PendingHubUploadCount { get; set; }
            public long FailedHubOperationCount { get; set; }
            public DateTime? LastHubSeenAt { get; set; }
            public bool RequireHsnForGstBilling { get; set; }
            public DateTime? SubscriptionEndsAt { get; set; }
            public DateTime? SubscriptionGraceEndsAt { get; set; }
            public DateTime? TrialEndsAt { get; set; }
            public decimal? LatestInvoiceTotal { get; set; }
            public DateTime? LatestInvoiceAt { get; set; }
            public DateTime? LatestGrnAt { get; set; }
            public DateTime? LatestShiftAt { get; set; }
            /// <summary>
            /// A three-state flag: null stays distinct from false.
            /// </summary>
            public bool? LatestApprovalIsApproved { get; set; }
            public DateTime? LatestApprovalAt { get; set; }
            public string HubLastError { get; set; } = string.Empty;
            /// <summary>
            /// Unlike the other flags here, this one defaults to true.
            /// </summary>
            public bool IsGstRegistered { get; set; } = true;
            public string Gstin { get; set; } = string.Empty;
            public string LegalName { get; set; } = string.Empty;
            public string BusinessProfileCode { get; set; } = "GENERAL_RETAIL";
            public string ProvisioningStatus { get; set; } = "PendingSetup";
            public string SubscriptionStatus { get; set; } = "Trial";
            public string SubscriptionPlanCode { get; set; } = "TRIAL";
            public string SubscriptionPlanName { get; set; } = "Free trial";
            public string SubscriptionBillingCycle { get; set; } = "Trial";
            public int SubscriptionMaxOutlets { get; set; } = 1;
            public int SubscriptionMaxUsers { get; set; } = 5;
            public int SubscriptionMaxDevicesPerOutlet { get; set; } = 2;
            public List<string> EnabledFeatureCodes { get; set; } = new();
            public string LatestInvoiceNumber { get; set; } = string.Empty;
            public string LatestInvoiceOutletName { get; set; } = string.Empty;
            public string LatestGrnNumber { get; set; } = string.Empty;
            public string LatestGrnOutletName { get; set; } = string.Empty;
            public string LatestGrnStatus { get; set; } = string.Empty;
            public string LatestShiftNumber { get; set; } = string.Empty;
            public string LatestShiftOutletName { get; set; } = string.Empty;
            public string LatestShiftStatus { get; set; } = string.Empty;
            public string LatestApprovalActionName { get; set; } = string.Empty;
            public string LatestApprovalOutletName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Holds per-outlet menu figures. Its setters are init-only, so values are fixed once the
        /// object is built, and its names match the same fields on OwnerOutletExceptionDto.
        /// </summary>
        private sealed class OutletMenuHealthSnapshot
        {
            public int LiveMenuCount { get; init; }
            public int LiveConflictCount { get; init; }
            public string ServiceModesCsv { get; init; } = string.Empty;
            public string LiveServiceModesCsv { get; init; } = string.Empty;
            public string MenuPreviewCsv { get; init; } = string.Empty;
            public string LiveMenuPreviewCsv { get; init; } = string.Empty;
            public string LiveConflictModesCsv { get; init; } = string.Empty;
        }
    }
}
