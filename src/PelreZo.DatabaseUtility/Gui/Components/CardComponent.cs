using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Gui.Components;

/// <summary>
/// Card with an icon, a translated title and subtitle, and a body.
/// </summary>
public class CardComponent : ComponentBase
{
    /// <summary>Gets or sets the card title.</summary>
    [Parameter] public string Title { get; set; } = string.Empty;

    /// <summary>Gets or sets the subtitle displayed beneath the title.</summary>
    [Parameter] public string Subtitle { get; set; } = string.Empty;

    /// <summary>Gets or sets the FontAwesome icon classes.</summary>
    [Parameter] public string Icon { get; set; } = "fas fa-database";

    /// <summary>Gets or sets the card body content.</summary>
    [Parameter] public RenderFragment? Body { get; set; }

    private string _title = "";
    private string _subtitle = "";
    
    /// <summary>
    /// Title and Subtitle are translated only once, at initialization. Later parameter changes do
    /// not change the shown text, because OnParametersSet is not overridden.
    /// </summary>
    protected override void OnInitialized()
    {
        _title = LocalizationService.Tr(Title);
        _subtitle = LocalizationService.Tr(Subtitle);
    }

    /// <summary>
    /// Sequence numbers are fixed constants so the render diff can match each element to the same
    /// one on the next render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "card");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "card-header");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-icon");
        builder.OpenElement(6, "i");
        builder.AddAttribute(7, "class", Icon);
        builder.CloseElement();
        builder.CloseElement();

        // An unclassed wrapper that keeps the heading and subtitle together beside the icon.
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h2");
        builder.AddContent(10, _title);
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddContent(12, _subtitle);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-body");
        builder.AddContent(15, Body);
        builder.CloseElement();

        builder.CloseElement();
    }
}
