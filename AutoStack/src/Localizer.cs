namespace AutoStack;

/// <summary>
/// Testi dell'interfaccia: la chiave è il testo italiano, che resta tale finché non si sceglie
/// l'inglese. Anche sotto il nome L (alias di progetto).
/// </summary>
public static partial class Localizer
{
    /// <summary>True: i testi vengono resi in inglese.</summary>
    public static bool English { get; set; }

    /// <summary>Il testo italiano, o il suo inglese se English è attivo e la tabella lo conosce.</summary>
    public static string T(string italian) =>
        English && EnglishText.TryGetValue(italian, out var en) ? en : italian;

    public static string F(string format, params object?[] args) => string.Format(T(format), args);

    /// <summary>La lingua scelta per ultima ("en" o "it"), nel file di impostazioni dell'utente;
    /// null se non è mai stata scelta.</summary>
    public static string? Saved
    {
        get => File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath).Trim() : null;
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, value ?? "");
        }
    }

    /// <summary>Da chiamare all'avvio, prima di ogni vista: riprende la lingua scelta per ultima.</summary>
    public static void Init() => English = Saved == "en";

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaraStack", "lingua.txt");
}
