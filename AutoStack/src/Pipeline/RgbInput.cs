namespace AutoStack.Pipeline;

/// <summary>I filmati di una composizione a colori, uno per canale (L facoltativo).</summary>
public sealed class RgbInput
{
    public string? Lum { get; set; }
    public string? Red { get; set; }
    public string? Green { get; set; }
    public string? Blue { get; set; }

    public bool IsComplete => Red != null && Green != null && Blue != null;

    /// <summary>Coppie (canale, filmato) dei canali assegnati, in ordine L, R, G, B.</summary>
    public IEnumerable<(string, string)> Channels()
    {
        if (Lum != null) yield return ("L", Lum);
        if (Red != null) yield return ("R", Red);
        if (Green != null) yield return ("G", Green);
        if (Blue != null) yield return ("B", Blue);
    }

    /// <summary>Assegna a ogni filmato il canale che il suo nome indica (jup_R.ser, jup-green.avi,
    /// L_jup.ser); il primo filmato di un canale vince, gli altri restano fuori.</summary>
    public static RgbInput FromFiles(IEnumerable<string> paths)
    {
        var rgb = new RgbInput();
        foreach (var p in paths)
        {
            var words = Path.GetFileNameWithoutExtension(p).ToLowerInvariant()
                .Split(new[] { '_', '-', ' ', '.' }, StringSplitOptions.RemoveEmptyEntries);
            var channel = words.Select(ChannelOf).LastOrDefault(c => c != null);
            switch (channel)
            {
                case "L": rgb.Lum ??= p; break;
                case "R": rgb.Red ??= p; break;
                case "G": rgb.Green ??= p; break;
                case "B": rgb.Blue ??= p; break;
            }
        }
        return rgb;
    }

    private static string? ChannelOf(string word) => word switch
    {
        "l" or "lum" or "luminance" or "luminanza" => "L",
        "r" or "red" or "rosso" => "R",
        "g" or "green" or "verde" => "G",
        "b" or "blue" or "blu" => "B",
        _ => null,
    };
}
