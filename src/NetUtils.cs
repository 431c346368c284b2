/*
 * Converts IPv4 dotted text to a 32-bit number and back, and checks that text has four
 * dot-separated parts that each parse to 0–255. Both conversions walk the octets from most to
 * least significant with a mask that starts at 2^24 and shifts right by 8 each step. Failure shows
 * up as a return of 0 or an empty string, and exceptions are logged rather than passed on.
 */
using UnityEngine;
using System;

public class NetUtils : MonoBehaviour
{
    public static uint ConvertIpAddress2IpNumber(string ip)
    {
        try
        {
            uint ip_number = 0;
            uint mask = 16777216;

            if (IsValidIpAddress(ip))
            {
                string[] tmp = ip.Split('.');
                for (var i = 0; i < 4; i++)
                {
                    ip_number = ip_number + uint.Parse(tmp[i]) * mask;
                    mask = mask >> 8;
                }
            }

            return ip_number;
        }
        catch (Exception e)
        {
            DebugEx.LogError("Exception on ConvertIpAddress2IpNumber: " + ip + " " + e);
        }
        return 0;
    }

    public static string ConvertIpNumber2IpAddress(uint ip)
    {
        var ip_str = string.Empty;
        uint mask = 16777216;

        for (var i = 0; i < 4; i++)
        {
            // Dividing by the mask brings the current octet to the bottom, and % 256 drops the
            // higher ones; for 167772161 the first step gives 10.
            var t = ip / mask % 256;
            mask = mask >> 8;
            ip_str += t.ToString();
            if (i != 3)
            {
                ip_str += ".";
            }
        }

        if (!IsValidIpAddress(ip_str))
        {
            return string.Empty;
        }

        return ip_str;
    }

    public static bool IsValidIpAddress(string ip)
    {
        try
        {
            var valid = true;
            var tmp = ip.Split('.');
            if (tmp.Length != 4)
            {
                valid = false;
            }
            else
            {
                for (var i = 0; i < 4; i++)
                {
                    // Non-numeric or negative parts make uint.Parse throw; the catch logs and
                    // returns false.
                    var t = uint.Parse(tmp[i]);
                    if (t > 255)
                    {
                        valid = false;
                        break;
                    }
                }
            }
            return valid;
        }
        catch (Exception e)
        {
            DebugEx.LogError("Exception on IsValidIpAddress: " + ip + " " + e);
        }
        return false;
    }
}
