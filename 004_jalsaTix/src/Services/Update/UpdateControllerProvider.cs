namespace jalsaTix.Services.Update;

/// <summary>
/// The platform's update controller, set at window creation; null where the platform has none,
/// and then no update row is shown.
/// </summary>
public static class UpdateControllerProvider
{
    public static IUpdateController? Current { get; set; }
}
