// Stand-in for the app's SOAP 1.2 back-end (ServiceCaller/ApiServices): forms, lists, activities and device registration, served from data.xml.
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace BackendServer;

public static class Backend
{
    public static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    public static readonly XNamespace Ws = "http://vendor.example/selvaro/ws/1.0";
    static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Settings (command line or configuration): <c>--urls</c> (default http://127.0.0.1:5102),
    /// <c>--data</c> (the data file, default data.xml beside the program), <c>--state</c> (a folder
    /// where the changed data is kept and read back at the next start). The store is the
    /// <see cref="BackendStore"/> service: <c>app.Services.GetRequiredService&lt;BackendStore&gt;()</c>.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
            builder.WebHost.UseUrls("http://127.0.0.1:5102");
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

        var store = new BackendStore(builder.Configuration["data"] ?? BackendStore.DefaultDataPath, builder.Configuration["state"]);
        builder.Services.AddSingleton(store);

        var app = builder.Build();
        app.Run(context => Handle(context, store));
        return app;
    }

    /// <summary>Any path: a SOAP envelope POSTed, dispatched on the first element of its body.</summary>
    static async Task Handle(HttpContext context, BackendStore store)
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }

        string reply;
        try
        {
            XElement envelope;
            try
            {
                envelope = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted)).Root;
            }
            catch (XmlException e)
            {
                throw new SoapFault("s:Sender", "s:MalformedRequest", e.Message);
            }

            string token = context.Request.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ") ? auth[7..].Trim() : "";
            // The bearer token is the one checked: after a refresh the app resends the envelope it built with the old one.
            string user = envelope.Descendants(Wsse + "Username").FirstOrDefault()?.Value ?? "";
            if (token.Length == 0 || Expired(token))
                throw new SoapFault("s:Sender", "a:InvalidSecurity", "An error occurred when verifying security for the message.");

            var request = envelope.Element(Soap + "Body")?.Elements().FirstOrDefault()
                ?? throw new SoapFault("s:Sender", "s:MalformedRequest", "The body is empty.");
            Console.WriteLine($"backend: {request.Name.LocalName} from {user}");

            XElement response = request.Name.LocalName switch
            {
                "fetchFormsRequest" => store.FetchForms((bool?)request.Attribute("includeEvaluationForms") ?? true),
                "fetchActivityRequest" => store.FetchFormTemplate(request.Element(Ws + "formId")?.Value),
                "fetchListsRequest" => store.FetchLists(request.Element(Ws + "formId")?.Value),
                "fetchActivitySummariesRequest" => store.FetchSummaries((int?)request.Attribute("rpp") ?? 50, (int?)request.Attribute("page") ?? 1,
                    (string)request.Attribute("evalFilter") ?? "any", (DateTime?)request.Element(Ws + "minDate"), (bool?)request.Attribute("lastModifiedDateFilter") ?? false),
                "fetchActivitiesRequest" => store.FetchActivities(request.Descendants(Ws + "activityGuid").Select(x => x.Value.Trim())),
                "saveActivityRequest" => store.Save(request.Element(Ws + "activity")),
                "deleteActivityRequest" => store.Delete((string)request.Attribute("activityGuid")),
                "registerDeviceRequest" => store.RegisterDevice(user, (string)request.Attribute("token"), (string)request.Attribute("deviceType")),
                _ => throw new SoapFault("s:Sender", "s:UnknownOperation", "Unknown operation " + request.Name.LocalName)
            };

            reply = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body", BackendStore.InNamespace(response, Ws))).ToString(SaveOptions.DisableFormatting);
        }
        catch (SoapFault fault)
        {
            Console.WriteLine($"backend: fault {fault.Subcode}: {fault.Message}");
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            reply = $"<s:Envelope xmlns:s=\"{Soap}\" xmlns:a=\"{Wsse}\"><s:Body><s:Fault><s:Code><s:Value>{fault.Code}</s:Value>" +
                    $"<s:Subcode><s:Value>{fault.Subcode}</s:Value></s:Subcode></s:Code><s:Reason><s:Text xml:lang=\"en\">" +
                    $"{SecurityElement.Escape(fault.Message)}</s:Text></s:Reason></s:Fault></s:Body></s:Envelope>";
        }

        context.Response.ContentType = "application/soap+xml; charset=utf-8";
        await context.Response.WriteAsync(reply);
    }

    // The identity stand-in's access tokens are unsigned JWTs: one past its exp is refused, as the real back-end does.
    static bool Expired(string token)
    {
        try
        {
            var part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            var claims = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(part.PadRight((part.Length + 3) / 4 * 4, '='))).RootElement;
            return claims.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (Exception) { return false; }
    }
}

/// <summary>A SOAP fault: ServiceCaller tells them apart by the subcode text (s:ActivityNotFound, a:InvalidSecurity…).</summary>
public class SoapFault(string code, string subcode, string message) : Exception(message)
{
    public string Code { get; } = code;
    public string Subcode { get; } = subcode;
}
