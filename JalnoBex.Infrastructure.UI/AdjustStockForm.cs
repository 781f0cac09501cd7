/*
 * Shows one product's current stock and takes the physically counted quantity, which replaces the
 * stock through the adjust-stock use case after a Yes/No confirmation. The input uses the unit's
 * decimal places and starts at the current stock, capped at 999999.
 */
using System.Drawing;
using System.Windows.Forms;
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

public class AdjustStockForm : Form
{
    private readonly AdjustStockUseCase _adjustStockUseCase;
    private readonly Product _product;

    private NumericUpDown numNewStock = null!;
    private Button btnSave = null!;

    public AdjustStockForm(AdjustStockUseCase adjustStockUseCase, Product product)
    {
        _adjustStockUseCase = adjustStockUseCase;
        _product = product;
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Text = "Auditoría de Inventario - Posly";
        Size = new Size(400, 260);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // Muestra del estado actual del producto
        var currentStock = _product.Unit.FormatQuantity(_product.Stock);
        Label lblInfo = new Label
        {
            Text = $"Producto: {_product.Name}\nCódigo: {_product.Barcode}\nUnidad: {_product.Unit.DisplayName()}\nStock Actual: {currentStock}",
            Location = new Point(25, 20),
            Size = new Size(340, 75),
            Font = new Font("Arial", 9, FontStyle.Bold)
        };

        // Campo para indicar el stock real contado físicamente
        Label lblNewStock = new Label { Text = $"Cantidad Real ({_product.Unit.DisplaySuffix()}):", Location = new Point(25, 110), Size = new Size(160, 20), Font = new Font("Arial", 10) };
        var stockDecimals = _product.Unit.MaxDecimalPlaces();
        numNewStock = new NumericUpDown 
        { 
            Location = new Point(195, 108), 
            Size = new Size(150, 25), 
            Maximum = 999999, 
            DecimalPlaces = stockDecimals,
            Increment = stockDecimals > 0 ? 0.001m : 1m,
            Value = Math.Min(999999, _product.Stock)
        };

        // Botón de confirmar corrección
        btnSave = new Button
        {
            Text = "Confirmar Ajuste (Auditoría)",
            Location = new Point(25, 160),
            Size = new Size(320, 38),
            BackColor = Color.LightCoral,
            Font = new Font("Arial", 10, FontStyle.Bold)
        };
        btnSave.Click += BtnSave_Click;

        Controls.AddRange(new Control[]
        {
            lblInfo, lblNewStock, numNewStock,
            btnSave
        });
    }

    private void BtnSave_Click(object? sender, EventArgs e)
    {
        try
        {
            // Capturamos el valor ingresado en el control visual
            decimal nuevaCantidadIngresada = numNewStock.Value;

            // Both quantities are formatted by the product's unit, so the confirmation shows them
            // the same way as the info label.
            var currentText = _product.Unit.FormatQuantity(_product.Stock);
            var newText = _product.Unit.FormatQuantity(nuevaCantidadIngresada);

            // Recuadro de confirmacion antes de ejecutar la auditoria
            var confirm = MessageBox.Show(
                $"¿Seguro que deseas cambiar el stock de '{_product.Name}' de {currentText} a {newText}?",
                "Confirmar Movimiento de Auditoría",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Answering No does nothing and leaves the dialog open for another value.
            if (confirm == DialogResult.Yes)
            {
                // Pasamos 3 parámetros: Código de Barras, Cantidad NUEVA (decimal) y Nota (string)
                _adjustStockUseCase.Execute(
                    _product.Barcode,
                    nuevaCantidadIngresada,
                    ""
                );

                MessageBox.Show("¡Inventario auditado y corregido con éxito!", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // OK is set only after the use case returns. Any failure goes to the catch, and
                // the form stays open.
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error en Auditoría", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
