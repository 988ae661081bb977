/*
 * Prepares the process's network use at start: TLS 1.2 is switched on and each host is resolved
 * once on a background thread, so the first translation or update request does not wait on the
 * lookup.
 */
using System;
using System.Net;
using System.Threading;

public static class NetworkFix {
    public static void Start(string[] hosts) {
        try {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            new Thread(delegate() {
                foreach (string host in hosts) {
                    try { Dns.GetHostAddresses(host); } catch {}
                }
            }) { IsBackground = true }.Start();
        } catch {}
    }
}
