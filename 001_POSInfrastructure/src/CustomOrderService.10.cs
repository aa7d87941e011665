namespace POS.Infrastructure;

public sealed partial class CustomOrderService
{
}
