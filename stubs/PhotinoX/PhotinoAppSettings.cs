// Stand-in for PhotinoX's app settings (PhotinoX is not served here). Only the properties that
// the generated GeneratedConfigBinder sets, bound from the "PhotinoX"
// configuration section.
namespace PhotinoX.App;

public class PhotinoAppSettings
{
    public string? ApplicationName { get; set; }
    public bool? NotificationsEnabled { get; set; }
    public string? NotificationRegistrationId { get; set; }
    public string? ContentRootPath { get; set; }
    public string? WebRootPath { get; set; }
    public PhotinoWindowConfiguration? WindowDefaults { get; set; }
    public PhotinoWindowConfiguration? MainWindow { get; set; }
    public Dictionary<string, PhotinoWindowConfiguration>? Windows { get; set; }
    public PhotinoRuntimeSettings? Runtime { get; set; }
}

public class PhotinoWindowConfiguration
{
    public PhotinoWindowSettings? Window { get; set; }
    public PhotinoBrowserSettings? Browser { get; set; }
    public PhotinoWin32Settings? Win32 { get; set; }
    public PhotinoLinuxSettings? Linux { get; set; }
}

public class PhotinoWindowSettings
{
    public string? Title { get; set; }
    public int? LogVerbosity { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? Left { get; set; }
    public int? Top { get; set; }
    public bool? CenterOnInitialize { get; set; }
    public bool? UseOsDefaultSize { get; set; }
    public bool? UseOsDefaultLocation { get; set; }
    public bool? Resizable { get; set; }
    public bool? Chromeless { get; set; }
    public bool? Transparent { get; set; }
    public bool? Topmost { get; set; }
    public string? StartUrl { get; set; }
    public string? StartString { get; set; }
    public string? IconFile { get; set; }
}

public class PhotinoBrowserSettings
{
    public string? UserAgent { get; set; }
    public string? BrowserControlInitParameters { get; set; }
    public bool? ContextMenuEnabled { get; set; }
    public bool? ZoomEnabled { get; set; }
    public int? Zoom { get; set; }
    public bool? DevToolsEnabled { get; set; }
    public bool? BrowserAcceleratorKeysEnabled { get; set; }
    public bool? GeneralAutofillEnabled { get; set; }
    public bool? PasswordAutosaveEnabled { get; set; }
    public bool? ReputationCheckingRequired { get; set; }
    public bool? GrantBrowserPermissions { get; set; }
    public bool? MediaAutoplayEnabled { get; set; }
    public bool? FileSystemAccessEnabled { get; set; }
    public bool? WebSecurityEnabled { get; set; }
    public bool? JavascriptClipboardAccessEnabled { get; set; }
    public bool? MediaStreamEnabled { get; set; }
    public bool? SmoothScrollingEnabled { get; set; }
    public bool? IgnoreCertificateErrorsEnabled { get; set; }
}

public class PhotinoWin32Settings
{
    public string? UserDataFolder { get; set; }
    public bool? UseNativeWindowOwner { get; set; }
}

public class PhotinoLinuxSettings
{
    public int? ChromelessDragRegionHeight { get; set; }
    public int? ChromelessDragRegionLeftInset { get; set; }
    public int? ChromelessDragRegionTopInset { get; set; }
    public int? ChromelessDragRegionRightInset { get; set; }
    public int? ChromelessResizeBorderThickness { get; set; }
}

public class PhotinoRuntimeSettings
{
    public string? WebView2RuntimePath { get; set; }
}
