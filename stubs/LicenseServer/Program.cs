/*
 * Stand-in for the licence server that LicenseApiClient calls. It listens on 127.0.0.1 (port from
 * the first argument, 5055 by default) and holds no licences: every POST to v1/licenses/activate
 * or v1/licenses/renew is looked up in that empty register and refused with a non-2xx status and
 * {"error":"..."}, the shape LicenseApiClient shows to the user. It never signs a licence.
 * Start: dotnet run --project stubs/LicenseServer -- 5055
 */
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5055;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Servidor de licencias (sustituto) en http://127.0.0.1:{port}");

while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url!.AbsolutePath.Trim('/');
    string body;
    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        body = reader.ReadToEnd();

    var (status, error) = context.Request.HttpMethod != "POST"
        ? (405, "Método no permitido.")
        : path switch
        {
            "v1/licenses/activate" => Refuse(body, "activation_code", "La clave de activación {0} no está registrada."),
            "v1/licenses/renew" => Refuse(body, "license_id", "La licencia {0} no está registrada; no se puede renovar."),
            _ => (404, "Ruta desconocida."),
        };
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} /{path} -> {status} {error}");

    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = error }));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

// A request without a readable key field is malformed (400); any key is unknown to the empty
// register (403).
static (int, string) Refuse(string body, string keyField, string unknownMessage)
{
    try
    {
        using var json = JsonDocument.Parse(body);
        if (json.RootElement.TryGetProperty(keyField, out var key) && key.ValueKind == JsonValueKind.String
            && json.RootElement.TryGetProperty("hardware_id", out var hardware) && hardware.ValueKind == JsonValueKind.String)
            return (403, string.Format(unknownMessage, key.GetString()));
    }
    catch (JsonException)
    {
    }
    return (400, $"Solicitud incompleta: faltan {keyField} o hardware_id.");
}
