using System.Reflection;

namespace WeldaNor.App.Ui;

/// <summary>
/// Where WeldaNor is made and how to reach its maker — shown on About / Help
/// and used when a feedback request is phoned or e-mailed in.
/// </summary>
public static class Vendor
{
    public const string Company = "Contoso Systems";
    public const string Address = "Example City";
    public const string Phone = "+00 00000 00000";
    public const string WhatsApp = "000000000000";
    public const string Email = "info@vendor.example";
    public const string Website = "vendor.example/weldanor";
    public const string Product = "WeldaNor";
    public const string Tagline = "Rice Mill ERP · by Contoso";

    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
}
