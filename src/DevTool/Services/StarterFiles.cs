/*
 * Supplies a starter kit: a standard invoice configuration as JSON and a sample CSV file that fits
 * it. StandardConfigurationJson parses the template and replaces its Key and Name. WriteTo writes
 * that JSON and the sample into a folder, under fixed file names. The sample's header row spells
 * each column exactly as the configuration's NameMapping does, so the two files work together
 * without edits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DevTool.Services;

public static class StarterFiles
{
    public const string ConfigurationFileName = "standard-v1.json";
    public const string SampleFileName = "sample-invoice.csv";

    /// <summary>
    /// Only Key and Name are replaced at run time; every other setting, including Version, comes
    /// out exactly as written here.
    /// </summary>
    private const string StandardConfigurationTemplate = """
{
  "Key": "standard-v1",
  "Name": "Standard",
  "Version": 1,
  "InvoiceConfiguration": {
    "HasHeader": true,
    "UseNameMapping": true,
    "ColumnDelimiter": ",",
    "DateFormat": "yyyy-MM-dd",
    "IsUtc": true,
    "DividePriceByQuantity": false,
    "ItemSizeDefault": null,
    "IndexMapping": null,
    "NameMapping": {
      "VendorIdentifier": "Vendor",
      "InvoiceIdentifier": "InvoiceNumber",
      "InvoiceDate": "InvoiceDate",
      "InvoiceDueDate": "InvoiceDueDate",
      "PurchaseOrderIdentifier": "PurchaseOrderNumber",
      "AccountIdentifier": "Account",
      "StoreIdentifier": "Store",
      "InvoiceTotalAmount": "InvoiceTotalAmount",
      "ItemIdentifier": "Item",
      "ItemDescription": "Description",
      "ItemQuantity": "Quantity",
      "ItemPrice": "Price",
      "ItemSizeIdentifier": "Size",
      "ItemPackSize": "PackSize",
      "ItemUpc": "UPC",
      "IsWeighted": "IsWeighted",
      "ItemWeightedAmount": "ItemWeightedAmount",
      "AdditionalInformation": "AdditionalInformation",
      "IsExpense": "IsExpense",
      "ExpenseColumns": {}
    },
    "ExpenseExactKeywords": {},
    "ExpenseContainsKeywords": {},
    "ExpenseItemIdentifiers": {
      "FUEL": "Fuel",
      "SHIPPING": "Shipping",
      "FEE": "Fee"
    }
  }
}
""";

    /// <summary>
    /// The FUEL, SHIPPING and FEE item codes match ExpenseItemIdentifiers. The totals add up when
    /// the weighted brisket line is priced per unit of its weighted amount: 2×25.00 + 6.25×3.4 +
    /// 7.50 + 12.00 = 90.75, and 4×7.00 + 4.00 = 32.00.
    /// </summary>
    public const string SampleCsv = """
Vendor,InvoiceNumber,InvoiceDate,InvoiceDueDate,PurchaseOrderNumber,Account,Store,InvoiceTotalAmount,Item,Description,Quantity,Price,Size,PackSize,UPC,IsWeighted,ItemWeightedAmount,AdditionalInformation,IsExpense
SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,ABC123,Hamburger Patty,2,25.00,CASE,"40x 4oz",123456789012,false,,,false
SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,BEEF01,Beef Brisket,1,6.25,LB,"1x 12lb avg",,true,3.4,,false
SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,FUEL,Fuel Surcharge,1,7.50,EA,1 ct,,false,,,false
SAMPLEFOODS,10001,2026-01-05,2026-02-04,PO-5512,ACCT-77,9875,90.75,SHIPPING,Delivery,1,12.00,EA,1 ct,,false,,,false
DEMOPRODUCE,10001,2026-01-05,2026-01-20,,K-1001,9875,32.00,K-500,Lemons,4,7.00,CASE,"1x 115ct",,false,,Deliver to back door,false
DEMOPRODUCE,10001,2026-01-05,2026-01-20,,K-1001,9875,32.00,FEE,Small Order Fee,1,4.00,EA,1 ct,,false,,,false
""";

    // The standard configuration, indented, with the given key and name.
    public static string StandardConfigurationJson(string key = "standard-v1", string name = "Standard")
    {
        // Parsed fresh on each call, so changing one result never affects the next.
        var root = JObject.Parse(StandardConfigurationTemplate);
        root["Key"] = key;
        root["Name"] = name;
        return root.ToString(Formatting.Indented);
    }

    // Writes the configuration and the sample file into the folder and
    // returns their paths. Refuses to replace existing files unless told to.
    public static IReadOnlyList<string> WriteTo(string folder, bool overwrite = false, string key = "standard-v1", string name = "Standard")
    {
        var configPath = Path.Combine(folder, ConfigurationFileName);
        var samplePath = Path.Combine(folder, SampleFileName);
        // Both paths are checked before anything is written, so a conflict on either file leaves
        // the folder untouched.
        if (!overwrite)
        {
            foreach (var path in new[] { configPath, samplePath })
            {
                if (File.Exists(path))
                {
                    throw new IOException(path + " already exists. Choose another folder or allow overwriting.");
                }
            }
        }

        // Creates the folder and any missing parents, and does nothing if it already exists.
        Directory.CreateDirectory(folder);
        // Each file ends with a newline, because neither the template nor SampleCsv has one at the
        // end.
        File.WriteAllText(configPath, StandardConfigurationJson(key, name) + Environment.NewLine);
        File.WriteAllText(samplePath, SampleCsv + Environment.NewLine);
        return [configPath, samplePath];
    }
}
