using System;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace IxveTor
{
    // Lets the user off the web filter's DNS pin for a short while (a captive portal, a site the
    // filter breaks) and puts the pin back when the time is up. The release takes the same steps as
    // the tray's elevated fallback (001 WinVpn.ReleaseWebFilterDnsElevated).
    internal static class WebFilterLocal
    {
        private static Timer repinTimer;
        private static readonly object gate = new object();
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        public static void Release(int seconds)
        {
            // Recorded before DNS is touched, so a service restarted mid-release still puts the pin back (Resume).
            Store.Set("WfReleased", 1, RegistryValueKind.DWord);
            Store.Set("WfReleaseUntil", Now + seconds, RegistryValueKind.QWord);
            string ip = Resolver();
            try
            {
                SysExe.Ps("$ErrorActionPreference='SilentlyContinue';" +
                    "$b='HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Dnscache\\Parameters\\DnsPolicyConfig';" +
                    "try{Get-DnsClientNrptRule -EA 0|?{$_.Comment -eq 'HG web filtering' -or ($_.Namespace -contains '.')}|%{Remove-DnsClientNrptRule -Name $_.Name -Force -EA 0}}catch{};" +
                    "if(Test-Path $b){Get-ChildItem $b -EA 0|%{ if((Get-ItemProperty $_.PSPath -Name Comment -EA 0).Comment -eq 'HG web filtering'){Remove-Item $_.PSPath -Recurse -Force -EA 0} }};" +
                    "Get-DnsClientServerAddress -AddressFamily IPv4 -EA 0|?{(Get-NetAdapter -InterfaceIndex $_.InterfaceIndex -EA 0).Status -eq 'Up'}|%{Set-DnsClientServerAddress -InterfaceIndex $_.InterfaceIndex -ResetServerAddresses -EA 0};" +
                    (ip != "" ? "try{Remove-DnsClientDohServerAddress -ServerAddress '" + ip + "' -EA 0}catch{};netsh dns delete encryption server=" + ip + " | Out-Null;" : "") +
                    "Clear-DnsClientCache -EA 0;try{Restart-Service -Name Dnscache -Force -EA 0}catch{};", 60000);
                Store.Log("Web filtering: DNS released from the tray for " + seconds + "s.");
            }
            catch (Exception ex) { Store.Log("Web filtering: the DNS release failed: " + ex.Message); }
            Schedule(seconds);
        }

        // At service start: a release that was running when the service stopped is ended on time.
        public static void Resume()
        {
            long until;
            if (Store.Get("WfReleased") != "1" || !long.TryParse(Store.Get("WfReleaseUntil"), out until)) return;
            Schedule(Math.Max(0, until - Now));
        }

        private static void Schedule(long seconds)
        {
            lock (gate)
            {
                if (repinTimer != null) repinTimer.Dispose();
                repinTimer = new Timer(delegate { Repin(); }, null, seconds * 1000, Timeout.Infinite);
            }
        }

        // Points DNS back at the filter's resolver, by NRPT and on every adapter that is up, and
        // registers its secure-DNS template again (resolver and template from the registry only).
        private static void Repin()
        {
            string ip = Resolver(), doh = Store.Get("WfDoh").Trim();
            Uri u;
            if (ip != "")
            {
                try
                {
                    SysExe.Ps("$ErrorActionPreference='SilentlyContinue';" +
                        "Add-DnsClientNrptRule -Namespace '.' -NameServers '" + ip + "' -Comment 'HG web filtering' -EA 0;" +
                        "Get-NetAdapter -EA 0|?{$_.Status -eq 'Up'}|%{Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ServerAddresses '" + ip + "' -EA 0};" +
                        (Uri.TryCreate(doh, UriKind.Absolute, out u) && u.Scheme == "https" && doh.IndexOfAny(new[] { '"', '\'', ' ', '&', '|', '^', '<', '>', ';' }) < 0
                            ? "netsh dns add encryption server=" + ip + " dohtemplate=" + doh + " autoupgrade=yes udpfallback=no | Out-Null;" : "") +
                        "Clear-DnsClientCache -EA 0;", 60000);
                }
                catch (Exception ex) { Store.Log("Web filtering: the DNS pin could not be put back: " + ex.Message); }
            }
            Store.Set("WfReleased", 0, RegistryValueKind.DWord);
            Store.Log("Web filtering: the release ended; DNS is pinned to the filter again.");
        }

        // Only an address goes into a script; anything else counts as no resolver.
        private static string Resolver()
        {
            string ip = Store.Get("WfResolver").Trim();
            return Regex.IsMatch(ip, @"^[0-9A-Fa-f:.]{3,45}$") ? ip : "";
        }
    }
}
