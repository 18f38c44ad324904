namespace CustomerDashboard.Shared;

/// <summary>
/// Marker type of the shared texts; the German ones are in Resources/SharedTranslation.de.resx.
/// </summary>
public class SharedTranslation
{
}
