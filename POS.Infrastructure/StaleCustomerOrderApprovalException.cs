/*
 * Exception for stale customer order approvals, still catchable as InvalidOperationException.
 */
namespace POS.Infrastructure;

public sealed class StaleCustomerOrderApprovalException(string message) : InvalidOperationException(message);
