/*
 * Units products are counted in, where only Metro, Kilogramo and Litro take decimal quantities.
 */
namespace JalnoBex.Domain;

public enum UnitOfMeasure
{
    Pieza = 0,

    Metro = 1,

    Kilogramo = 2,

    Litro = 3,

    Juego = 4,

    Paquete = 5
}
