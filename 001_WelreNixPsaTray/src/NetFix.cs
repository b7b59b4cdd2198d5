namespace WelreNix.PsaTray
{
    internal static class NetFix { public sealed class Finding { } }
}
