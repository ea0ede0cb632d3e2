/*
 * Lets a page handle the layout's main button by registering its own OnAction as that button's
 * handler.
 */
using Microsoft.AspNetCore.Components;

namespace PelreZo.DatabaseUtility.Gui.Pages;

public abstract class BasePage : ComponentBase
{
    [CascadingParameter]
    public MainLayout? MainLayout { get; set; }

    protected override void OnInitialized()
    {
        if (MainLayout == null)
            return;

        MainLayout.OnButtonClicked = OnAction_Clicked;
    }

    private void OnAction_Clicked()
    {
        // The task is discarded, so the click handler returns without waiting for the action to
        // finish.
        _ = OnAction();
    }

    protected abstract Task OnAction();
}
