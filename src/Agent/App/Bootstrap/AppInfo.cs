/*
 * Reports the version of the assembly containing AppInfo as text, or "-" when it has none.
 */
namespace Agent.App.Bootstrap
{
    public static class AppInfo
    {
        public static string Version =>
            typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "-";
    }
}
