namespace JalnoBex.Application
{
    /// <summary>
    /// Ceilings enforced while the app is running in free-trial mode.
    /// </summary>
    public static class FreeTierLimits
    {
        /// <summary>Maximum number of active products (catalog) in free mode.</summary>
        public const int ProductLimit = 100;

        /// <summary>Upsell shown with the trial-expired paywall.</summary>
        public const string PremiumUpsell =
            "La prueba gratis dura 14 días y permite hasta 100 productos. Para seguir usando Posly sin límite de productos y con respaldo en la nube, activa una licencia mensual, anual o vitalicia.";
    }
}
