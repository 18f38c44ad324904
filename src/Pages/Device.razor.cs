/*
 * Declares the Device page's three route or caller-supplied string parameters, each assigned
 * before rendering by the framework.
 */
using Microsoft.AspNetCore.Components;

namespace CustomerDashboard.Client.Pages;

public partial class Device
{
    [Parameter]
    public string Id { get; set; } = default!;

    [Parameter]
    public string Navigation { get; set; } = default!;

    [Parameter]
    public string Notification { get; set; } = default!;
}
