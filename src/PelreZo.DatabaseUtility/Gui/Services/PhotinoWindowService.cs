using Photino.NET;

namespace PelreZo.DatabaseUtility.Gui.Services;

/// <summary>Gives access to the program's main window.</summary>
public interface IPhotinoWindowService
{
    PhotinoWindow? MainWindow { get; }
}

public sealed class PhotinoWindowService : IPhotinoWindowService
{
    public PhotinoWindow? MainWindow { get; set; }
}
