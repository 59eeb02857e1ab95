using System;

namespace TelroRel
{
    public static class Config
    {
        // The server's address, ending in "/"; the setting TELROREL_URL points a run at this machine.
        public static string Url = Environment.GetEnvironmentVariable("TELROREL_URL") ?? "http://localhost:5080/";
        // A font family for all texts; "" keeps the platform's font.
        public static string Font = "";
    }
}
