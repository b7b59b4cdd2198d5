namespace WelreNix.PsaTray
{
    internal static class SiteNet { public sealed class Result { } public enum Level { Ok, Warn, Bad } }
}
