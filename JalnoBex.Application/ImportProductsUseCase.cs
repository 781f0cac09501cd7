/*
 * Reads a product CSV, checks its header, parses each row into a new Product, and returns those
 * products with the count of rows left out by the free plan's cap. Nothing is saved here. The
 * header fixes the first five columns and may add Unit, MinStock and DesiredStock in any order;
 * the positions found for these drive how each row is read. Each barcode is checked against the
 * repository and against the rows already accepted. Any bad row throws, so the caller gets either
 * every product within the cap or none.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class ImportProductsUseCase
{
    private readonly IProductRepository _productRepository;
    private readonly ISubscriptionService _subscriptionService;

    public ImportProductsUseCase(IProductRepository productRepository, ISubscriptionService subscriptionService)
    {
        _productRepository = productRepository;
        _subscriptionService = subscriptionService;
    }

    public ImportProductsResult Execute(string csvPath)
    {
        var lines = File.ReadAllLines(csvPath);
        // A file that is empty or holds only a header is rejected here. ReadAllLines keeps blank
        // lines, so a header followed only by empty lines passes this check and yields zero
        // products.
        if (lines.Length <= 1)
        {
            throw new InvalidOperationException("El archivo CSV está vacío o solo contiene el encabezado.");
        }

        var headerLine = lines[0].Trim();
        var headerCols = headerLine.Split(',').Select(h => h.Trim()).ToArray();

        var requiredHeader = new[] { "Barcode", "Name", "CostPrice", "RetailPrice", "Stock" };
        // The five required names must open the header in exactly this order, compared
        // case-insensitively; the loop below may still clear the flag.
        bool validHeader = headerCols.Length >= requiredHeader.Length &&
                            requiredHeader.Select((name, i) => string.Equals(headerCols[i], name, StringComparison.OrdinalIgnoreCase)).All(x => x);
        int colUnit = -1, colMin = -1, colDesired = -1;
        // Columns after the fifth may only be Unit, MinStock or DesiredStock, in any order, and
        // any other name rejects the file. If one of them appears twice, its later position is
        // used.
        for (int c = requiredHeader.Length; c < headerCols.Length; c++)
        {
            if (string.Equals(headerCols[c], "Unit", StringComparison.OrdinalIgnoreCase)) colUnit = c;
            else if (string.Equals(headerCols[c], "MinStock", StringComparison.OrdinalIgnoreCase)) colMin = c;
            else if (string.Equals(headerCols[c], "DesiredStock", StringComparison.OrdinalIgnoreCase)) colDesired = c;
            else { validHeader = false; break; }
        }
        if (!validHeader)
        {
            throw new FormatException("La estructura del archivo CSV es incorrecta.\n\nDebe tener este encabezado (Unit, MinStock y DesiredStock son opcionales):\nBarcode,Name,CostPrice,RetailPrice,Stock\no\nBarcode,Name,CostPrice,RetailPrice,Stock,Unit\no\nBarcode,Name,CostPrice,RetailPrice,Stock,Unit,MinStock,DesiredStock");
        }

        // Límite del plan gratuito: los productos que excedan el
        // cupo se omiten y se reportan: el CSV manda pero el límite del plan se respeta.
        int remainingSlots = int.MaxValue;
        // On the free tier the cap is 100 products in total, so with 95 already stored only the
        // first 5 valid rows are kept. Other tiers leave the slot count at int.MaxValue.
        if (_subscriptionService.GetCurrentTier() == SubscriptionTier.Free)
        {
            int current = _productRepository.GetTotalCount();
            remainingSlots = Math.Max(0, 100 - current);
        }

        var products = new List<Product>();
        int skipped = 0;
        int expectedColumns = headerCols.Length;

        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Capacidad agotada: estas filas cuentan como omitidas sin tocarse (evita la consulta).
            if (products.Count >= remainingSlots)
            {
                // Rows past the cap are counted without being parsed, so a malformed row there
                // never aborts the import.
                skipped++;
                continue;
            }

            var cols = line.Split(',');
            // Rows with fewer fields than the header throw outside the try, so their message is
            // not rewrapped; fields beyond the header's count are ignored.
            if (cols.Length < expectedColumns)
            {
                throw new DataMisalignedException($"Error en la línea {i + 1}: La fila no contiene las {expectedColumns} columnas requeridas.");
            }

            try
            {
                var barcode = cols[0].Trim();
                var name = cols[1].Trim();
                
                // decimal.TryParse uses the current culture, so the expected decimal separator
                // follows the machine's settings.
                if (!decimal.TryParse(cols[2].Trim(), out decimal costPrice))
                {
                    throw new FormatException($"El precio de costo '{cols[2]}' no es un número válido.");
                }

                if (!decimal.TryParse(cols[3].Trim(), out decimal retailPrice))
                {
                    throw new FormatException($"El precio de venta '{cols[3]}' no es un número válido.");
                }

                if (!decimal.TryParse(cols[4].Trim(), out decimal stock))
                {
                    throw new FormatException($"El stock '{cols[4]}' no es un número válido.");
                }

                // Without a Unit column every product defaults to Piece; MinStock and DesiredStock
                // default to zero.
                var unit = UnitOfMeasure.Pieza;
                if (colUnit >= 0)
                {
                    var unitText = cols[colUnit].Trim();
                    if (!UnitOfMeasureExtensions.TryParse(unitText, out unit))
                    {
                        throw new FormatException($"La unidad '{unitText}' no es válida. Use: Pieza, Metro, Kilogramo, Litro, Juego, Paquete.");
                    }
                }
                decimal minStock = 0m;
                if (colMin >= 0 && !decimal.TryParse(cols[colMin].Trim(), out minStock))
                {
                    throw new FormatException($"El stock mínimo '{cols[colMin]}' no es un número válido.");
                }
                decimal desiredStock = 0m;
                if (colDesired >= 0 && !decimal.TryParse(cols[colDesired].Trim(), out desiredStock))
                {
                    throw new FormatException($"El stock deseado '{cols[colDesired]}' no es un número válido.");
                }

                var existing = _productRepository.GetByBarcode(barcode);
                if (existing != null)
                {
                    throw new InvalidOperationException($"El código de barras '{barcode}' ya existe registrado en el sistema.");
                }

                // Duplicates within the file are found by exact, case-sensitive comparison of the
                // trimmed barcode.
                if (products.Any(p => p.Barcode == barcode))
                {
                    throw new InvalidOperationException($"El código de barras '{barcode}' está duplicado dentro del mismo archivo CSV.");
                }

                var product = new Product(
                    Guid.NewGuid(),
                    barcode,
                    name,
                    costPrice,
                    retailPrice,
                    stock,
                    unit,
                    minStock,
                    desiredStock
                );

                products.Add(product);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Error de validación en la línea {i + 1} ({cols[1]}):\n{ex.Message}\n\nNo se importó ningún producto.");
            }
        }
        // Skipped counts only the non-blank rows left out by the cap.
        return new ImportProductsResult(products, skipped);
    }
}
