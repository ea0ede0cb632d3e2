/*
 * Renders a form for editing one ConnectionInfo and writes each input change straight into that
 * object. The caller may pass a model through Connection; if it does not, the card creates a
 * default one on first use. The type selector decides which fields appear: a SQLite file path with
 * a Browse button, or the server, port, database, username and password inputs. All of it is drawn
 * inside a CardComponent, which translates the title and subtitle keys.
 */
using PelreZo.DatabaseUtility.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PelreZo.DatabaseUtility.Gui.Services;
using PelreZo.DatabaseUtility.Services;

namespace PelreZo.DatabaseUtility.Gui.Components;

/// <summary>
/// Card for entering the settings of a database connection.
/// </summary>
public class ConnectionCard : ComponentBase
{
    [Inject] private IFileDialogService FileDialogs { get; set; } = null!;

    /// <summary>
    /// Each instance gets its own GUID-suffixed ids, so two cards on one page never share an id
    /// that a label's "for" attribute points to.
    /// </summary>
    private readonly string _typeId = $"db-type-{Guid.NewGuid():N}";
    private readonly string _pathId = $"db-path-{Guid.NewGuid():N}";
    private readonly string _serverId = $"db-server-{Guid.NewGuid():N}";
    private readonly string _portId = $"db-port-{Guid.NewGuid():N}";
    private readonly string _databaseId = $"db-database-{Guid.NewGuid():N}";
    private readonly string _usernameId = $"db-username-{Guid.NewGuid():N}";
    private readonly string _passwordId = $"db-password-{Guid.NewGuid():N}";

    /// <summary>Gets or sets the title translation key.</summary>
    [Parameter] public string Title { get; set; } = "Pages.Connection.Title";

    /// <summary>Gets or sets the subtitle translation key.</summary>
    [Parameter] public string Subtitle { get; set; } = "";

    /// <summary>Gets or sets the connection model.</summary>
    [Parameter] public ConnectionInfo? Connection { get; set; }

    /// <summary>Gets or sets whether SQLite is available as a backend option.</summary>
    [Parameter] public bool AllowSqlite { get; set; } = true;

    /// <summary>Gets or sets whether this card describes a destination database.</summary>
    [Parameter] public bool IsDestination { get; set; }

    /// <summary>
    /// Reads the caller's model, or creates a default and stores it in Connection so that later
    /// reads and edits all go to the same object.
    /// </summary>
    private ConnectionInfo Info => Connection ??= CreateConnection();

    /// <summary>
    /// The comparison ignores case, so "sqlite" also selects the file-path layout.
    /// </summary>
    private bool IsSqlite => string.Equals(Info.DbType, "Sqlite", StringComparison.OrdinalIgnoreCase);
    
    /// <summary>
    /// With SQLite allowed, the default is Sqlite with port 0. Otherwise it is MySql with port
    /// 3306.
    /// </summary>
    private ConnectionInfo CreateConnection() => new()
    {
        DbType = AllowSqlite ? "Sqlite" : "MySql",
        Port = AllowSqlite ? 0 : 3306
    };

    /// <summary>
    /// A null select value falls back to "Sqlite". The port is reset only for the types matched
    /// below by exact case. Switching to Sqlite keeps whatever port was there before.
    /// </summary>
    private void OnDbTypeChanged(ChangeEventArgs args)
    {
        Info.DbType = args.Value?.ToString() ?? "Sqlite";
        if (Info.DbType == "MySql")
            Info.Port = 3306;
        if (Info.DbType == "Postgres")
            Info.Port = 5432;
        if (Info.DbType == "SqlServer")
            Info.Port = 1433;
    }

    private void OnPathChanged(ChangeEventArgs args) => Info.SqlitePath = args.Value?.ToString() ?? string.Empty;

    private void OnServerChanged(ChangeEventArgs args) => Info.Server = args.Value?.ToString() ?? string.Empty;

    private void OnPortChanged(ChangeEventArgs args)
    {
        // If parsing fails, port gets its default value. An empty or non-numeric box such as "abc"
        // therefore stores 0 rather than keeping the old port.
        _ = int.TryParse(args.Value?.ToString(), out var port);
        Info.Port = port;
    }

    private void OnDatabaseChanged(ChangeEventArgs args) => Info.Database = args.Value?.ToString() ?? string.Empty;

    private void OnUsernameChanged(ChangeEventArgs args) => Info.Username = args.Value?.ToString() ?? string.Empty;

    private void OnPasswordChanged(ChangeEventArgs args) => Info.Password = args.Value?.ToString() ?? string.Empty;

    private async Task BrowsePath()
    {
        if (Info == null)
            return;

        // One filter entry: a display label and its file patterns.
        var filters = new[]
        {
            ("SQLite database", new[] { "*.sqlite", "*.db", "*.sqlite3" })
        };

        string? selected;
        // A destination uses a save dialog with a suggested name, so the file need not exist yet.
        // A source uses an open dialog with multi-select off and takes the first path returned.
        if (IsDestination)
        {
            selected = await FileDialogs.ShowSaveFileDialogAsync(
                Tr("Pickers.SelectDestinationSqliteFile"),
                "PelreZo.sqlite", null, filters);
        }
        else
        {
            var selections = await FileDialogs.ShowOpenFileDialogAsync(
                Tr("Pickers.SelectSqliteFile"), false, null, filters);
            selected = selections?.FirstOrDefault();
        }

        // A cancelled or blank selection leaves the current path unchanged.
        if (!string.IsNullOrWhiteSpace(selected))
            Info.SqlitePath = selected;
    }

    private static string Tr(string key) => LocalizationService.Tr(key);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The Title and Subtitle keys are passed untranslated, because CardComponent translates
        // them itself.
        builder.OpenComponent<CardComponent>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "Subtitle", Subtitle);
        builder.AddComponentParameter(3, "Icon", "fas fa-database");
        // The method group becomes the card body, so each render rebuilds the fields from the
        // current Info.
        builder.AddComponentParameter(4, "Body", (RenderFragment)RenderFields);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the type selector and either the SQLite file or the server fields.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field-grid");

        AddField(builder, 2, _typeId, "Fields.Type", RenderTypeSelect);

        // The two branches use different sequence numbers (3, then 4 to 8), so the diff treats the
        // path field and the server fields as different frames when the type changes.
        if (IsSqlite)
        {
            AddField(builder, 3, _pathId, "Fields.SqliteFile", RenderPathInput);
        }
        else
        {
            AddField(builder, 4, _serverId, "Fields.Server",
                TextInput(_serverId, Info.Server, "Placeholders.ServerHost", OnServerChanged));
            AddField(builder, 5, _portId, "Fields.Port", RenderPortInput);
            AddField(builder, 6, _databaseId, "Fields.Database",
                TextInput(_databaseId, Info.Database, "Placeholders.DatabaseName", OnDatabaseChanged));
            AddField(builder, 7, _usernameId, "Fields.Username",
                TextInput(_usernameId, Info.Username, "Placeholders.Username", OnUsernameChanged));
            AddField(builder, 8, _passwordId, "Fields.Password",
                TextInput(_passwordId, Info.Password, "Placeholders.Password", OnPasswordChanged, "password"));
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Adds a labelled field group wrapping the given input.
    /// </summary>
    private static void AddField(RenderTreeBuilder builder, int sequence, string id, string labelKey, RenderFragment input)
    {
        // The region gives each field its own sequence space, so the inner numbers 0 to 10 can
        // repeat on every call.
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field-group");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "field-label-wrapper");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "field-label");
        builder.AddAttribute(6, "for", id);
        builder.AddContent(7, Tr(labelKey));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "field-input-wrapper");
        builder.AddContent(10, input);
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseRegion();
    }

    private void RenderTypeSelect(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "id", _typeId);
        builder.AddAttribute(2, "class", "input");
        // Setting value on the select picks the option that matches the model's current DbType.
        builder.AddAttribute(3, "value", Info.DbType ?? string.Empty);
        builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDbTypeChanged));
        // When SQLite is not allowed its option is left out entirely, which matches the MySql
        // default from CreateConnection.
        if (AllowSqlite)
            AddOption(builder, 5, "Sqlite");
        AddOption(builder, 6, "MySql");
        AddOption(builder, 7, "Postgres");
        builder.CloseElement();
    }

    private static void AddOption(RenderTreeBuilder builder, int sequence, string dbType)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", dbType);
        // Option labels are looked up by key, for example "DbTypes.MySql".
        builder.AddContent(2, Tr("DbTypes." + dbType));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderPathInput(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "path-input");

        builder.AddContent(2, TextInput(_pathId, Info.SqlitePath, "Placeholders.SqlitePath", OnPathChanged));

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "button browse");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "title", Tr("Actions.Browse"));
        // Browse sets SqlitePath from the dialog result. The callback is bound to this component
        // so the card re-renders once the path is set.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowsePath));
        builder.AddMarkupContent(8, "<i class=\"fas fa-folder-open\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderPortInput(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", _portId);
        builder.AddAttribute(2, "class", "input");
        builder.AddAttribute(3, "type", "number");
        // The min and max values only limit the browser's number control. OnPortChanged stores any
        // integer that parses.
        builder.AddAttribute(4, "min", "1");
        builder.AddAttribute(5, "max", "65535");
        builder.AddAttribute(6, "value", Info.Port);
        builder.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPortChanged));
        builder.CloseElement();
    }

    /// <summary>
    /// Creates a text input with a translated placeholder that reports every keystroke.
    /// </summary>
    private RenderFragment TextInput(string id, string? value, string placeholderKey,
        Action<ChangeEventArgs> onInput, string type = "") => builder =>
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "input");
        // The type attribute is written only when one is given, such as "password" for the
        // password box. Otherwise the browser's default text input is used.
        if (type.Length > 0)
            builder.AddAttribute(3, "type", type);
        builder.AddAttribute(4, "value", value);
        builder.AddAttribute(5, "placeholder", Tr(placeholderKey));
        // Using oninput with a callback bound to this component updates the model on every
        // keystroke and re-renders the card.
        builder.AddAttribute(6, "oninput", EventCallback.Factory.Create(this, onInput));
        builder.CloseElement();
    };
}
