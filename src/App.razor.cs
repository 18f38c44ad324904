using CustomerDashboard.Shared.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using CustomerDashboard.Shared;

namespace CustomerDashboard.Client;

public partial class App : ComponentBase
{
    /// <summary>
    ///     Custom localizer
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedTranslation> Loc { get; set; }
}
