/*
 * Builds a fixed-layout dialog that either registers a new product or edits an existing one,
 * depending on which constructor runs. _isEditMode must be set before InitializeComponent, because
 * the window size, the read-only barcode, the disabled stock field and the pricing button all
 * depend on it. In edit mode LoadProductData copies the product into the controls and into the
 * discount and wholesale fields, and after that only the pricing dialog changes those fields.
 * Saving builds one Product from the controls plus those fields and passes it to the add or the
 * update use case. The preview owns the thumbnails it generates and disposes them when they are
 * replaced and when the form closes.
 */
using System.Drawing;
using System.Windows.Forms;
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

public class AddProductForm : Form
{
    // Dependencias para agregar o editar
    private readonly AddProductUseCase _addProductUseCase;
    /// <summary>
    /// Each constructor assigns only the use case its own mode calls, so in add mode this field
    /// stays unassigned, and in edit mode _addProductUseCase does.
    /// </summary>
    private readonly UpdateProductUseCase _updateProductUseCase;
    private readonly Product? _productToEdit; // Si es null, es modo AGREGAR; si tiene datos, es modo EDITAR
    private readonly bool _isEditMode;

    // Componentes visuales
    private TextBox txtBarcode = null!;
    private TextBox txtName = null!;
    private NumericUpDown numCostPrice = null!;
    private NumericUpDown numRetailPrice = null!;
    private ComboBox cboUnit = null!;
    private NumericUpDown numStock = null!;
    private NumericUpDown numMinStock = null!;
    private NumericUpDown numDesiredStock = null!;
    private ZoomImage previewImage = null!;
    /// <summary>
    /// JPEG thumbnail bytes stored with the product, where null means no picture. The picker sets
    /// it, Quitar clears it, and edit mode loads it from the product.
    /// </summary>
    private byte[]? _imageBytes;
    private Button btnSave = null!;
    private Button? btnPricing;
    /// <summary>
    /// These discount and wholesale settings are not shown as controls. They keep their defaults in
    /// add mode, come from the product in edit mode, and change only when the pricing dialog
    /// returns OK.
    /// </summary>
    private DiscountKind _discountKind;
    private decimal _discountValue;
    private DateOnly? _discountStartsOn;
    private DateOnly? _discountEndsOn;
    private decimal? _wholesalePrice;
    private decimal? _wholesaleMinQuantity;

    // Constructor para AGREGAR
    public AddProductForm(AddProductUseCase addProductUseCase)
    {
        _addProductUseCase = addProductUseCase;
        _isEditMode = false;
        InitializeComponent();
    }

    // Constructor para EDITAR
    public AddProductForm(UpdateProductUseCase updateProductUseCase, Product productToEdit)
    {
        _updateProductUseCase = updateProductUseCase;
        _productToEdit = productToEdit;
        _isEditMode = true;
        InitializeComponent();
        // Runs after InitializeComponent because it writes into the controls created there.
        LoadProductData(); // Carga los datos en los campos si es edición
    }

    /// <summary>
    /// Edit mode makes the window 60 px taller and moves Save from y=560 to y=610, which frees
    /// y=560 for the pricing button.
    /// </summary>
    private void InitializeComponent()
    {
        Text = _isEditMode ? "Editar Producto - Posly" : "Registrar Nuevo Producto - Posly";
        Size = new Size(420, _isEditMode ? 760 : 700);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        int labelX = 30;
        int inputX = 150;

        // Campo: Código de Barras
        Label lblBarcode = new Label { Text = "Código de Barras:", Location = new Point(labelX, 30), Size = new Size(110, 20) };
        txtBarcode = new TextBox { Location = new Point(inputX, 28), Size = new Size(200, 25) };
        if (_isEditMode) txtBarcode.ReadOnly = true; // En edición no permitimos cambiar el ID de barras

        // Campo: Nombre
        Label lblName = new Label { Text = "Nombre:", Location = new Point(labelX, 80), Size = new Size(110, 20) };
        txtName = new TextBox { Location = new Point(inputX, 78), Size = new Size(200, 25) };

        // Campo: Costo
        Label lblCost = new Label { Text = "Costo (por ud.):", Location = new Point(labelX, 130), Size = new Size(120, 20) };
        numCostPrice = new NumericUpDown { Location = new Point(inputX, 128), Size = new Size(200, 25), DecimalPlaces = 2, Maximum = 99999 };

        // Campo: Precio Venta
        Label lblRetail = new Label { Text = "Venta (por ud.):", Location = new Point(labelX, 180), Size = new Size(120, 20) };
        numRetailPrice = new NumericUpDown { Location = new Point(inputX, 178), Size = new Size(200, 25), DecimalPlaces = 2, Maximum = 99999 };

        // Campo: Unidad de medida
        Label lblUnit = new Label { Text = "Unidad:", Location = new Point(labelX, 230), Size = new Size(110, 20) };
        cboUnit = new ComboBox { Location = new Point(inputX, 228), Size = new Size(200, 25), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var unit in Enum.GetValues<UnitOfMeasure>())
            cboUnit.Items.Add(unit.DisplayName());
        cboUnit.SelectedIndex = 0; // Pieza (la opción por defecto)
        cboUnit.SelectedIndexChanged += (_, _) => ApplyStockDecimalsForSelectedUnit();

        // Campo: Stock Actual
        Label lblStock = new Label { Text = "Stock Actual:", Location = new Point(labelX, 280), Size = new Size(110, 20) };
        numStock = new NumericUpDown { Location = new Point(inputX, 278), Size = new Size(200, 25), Maximum = 999999, DecimalPlaces = 0 };
        if (_isEditMode) numStock.Enabled = false; // En edición el stock se modifica con auditoría, no aquí

        // Campo: Stock Mínimo
        Label lblMinStock = new Label { Text = "Stock Mínimo:", Location = new Point(labelX, 330), Size = new Size(110, 20) };
        numMinStock = new NumericUpDown { Location = new Point(inputX, 328), Size = new Size(200, 25), Maximum = 999999, DecimalPlaces = 0 };

        // Campo: Stock deseado (objetivo tras resurtir; base del sugerido de compra)
        Label lblDesiredStock = new Label { Text = "Stock Deseado:", Location = new Point(labelX, 380), Size = new Size(110, 20) };
        numDesiredStock = new NumericUpDown { Location = new Point(inputX, 378), Size = new Size(200, 25), Maximum = 999999, DecimalPlaces = 0 };

        Label lblMinStockHint = new Label
        {
            Text = "Mínimo = 0 desactiva la alerta. Deseado se usa para el sugerido de compra.",
            Location = new Point(labelX, 415),
            Size = new Size(340, 36),
            ForeColor = Color.DimGray
        };

        // Campo: Imagen (opcional)
        Label lblImage = new Label { Text = "Imagen:", Location = new Point(labelX, 470), Size = new Size(110, 20) };
        previewImage = new ZoomImage { Location = new Point(inputX, 466), Size = new Size(72, 72), ShowBorder = true };
        ShowPreview(null);
        Button btnPickImage = new Button { Text = "Elegir", Location = new Point(inputX + 80, 466), Size = new Size(120, 28) };
        btnPickImage.Click += BtnPickImage_Click;
        Button btnRemoveImage = new Button { Text = "Quitar", Location = new Point(inputX + 80, 500), Size = new Size(120, 28) };
        btnRemoveImage.Click += (_, _) => { _imageBytes = null; ShowPreview(null); };

        // Botón de Guardar
        btnSave = new Button
        {
            Text = _isEditMode ? "Guardar Cambios" : "Guardar Producto",
            Location = new Point(labelX, _isEditMode ? 610 : 560),
            Size = new Size(320, 40),
            BackColor = _isEditMode ? Color.LightGoldenrodYellow : Color.LightBlue,
            Font = new Font("Arial", 10, FontStyle.Bold)
        };
        btnSave.Click += BtnSave_Click;

        // Solo en EDICIÓN se configuran precios especiales.
        if (_isEditMode)
        {
            btnPricing = new Button
            {
                Text = "Precios especiales...",
                Location = new Point(labelX, 560),
                Size = new Size(320, 36)
            };
            btnPricing.Click += BtnPricing_Click;
        }

        FormClosed += (_, _) => ReleasePreview();

        Controls.AddRange(new Control[]
        {
            lblBarcode, txtBarcode,
            lblName, txtName,
            lblCost, numCostPrice,
            lblRetail, numRetailPrice,
            lblUnit, cboUnit,
            lblStock, numStock,
            lblMinStock, numMinStock,
            lblDesiredStock, numDesiredStock,
            lblMinStockHint,
            lblImage, previewImage, btnPickImage, btnRemoveImage,
            btnSave
        });
        if (btnPricing != null) Controls.Add(btnPricing);
    }

    /// <summary>
    /// Abre el diálogo de descuento y precio mayoreo en memoria. Los valores del
    /// formulario principal no se tocan hasta confirmar, de modo que cancelar no
    /// modifica nada y el botón "Guardar Cambios" persiste precios y costo juntos
    /// en un único Update.
    /// </summary>
    private void BtnPricing_Click(object? sender, EventArgs e)
    {
        // The pricing button is created only in edit mode, so this guard only keeps _productToEdit
        // non-null for the dialog.
        if (_productToEdit == null) return;

        // The dialog receives the cost, retail price and unit currently on screen, even if they
        // are unsaved, not the values stored in the product.
        using var dialog = new ProductPricingForm(
            _productToEdit,
            numCostPrice.Value, numRetailPrice.Value, SelectedUnit(),
            _discountKind, _discountValue, _discountStartsOn, _discountEndsOn,
            _wholesalePrice, _wholesaleMinQuantity);

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // All six values are taken together, so a confirmed dialog never leaves a mix of old and
        // new pricing settings.
        _discountKind = dialog.DiscountKind;
        _discountValue = dialog.DiscountValue;
        _discountStartsOn = dialog.DiscountStartsOn;
        _discountEndsOn = dialog.DiscountEndsOn;
        _wholesalePrice = dialog.WholesalePrice;
        _wholesaleMinQuantity = dialog.WholesaleMinQuantity;
    }

    private void BtnPickImage_Click(object? sender, EventArgs e)
    {
        using var picker = new OpenFileDialog
        {
            Title = "Elegir imagen del producto",
            Filter = "Imágenes (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // _imageBytes is assigned only if encoding succeeds, so a file that cannot be read
            // keeps the previous picture and the error is only shown.
            _imageBytes = ProductImages.EncodeThumbnail(picker.FileName);
            ShowPreview(_imageBytes);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo leer la imagen.\n\n" + ex.Message, "Imagen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ShowPreview(byte[]? jpeg)
    {
        var current = previewImage.Picture;
        // The new image is set before the old one is disposed, so the control never holds a
        // disposed image. Null or empty bytes show the placeholder.
        previewImage.Picture = jpeg is { Length: > 0 } ? ProductImages.ForGrid(jpeg) : ProductImages.Placeholder;
        // Los thumbnails son copias generadas; el placeholder es compartido y no se libera.
        if (current is not null && !ReferenceEquals(current, ProductImages.Placeholder))
            current.Dispose();
    }

    /// <summary>
    /// Runs on FormClosed. It detaches the picture first and then disposes it, skipping the shared
    /// placeholder.
    /// </summary>
    private void ReleasePreview()
    {
        var current = previewImage.Picture;
        previewImage.Picture = null;
        if (current is not null && !ReferenceEquals(current, ProductImages.Placeholder))
            current.Dispose();
    }

    // Carga la info del producto seleccionado en los campos de texto
    private void LoadProductData()
    {
        if (_productToEdit != null)
        {
            txtBarcode.Text = _productToEdit.Barcode;
            txtName.Text = _productToEdit.Name;
            numCostPrice.Value = _productToEdit.CostPrice;
            numRetailPrice.Value = _productToEdit.RetailPrice;
            // Treats the combo index and the enum value as the same number, as SelectedUnit does
            // in reverse. This holds while the UnitOfMeasure values run 0, 1, 2… in the order
            // Enum.GetValues filled the combo.
            cboUnit.SelectedIndex = (int)_productToEdit.Unit;
            // Decimals are applied before the stock values are written, so fractional quantities
            // such as 2.5 show their decimals instead of a rounded display.
            ApplyStockDecimalsForSelectedUnit();
            // NumericUpDown throws when Value exceeds Maximum, so a larger stored quantity first
            // raises its field's Maximum; a stock of 1500000 then shows and saves unchanged.
            numStock.Maximum = Math.Max(numStock.Maximum, _productToEdit.Stock);
            numMinStock.Maximum = Math.Max(numMinStock.Maximum, _productToEdit.MinStock);
            numDesiredStock.Maximum = Math.Max(numDesiredStock.Maximum, _productToEdit.DesiredStock);
            numStock.Value = _productToEdit.Stock;
            numMinStock.Value = _productToEdit.MinStock;
            numDesiredStock.Value = _productToEdit.DesiredStock;
            _imageBytes = _productToEdit.Image;
            _discountKind = _productToEdit.DiscountKind;
            _discountValue = _productToEdit.DiscountValue;
            _discountStartsOn = _productToEdit.DiscountStartsOn;
            _discountEndsOn = _productToEdit.DiscountEndsOn;
            _wholesalePrice = _productToEdit.WholesalePrice;
            _wholesaleMinQuantity = _productToEdit.WholesaleMinQuantity;
            ShowPreview(_imageBytes);
        }
    }

    /// <summary>
    /// Falls back to Piece when nothing is selected (index -1).
    /// </summary>
    private UnitOfMeasure SelectedUnit() =>
        cboUnit.SelectedIndex < 0 ? UnitOfMeasure.Pieza : (UnitOfMeasure)cboUnit.SelectedIndex;

    private void ApplyStockDecimalsForSelectedUnit()
    {
        var places = SelectedUnit().MaxDecimalPlaces();
        // Units that allow decimals step by 0.001 and whole units step by 1, and all three stock
        // fields share the setting.
        var step = places > 0 ? 0.001m : 1m;
        foreach (var numeric in new[] { numStock, numMinStock, numDesiredStock })
        {
            numeric.DecimalPlaces = places;
            numeric.Increment = step;
        }
    }

    // Guarda el producto (Agrega o Edita dependiendo del modo)
    private void BtnSave_Click(object? sender, EventArgs e)
    {
        try
        {
            // Creamos el objeto del dominio con los valores de los campos
            var id = _isEditMode ? _productToEdit!.Id : Guid.NewGuid();
            var unit = SelectedUnit();
            // Edit mode reuses the existing Id and add mode creates a new Guid. Barcode and name
            // are trimmed, and anything thrown by Product or the use case is shown by the catch
            // while the form stays open.
            var productData = new Product(
                id,
                txtBarcode.Text.Trim(),
                txtName.Text.Trim(),
                numCostPrice.Value,
                numRetailPrice.Value,
                numStock.Value, // Para edición no se actualiza stock aquí, solo se usa para crear nuevo
                unit,
                numMinStock.Value,
                numDesiredStock.Value,
                isActive: true, // El producto sigue activo al editar
                image: _imageBytes,
                discountKind: _discountKind,
                discountValue: _discountValue,
                discountStartsOn: _discountStartsOn,
                discountEndsOn: _discountEndsOn,
                wholesalePrice: _wholesalePrice,
                wholesaleMinQuantity: _wholesaleMinQuantity);

            if (_isEditMode)
            {
                _updateProductUseCase.Execute(productData);
                MessageBox.Show("¡Producto actualizado con éxito!", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                _addProductUseCase.Execute(productData);
                MessageBox.Show("¡Producto registrado con éxito!", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // OK tells the caller of ShowDialog that a product was stored.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Reached only on failure, so the form stays open with its entries intact.
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
