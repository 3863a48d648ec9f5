/*
 * Lists signed Plug and Play drivers through WMI and builds one record per named device, with a
 * status taken from its driver date and manufacturer. The list is then narrowed to classes and
 * names that match a set of keywords and stripped of three fixed generic names. It is
 * deduplicated, sorted with "Antigo" first, then "Desconhecido", then the rest, by name within
 * each group, and capped at 30 entries. The score comes from that final list, so drivers dropped
 * by the filters or the cap never lower it.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed record DriverScanResult(int Score, IReadOnlyList<DriverInfoItem> Drivers);
public sealed record DriverInfoItem(string Name, string Manufacturer, string Version, DateTime? Date, string Class, string Status);

public sealed class DriverIntelligenceService
{
    public DriverScanResult Scan()
    {
        List<DriverInfoItem> drivers = new();

        try
        {
            string query =
                "SELECT DeviceName, DriverVersion, DriverDate, Manufacturer, DeviceClass " +
                "FROM Win32_PnPSignedDriver";

            using ManagementObjectSearcher s = new(query);

            // Any WMI failure ends the loop. Drivers collected up to that point are kept and still
            // scored. The collection and each object are disposed when done.
            using ManagementObjectCollection results = s.Get();
            foreach (ManagementObject d in results)
            {
                // Binds the loop variable to a using declaration so each management object is
                // disposed at the end of its iteration, including when continue skips it.
                using var driver = d;
                string name = d["DeviceName"]?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                DateTime? date = ParseWmiDate(d["DriverDate"]?.ToString());

                // Missing fields are shown as "N/A", but Classify gets the raw manufacturer value,
                // so a device with no manufacturer is still rated "Desconhecido".
                drivers.Add(new DriverInfoItem(
                    name,
                    d["Manufacturer"]?.ToString() ?? "N/A",
                    d["DriverVersion"]?.ToString() ?? "N/A",
                    date,
                    d["DeviceClass"]?.ToString() ?? "N/A",
                    Classify(date, d["Manufacturer"]?.ToString())));
            }
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }

        var final = drivers
            // Só dispositivos realmente importantes para gaming/game mode
            .Where(d => IsImportant(d.Class, d.Name))

            // Remove entradas genéricas repetidas que poluem muito a lista
            .Where(d => !IsGenericDuplicateNoise(d.Name))

            // Deduplicação agressiva
            .GroupBy(d =>
                Normalize(d.Name) + "|" +
                Normalize(d.Manufacturer) + "|" +
                Normalize(d.Version) + "|" +
                Normalize(d.Class))
            .Select(g => g.First())

            // Mostra primeiro o que realmente pode ser problema
            .OrderBy(d =>
                d.Status == "Antigo" ? 0 :
                d.Status == "Desconhecido" ? 1 : 2)
            .ThenBy(d => d.Name)

            // Lista mais enxuta e útil
            .Take(30)
            .ToList();

        // Each old driver costs 8 points and each unknown one 3, clamped to 45..100. For example,
        // 2 old and 3 unknown give 100 - 16 - 9 = 75, while 8 old give 36, which is raised to 45;
        // an empty list scores 0.
        int score = final.Count == 0
            ? 0
            : Math.Clamp(
                100
                - final.Count(d => d.Status == "Antigo") * 8
                - final.Count(d => d.Status == "Desconhecido") * 3,
                45,
                100);

        return new DriverScanResult(score, final);
    }

    private static bool IsImportant(string cls, string name)
    {
        // Matching is by substring over class and name together, so "net" also matches words such
        // as "network" or "internet".
        string x = (cls + " " + name).ToLowerInvariant();

        return x.Contains("display") ||
               x.Contains("net") ||
               x.Contains("media") ||
               x.Contains("audio") ||
               x.Contains("usb") ||
               x.Contains("system") ||
               x.Contains("bluetooth") ||
               x.Contains("chipset") ||
               x.Contains("storage");
    }

    private static bool IsGenericDuplicateNoise(string name)
    {
        string n = name.ToLowerInvariant();

        return n == "motherboard resources" ||
               n == "pci standard host cpu bridge" ||
               n == "pci express root complex";
    }

    private static string Normalize(string value)
    {
        return value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Checks run in order, so a blank manufacturer or missing date gives "Desconhecido" before age
    /// is tested; a date more than three years before the current local time is "Antigo".
    /// </summary>
    private static string Classify(DateTime? date, string manufacturer)
    {
        if (string.IsNullOrWhiteSpace(manufacturer))
            return "Desconhecido";

        if (date == null)
            return "Desconhecido";

        if (date.Value < DateTime.Now.AddYears(-3))
            return "Antigo";

        return "OK";
    }

    /// <summary>
    /// WMI dates begin with yyyyMMdd, so only the first eight characters are parsed and the time
    /// and offset are dropped. For example, "20190611000000.000000-000" gives 11 June 2019, while
    /// shorter or unparseable input returns null.
    /// </summary>
    private static DateTime? ParseWmiDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length < 8)
            return null;

        if (DateTime.TryParseExact(
            value[..8],
            "yyyyMMdd",
            null,
            DateTimeStyles.None,
            out var dt))
            return dt;

        return null;
    }
}
