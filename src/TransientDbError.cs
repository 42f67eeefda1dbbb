using System;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Elladex.ErrorHandling;

/// <summary>
/// Распознаёт временные ошибки Postgres, которые текущая транзакция переживёт,
/// если её перезапустить. Эти ошибки не должны маскироваться под конкурентное
/// изменение данных (409).
/// </summary>
internal static class TransientDbError
{
    /// <summary>
    /// The whole InnerException chain is walked, so codes wrapped inside DbUpdateException are
    /// still found. A null argument returns false.
    /// </summary>
    public static bool IsTransient(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Non-Postgres layers of the chain are skipped rather than ending the search.
            if (current is not PostgresException pg)
                continue;

            // 40001: ошибка сериализации транзакции. 40P01: обнаружена взаимоблокировка.
            if (pg.SqlState == PostgresErrorCodes.SerializationFailure || pg.SqlState == PostgresErrorCodes.DeadlockDetected)
                return true;
        }

        return false;
    }
}
