/*
 * Builds stock movement records that copy the product's id, barcode and name along with the
 * before, change and after quantities. Each gets a new id, the operating-system user name as
 * actor, and the current local time unless a time is given. CreateIfChanged works out the change
 * itself and skips edits that leave stock as it was.
 */
using JalnoBex.Domain;
using System;

namespace JalnoBex.Application
{
    public static class StockMovementFactory
    {
        /// <summary>
        /// Falls back to Sistema when the process reports no usable user name.
        /// </summary>
        public static string CurrentActor
            => string.IsNullOrWhiteSpace(Environment.UserName) ? "Sistema" : Environment.UserName;

        public static StockMovement Create(
            Product product,
            StockMovementKind kind,
            decimal quantityBefore,
            decimal quantityDelta,
            decimal quantityAfter,
            Guid? referenceId = null,
            string notes = "",
            DateTime? occurredAt = null)
        {
            return new StockMovement(
                Guid.NewGuid(),
                product.Id,
                product.Barcode,
                product.Name,
                occurredAt ?? DateTime.Now,
                kind,
                quantityBefore,
                quantityDelta,
                quantityAfter,
                CurrentActor,
                referenceId,
                notes);
        }

        public static StockMovement? CreateIfChanged(
            Product product,
            StockMovementKind kind,
            decimal quantityBefore,
            decimal quantityAfter,
            Guid? referenceId = null,
            string notes = "",
            DateTime? occurredAt = null)
        {
            // For example, 10 before and 7 after gives -3; equal quantities return null, so the
            // caller records no movement.
            var quantityDelta = quantityAfter - quantityBefore;
            if (quantityDelta == 0)
                return null;

            return Create(product, kind, quantityBefore, quantityDelta, quantityAfter, referenceId, notes, occurredAt);
        }
    }
}
