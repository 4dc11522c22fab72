/*
 * Validates and normalizes a robot host string. The input is trimmed first. An IP literal is
 * rewritten in IPAddress's canonical text, and a DNS-style name is kept as typed. Anything else
 * returns false with an empty host.
 */
using System;
using System.Net;

namespace NorraZo.Execution.Remote
{
    public static class RobotHostAddress
    {
        public static bool TryNormalize(string value, out string host)
        {
            string candidate = value != null ? value.Trim() : null;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                host = string.Empty;
                return false;
            }

            IPAddress ipAddress;
            if (IPAddress.TryParse(candidate, out ipAddress))
            {
                host = ipAddress.ToString();
                return true;
            }

            if (Uri.CheckHostName(candidate) == UriHostNameType.Dns)
            {
                host = candidate;
                return true;
            }

            host = string.Empty;
            return false;
        }
    }
}
