/*
 * Stores the opening cash fund for one business day. It rejects a negative amount and checks that
 * the day's close header, if any, has no close time. The date is cut to midnight before both the
 * lookup and the save.
 */
using System;
using JalnoBex.Domain;

namespace JalnoBex.Application
{
    /// <summary>
    /// Saves the opening cash fund for a still-open business day — including today, where
    /// the fund is normally first set after the last close. Upserts the close header.
    /// Not allowed once the day has been closed.
    /// </summary>
    public class SaveOpeningCashUseCase
    {
        private readonly IProductRepository _productRepository;

        public SaveOpeningCashUseCase(IProductRepository productRepository)
        {
            _productRepository = productRepository;
        }

        public void Execute(DateTime businessDate, decimal openingCash)
        {
            // Zero is accepted; only amounts below zero throw.
            if (openingCash < 0)
                throw new ArgumentException("El fondo no puede ser negativo.");

            var date = businessDate.Date;

            if (_productRepository.GetCashClose(date) is { ClosedAt: not null })
                throw new InvalidOperationException("El día ya está cerrado. No se puede cambiar el fondo.");

            _productRepository.SaveOpeningCash(date, openingCash);
        }
    }
}
