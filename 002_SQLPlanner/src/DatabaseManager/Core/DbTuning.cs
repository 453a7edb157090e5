using Microsoft.Extensions.Configuration;

namespace DatabaseManager.Core
{
    /// <summary>Connection tuning the providers share; the web app hands in its configuration at start.</summary>
    public static class DbTuning
    {
        public static IConfiguration Configuration { get; set; }

        /// <summary>"DbTuning:MaxPoolSize" when set to a positive number, else 200.</summary>
        public static int MaxPoolSize =>
            int.TryParse(Configuration?["DbTuning:MaxPoolSize"], out var n) && n > 0 ? n : 200;
    }
}
