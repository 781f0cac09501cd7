/*
 * Records a manual cash movement for one business day. It reads the repository's close header for
 * that date and refuses if it carries a close time, then builds a movement with a new id and the
 * current local time and hands it to the repository. The date is cut to midnight first, so the
 * lookup and the stored movement use the same day.
 */
using System;
using JalnoBex.Domain;

namespace JalnoBex.Application
{
    /// <summary>
    /// Registers a manual cash movement (entrada / salida de caja) — e.g. adding float or
    /// taking out cash — for the given business date. Used for both historical days and a
    /// still-open today. Not allowed once the day has been closed.
    /// </summary>
    public class RegisterCashMovementUseCase
    {
        private readonly IProductRepository _productRepository;

        public RegisterCashMovementUseCase(IProductRepository productRepository)
        {
            _productRepository = productRepository;
        }

        /// <summary>
        /// <paramref name="amount"/> is a positive magnitude; <paramref name="kind"/> decides
        /// whether it adds to or removes from the day's cash.
        /// </summary>
        public CashMovement Execute(DateTime businessDate, CashMovementKind kind, decimal amount, string concept)
        {
            var date = businessDate.Date;

            // A missing close header, or one whose ClosedAt is null, lets the movement through;
            // only a recorded close time blocks it.
            if (_productRepository.GetCashClose(date) is { ClosedAt: not null })
                throw new InvalidOperationException("El día ya está cerrado. No se pueden registrar movimientos.");

            var movement = new CashMovement(
                Guid.NewGuid(),
                date,
                kind,
                amount,
                concept,
                DateTime.Now);

            _productRepository.SaveCashMovement(movement);
            return movement;
        }
    }
}
