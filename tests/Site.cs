using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Npgsql;
using Xunit;

// One database and one site for all: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreTix.Tests
{
    /// <summary>The running site (SITE_URL), its database (SITE_DB), its mail sink's log (SITE_MAIL_LOG) and web root (SITE_ROOT).</summary>
    public class Site
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080";
        public static readonly string Root = Environment.GetEnvironmentVariable("SITE_ROOT");
        public const string FlexKey = "flexkey2026";
        public const string SysKey = "EvreTixSysKey2026";

        public readonly CookieContainer Cookies = new CookieContainer();
        public readonly HttpClient Http;

        public Site()
        {
            Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false });
        }

        public string Get(string path) => Http.GetStringAsync(Url + path).Result;

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string referrer = null)
        {
            var req = new HttpRequestMessage(method, Url + path);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "text/xml");
            if (referrer != null) req.Headers.Referrer = new Uri(referrer);
            return Http.SendAsync(req).Result;
        }

        public string Post(string path, string body) => Send(HttpMethod.Post, path, body).Content.ReadAsStringAsync().Result;

        public string PostForm(string path, Dictionary<string, string> form) =>
            Http.PostAsync(Url + path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;

        static NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] args)
        {
            var cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Runs SQL with @p0, @p1 ... and returns the first column of the first row (or null).</summary>
        public static object Db(string sql, params object[] args)
        {
            using var conn = new NpgsqlConnection(Environment.GetEnvironmentVariable("SITE_DB"));
            conn.Open();
            return Command(conn, sql, args).ExecuteScalar();
        }

        /// <summary>The first row as column -> value, or null.</summary>
        public static Dictionary<string, object> Row(string sql, params object[] args)
        {
            using var conn = new NpgsqlConnection(Environment.GetEnvironmentVariable("SITE_DB"));
            conn.Open();
            using var r = Command(conn, sql, args).ExecuteReader();
            if (!r.Read()) return null;
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.GetValue(i);
            return row;
        }

        /// <summary>Runs act with the web root's file changed by change, and puts the file back after.</summary>
        public static void WithFile(string path, Func<string, string> change, Action act)
        {
            string full = Path.Combine(Root, path), old = File.ReadAllText(full);
            try { File.WriteAllText(full, change(old)); act(); }
            finally { File.WriteAllText(full, old); }
        }

        public static string MailLog() => File.ReadAllText(Environment.GetEnvironmentVariable("SITE_MAIL_LOG"));

        /// <summary>The site's password hash: MD5 of the UTF-8 text, lower-case hex.</summary>
        public static string Md5(string s) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLower();

        /// <summary>A name no other test uses.</summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
