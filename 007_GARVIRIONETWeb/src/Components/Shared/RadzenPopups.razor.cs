using Microsoft.AspNetCore.Components;

namespace GARVIRIO.NET.Web.Components.Shared;

public partial class RadzenPopups : ComponentBase {
}
