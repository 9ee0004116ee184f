namespace AutoStack;

public static partial class Localizer
{
    /// <summary>Italiano → inglese; un testo che manca resta in italiano.</summary>
    private static readonly Dictionary<string, string> EnglishText = new()
    {
    };
}
