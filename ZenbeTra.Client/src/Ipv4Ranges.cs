using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Address lists for the IPv4 leak-protection firewall rule, which can only block: allowing a few
/// addresses means blocking every range between them.
/// </summary>
public static class Ipv4Ranges {
    /// <summary>
    /// Every IPv4 address except the given ones, in netsh's "first-last,first-last" form; entries
    /// that are not IPv4 addresses are ignored.
    /// </summary>
    public static string Complement(IEnumerable<string> addresses) {
        var points = new SortedSet<long>();
        foreach (string value in addresses) { IPAddress ip; if (IPAddress.TryParse(value, out ip) && ip.AddressFamily == AddressFamily.InterNetwork) points.Add(Number(ip)); }
        var ranges = new List<string>(); long start = 0;
        foreach (long point in points) { if (point > start) ranges.Add(Text(start) + "-" + Text(point - 1)); start = point + 1; }
        if (start <= 0xFFFFFFFFL) ranges.Add(Text(start) + "-" + Text(0xFFFFFFFFL));
        return string.Join(",", ranges);
    }
    static long Number(IPAddress ip) { byte[] b = ip.GetAddressBytes(); return ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3]; }
    static string Text(long value) { return (value >> 24 & 255) + "." + (value >> 16 & 255) + "." + (value >> 8 & 255) + "." + (value & 255); }
}
