/*
 * Drives the main window: it restores or sets up an account session through WorkspaceClient, keeps
 * the synced workspace profile (favorites, recent tools, groups, links), filters the tool catalog
 * and runs the selected tool locally through ToolEngine. Opening a tool through SelectedTool
 * resets the mode list and numeric options, builds ToolControls and ToolActions for that tool, and
 * seeds the first text controls with sample input. Running a tool first copies control values back
 * into the older ToolInput, SecondaryInput, mode and number fields, then passes those and the raw
 * control values to ToolEngine.Run and shows the result in ToolOutput. Profile edits stay local
 * until SaveProfileAsync sends them with the last known revision. SQL lineage keeps extra state so
 * that an undetected dialect waits for the user's choice and then runs on its own.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DradaTo.Core;

namespace DradaTo.Windows;

/// <summary>
/// View model for the whole window; bindings read its properties and collections, and Dispose
/// releases the workspace client it owns.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Account and profile client built from the vault in the constructor; every network call in
    /// this class goes through it.
    /// </summary>
    private readonly WorkspaceClient _workspace;
    /// <summary>
    /// Profile revision last received from the server. SaveProfileAsync sends it with the profile
    /// and replaces it with the revision in the reply; it starts at 0 and falls back to 0 when a
    /// sign-in reply carries no profile.
    /// </summary>
    private int _revision;
    private bool _isAuthenticated;
    private bool _isRegisterMode;
    private bool _isWorkspaceView;
    private bool _isToolView;
    private ToolDefinition? _selectedTool;
    private int _selectedModeIndex;
    private bool _showNumericOption;
    private bool _showPasswordOptions;
    private bool _usePunctuation;
    private bool _uniquePasswordCharacters;
    private bool _showSriOptions;
    private bool _sriSha512;
    /// <summary>
    /// Set when a sql-lineage run could not detect a dialect; while it is true, the user picking a
    /// mode above 0 runs the tool at once from the SelectedModeIndex setter.
    /// </summary>
    private bool _awaitingDialectSelection;
    /// <summary>
    /// Raised around code that sets SelectedModeIndex itself, so those writes never trigger the
    /// automatic sql-lineage run.
    /// </summary>
    private bool _suppressDialectAutoRun;
    /// <summary>
    /// Local copy of the synced profile. Favorites, recent tools and groups are changed in place
    /// here and reach the server only through SaveProfileAsync.
    /// </summary>
    private WorkspaceProfileData _profile = WorkspaceProfileData.Empty();
    /// <summary>
    /// Current catalog filter: "all", "favorites", "recent", or any other string, which
    /// RefreshCatalog compares with tool categories.
    /// </summary>
    private string _filterMode = "all";
    private bool _isHomeView = true;
    private string _email = "";
    private string _password = "";
    private string _passwordConfirmation = "";
    private string _authError = "";
    private string _searchText = "";
    private string _userEmail = "";
    private string _statusMessage = "Ready";
    private string _syncLabel = "Local";
    private string _catalogTitle = "All tools";
    private string _toolInput = "";
    private string _secondaryInput = "";
    private string _toolOutput = "";
    private string _toolSummary = "Ready to run locally";
    /// <summary>
    /// Kept as text because it binds to a text box; RunTool parses it with the invariant culture
    /// and uses 16 when parsing fails.
    /// </summary>
    private string _numericOptionValue = "16";
    private string _numericOptionLabel = "Value";
    private bool _showSecondaryInput = true;
    /// <summary>
    /// Second number passed to ToolEngine as SecondaryNumber; it falls back to 10 when it can't be
    /// parsed.
    /// </summary>
    private string _passwordQuantityValue = "10";
    private bool _useLowercase = true;
    private bool _useUppercase = true;
    private bool _useNumbers = true;
    private bool _sriSha256 = true;
    private bool _sriSha384 = true;

    /// <summary>
    /// The session vault goes to WorkspaceClient. Commands whose can-execute checks read Email,
    /// Password, SelectedTool or ToolOutput are refreshed by RaiseCommandStates when those change.
    /// The final RefreshCatalog fills FilteredTools with every tool, because _filterMode starts as
    /// "all" and SearchText starts empty.
    /// </summary>
    public MainViewModel(ISessionVault vault)
    {
        _workspace = new WorkspaceClient(vault);
        Categories = new ObservableCollection<string>(CatalogService.Categories);
        ModeOptions = ["Process"];
        FilteredTools = new ObservableCollection<ToolDefinition>();
        // FeaturedCatalog throws if any of its slugs is not in the catalog, so that list and
        // CatalogService.Tools must stay in step.
        FeaturedTools = new ObservableCollection<ToolDefinition>(FeaturedCatalog());
        FavoriteTools = new ObservableCollection<ToolDefinition>();
        WorkspaceGroups = new ObservableCollection<WorkspaceGroupView>();
        WebsiteLinks = new ObservableCollection<WorkspaceLink>();
        ToolControls = new ObservableCollection<ToolControlViewModel>();
        ToolActions = new ObservableCollection<ToolActionViewModel>();

        ToggleRegisterCommand = new RelayCommand(_ => ToggleRegister());
        // Sign-in stays disabled until the email has non-blank text and the password is not empty;
        // the Email and Password setters refresh this.
        AuthenticateCommand = new AsyncRelayCommand(_ => AuthenticateAsync(), _ => !string.IsNullOrWhiteSpace(Email) && Password.Length > 0);
        SignOutCommand = new AsyncRelayCommand(_ => SignOutAsync());
        HomeCommand = new RelayCommand(_ => ShowHome());
        WorkspaceCommand = new RelayCommand(_ => ShowWorkspace());
        FavoritesCommand = new RelayCommand(_ => ApplyFilter("favorites"));
        RecentCommand = new RelayCommand(_ => ApplyFilter("recent"));
        // A command parameter that is not a string, including null, shows all tools.
        CategoryCommand = new RelayCommand(value => ApplyFilter(value as string ?? "all"));
        // Opening a tool only sets SelectedTool; its setter does the view switch and all setup.
        OpenToolCommand = new RelayCommand(value => { if (value is ToolDefinition tool) SelectedTool = tool; });
        RunToolCommand = new RelayCommand(_ => RunTool(), _ => SelectedTool is not null);
        ClearToolCommand = new RelayCommand(_ => ClearTool());
        AddToWorkspaceCommand = new AsyncRelayCommand(_ => AddToWorkspaceAsync(), _ => SelectedTool is not null);
        SyncCommand = new AsyncRelayCommand(_ => SaveProfileAsync());
        OpenWebsiteCommand = new RelayCommand(value => OpenWebsite(value as string));
        OpenFileCommand = new RelayCommand(_ => OpenFile());
        SaveOutputCommand = new RelayCommand(_ => SaveOutput(), _ => !string.IsNullOrEmpty(ToolOutput));
        CopyOutputCommand = new RelayCommand(_ => CopyOutput(), _ => !string.IsNullOrEmpty(ToolOutput));
        // With no action parameter, RunContractAction falls back to a plain RunTool.
        RunContractActionCommand = new RelayCommand(value => RunContractAction(value as ToolActionViewModel), _ => SelectedTool is not null);
        OpenControlFileCommand = new RelayCommand(value => OpenControlFiles(value as ToolControlViewModel));
        RefreshCatalog();
    }

    public ObservableCollection<string> Categories { get; }
    public ObservableCollection<string> ModeOptions { get; }
    public ObservableCollection<ToolDefinition> FilteredTools { get; }
    public ObservableCollection<ToolDefinition> FeaturedTools { get; }
    public ObservableCollection<ToolDefinition> FavoriteTools { get; }
    public ObservableCollection<WorkspaceGroupView> WorkspaceGroups { get; }
    public ObservableCollection<WorkspaceLink> WebsiteLinks { get; }
    public ObservableCollection<ToolControlViewModel> ToolControls { get; }
    public ObservableCollection<ToolActionViewModel> ToolActions { get; }
    public Action? FocusSearchRequested { get; set; }
    public ICommand ToggleRegisterCommand { get; }
    public ICommand AuthenticateCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand HomeCommand { get; }
    public ICommand WorkspaceCommand { get; }
    public ICommand FavoritesCommand { get; }
    public ICommand RecentCommand { get; }
    public ICommand CategoryCommand { get; }
    public ICommand OpenToolCommand { get; }
    public ICommand RunToolCommand { get; }
    public ICommand ClearToolCommand { get; }
    public ICommand AddToWorkspaceCommand { get; }
    public ICommand SyncCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand SaveOutputCommand { get; }
    public ICommand CopyOutputCommand { get; }
    public ICommand RunContractActionCommand { get; }
    public ICommand OpenControlFileCommand { get; }

    public bool IsAuthenticated { get => _isAuthenticated; private set => Set(ref _isAuthenticated, value); }
    /// <summary>
    /// A change also raises the four authentication texts, because they are computed from
    /// IsRegisterMode and have no backing fields.
    /// </summary>
    public bool IsRegisterMode { get => _isRegisterMode; private set { if (Set(ref _isRegisterMode, value)) { Raise(nameof(AuthenticationTitle)); Raise(nameof(AuthenticationSubtitle)); Raise(nameof(AuthenticationAction)); Raise(nameof(AuthenticationAlternative)); } } }
    public bool IsHomeView { get => _isHomeView; private set => Set(ref _isHomeView, value); }
    public bool IsWorkspaceView { get => _isWorkspaceView; private set => Set(ref _isWorkspaceView, value); }
    public bool IsToolView { get => _isToolView; private set => Set(ref _isToolView, value); }
    /// <summary>
    /// Email and Password feed the sign-in command's can-execute check, so a real change
    /// re-evaluates command states.
    /// </summary>
    public string Email { get => _email; set { if (Set(ref _email, value)) RaiseCommandStates(); } }
    public string Password { get => _password; set { if (Set(ref _password, value)) RaiseCommandStates(); } }
    public string PasswordConfirmation { get => _passwordConfirmation; set => Set(ref _passwordConfirmation, value); }
    public string AuthError { get => _authError; private set => Set(ref _authError, value); }
    public string UserEmail { get => _userEmail; private set => Set(ref _userEmail, value); }
    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }
    public string SyncLabel { get => _syncLabel; private set => Set(ref _syncLabel, value); }
    public string CatalogTitle { get => _catalogTitle; private set => Set(ref _catalogTitle, value); }
    /// <summary>
    /// Computed from FilteredTools; RefreshCatalog raises it after refilling the list.
    /// </summary>
    public string CatalogCountLabel => $"{FilteredTools.Count} native tools";
    public string AuthenticationTitle => IsRegisterMode ? "Create your DradaTo account" : "Sign in to continue";
    public string AuthenticationSubtitle => IsRegisterMode ? "One account keeps your groups, favorites and shortcuts synchronized." : "Your workspace is restored before the tool catalog opens.";
    public string AuthenticationAction => IsRegisterMode ? "Create account" : "Sign in";
    public string AuthenticationAlternative => IsRegisterMode ? "Already have an account? Sign in" : "New to DradaTo? Create an account";
    /// <summary>
    /// Every change re-filters the catalog at once, and a non-blank search overrides the current
    /// filter mode.
    /// </summary>
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) { Raise(nameof(IsSearchEmpty)); RefreshCatalog(); } } }
    public bool IsSearchEmpty => string.IsNullOrWhiteSpace(SearchText);
    /// <summary>
    /// Nothing happens unless Set reports a change and the new tool is not null, so assigning null,
    /// as ShowHome and ApplyFilter do, only clears the field. For a new tool the order matters:
    /// sample inputs are set first, ConfigureOptions then resets the mode list to index 0,
    /// ConfigureContract builds controls and copies ToolInput and SecondaryInput into empty text
    /// controls, and the slug moves to the front of the local recent list. Re-selecting the same
    /// tool does nothing.
    /// </summary>
    public ToolDefinition? SelectedTool { get => _selectedTool; set { if (!Set(ref _selectedTool, value) || value is null) return; IsHomeView = false; IsWorkspaceView = false; IsToolView = true; ToolInput = SampleFor(value); SecondaryInput = SecondarySampleFor(value); ToolOutput = ""; ToolSummary = "Ready to run locally"; ConfigureOptions(value); ConfigureContract(value); RememberRecent(value.Slug); StatusMessage = "Opened " + value.Title; RaiseCommandStates(); } }
    public string ToolInput { get => _toolInput; set => Set(ref _toolInput, value); }
    public string SecondaryInput { get => _secondaryInput; set => Set(ref _secondaryInput, value); }
    /// <summary>
    /// Save and copy are enabled only for non-empty output, so a change re-evaluates those
    /// commands.
    /// </summary>
    public string ToolOutput { get => _toolOutput; private set { if (Set(ref _toolOutput, value)) RaiseCommandStates(); } }
    public string ToolSummary { get => _toolSummary; private set => Set(ref _toolSummary, value); }
    /// <summary>
    /// Index into ModeOptions, passed to ToolEngine as Mode. For sql-lineage, index 0 means detect
    /// the dialect and higher indexes name one.
    /// </summary>
    public int SelectedModeIndex
    {
        get => _selectedModeIndex;
        set
        {
            if (!Set(ref _selectedModeIndex, value))
                return;
            // The auto-run fires only when an earlier run asked for a dialect, no code write is in
            // progress, and the user chose a real dialect above index 0. Example: detection fails,
            // the user picks index 3, and RunTool runs with the dialect for mode 3.
            if (!_suppressDialectAutoRun && _awaitingDialectSelection && SelectedTool?.Slug == "sql-lineage" && value > 0)
            {
                // Cleared before RunTool so a later mode change doesn't run the tool again.
                _awaitingDialectSelection = false;
                RunTool();
            }
        }
    }
    public string NumericOptionValue { get => _numericOptionValue; set => Set(ref _numericOptionValue, value); }
    public bool ShowNumericOption { get => _showNumericOption; private set => Set(ref _showNumericOption, value); }
    public string NumericOptionLabel { get => _numericOptionLabel; private set => Set(ref _numericOptionLabel, value); }
    public bool ShowPasswordOptions { get => _showPasswordOptions; private set => Set(ref _showPasswordOptions, value); }
    public bool ShowSecondaryInput { get => _showSecondaryInput; private set => Set(ref _showSecondaryInput, value); }
    public string PasswordQuantityValue { get => _passwordQuantityValue; set => Set(ref _passwordQuantityValue, value); }
    public bool UseLowercase { get => _useLowercase; set => Set(ref _useLowercase, value); }
    public bool UseUppercase { get => _useUppercase; set => Set(ref _useUppercase, value); }
    public bool UseNumbers { get => _useNumbers; set => Set(ref _useNumbers, value); }
    public bool UsePunctuation { get => _usePunctuation; set => Set(ref _usePunctuation, value); }
    public bool UniquePasswordCharacters { get => _uniquePasswordCharacters; set => Set(ref _uniquePasswordCharacters, value); }
    public bool ShowSriOptions { get => _showSriOptions; private set => Set(ref _showSriOptions, value); }
    public bool SriSha256 { get => _sriSha256; set => Set(ref _sriSha256, value); }
    public bool SriSha384 { get => _sriSha384; set => Set(ref _sriSha384, value); }
    public bool SriSha512 { get => _sriSha512; set => Set(ref _sriSha512, value); }

    /// <summary>
    /// Only an authenticated status that also carries a user signs in; anything else leaves the
    /// sign-in screen. Only WorkspaceClientException is caught here and its message shows as the
    /// auth error; other exceptions reach the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        StatusMessage = "Restoring account session…";
        try
        {
            var status = await _workspace.StatusAsync();
            if (status.Authenticated == true && status.User is not null)
                ApplyAuthenticated(status);
            else
            {
                IsAuthenticated = false;
                StatusMessage = "Sign in required";
            }
        }
        catch (WorkspaceClientException exception)
        {
            IsAuthenticated = false;
            AuthError = exception.Message;
            StatusMessage = "Account service unavailable";
        }
    }

    /// <summary>
    /// Register and sign-in share this path. The mismatch check runs before any network call and
    /// throws into the same catch as service errors, so every failure lands in AuthError. The
    /// password fields are cleared only after success, so a failed attempt can be retried without
    /// retyping.
    /// </summary>
    private async Task AuthenticateAsync()
    {
        AuthError = "";
        StatusMessage = IsRegisterMode ? "Creating account…" : "Signing in…";
        try
        {
            if (IsRegisterMode && Password != PasswordConfirmation)
                throw new WorkspaceClientException("password_mismatch", "The passwords do not match.");
            var response = IsRegisterMode
                ? await _workspace.RegisterAsync(Email, Password, PasswordConfirmation)
                : await _workspace.SignInAsync(Email, Password);
            ApplyAuthenticated(response);
            Password = "";
            PasswordConfirmation = "";
        }
        catch (Exception exception)
        {
            AuthError = exception.Message;
            StatusMessage = "Sign-in failed";
        }
    }

    /// <summary>
    /// Used by both session restore and interactive sign-in. The server profile replaces the local
    /// one; when the reply has none, an empty profile and revision 0 are used. The shown email
    /// prefers the server's user and falls back to the typed Email.
    /// </summary>
    private void ApplyAuthenticated(WorkspaceResponse response)
    {
        IsAuthenticated = true;
        UserEmail = response.User?.Email ?? Email;
        _profile = response.Profile?.Data ?? WorkspaceProfileData.Empty();
        _revision = response.Profile?.Revision ?? 0;
        RefreshWorkspace();
        ShowHome();
        SyncLabel = "Synced";
        StatusMessage = "Signed in as " + UserEmail;
    }

    /// <summary>
    /// Clears the session state shown in the window; the local profile and revision stay as they
    /// are until the next sign-in replaces them.
    /// </summary>
    private async Task SignOutAsync()
    {
        await _workspace.SignOutAsync();
        IsAuthenticated = false;
        UserEmail = "";
        AuthError = "";
        SyncLabel = "Local";
        StatusMessage = "Signed out";
    }

    /// <summary>
    /// Clears any earlier error so a message from one form doesn't show on the other.
    /// </summary>
    private void ToggleRegister()
    {
        IsRegisterMode = !IsRegisterMode;
        AuthError = "";
    }

    /// <summary>
    /// Setting SelectedTool to null leaves the view flags alone, so they are set explicitly here.
    /// ApplyFilter runs with remainOnCurrentView so it doesn't repeat the view switch.
    /// </summary>
    private void ShowHome()
    {
        SelectedTool = null;
        IsHomeView = true;
        IsWorkspaceView = false;
        IsToolView = false;
        ApplyFilter("all", true);
        StatusMessage = "Native dashboard";
    }

    /// <summary>
    /// Same as ShowHome but on the workspace view, and it also rebuilds favorites, groups and links
    /// from the local profile.
    /// </summary>
    private void ShowWorkspace()
    {
        SelectedTool = null;
        IsHomeView = false;
        IsWorkspaceView = true;
        IsToolView = false;
        ApplyFilter("all", true);
        RefreshWorkspace();
        StatusMessage = "My Workspace";
    }

    /// <summary>
    /// Unless remainOnCurrentView is set, picking a filter also leaves any open tool and returns to
    /// the home view. For a category filter such as "Reference", that string becomes both the title
    /// and the category RefreshCatalog matches.
    /// </summary>
    private void ApplyFilter(string filter, bool remainOnCurrentView = false)
    {
        _filterMode = filter;
        if (!remainOnCurrentView)
        {
            SelectedTool = null;
            IsHomeView = true;
            IsWorkspaceView = false;
            IsToolView = false;
        }
        CatalogTitle = filter switch { "all" => "All tools", "favorites" => "Favorites", "recent" => "Recent tools", _ => filter };
        RefreshCatalog();
    }

    /// <summary>
    /// Builds the list from CatalogService.Tools each time and replaces the contents of
    /// FilteredTools instead of the collection itself, so bindings keep the same instance.
    /// </summary>
    private void RefreshCatalog()
    {
        IEnumerable<ToolDefinition> tools = CatalogService.Tools;
        // A search ignores the filter mode. The query is trimmed and lowered with the invariant
        // culture, then matched as an ordinal substring of each tool's SearchText.
        if (!string.IsNullOrWhiteSpace(SearchText))
            tools = tools.Where(x => x.SearchText.Contains(SearchText.Trim().ToLowerInvariant()));
        else tools = _filterMode switch
        {
            "favorites" => tools.Where(x => _profile.Favorites.Contains(x.Slug)),
            "recent" => _profile.Recent.Select(slug => tools.FirstOrDefault(x => x.Slug == slug)).OfType<ToolDefinition>(),
            "all" => tools,
            _ => tools.Where(x => x.Category == _filterMode),
        };
        // The recent filter keeps the profile's order, most recent first, and drops slugs not in
        // the catalog; example: Recent ["uuid", "x", "json"] with no "x" tool lists uuid then
        // json. Favorites follow catalog order instead.
        FilteredTools.Clear();
        foreach (var tool in tools) FilteredTools.Add(tool);
        Raise(nameof(CatalogCountLabel));
    }

    /// <summary>
    /// Runs the selected tool with everything the window holds: controls are copied back into the
    /// older fields, numbers are parsed, the sql-lineage dialect is settled, and ToolEngine.Run
    /// gets both the older fields and the raw control values. Any exception in these steps,
    /// including ToolEngine and the recipe follow-up, is caught and shown as the output with the
    /// summary "Input needs attention", which RunContractAction tests before exporting.
    /// </summary>
    private void RunTool(ToolActionViewModel? action = null)
    {
        if (SelectedTool is null) return;
        try
        {
            // For jsonpath, an action whose label starts with "$" acts as a preset query: the
            // label is written into the query control before values are read.
            if (SelectedTool.Slug == "jsonpath" && action?.Label.StartsWith('$') == true)
            {
                var queryControl = ToolControls.FirstOrDefault(control => control.Key == "jsonpath-query");
                if (queryControl is not null)
                    queryControl.Value = action.Label;
            }

            // Must come before the parsing below, because it overwrites NumericOptionValue,
            // PasswordQuantityValue, ToolInput and the mode index from the controls.
            SynchronizeLegacyInputsFromContract();
            // Invariant parsing reads "0.5" the same in every locale; text that doesn't parse,
            // such as an empty box, becomes 16 here and 10 for the quantity.
            double numericInput = double.TryParse(NumericOptionValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 16;
            double quantityInput = double.TryParse(PasswordQuantityValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var quantity) ? quantity : 10;
            var dialect = "";
            if (SelectedTool.Slug == "sql-lineage")
            {
                // Mode 0 means detect. When detection fails, the run stops with empty output and
                // arms the auto-run, so the user's next dialect choice runs it.
                if (SelectedModeIndex == 0)
                {
                    var detection = SqlDialectDetector.Detect(ToolInput);
                    if (detection is null)
                    {
                        _awaitingDialectSelection = true;
                        ToolOutput = "";
                        ToolSummary = "Choose SQL dialect";
                        StatusMessage = "The SQL dialect could not be identified confidently. Choose a dialect before analyzing.";
                        return;
                    }
                    dialect = detection.Dialect;
                    // The detected dialect is shown by moving the mode list to it, and the flag
                    // keeps that write from starting a second run.
                    _suppressDialectAutoRun = true;
                    SelectedModeIndex = SqlDialectDetector.ModeIndex(dialect);
                    _suppressDialectAutoRun = false;
                }
                else
                {
                    // A mode that maps to no dialect gives an empty string.
                    dialect = SqlDialectDetector.DialectForMode(SelectedModeIndex) ?? "";
                }
                // Any run that gets here has a dialect, so a pending choice is dropped.
                _awaitingDialectSelection = false;
            }
            // Code Workspace's "Use output" reads codework-output, a control the app skips because
            // results show in ToolOutput, so the shown output is handed on under that id.
            var controlValues = ToolControls.ToDictionary(control => control.Key, control => control.Value, StringComparer.Ordinal);
            if (action?.Capability.Id == "codeworkspace-use-output") controlValues["codework-output"] = ToolOutput;
            // The first three flags mean SHA-256, SHA-384 and SHA-512 for srihash, and lowercase,
            // uppercase and numbers for every other tool; FlagD and FlagE always carry the
            // password options. ActionLabel falls back to the tool title when no action was given,
            // and Files copies each control's file list.
            var result = ToolEngine.Run(SelectedTool, ToolInput, SecondaryInput, new ToolOptions
            {
                Mode = SelectedModeIndex,
                Number = numericInput,
                SecondaryNumber = quantityInput,
                Dialect = dialect,
                FlagA = SelectedTool.Slug == "srihash" ? SriSha256 : UseLowercase,
                FlagB = SelectedTool.Slug == "srihash" ? SriSha384 : UseUppercase,
                FlagC = SelectedTool.Slug == "srihash" ? SriSha512 : UseNumbers,
                FlagD = UsePunctuation,
                FlagE = UniquePasswordCharacters,
                ActionId = action?.Capability.Id ?? "",
                ActionLabel = action?.Label ?? SelectedTool.Title,
                ControlValues = controlValues,
                CheckedControls = ToolControls.Where(control => control.IsChecked).Select(control => control.Key).ToHashSet(StringComparer.Ordinal),
                Files = ToolControls.Where(control => control.Files.Count > 0).ToDictionary(control => control.Key, control => control.Files.ToList(), StringComparer.Ordinal),
            });
            ToolOutput = result.Output;
            ToolSummary = result.Summary;
            StatusMessage = SelectedTool.Title + " completed locally";
            // For datarecipe, recipe actions may rewrite the controls from the output; a payload
            // that isn't a recipe throws into the catch below, which replaces the output just
            // shown with the error.
            if (SelectedTool.Slug == "datarecipe")
                ApplyRecipeActionResult(action?.Capability.Id ?? "", result);
            // The new result becomes the source for the next Code Workspace step.
            if (action?.Capability.Id == "codeworkspace-use-output")
                ToolControls.FirstOrDefault(control => control.Key == "codework-source")?.SetValue(result.Output);
        }
        catch (Exception exception)
        {
            ToolOutput = exception.Message;
            ToolSummary = "Input needs attention";
            StatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Clears the text and output fields but not the controls; RunContractAction's clear branch
    /// resets those. A pending dialect choice is dropped first, and for sql-lineage the mode
    /// returns to detection without the write starting a run.
    /// </summary>
    private void ClearTool()
    {
        ToolInput = "";
        SecondaryInput = "";
        ToolOutput = "";
        ToolSummary = "Ready to run locally";
        _awaitingDialectSelection = false;
        if (SelectedTool?.Slug == "sql-lineage")
        {
            _suppressDialectAutoRun = true;
            SelectedModeIndex = 0;
            _suppressDialectAutoRun = false;
        }
    }

    /// <summary>
    /// Rebuilds ToolControls and ToolActions for a tool. The first matching branch supplies
    /// controls: CSS tools, text and number tools, the Reference category, calculator tools, unit
    /// converters, and otherwise the tool's capability contract. Actions follow a similar chain,
    /// with CSS and unit tools taking the contract's actions. Last, the first two text controls are
    /// seeded from ToolInput and SecondaryInput, so callers must set those first, as the
    /// SelectedTool setter does.
    /// </summary>
    private void ConfigureContract(ToolDefinition tool)
    {
        ToolControls.Clear();
        ToolActions.Clear();
        var capability = ToolCapabilityContract.For(tool.Slug);
        // CSS tools keep the contract's input controls and add their own extra controls after
        // them.
        if (CSSNativeTools.Slugs.Contains(tool.Slug))
        {
            foreach (var control in capability.Controls)
            {
                var identifier = control.Id ?? control.Name ?? "";
                // Controls whose id ends in -output or -result or contains -preview are skipped,
                // since results appear in ToolOutput. A control with neither id nor name gets an
                // empty identifier and is kept.
                if (identifier.EndsWith("-output", StringComparison.Ordinal) ||
                    identifier.EndsWith("-result", StringComparison.Ordinal) ||
                    identifier.Contains("-preview", StringComparison.Ordinal))
                    continue;
                ToolControls.Add(new ToolControlViewModel(control));
            }
            foreach (var control in CSSNativeTools.AdditionalControls(tool.Slug))
                ToolControls.Add(new ToolControlViewModel(control));
        }
        else if (TextNumberNativeTools.Slugs.Contains(tool.Slug))
        {
            foreach (var control in TextNumberNativeTools.Controls(tool.Slug))
                ToolControls.Add(new ToolControlViewModel(control));
        }
        else if (tool.Category == "Reference")
            ToolControls.Add(new ToolControlViewModel(new ToolControlCapability("reference-query", null, "search", "Filter reference", "Search names, codes or descriptions", null, null, false, "")));
        else if (CalculatorNativeTools.Slugs.Contains(tool.Slug))
        {
            // Calculator tools get fixed controls; any calculator slug other than calculator and
            // nianlvli gets the subnet controls.
            if (tool.Slug == "calculator")
            {
                AddControl("calculator-expression", "text", "Expression", "e.g. sin(30)^2 + sqrt(16)", "sin(30)^2 + sqrt(16)");
                AddControl("calculator-angle", "select", "Angle mode", null, "degrees", [new("degrees", "Degrees"), new("radians", "Radians")]);
                AddControl("calculator-base", "select", "Result base", null, "decimal", [new("decimal", "Decimal"), new("binary", "Binary"), new("octal", "Octal"), new("hex", "Hexadecimal")]);
            }
            else if (tool.Slug == "nianlvli")
            {
                // Defaults give a starting projection of 10000 at 5% for 10 years, compounded
                // monthly with no contribution.
                AddControl("interest-principal", "number", "Initial principal", null, "10000");
                AddControl("interest-rate", "number", "Annual interest rate (%)", null, "5");
                AddControl("interest-term", "number", "Term", null, "10");
                AddControl("interest-term-unit", "select", "Term unit", null, "years", [new("years", "Years"), new("months", "Months")]);
                AddControl("interest-contribution", "number", "Recurring contribution", null, "0");
                AddControl("interest-contribution-frequency", "select", "Contribution frequency", null, "monthly", [new("none", "None"), new("monthly", "Monthly"), new("annual", "Annually")]);
                AddControl("interest-type", "select", "Interest type", null, "compound", [new("compound", "Compound interest"), new("simple", "Simple interest")]);
                AddControl("interest-compounding", "select", "Compounding", null, "monthly", [new("annual", "Annually"), new("monthly", "Monthly"), new("daily", "Daily")]);
            }
            else
            {
                AddControl("subnet-cidr", "text", "IPv4 CIDR", "192.168.10.42/24", "192.168.10.42/24");
                AddControl("subnet-operation", "select", "Operation", null, "inspect", [new("inspect", "Inspect network"), new("required-hosts", "Plan for required hosts"), new("split", "Split into smaller subnets")]);
                AddControl("subnet-value", "number", "Hosts or new prefix", null, "50");
            }
        }
        else if (UnitConversionNativeTools.Slugs.Contains(tool.Slug))
        {
            // The source unit defaults to the first unit, so Units must return at least one entry
            // for this slug or the indexing throws.
            var units = UnitConversionNativeTools.Units(tool.Slug);
            ToolControls.Add(new ToolControlViewModel(new ToolControlCapability("converter-value", null, "number", "Value", "Enter a number", null, null, true, "1", null, null, "any")));
            ToolControls.Add(new ToolControlViewModel(new ToolControlCapability("converter-unit", null, "select", "Source unit", null, null, null, true, units[0].Id, null, null, null, [.. units.Select(unit => new ToolSelectOptionCapability(unit.Id, $"{unit.Label} [{unit.Symbol}]"))])));
        }
        else foreach (var control in capability.Controls)
        {
            var identifier = control.Id ?? control.Name ?? "";
            if (identifier.EndsWith("-output", StringComparison.Ordinal) ||
                identifier.EndsWith("-result", StringComparison.Ordinal) ||
                identifier.Contains("-preview", StringComparison.Ordinal))
                continue;

            // The with expression makes a changed copy of the record, so the contract's own
            // control keeps its options while this copy gets the store's.
            var configuredControl = control;
            if (identifier == "recipe-operation")
                configuredControl = control with { Options = [.. DataRecipeStore.Operations.Select(operation => new ToolSelectOptionCapability(operation.Operation, operation.Label))] };
            // The saved list is read from DataRecipeStore each time the tool opens; an empty store
            // shows one placeholder option with an empty value.
            if (identifier == "recipe-saved-list")
            {
                var recipes = DataRecipeStore.All();
                configuredControl = control with
                {
                    Label = "Saved recipes",
                    Options = recipes.Count == 0
                        ? [new ToolSelectOptionCapability("", "No saved recipes")]
                        : [.. recipes.Select(recipe => new ToolSelectOptionCapability(recipe.Id, recipe.Name))],
                };
            }

            ToolControls.Add(new ToolControlViewModel(configuredControl));
        }
        // Data Recipe always gets a steps editor, seeded with a two-step default that parses JSON
        // and then redacts secret-like keys.
        if (tool.Slug == "datarecipe")
            ToolControls.Add(new ToolControlViewModel(new ToolControlCapability(
                "recipe-steps",
                null,
                "textarea",
                "Recipe steps (JSON)",
                "Steps run from top to bottom.",
                null,
                false,
                true,
                "[{\"type\":\"parse-json\",\"options\":{}},{\"type\":\"redact-secrets\",\"options\":{\"keys\":\"password, secret, token, apiKey, authorization, credential\"}}]")));
        // Text and number tools get a run and a clear action whose ids are built from the slug,
        // such as "random-run"; the random tool's run button reads Generate.
        if (TextNumberNativeTools.Slugs.Contains(tool.Slug))
        {
            ToolActions.Add(new ToolActionViewModel(new ToolActionCapability(tool.Slug + "-run", tool.Slug == "random" ? "Generate" : "Process", "", Role: "execute")));
            ToolActions.Add(new ToolActionViewModel(new ToolActionCapability(tool.Slug + "-clear", "Clear", "", Role: "accessory")));
        }
        else if (tool.Category == "Reference")
        {
            ToolActions.Add(new ToolActionViewModel(new ToolActionCapability("reference-search", "Search reference", "", Role: "execute")));
            ToolActions.Add(new ToolActionViewModel(new ToolActionCapability("reference-clear", "Clear", "", Role: "accessory")));
        }
        else if (CalculatorNativeTools.Slugs.Contains(tool.Slug))
        {
            // Primary label per calculator slug; any other calculator slug counts as subnet,
            // matching the controls above.
            var primary = tool.Slug == "calculator" ? "Calculate" : tool.Slug == "nianlvli" ? "Project interest" : "Calculate subnet";
            ToolActions.Add(new ToolActionViewModel(new ToolActionCapability(tool.Slug + "-run", primary, "", Role: "execute")));
            ToolActions.Add(new ToolActionViewModel(new ToolActionCapability(tool.Slug + "-clear", "Clear", "", Role: "accessory")));
        }
        else foreach (var action in capability.Actions)
            ToolActions.Add(new ToolActionViewModel(action));
        // The first two text-like or multiline controls take the place of the older primary and
        // secondary inputs. This order must match SynchronizeLegacyInputsFromContract, which reads
        // them back in the same order. A control's own default is kept.
        var firstText = ToolControls.Where(control => control.IsMultiline || control.Kind is "text" or "url" or "email" or "password" or "search").ToArray();
        // A control's own non-empty default wins over the sample; only empty controls take
        // ToolInput or SecondaryInput.
        if (firstText.Length > 0 && firstText[0].Value.Length == 0)
            firstText[0].Value = ToolInput;
        if (firstText.Length > 1 && firstText[1].Value.Length == 0)
            firstText[1].Value = SecondaryInput;

        // Helper for the calculator controls; number controls get "any" in the same argument the
        // converter value control uses, and other kinds get null there.
        void AddControl(
            string id,
            string kind,
            string label,
            string? placeholder,
            string value,
            IReadOnlyList<ToolSelectOptionCapability>? options = null) =>
            ToolControls.Add(new ToolControlViewModel(new ToolControlCapability(id, null, kind, label, placeholder, null, null, true, value, null, null, kind == "number" ? "any" : null, options)));
    }

    /// <summary>
    /// Reads the controls back into the older fields that ToolEngine still takes, picking text
    /// controls with the same filter and order as ConfigureContract. For the mode: options [a, b,
    /// c] with value "b" give index 1, and a value matching no option gives FindIndex -1, which
    /// becomes 0; options without a value match on their label.
    /// </summary>
    private void SynchronizeLegacyInputsFromContract()
    {
        var firstText = ToolControls.Where(control => control.IsMultiline || control.Kind is "text" or "url" or "email" or "password" or "search").ToArray();
        if (firstText.Length > 0) ToolInput = firstText[0].Value;
        if (firstText.Length > 1) SecondaryInput = firstText[1].Value;
        var choice = ToolControls.FirstOrDefault(control => control.IsChoice);
        if (choice is not null) SelectedModeIndex = Math.Max(0, choice.Options.ToList().FindIndex(option => (option.Value ?? option.Label) == choice.Value));
        // The first number or range control becomes the numeric option and the second the
        // quantity; any further ones reach ToolEngine only through the control values.
        var numeric = ToolControls.Where(control => control.Kind is "number" or "range").ToArray();
        if (numeric.Length > 0) NumericOptionValue = numeric[0].Value;
        if (numeric.Length > 1) PasswordQuantityValue = numeric[1].Value;
        // Only the first file of the first control that holds files is read back.
        var file = ToolControls.FirstOrDefault(control => control.Files.Count > 0)?.Files.FirstOrDefault();
        // Data Lab intentionally keeps the uploaded file and SQL query as separate
        // inputs. Other natively implemented tools still receive file contents in
        // their primary text field.
        if (SelectedTool?.Slug != "datalab" && file is not null && string.IsNullOrEmpty(ToolInput)) ToolInput = Encoding.UTF8.GetString(file.Data);
    }

    /// <summary>
    /// Dispatches an action button. Data Lab and Data Recipe ids are handled first; then an
    /// execute-role action runs the tool, and other actions are matched by lowered label in a fixed
    /// order: clear or reset, example or sample, copy, then download, export or save. A label like
    /// "Save sample" therefore loads the sample, and a label matching none of these does nothing.
    /// </summary>
    private void RunContractAction(ToolActionViewModel? action)
    {
        if (action is null)
        {
            RunTool();
            return;
        }
        var label = action.Label.ToLowerInvariant();
        if (SelectedTool?.Slug == "datalab")
        {
            var queryControl = ToolControls.FirstOrDefault(control => control.Key == "datalab-query");
            var fileControl = ToolControls.FirstOrDefault(control => control.Key == "datalab-file");
            // The sample loads a small CSV with the default query and runs it at once, passing the
            // action so ToolEngine sees its id.
            if (action.Capability.Id == "datalab-sample")
            {
                queryControl?.SetValue("SELECT * FROM data LIMIT 200;");
                fileControl?.SetFiles([new NativeInputFile("sample.csv", Encoding.UTF8.GetBytes("id,tool,category,local\n1,JSON Formatter,JSON,true\n2,JWT Inspector,Security,true\n3,HTTP Request Builder,API,true\n4,Data Lab,Data,true"), "text/csv")]);
                RunTool(action);
                return;
            }
            // Reset puts back the default query and clears the output without running.
            if (action.Capability.Id == "datalab-reset")
            {
                queryControl?.SetValue("SELECT * FROM data LIMIT 200;");
                ToolInput = "SELECT * FROM data LIMIT 200;";
                ToolOutput = "";
                ToolSummary = "Query reset";
                StatusMessage = "Data Lab query reset";
                return;
            }
            // Export runs first so the saved file holds fresh output; RunTool's error summary
            // skips the save dialog.
            if (action.Capability.Id == "datalab-export")
            {
                RunTool(action);
                if (ToolSummary != "Input needs attention")
                    SaveOutput("csv");
                return;
            }
        }

        if (SelectedTool?.Slug == "datarecipe")
        {
            // Clearing the source empties both the text and the uploaded file, so the next run has
            // no file content to read back into ToolInput.
            if (action.Capability.Id == "recipe-clear-source")
            {
                ToolControls.FirstOrDefault(control => control.Key == "recipe-input")?.SetValue("");
                ToolInput = "";
                ToolOutput = "";
                ToolSummary = "Source cleared";
                StatusMessage = "Recipe source cleared";
                ToolControls.FirstOrDefault(control => control.Key == "recipe-source-file")?.SetFiles([]);
                return;
            }
            // The example fills source, name and steps but doesn't run them.
            if (action.Capability.Id == "recipe-load-example")
            {
                ToolControls.FirstOrDefault(control => control.Key == "recipe-input")?.SetValue("{\"service\":\"dradato\",\"credentials\":{\"apiToken\":\"local-secret\"},\"requests\":[{\"id\":1},{\"id\":2}]}");
                ToolControls.FirstOrDefault(control => control.Key == "recipe-name")?.SetValue("API payload scrub");
                ToolControls.FirstOrDefault(control => control.Key == "recipe-steps")?.SetValue("[{\"type\":\"parse-json\",\"options\":{}},{\"type\":\"redact-secrets\",\"options\":{\"keys\":\"password, secret, token, apiKey, authorization, credential\"}}]");
                ToolOutput = "";
                ToolSummary = "Example loaded";
                StatusMessage = "Recipe example loaded";
                return;
            }
            // Saving goes through ToolEngine; ApplyRecipeActionResult then reloads the saved list
            // and selects the recipe by the current name.
            if (action.Capability.Id == "recipe-save")
            {
                RunTool(action);
                return;
            }
            if (action.Capability.Id == "recipe-export")
            {
                RunTool(action);
                if (ToolSummary != "Input needs attention")
                    SaveOutput("json");
                return;
            }
        }

        // Execute-role actions run the tool; this also covers recipe actions not handled above.
        if (action.IsExecute)
        {
            RunTool(action);
            return;
        }
        // Clear resets every control to its capability default, else its first option's value,
        // else empty text, and removes loaded files.
        if (label.Contains("clear") || label.Contains("reset"))
        {
            ClearTool();
            foreach (var control in ToolControls)
            {
                control.Value = control.Capability.Default ?? control.Options.FirstOrDefault()?.Value ?? "";
                control.SetFiles([]);
            }
            return;
        }
        // Reloads the tool's samples into the first two text controls, picked here by IsMultiline
        // or IsSingleLine.
        if (label.Contains("example") || label.Contains("sample"))
        {
            if (SelectedTool is null) return;
            ToolInput = SampleFor(SelectedTool);
            SecondaryInput = SecondarySampleFor(SelectedTool);
            var firstText = ToolControls.Where(control => control.IsMultiline || control.IsSingleLine).ToArray();
            if (firstText.Length > 0) firstText[0].Value = ToolInput;
            if (firstText.Length > 1) firstText[1].Value = SecondaryInput;
            StatusMessage = "Sample loaded";
            return;
        }
        if (label.Contains("copy"))
            CopyOutput();
        else if (label.Contains("download") || label.Contains("export") || label.Contains("save"))
            SaveOutput();
    }

    /// <summary>
    /// Opens a file picker for one control; the control's Multiple flag decides whether several
    /// files can be chosen, and its label titles the dialog. Cancelling leaves the control
    /// unchanged.
    /// </summary>
    private void OpenControlFiles(ToolControlViewModel? control)
    {
        if (control is null) return;
        var dialog = new OpenFileDialog { CheckFileExists = true, Multiselect = control.Multiple, Title = control.Label };
        if (dialog.ShowDialog() != true) return;
        List<NativeInputFile> files;
        try
        {
            // The combined size is checked before anything is read, so files over the limit are
            // never loaded into memory; a locked or unreadable file is reported, not thrown.
            if (dialog.FileNames.Sum(path => new FileInfo(path).Length) > 100L * 1024L * 1024L) { StatusMessage = "Selected files exceed the 100 MB local limit."; return; }
            files = dialog.FileNames.Select(path => new NativeInputFile(Path.GetFileName(path), File.ReadAllBytes(path))).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { StatusMessage = exception.Message; return; }
        // LoadControlFiles checks the limit again on the bytes actually read.
        LoadControlFiles(control, files);
    }

    /// <summary>
    /// Stores the files on the control and applies tool-specific follow-ups; shared by the control
    /// picker and by OpenFile for Data Lab.
    /// </summary>
    private void LoadControlFiles(ToolControlViewModel control, List<NativeInputFile> files)
    {
        // The 100 MB limit applies to the combined size of all selected files.
        if (files.Sum(file => file.Data.Length) > 100L * 1024L * 1024L)
        {
            StatusMessage = "Selected files exceed the 100 MB local limit.";
            return;
        }
        control.SetFiles(files);
        StatusMessage = $"Loaded {files.Count} local file(s)";
        // A recipe import parses the first file as a recipe configuration; if that fails, the
        // files are removed again so a bad import isn't kept.
        if (SelectedTool?.Slug == "datarecipe" && control.Key == "recipe-import")
        {
            try
            {
                ApplyRecipePayload(Encoding.UTF8.GetString(files[0].Data));
                StatusMessage = "Recipe configuration imported";
            }
            catch (Exception exception)
            {
                control.SetFiles([]);
                StatusMessage = exception.Message;
            }
        }
        // A blank Data Lab query gets the default, so a loaded file can be run at once.
        if (SelectedTool?.Slug == "datalab")
        {
            var queryControl = ToolControls.FirstOrDefault(item => item.Key == "datalab-query");
            if (queryControl is not null && string.IsNullOrWhiteSpace(queryControl.Value))
                queryControl.Value = "SELECT * FROM data LIMIT 200;";
        }
    }

    /// <summary>
    /// Adds the open tool to the front of favorites and to the first group, creating a group named
    /// "Windows tools" when none exists; duplicates are skipped in both. The window updates before
    /// the save completes.
    /// </summary>
    private async Task AddToWorkspaceAsync()
    {
        if (SelectedTool is not { } tool) return;
        if (!_profile.Favorites.Contains(SelectedTool.Slug)) _profile.Favorites.Insert(0, SelectedTool.Slug);
        // A new group is added to the profile only when there is none, so an existing first group
        // is reused.
        var group = _profile.Groups.FirstOrDefault() ?? new WorkspaceGroup { Name = "Windows tools" };
        if (_profile.Groups.Count == 0) _profile.Groups.Add(group);
        if (!group.Tools.Contains(SelectedTool.Slug)) group.Tools.Add(SelectedTool.Slug);
        RefreshWorkspace();
        await SaveProfileAsync();
        // The tool is the one added, even if another view is open by now; a failed sync keeps
        // its message.
        if (SyncLabel != "Sync paused") StatusMessage = "Added " + tool.Title + " to My Workspace";
    }

    /// <summary>
    /// Sends the whole local profile with the last known revision. On success the server copy
    /// replaces the local one; on any failure the label reads "Sync paused", the local edits stay,
    /// and a later sync sends them again.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        SyncLabel = "Syncing…";
        try
        {
            var response = await _workspace.SaveProfileAsync(_profile, _revision);
            // A reply without a profile leaves the local profile and revision as they are.
            if (response.Profile is not null) { _profile = response.Profile.Data; _revision = response.Profile.Revision; }
            RefreshWorkspace();
            SyncLabel = "Synced";
            StatusMessage = "Workspace synchronized";
        }
        catch (Exception exception) { SyncLabel = "Sync paused"; StatusMessage = exception.Message; }
    }

    /// <summary>
    /// Rebuilds favorites, groups and links from the local profile, dropping slugs not in the
    /// catalog, then re-filters the catalog, since the favorites and recent filters depend on the
    /// profile.
    /// </summary>
    private void RefreshWorkspace()
    {
        FavoriteTools.Clear();
        foreach (var slug in _profile.Favorites)
        {
            var tool = CatalogService.Tools.FirstOrDefault(x => x.Slug == slug);
            if (tool is not null) FavoriteTools.Add(tool);
        }
        WorkspaceGroups.Clear();
        foreach (var group in _profile.Groups)
            WorkspaceGroups.Add(new WorkspaceGroupView(group.Name, group.Tools.Select(slug => CatalogService.Tools.FirstOrDefault(x => x.Slug == slug)).OfType<ToolDefinition>()));
        WebsiteLinks.Clear();
        foreach (var link in _profile.CustomLinks) WebsiteLinks.Add(link);
        RefreshCatalog();
    }

    /// <summary>
    /// Moves the slug to the front without duplicates and keeps at most 30 entries; example: 30
    /// entries without the slug become 31 after the insert, and the oldest is removed. The change
    /// stays local until the next sync.
    /// </summary>
    private void RememberRecent(string slug)
    {
        _profile.Recent.Remove(slug);
        _profile.Recent.Insert(0, slug);
        if (_profile.Recent.Count > 30) _profile.Recent.RemoveRange(30, _profile.Recent.Count - 30);
    }

    /// <summary>
    /// Only absolute http or https URLs are opened, through the shell's default handler; anything
    /// else, including null, just sets a status message.
    /// </summary>
    private void OpenWebsite(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        { StatusMessage = "The website URL is invalid."; return; }
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Loads one file into the open tool: Data Lab gets it as a file, other tools get it as text in
    /// the first text control, and sql-lineage runs at once when its dialect is detected.
    /// </summary>
    private void OpenFile()
    {
        var dialog = new OpenFileDialog { Title = "Open a local file in DradaTo", Filter = "Developer files|*.json;*.txt;*.sql;*.xml;*.yaml;*.yml;*.csv;*.log;*.env;*.md;*.html;*.css;*.js|All files|*.*" };
        if (dialog.ShowDialog() != true) return;
        byte[] bytes;
        try
        {
            // The 50 MB check happens before the file is read. Note that this limit differs from
            // the 100 MB limit used for control files.
            if (new FileInfo(dialog.FileName).Length > 50 * 1024 * 1024) { StatusMessage = "Files are limited to 50 MB in this version."; return; }
            bytes = File.ReadAllBytes(dialog.FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { StatusMessage = exception.Message; return; }
        // Data Lab keeps the file and the SQL query apart, so the file goes to its file control.
        if (SelectedTool?.Slug == "datalab" && ToolControls.FirstOrDefault(control => control.Key == "datalab-file") is { } dataFile)
        {
            LoadControlFiles(dataFile, [new NativeInputFile(Path.GetFileName(dialog.FileName), bytes)]);
            return;
        }
        // The decoder throws on invalid bytes, so a file that isn't valid UTF-8 is loaded as
        // Base64 text instead of text with replacement characters.
        try { ToolInput = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { ToolInput = Convert.ToBase64String(bytes); }
        // RunTool reads the input back from the first text control, so the file goes there too.
        ToolControls.FirstOrDefault(control => control.IsMultiline || control.Kind is "text" or "url" or "email" or "password" or "search")?.SetValue(ToolInput);
        StatusMessage = "Loaded " + Path.GetFileName(dialog.FileName) + " locally";
        // Same detection rules as RunTool, but on failure the mode goes back to 0 and the tool
        // waits for a dialect; on success the detected mode is selected without auto-run and the
        // tool runs.
        if (SelectedTool?.Slug == "sql-lineage")
        {
            ToolOutput = "";
            var detection = SqlDialectDetector.Detect(ToolInput);
            if (detection is null)
            {
                _awaitingDialectSelection = true;
                _suppressDialectAutoRun = true;
                SelectedModeIndex = 0;
                _suppressDialectAutoRun = false;
                ToolSummary = "Choose SQL dialect";
                StatusMessage = "The SQL dialect could not be identified confidently. Choose a dialect before analyzing.";
                return;
            }
            _awaitingDialectSelection = false;
            _suppressDialectAutoRun = true;
            SelectedModeIndex = SqlDialectDetector.ModeIndex(detection.Dialect);
            _suppressDialectAutoRun = false;
            StatusMessage = detection.Label + " detected · analyzing locally";
            RunTool();
        }
    }

    /// <summary>
    /// Writes ToolOutput as UTF-8 without a byte order mark. "csv" and "json" pick fixed names for
    /// the Data Lab and recipe exports; any other extension gives a name from the tool slug, such
    /// as "jwt-output.txt".
    /// </summary>
    private void SaveOutput(string preferredExtension = "txt")
    {
        bool csv = preferredExtension == "csv";
        bool json = preferredExtension == "json";
        var dialog = new SaveFileDialog
        {
            Title = "Save DradaTo output",
            FileName = csv ? "dradato-data-lab.csv" : (json ? "dradato-recipe.json" : (SelectedTool?.Slug ?? "dradato") + "-output.txt"),
            Filter = csv ? "CSV file|*.csv|All files|*.*" : (json ? "JSON file|*.json|All files|*.*" : "Text file|*.txt|JSON file|*.json|All files|*.*")
        };
        if (dialog.ShowDialog() == true)
        {
            File.WriteAllText(dialog.FileName, ToolOutput, new UTF8Encoding(false));
            StatusMessage = "Saved " + Path.GetFileName(dialog.FileName);
        }
    }

    /// <summary>
    /// Copies the output text to the Windows clipboard.
    /// </summary>
    private void CopyOutput() { Clipboard.SetText(ToolOutput); StatusMessage = "Output copied"; }

    /// <summary>
    /// For the four recipe actions whose output is a recipe, that output is loaded back into the
    /// steps and name controls. Every recipe run then reloads the saved list, selecting the saved
    /// recipe by name after a save.
    /// </summary>
    private void ApplyRecipeActionResult(string actionId, ToolResult result)
    {
        if (actionId is "recipe-add-step" or "recipe-save" or "recipe-load" or "recipe-export")
            ApplyRecipePayload(result.Output);
        RefreshRecipeLibrary(actionId == "recipe-save" ? ToolControls.FirstOrDefault(control => control.Key == "recipe-name")?.Value : null);
    }

    private void ApplyRecipePayload(string payload)
    {
        // The payload must be a JSON object with format "dradato-data-recipe" and a steps array.
        // Anything else throws, and callers show the exception message.
        if (System.Text.Json.Nodes.JsonNode.Parse(payload) is not System.Text.Json.Nodes.JsonObject recipe ||
            recipe["format"]?.GetValue<string>() != "dradato-data-recipe" ||
            recipe["steps"] is not System.Text.Json.Nodes.JsonArray steps)
            throw new ArgumentException("The imported file is not a DradaTo Data Recipe configuration.");

        // Steps are written back as compact JSON text.
        ToolControls.FirstOrDefault(control => control.Key == "recipe-steps")?.SetValue(steps.ToJsonString());
        // The name is optional; when it is absent the current name is kept.
        var name = recipe["name"]?.GetValue<string>();
        if (name is not null)
            ToolControls.FirstOrDefault(control => control.Key == "recipe-name")?.SetValue(name);
    }

    /// <summary>
    /// Reloads the saved recipes into the list control. The preferred name is matched ignoring case
    /// and the first match is selected; with no match no selection is set here.
    /// </summary>
    private void RefreshRecipeLibrary(string? preferredName = null)
    {
        var saved = ToolControls.FirstOrDefault(item => item.Key == "recipe-saved-list");
        if (saved is null) return;
        var recipes = DataRecipeStore.All();
        IEnumerable<ToolSelectOptionCapability> options = recipes.Count == 0
            ? [new ToolSelectOptionCapability("", "No saved recipes")]
            : recipes.Select(recipe => new ToolSelectOptionCapability(recipe.Id, recipe.Name));
        saved.ReplaceOptions(options);
        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            var record = recipes.FirstOrDefault(recipe => recipe.Name.Equals(preferredName, StringComparison.OrdinalIgnoreCase));
            if (record is not null)
                saved.SetValue(record.Id);
        }
    }

    /// <summary>
    /// Commands are held as ICommand, so each is tested for both command types before its
    /// can-execute change is raised; commands not listed here are never refreshed by this method.
    /// </summary>
    private void RaiseCommandStates() { foreach (var command in new[] { AuthenticateCommand, RunToolCommand, AddToWorkspaceCommand, SaveOutputCommand, CopyOutputCommand }) { if (command is RelayCommand relay) relay.RaiseCanExecuteChanged(); if (command is AsyncRelayCommand async) async.RaiseCanExecuteChanged(); } }

    /// <summary>
    /// Featured tools in display order; First throws if a slug is missing from the catalog.
    /// </summary>
    private static IReadOnlyList<ToolDefinition> FeaturedCatalog() => new[] { "json", "jsondiff", "jwt", "regex", "formatsql", "sql-lineage", "base64", "env", "logparser", "uuid", "tokencounter", "httprequest" }.Select(slug => CatalogService.Tools.First(x => x.Slug == slug)).ToList();

    /// <summary>
    /// Sets the mode labels and option panels for a tool. Each label's position is the Mode value
    /// ToolEngine receives, so reordering a list changes what a mode does. Password and SRI options
    /// return to their defaults each time one of those tools opens.
    /// </summary>
    private void ConfigureOptions(ToolDefinition tool)
    {
        ModeOptions.Clear();
        IReadOnlyList<string> options = tool.Slug switch
        {
            "base64" or "urlencode" or "htmlescape" => ["Encode", "Decode"],
            "json" => ["Format", "Minify", "Escape", "Unescape", "Query params", "Text → Unicode", "Unicode → Text"],
            "jsonudview" or "jsonlrview" => ["Format"],
            "jsonzip" => ["Escape JSON", "Unescape", "Minify JSON", "Format JSON Code"],
            "unicode" => ["Text → Unicode", "Unicode → Text", "Unicode to ASCII", "ASCII to Unicode", "Chinese Conversion"],
            "ascii" => ["ASCII", "ASCII to Chinese"],
            "escape" => ["Escape encode", "Escape decode"],
            "urlcode" => ["Encode URL"],
            "uuid" => ["uuid lowercase", "UUID Uppercase"],
            "guid" => ["GUID uppercase", "Guid lowercase"],
            "srihash" => ["Generate integrity"],
            "navtiveunicode" => ["Native to Unicode", "Unicode to Native"],
            "quanbaojiao" => ["Full-width → Half-width", "Half-width → Full-width"],
            "zipstringtext" => ["Compress text/string"],
            "camelcase" => ["camelCase", "PascalCase", "snake_case", "kebab-case", "CONSTANT_CASE"],
            "textflip" => ["Flip Text"],
            "quchong" => ["Remove duplicate lines"],
            "formatsql" or "formatcss" or "formatcpp" or "formatphp" or "formatxml" or "formatvbs" or "formathtml" or "formatjava" or "formatruby" or "formatperl" or "formatc" or "formatjs" or "formatcs" or "formatpy" => ["Format", "Minify"],
            "shaencrypt" => ["SHA-1", "SHA-256", "SHA-512"],
            "morse" => ["Encode", "Decode"],
            "ip2long" => ["IPv4 → Integer", "Integer → IPv4"],
            "sql-lineage" => SqlDialectDetector.OptionLabels,
            _ => ["Process"]
        };
        foreach (var option in options) ModeOptions.Add(option);
        // The index is reset on every open; since the value is 0 it never triggers the sql-lineage
        // auto-run.
        SelectedModeIndex = 0;
        // Only these slugs show the number box; the label and default below match them, such as
        // Length 8 for password and Chunk size 800 for ragchunker.
        ShowNumericOption = tool.Slug is "password" or "uuid" or "guid" or "idgenerator" or "px2rem" or "ragchunker";
        ShowPasswordOptions = tool.Slug == "password";
        ShowSriOptions = tool.Slug == "srihash";
        ShowSecondaryInput = tool.Slug != "password";
        NumericOptionLabel = tool.Slug switch { "password" => "Length", "uuid" or "guid" or "idgenerator" => "Count", "px2rem" => "Root px", "ragchunker" => "Chunk size", _ => "Value" };
        NumericOptionValue = tool.Slug switch { "password" => "8", "uuid" or "guid" or "idgenerator" => "10", "px2rem" => "16", "ragchunker" => "800", _ => "16" };
        if (tool.Slug == "password")
        {
            PasswordQuantityValue = "10";
            UseLowercase = true;
            UseUppercase = true;
            UseNumbers = true;
            UsePunctuation = false;
            UniquePasswordCharacters = false;
        }
        if (tool.Slug == "srihash")
        {
            SriSha256 = true;
            SriSha384 = true;
            SriSha512 = false;
        }
    }

    /// <summary>
    /// Sample primary input shown when a tool opens or a sample action runs; slugs without an entry
    /// get a generic sentence.
    /// </summary>
    private static string SampleFor(ToolDefinition tool) => tool.Slug switch
    {
        "schemaviz" or "sqlorm" => "CREATE TABLE users (id BIGINT PRIMARY KEY, email VARCHAR(255) NOT NULL);\nCREATE TABLE projects (id BIGINT PRIMARY KEY, owner_id BIGINT REFERENCES users(id), name VARCHAR(255));",
        "sqlmigration" => "CREATE TABLE users (id BIGINT PRIMARY KEY, name VARCHAR(80), legacy VARCHAR(20));",
        "semver" => "2.4.1-beta.2+build.19",
        "mockdata" => "id: uuid\nname: fullName\nplan: enum(free,team,enterprise)\nactive: boolean",
        "sql2java" => "CREATE TABLE users (id BIGINT NOT NULL, email VARCHAR(255), active BOOLEAN NOT NULL, created_at TIMESTAMP);",
        "json2java" or "json2yaml" or "jsondiff" or "json2xml" or "json" or "jsonzip" or "json2ts" or "json2cs" or "json2go" or "jsonflatten" or "jsonpointer" or "json2excel" => "{\"name\":\"DradaTo\",\"local\":true,\"tools\":315}",
        "excel2json" => "name,local,tools\nDradaTo,true,315",
        "regex" => "Error 500 at /api/tools\nRequest completed",
        "vectorsim" => "[0.2, 0.4, 0.8]",
        "formatsql" or "sqlsafety" or "sql-lineage" => "SELECT id, email FROM users WHERE active = 1;",
        "formathtml" => "<main><h1>DradaTo</h1><p>Native tools</p></main>",
        "formatcss" => ".tool{display:grid;gap:1rem;color:#16a36a;}",
        "formatjs" => "function run(value){if(value){return {ok:true,value:value};}}",
        "formatxml" => "<tools><tool id=\"json\">JSON Formatter</tool></tools>",
        "formatphp" => "<?php function run($value){return ['value'=>$value];}",
        "formatcs" => "class Tool{public string Run(){return \"ok\";}}",
        "formatjava" => "class Tool{String run(){return \"ok\";}}",
        "formatpy" => "def run(value):\nreturn {'value': value}",
        "formatruby" => "def run(value)\n{ value: value }\nend",
        "formatc" => "int main(){return 0;}",
        "formatcpp" => "class Tool{public:void run(){}};",
        "formatperl" => "sub run{my ($value)=@_;return $value;}",
        "formatvbs" => "If ready Then\nMsgBox \"ok\"\nEnd If",
        "toml" => "title = \"DradaTo\"\n[server]\nport = 8080",
        "yamlvalidator" => "service:\n  name: dradato\n  local: true",
        "xml2xsd" => "<tools><tool id=\"json\"><name>JSON Formatter</name></tool></tools>",
        "iniconverter" => "name=DradaTo\n[server]\nport=8080",
        "csvconverter" or "csvpivot" or "csvprofiler" or "htmlfromcsv" => "name,category,value\nJSON,Data,10\nCron,Web Ops,20",
        "sourcemap" => "{\"version\":3,\"sources\":[\"app.ts\"],\"names\":[],\"mappings\":\"AAAA\"}",
        "htmltable" => "3 × 2 semantic table",
        "html2ubb" => "<strong>DradaTo</strong> <a href=\"/json/\">JSON</a>",
        "htmlmarkdown" => "<h2>DradaTo</h2><p><strong>Local</strong> developer tools.</p>",
        "confundirjs" or "endecodejs" => "const message = \"DradaTo\"; function show(){ return message; }",
        "htmloutjs" or "html2php" or "html2all" or "html2js" or "html2cj" => "<section><h2>DradaTo</h2><p>Native tools</p></section>",
        "i18nchecker" => "Hello {name}. You have {count, plural, one {# tool} other {# tools}}.",
        "regexcode" => "\\b[A-Z][A-Za-z]+\\b",
        "formatfilter" => "<p>Safe</p><script>alert('x')</script>",
        "runjs" => "<h2>DradaTo Preview</h2><script>document.body.dataset.ready='true'</script>",
        "xpath" => "<html><body><a href=\"/json/\">JSON</a><img src=\"/icon.png\" /></body></html>",
        "barcode" => "DradaTo-128",
        "env" => "APP_ENV=production\nAPI_URL=https://workbench.example",
        "urlworkbench" => "https://workbench.example/json/?mode=local#editor",
        "cidr" => "192.168.1.0/24",
        "ipinteger" => "192.168.1.1",
        "hexrgb" => "#0AA66E",
        "px2rem" => "24",
        "httprequest" => "https://api.example.com/v1/tools",
        "datarecipe" => "{\"service\":\"dradato\",\"token\":\"local-example\",\"requests\":[{\"id\":1}]}",
        "jwt" => "eyJhbGciOiJub25lIiwidHlwIjoiSldUIn0.eyJzdWIiOiJraXZ0b29scyIsImxvY2FsIjp0cnVlfQ.",
        _ => "DradaTo processes this input locally on Windows."
    };

    /// <summary>
    /// Sample second input; it is empty for most tools, which leaves the second text control with
    /// its own default.
    /// </summary>
    private static string SecondarySampleFor(ToolDefinition tool) => tool.Slug switch
    {
        "sqlmigration" => "CREATE TABLE users (id BIGINT PRIMARY KEY, name VARCHAR(160) NOT NULL, email VARCHAR(255));",
        "semver" => "^2.4.0 || ~3.1.0",
        "jsondiff" => "{\"name\":\"DradaTo\",\"local\":true,\"tools\":316}",
        "regex" => "\\b\\d{3}\\b",
        "webhook" => "local-secret",
        "vectorsim" => "[0.1, 0.5, 0.7]",
        "jsonpointer" => "/name",
        _ => ""
    };

    /// <summary>
    /// Releases the workspace client.
    /// </summary>
    public void Dispose() => _workspace.Dispose();
}
