using JalnoBex.Domain;

namespace JalnoBex.Application;

/// <summary>
/// Resultado de importar productos.
/// </summary>
public sealed class ImportProductsResult
{
    public ImportProductsResult(List<Product> products, int skippedByLimit)
    {
        Products = products;
        SkippedByLimit = skippedByLimit;
    }

    /// <summary>Productos válidos listos para insertar (respetando límites de licencia).</summary>
    public List<Product> Products { get; }

    /// <summary>Filas que se omitieron por alcanzar el tope de la licencia.</summary>
    public int SkippedByLimit { get; }
}
