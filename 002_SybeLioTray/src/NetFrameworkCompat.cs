namespace SybeLio.Tray;

/// <summary>
/// The float math the alert animation uses; .NET Framework 4.8 has no System.MathF.
/// </summary>
internal static class MathF
{
    public const float PI = (float)Math.PI;

    public static float Min(float x, float y) => Math.Min(x, y);

    public static float Sin(float x) => (float)Math.Sin(x);
}

/// <summary>
/// The start-up settings Program applies; .NET Framework 4.8 has no generated ApplicationConfiguration.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
