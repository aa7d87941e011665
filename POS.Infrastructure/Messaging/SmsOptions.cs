/*
 * Settings for SMS messaging. RequireLoginOtp switches on the login code check in
 * SmsLoginService.RequiredAsync, and Provider starts as "Disabled".
 */
namespace POS.Infrastructure.Messaging;
public sealed class SmsOptions
{
 public string Provider { get; set; }="Disabled";
 public string PublicBaseUrl { get; set; }="";
 public string Header { get; set; }="ZALVADEX";
 public string EntityId { get; set; }="";
 public bool RequireLoginOtp { get; set; }
 public bool UseLocalInbox { get; set; }
 public string ReceiptSigningSecret { get; set; }="";
 public string Msg91WebhookSecret { get; set; }="";
 public int QueueBatchSize { get; set; }=50;
 public int MessageRetentionDays { get; set; }=30;
}
