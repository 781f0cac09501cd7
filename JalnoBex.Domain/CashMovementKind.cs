/*
 * Direction of a cash movement: into or out of the register.
 */
namespace JalnoBex.Domain;

public enum CashMovementKind
{
    Entrada,
    Salida
}
