/*
 * Stand-in for the certificate store's REST API, not the store itself: a small server on this
 * machine that LanvoZo can be pointed at (the registry value api_url) to run and test its jobs.
 * It serves under /api the paths, methods and JSON members that src/api/all.cs uses, for the one
 * account in data.json, whose order dates are day offsets from the stub's start. Changes live in
 * memory while it runs. Requests are signed by the stub's own CA, made at start.
 * Start: dotnet run --project stubs/CertStore -- --urls http://127.0.0.1:5080
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

// Loads data.json into an in-memory Store, rejects any /api request other than /api/app-info whose
// X-Auth-Token header differs from api_key, and maps each endpoint onto a Store method, which
// reads or changes orders under a lock on the order table. An order in one of the CSR states takes
// a request and becomes requested. Resend then signs that request with the CA made in the Store
// constructor and publishes the order. A published order holds at most one pending reissue
// request, which resend signs and cancelReissue drops. Setting reissueCsr rewrites reissue_pending
// in the order's JSON, and sign clears it. /update serves the file named by update_file, or 404
// when it is absent.
var app = WebApplication.CreateBuilder(args).Build();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "data.json")))!.AsObject();
var store = new Store(data);

app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api") && context.Request.Path != "/api/app-info" && context.Request.Headers["X-Auth-Token"] != (string?)data["api_key"])
    {
        await Store.error(401, "Invalid API key").ExecuteAsync(context);
        return;
    }
    await next(context);
});

var api = app.MapGroup("/api");
api.MapGet("/product/app-list", () => Store.json(new JsonObject { ["products"] = data["products"]!.DeepClone() }));
api.MapGet("/order/list", store.list);
api.MapGet("/order/order_id/{id:int}", store.detail);
api.MapPut("/order/order_id/{id:int}", (int id, CsrInfo body) => store.sendCsr(id, body.csr));
api.MapPut("/certificate/order_id/{id:int}/resend", store.resend);
api.MapPost("/certificate/order_id/{id:int}/reissue", (int id, CsrInfo body) => store.reissue(id, body.csr));
api.MapPut("/certificate/order_id/{id:int}/cancel-reissue", store.cancelReissue);
api.MapGet("/certificate/order_id/{id:int}/format/{format}", store.download);
api.MapGet("/app-info", (HttpRequest request) => Store.json(new JsonObject
{
    ["version"] = (string?)data["version"],
    ["url"] = request.Scheme + "://" + request.Host + "/update"
}));
app.MapGet("/update", () =>
{
    string path = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, (string)data["update_file"]!));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();

record CsrInfo(string? csr);

class Order
{
    public JsonObject json = null!;
    public string? certificatePem;
    private string? _reissueCsr;

    // The request of a pending reissue; reissue_pending follows it.
    public string? reissueCsr
    {
        get { return _reissueCsr; }
        set
        {
            _reissueCsr = value;
            json["reissue_pending"] = value != null;
        }
    }

    public string state
    {
        get { return (string)json["state"]!; }
        set { json["state"] = value; }
    }

    public string domain
    {
        get { return (string)json["domain"]!; }
    }
}

class Store
{
    private static readonly string[] DATE_MEMBERS = { "inserted", "published", "expired", "certificate_valid_from", "certificate_valid_till" };
    // The states in which the program offers to create a request.
    private static readonly string[] CSR_STATES = { "accepted", "awaiting_payment", "payment_reminder_1", "payment_reminder_2", "paid" };

    private readonly X509Certificate2 _ca;
    private readonly Dictionary<int, Order> _orders = new Dictionary<int, Order>();

    public Store(JsonObject data)
    {
        var caRequest = new CertificateRequest("CN=CertStore Stub CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _ca = caRequest.CreateSelfSigned(DateTime.Now.AddYears(-2), DateTime.Now.AddYears(5));

        foreach (var node in data["orders"]!.AsArray())
        {
            var order = new Order { json = node!.DeepClone().AsObject() };
            foreach (string member in DATE_MEMBERS)
            {
                if (order.json[member] != null)
                {
                    order.json[member] = date(DateTime.Now.AddDays((int)order.json[member]!));
                }
            }
            foreach (var contact in data["contacts"]!.AsObject())
            {
                order.json.TryAdd(contact.Key, contact.Value!.DeepClone());
            }

            bool reissuePending = order.json["reissue_pending"]?.GetValue<bool>() == true;
            if (order.state == "requested" || order.state == "published")
            {
                order.json["csr"] = makeRequest(order.domain);
            }
            if (order.state == "published")
            {
                sign(order, (string)order.json["csr"]!, DateTime.Parse((string)order.json["certificate_valid_from"]!), DateTime.Parse((string)order.json["certificate_valid_till"]!));
            }
            if (reissuePending)
            {
                order.reissueCsr = makeRequest(order.domain);
            }
            _orders[(int)order.json["order_id"]!] = order;
        }
    }

    public static IResult json(JsonNode node)
    {
        return Results.Text(node.ToJsonString(), "application/json");
    }

    public static IResult error(int status, string message)
    {
        return Results.Text(new JsonObject { ["error"] = new JsonArray(message) }.ToJsonString(), "application/json", null, status);
    }

    public IResult list()
    {
        lock (_orders)
        {
            return json(new JsonObject { ["orders"] = new JsonArray(_orders.Values.Select(order => order.json.DeepClone()).ToArray()) });
        }
    }

    public IResult detail(int id)
    {
        return withOrder(id, order =>
        {
            var detail = order.json.DeepClone().AsObject();
            if (order.json["certificate_valid_till"] != null)
            {
                detail["days_remaining"] = (DateTime.Parse((string)order.json["certificate_valid_till"]!) - DateTime.Now).Days;
            }
            return json(detail);
        });
    }

    public IResult sendCsr(int id, string? csr)
    {
        return withOrder(id, order =>
        {
            if (!CSR_STATES.Contains(order.state))
            {
                return error(400, "A request can't be sent in the state " + order.state);
            }
            if (!isRequestFor(csr, order.domain))
            {
                return error(400, "The CSR is not a valid request for " + order.domain);
            }
            order.json["csr"] = csr;
            order.state = "requested";
            return json(new JsonObject());
        });
    }

    // Taken as if the validation mail had been answered: the stored request is signed.
    public IResult resend(int id)
    {
        return withOrder(id, order =>
        {
            if (order.state == "requested")
            {
                DateTime now = DateTime.Now;
                order.json["published"] = date(now);
                order.json["expired"] = date(now.AddDays(365 * (int)order.json["years"]!));
                sign(order, (string)order.json["csr"]!, now, now.AddDays(365));
            }
            else if (order.state == "published" && order.reissueCsr != null)
            {
                sign(order, order.reissueCsr, DateTime.Now, DateTime.Parse((string)order.json["certificate_valid_till"]!));
            }
            else
            {
                return error(400, "No validation is pending for order " + id);
            }
            return json(new JsonObject());
        });
    }

    public IResult reissue(int id, string? csr)
    {
        return withOrder(id, order =>
        {
            if (order.state != "published" || order.reissueCsr != null)
            {
                return error(400, "Order " + id + " can't be reissued now");
            }
            if (!isRequestFor(csr, order.domain))
            {
                return error(400, "The CSR is not a valid request for " + order.domain);
            }
            order.reissueCsr = csr;
            return json(new JsonObject());
        });
    }

    public IResult cancelReissue(int id)
    {
        return withOrder(id, order =>
        {
            if (order.reissueCsr == null)
            {
                return error(400, "No reissue is pending for order " + id);
            }
            order.reissueCsr = null;
            return json(new JsonObject());
        });
    }

    public IResult download(int id, string format)
    {
        return withOrder(id, order =>
        {
            if (order.certificatePem == null)
            {
                return error(400, "Order " + id + " has no certificate");
            }
            if (format == "pem_server")
            {
                return Results.Text(order.certificatePem);
            }
            if (format == "pem_intermediate")
            {
                return Results.Text(order.certificatePem + "\n" + _ca.ExportCertificatePem());
            }
            return error(404, "Unknown format " + format);
        });
    }

    private IResult withOrder(int id, Func<Order, IResult> action)
    {
        lock (_orders)
        {
            return _orders.TryGetValue(id, out var order) ? action(order) : error(404, "Unknown order " + id);
        }
    }

    private static string date(DateTime time)
    {
        return time.ToString("s");
    }

    private static string makeRequest(string domain)
    {
        using (RSA key = RSA.Create(2048))
        {
            return new CertificateRequest("CN=" + domain, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        }
    }

    // Checks the request's signature too.
    private static CertificateRequest readRequest(string csr)
    {
        return CertificateRequest.LoadSigningRequestPem(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
    }

    // A PKCS#10 request with a valid signature whose CN is the domain.
    private static bool isRequestFor(string? csr, string domain)
    {
        try
        {
            var request = readRequest(csr ?? string.Empty);
            var cn = request.SubjectName.EnumerateRelativeDistinguishedNames().FirstOrDefault(name => name.GetSingleElementType().Value == "2.5.4.3");
            return cn?.GetSingleElementValue() == domain;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void sign(Order order, string csr, DateTime from, DateTime till)
    {
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using (var certificate = readRequest(csr).Create(_ca, from, till, serial))
        {
            order.certificatePem = certificate.ExportCertificatePem();
            order.json["certificate_serial_number"] = certificate.SerialNumber;
        }
        order.json["certificate_valid_from"] = date(from);
        order.json["certificate_valid_till"] = date(till);
        order.reissueCsr = null;
        order.state = "published";
    }
}
