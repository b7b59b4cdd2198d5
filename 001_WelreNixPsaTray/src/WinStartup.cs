namespace WelreNix.PsaTray
{
    internal static class WinStartup { public sealed class Item { } }
}
