namespace NorneRa.Core.Devices;

/// <summary>
/// Per-remote-type specification data: what each BelteLix remote does
/// with categories, gaps, and naming.
/// </summary>
/// <remarks>
/// These limits are not reported by the device; the per-remote values below
/// are taken from each model's reference manual.
/// </remarks>
public static class RemoteTypeInfo
{
    /// <summary>
    /// The category memory layout of this remote, or <c>null</c> for
    /// remotes that manage no categories.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>
    /// <term>915</term>
    /// <description>
    /// 15 categories, 300 per category, 16 characters. Exceeding 300 per
    /// category drops the WHOLE remote's category list — not just that
    /// category.
    /// </description>
    /// </item>
    /// <item>
    /// <term>TX433 / TX433-XL</term>
    /// <description>
    /// 25 categories, 400 per category, 16 characters. Same drop-the-list
    /// overflow as the 915.
    /// </description>
    /// </item>
    /// <item>
    /// <term>TX1000</term>
    /// <description>
    /// 50 categories, 1000 per category, 16 characters. Exceeding 1000
    /// sounds per category ignores the extra sounds; the rest of the
    /// remote still works.
    /// </description>
    /// </item>
    /// </list>
    /// </remarks>
    public static RemoteCategoryLimits? CategoryLimits(this RemoteType remote)
        => remote switch
        {
            RemoteType.Tx1000 => new RemoteCategoryLimits(
                MaxCategories: 50,
                MaxEntries: 1000,
                NameLength: 16,
                Overflow: CategoryOverflow.IgnoresExtras),
            RemoteType.Tx433 or RemoteType.Tx433Xl => new RemoteCategoryLimits(
                MaxCategories: 25,
                MaxEntries: 400,
                NameLength: 16,
                Overflow: CategoryOverflow.DropsWholeList),
            RemoteType.Tx915 => new RemoteCategoryLimits(
                MaxCategories: 15,
                MaxEntries: 300,
                NameLength: 16,
                Overflow: CategoryOverflow.DropsWholeList),
            _ => null,
        };

    /// <summary>
    /// Whether gaps in the sound numbers are fine on this remote, so no
    /// gap warning is raised.
    /// </summary>
    public static bool AllowsGaps(this RemoteType remote) => remote is
        RemoteType.None or RemoteType.Tx433 or RemoteType.Tx433Xl or RemoteType.Tx915;

    /// <summary>The remote name as the manuals spell it.</summary>
    public static string DisplayName(this RemoteType remote) => remote switch
    {
        RemoteType.None => "no remote",
        RemoteType.Tx433Xl => "TX433XL",
        _ => remote.ToString().ToUpperInvariant(),
    };
}
