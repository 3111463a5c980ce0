/*
 * EdiIntegration stores its settings as a JSON string, and FromEdiIntegration turns that string
 * into an EdiIntegrationConfiguration using Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Integration.Services.EdiIntegrationService;

public class EdiIntegrationConfiguration
{
    public required string Key { get; set; }
    public required string Name { get; set; }
    public required int Version { get; set; }

    /// <summary>
    /// Nullable, so configuration JSON without invoice settings still deserializes, and this stays
    /// null.
    /// </summary>
    public EdiInvoiceConfiguration? InvoiceConfiguration { get; set; }

    public static EdiIntegrationConfiguration FromEdiIntegration(EdiIntegration e)
    {
        return JsonConvert.DeserializeObject<EdiIntegrationConfiguration>(e.Configuration)!;
    }
}

public class EdiIntegration
{
    public required string Key { get; set; }
    public required string Name { get; set; }
    public required int Version { get; set; }
    public required string Configuration { get; set; }
}
