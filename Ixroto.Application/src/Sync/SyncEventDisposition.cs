using System.Text.Json;

namespace Ixroto.Application.Sync;

/// <summary>Результат диагностики конверта перед CTB-обработкой.</summary>
public enum SyncEventDisposition
{
    /// <summary>Новое событие — выполнить бизнес-логику.</summary>
    ProcessNew,

    /// <summary>Была попытка, но нет выигранной записи — можно безопасно повторить.</summary>
    RetryFailed,

    /// <summary>Локальная запись выиграла — пропустить.</summary>
    SkipAlreadyProcessed
}
