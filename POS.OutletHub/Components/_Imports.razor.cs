/*
 * Declares a class whose only method, Execute, has an empty body.
 */
namespace POS.OutletHub.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
