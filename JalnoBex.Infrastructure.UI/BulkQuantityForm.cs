/*
 * Builds a dialog that asks how much of a product to sell, limited by the available stock and the
 * unit's decimal places; callers read Quantity after an OK result. For kilograms with a configured
 * serial port, it starts a SerialScaleReader when shown and displays each reading. Usar peso then
 * copies the last stable weight, or else the latest one, into the field. The reader is released
 * when the form closes or when it fails to start.
 */
using JalnoBex.Domain;
using JalnoBex.Infrastructure.UI.Printing;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Small dialog that asks for the quantity of a bulk (non-piece) product, e.g. 2.5 m of cable,
/// showing the unit and the available stock.
/// </summary>
public sealed class BulkQuantityForm : Form
{
    private readonly NumericUpDown _numQty;
    private readonly int _decimalPlaces;

    public decimal Quantity => _numQty.Value;

    public BulkQuantityForm(string productName, UnitOfMeasure unit, decimal maxStock, string? scalePort = null, int scaleBaudRate = 9600)
    {
        // The scale is used only for kilograms and only when a port name is given; every other
        // case gets the smaller manual layout.
        var usaBascula = unit == UnitOfMeasure.Kilogramo && !string.IsNullOrWhiteSpace(scalePort);

        Text = "Cantidad a vender";
        Size = usaBascula ? new Size(420, 280) : new Size(360, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // Precision and granularity per unit.
        _decimalPlaces = unit.MaxDecimalPlaces();
        var increment = _decimalPlaces > 0 ? 0.001m : 1m;
        // A stock of 0 or less removes the cap (999999). A very small stock is raised to one step
        // so Maximum never falls below Minimum; for example, 0.0004 kg becomes 0.001.
        var maximum = maxStock > 0m ? maxStock : 999999m;
        if (maximum < increment) maximum = increment;
        // Default one unit, unless the stock is below that.
        var quantityDefault = _decimalPlaces > 0 ? Math.Min(1m, maximum) : 1m;
        if (quantityDefault < increment) quantityDefault = increment;

        var lblInfo = new Label
        {
            Text = $"{productName}\nUnidad: {unit.DisplayName()}  |  Disponible: {unit.FormatQuantity(maxStock)}",
            Location = new Point(20, 15),
            Size = new Size(usaBascula ? 370 : 300, 45),
            Font = new Font("Arial", 9, FontStyle.Bold)
        };

        var lblQty = new Label { Text = $"Cantidad ({unit.DisplaySuffix()}):", Location = new Point(20, 75), Size = new Size(140, 20) };

        // Minimum and Maximum are set before Value, whose setter throws for a value outside that
        // range.
        _numQty = new NumericUpDown
        {
            Location = new Point(170, 73),
            Size = new Size(140, 25),
            DecimalPlaces = _decimalPlaces,
            Increment = increment,
            Minimum = increment,
            Maximum = maximum,
            Value = quantityDefault
        };

        int botonesY = 115;
        if (usaBascula)
        {
            _lblWeight = new Label
            {
                Text = "Peso en báscula: esperando…",
                Location = new Point(20, 112),
                Size = new Size(370, 22),
                Font = new Font("Arial", 9, FontStyle.Bold)
            };
            var btnUsarPeso = new Button { Text = "Usar peso", Location = new Point(20, 142), Size = new Size(110, 32) };
            btnUsarPeso.Click += (_, _) => ApplyScaleWeight();
            Controls.Add(_lblWeight);
            Controls.Add(btnUsarPeso);
            // The buttons move down to y=190 to make room for the weight label and Usar peso.
            botonesY = 190;

            // Se lee la bascula al mostrarse el dialogo y se suelta al cerrarlo.
            Shown += (_, _) => StartScale(scalePort!, scaleBaudRate);
            // The reader starts on Shown, when the window handle exists, so BeginInvoke in
            // OnWeightReceived can post updates; FormClosed releases the port.
            FormClosed += (_, _) => StopScale();
        }

        var btnOk = new Button { Text = "Añadir", DialogResult = DialogResult.OK, Location = new Point(usaBascula ? 140 : 80, botonesY), Size = new Size(90, 32) };
        var btnCancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(usaBascula ? 240 : 180, botonesY), Size = new Size(90, 32) };

        // Enter confirms and Esc cancels through the buttons' DialogResult values.
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        Controls.AddRange(new Control[] { lblInfo, lblQty, _numQty, btnOk, btnCancel });
    }

    // --- Pesaje automatico en kg: lee la bascula mientras se ve el dialogo. ---
    // Moviendo los eventos al hilo de la UI (BeginInvoke) sobre un SerialScaleReader.

    /// <summary>Ultimo peso estable recibido en kg, si lo hay.</summary>
    private decimal? _lastStable;
    /// <summary>Ultimo peso recibido en kg (aunque sea inestable).</summary>
    private decimal? _lastWeight;
    private readonly Label? _lblWeight;
    /// <summary>
    /// Non-null only between a successful StartScale and StopScale.
    /// </summary>
    private SerialScaleReader? _scale;

    private void StartScale(string port, int baudRate)
    {
        try
        {
            _scale = new SerialScaleReader();
            _scale.WeightReceived += OnWeightReceived;
            _scale.Start(port, baudRate);
        }
        catch (Exception ex)
        {
            // On failure the partly started reader is released, and the dialog stays usable for
            // manual entry.
            StopScale();
            if (_lblWeight is not null) _lblWeight.Text = "Báscula no disponible. Captura la cantidad a mano.";
            MessageBox.Show(ex.Message, "Báscula", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnWeightReceived(object? sender, ScaleReading reading)
    {
        // Readings can arrive off the UI thread. After disposal they are ignored; otherwise they
        // are posted to the UI thread before any field or label is touched.
        if (IsDisposed) return;

        BeginInvoke(new Action(() =>
        {
            _lastWeight = reading.Kilograms;
            // An unstable reading updates only _lastWeight, so Usar peso keeps the last settled
            // value while the load is still moving.
            if (reading.Stable) _lastStable = reading.Kilograms;

            if (_lblWeight is null) return;

            var estado = reading.Stable ? "estable" : "inestable";
            _lblWeight.Text = $"Peso en báscula: {reading.Kilograms.ToString("0.###")} kg ({estado})";
        }));
    }

    /// <summary>Copia el ultimo peso estable (o el mas reciente) a la cantidad, acotado a [min,max].</summary>
    private void ApplyScaleWeight()
    {
        // Uses the last stable weight, falling back to the latest. If there is none yet, or it is
        // zero or negative, a notice is shown and the quantity is left unchanged.
        var peso = _lastStable ?? _lastWeight;
        if (peso is null or <= 0m)
        {
            MessageBox.Show("Aún no hay un peso válido de la báscula.", "Báscula", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Rounds to the unit's decimals and then clamps. For example, 1.2345 kg becomes 1.235,
        // while 0.0004 kg rounds to 0 and is raised to the 0.001 minimum.
        var value = Math.Round(peso.Value, _decimalPlaces, MidpointRounding.AwayFromZero);
        if (value < _numQty.Minimum) value = _numQty.Minimum;
        if (value > _numQty.Maximum) value = _numQty.Maximum;
        _numQty.Value = value;
    }

    private void StopScale()
    {
        if (_scale is null) return;
        // Unsubscribes before disposing so no later reading reaches a closing form. The null check
        // lets a failed start be followed by FormClosed without a second release.
        _scale.WeightReceived -= OnWeightReceived;
        _scale.Dispose();
        _scale = null;
    }
}
