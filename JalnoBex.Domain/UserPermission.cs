/*
 * One bit per right, combined by OR. Each new bit must also be added to All, or the built-in admin
 * will not receive it.
 */
namespace JalnoBex.Domain;

[Flags]
public enum UserPermission
{
    None = 0,
    Sell = 1 << 0,
    ViewSales = 1 << 1,
    Products = 1 << 2,
    ImportProducts = 1 << 3,
    Cash = 1 << 4,
    Reports = 1 << 5,
    Settings = 1 << 6,
    ManageUsers = 1 << 7,
    All = Sell | ViewSales | Products | ImportProducts | Cash | Reports | Settings | ManageUsers
}
