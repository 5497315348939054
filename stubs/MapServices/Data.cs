// Stand-in map services: the data files they answer from (addresses, the sample point layer, users and
// apps), the tokens they have granted, and the geometry they compute with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MapServices
{
    public sealed partial class Server
    {
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>Addresses with their WGS84 location: x is the longitude, y the latitude.</summary>
        List<KeyValuePair<string, double[]>> addresses;
        /// <summary>The sample layer's features: their attributes, and "x" and "y".</summary>
        List<Dictionary<string, object>> layer;
        Dictionary<string, string> users, apps;
        readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();

        /// <summary>Each row of a CSV file (quoted fields allowed) as header to value; numbers as numbers.</summary>
        static List<Dictionary<string, object>> ReadCsv(string path)
        {
            var rows = File.ReadAllLines(path).Where(line => line.Length > 0)
                .Select(line => Regex.Matches(line, "(?:^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)").Cast<Match>()
                    .Select(m => m.Groups[1].Value.StartsWith("\"") ? m.Groups[1].Value.Trim('"').Replace("\"\"", "\"") : m.Groups[1].Value).ToArray()).ToList();
            return rows.Skip(1).Select(row => rows[0].Select((name, i) =>
            {
                double number;
                return new KeyValuePair<string, object>(name, double.TryParse(row[i], NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                    ? (number == Math.Floor(number) && !row[i].Contains(".") ? (object)(int)number : number) : row[i]);
            }).ToDictionary(p => p.Key, p => p.Value)).ToList();
        }

        void LoadData(string folder)
        {
            addresses = ReadCsv(Path.Combine(folder, "addresses.csv"))
                .Select(row => new KeyValuePair<string, double[]>((string)row["address"], new[] { Convert.ToDouble(row["x"]), Convert.ToDouble(row["y"]) })).ToList();
            layer = ReadCsv(Path.Combine(folder, "layer.csv"));
            users = ReadCsv(Path.Combine(folder, "users.csv")).ToDictionary(row => (string)row["username"], row => Convert.ToString(row["password"], CultureInfo.InvariantCulture));
            apps = ReadCsv(Path.Combine(folder, "apps.csv")).ToDictionary(row => (string)row["appId"], row => Convert.ToString(row["secret"], CultureInfo.InvariantCulture));
        }

        /// <summary>A new token, good for the minutes given.</summary>
        string Grant(double minutes, out long expires)
        {
            string token = Guid.NewGuid().ToString("N");
            DateTime until = DateTime.UtcNow.AddMinutes(minutes);
            lock (tokens)
                tokens[token] = until;
            expires = (long)(until - new DateTime(1970, 1, 1)).TotalMilliseconds;
            return token;
        }

        bool IsValid(string token)
        {
            DateTime until;
            lock (tokens)
                return token != null && tokens.TryGetValue(token, out until) && until > DateTime.UtcNow;
        }

        static Reply Json(object value)
        {
            return new Reply { Body = Serializer.Serialize(value) };
        }

        /// <summary>The REST services' error object, with status 200 as they send it.</summary>
        static Reply Error(int code, string message, params string[] details)
        {
            return Json(new { error = new { code, message, details } });
        }

        static double Number(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        static bool IsWebMercator(int wkid)
        {
            return wkid == 102100 || wkid == 3857 || wkid == 102113;
        }

        /// <summary>The wkid of a spatial reference's JSON, or of a bare number; 4326 when none is given.</summary>
        static int Wkid(object spatialReference)
        {
            var json = spatialReference as IDictionary<string, object>;
            if (json != null)
                spatialReference = json.ContainsKey("latestWkid") ? json["latestWkid"] : json.ContainsKey("wkid") ? json["wkid"] : null;
            string text = spatialReference as string;
            if (text != null)
                return text.TrimStart().StartsWith("{") ? Wkid(Serializer.DeserializeObject(text)) : int.Parse(text);
            return spatialReference == null ? 4326 : Convert.ToInt32(spatialReference);
        }

        const double Radius = 6378137;

        /// <summary>A WGS84 point in the spatial reference (Web Mercator or WGS84), as JSON.</summary>
        static object Point(double[] lonLat, int wkid)
        {
            if (!IsWebMercator(wkid))
                return new { x = lonLat[0], y = lonLat[1], spatialReference = new { wkid } };
            double x = lonLat[0] * Math.PI / 180 * Radius, y = Math.Log(Math.Tan(Math.PI / 4 + lonLat[1] * Math.PI / 360)) * Radius;
            return new { x, y, spatialReference = new { wkid } };
        }

        /// <summary>A point's JSON (its own wkid, or the one given) as WGS84 longitude and latitude.</summary>
        static double[] LonLat(IDictionary<string, object> point, int wkid)
        {
            if (point.ContainsKey("spatialReference"))
                wkid = Wkid(point["spatialReference"]);
            double x = Convert.ToDouble(point["x"]), y = Convert.ToDouble(point["y"]);
            if (!IsWebMercator(wkid))
                return new[] { x, y };
            return new[] { x / Radius * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI };
        }

        /// <summary>The great-circle distance in meters.</summary>
        static double Meters(double[] a, double[] b)
        {
            double rad = Math.PI / 180, dLat = (b[1] - a[1]) * rad, dLon = (b[0] - a[0]) * rad;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a[1] * rad) * Math.Cos(b[1] * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * Radius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        /// <summary>How well an address matches what was asked, case ignored: 100 the same; else above 90 its part
        /// before a comma, above 80 its start, above 60 a part of it, each higher the more of it was asked; 0 no match.</summary>
        static double Score(string asked, string address)
        {
            asked = (asked ?? "").Trim();
            if (asked.Length == 0)
                return 0;
            if (string.Equals(asked, address, StringComparison.OrdinalIgnoreCase))
                return 100;
            double share = (double)asked.Length / address.Length;
            if (address.StartsWith(asked + ",", StringComparison.OrdinalIgnoreCase))
                return Math.Round(90 + 10 * share, 2);
            if (address.StartsWith(asked, StringComparison.OrdinalIgnoreCase))
                return Math.Round(80 + 10 * share, 2);
            return address.IndexOf(asked, StringComparison.OrdinalIgnoreCase) >= 0 ? Math.Round(60 + 20 * share, 2) : 0;
        }

        /// <summary>The addresses that match, best first.</summary>
        IEnumerable<KeyValuePair<KeyValuePair<string, double[]>, double>> Matches(string asked)
        {
            return addresses.Select(a => new KeyValuePair<KeyValuePair<string, double[]>, double>(a, Score(asked, a.Key)))
                .Where(m => m.Value > 0).OrderByDescending(m => m.Value);
        }
    }
}
