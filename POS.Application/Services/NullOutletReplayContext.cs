/*
 * Replay context for normal runs: never a replay, with no operation id and an empty reserved
 * document number.
 */
using POS.Application.Interfaces.Services;

namespace POS.Application.Services;

public sealed class NullOutletReplayContext : IOutletReplayContext
{
    public bool IsReplay => false;
    public Guid? OperationId => null;
    public string ReservedDocumentNumber => string.Empty;
}
