// Stand-in for the vendor's update and licence-seat server, written from UpdateService's calls alone.
// Start: dotnet run --project stubs/UpdateServer -- <folder> [port]   (port 8080 unless given)
// POST /updates answers a <Product> listing the .exe, .ini and .pdf files of <folder>; GET files/<name>
// returns one of them. As a licence server stand-in it always refuses: no seat is ever available.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UpdateServer
{
    internal static class Program
    {
        private const string FilesPath = "files/";
        private const string NoVersion = "0.0.0.0";

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: UpdateServer <folder> [port]");
                return 1;
            }

            string folder = Path.GetFullPath(args[0]);
            string baseUrl = $"http://localhost:{(args.Length > 1 ? int.Parse(args[1]) : 8080)}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine($"Serving {folder} at {baseUrl}updates");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine($"{context.Request.HttpMethod} {path}");
                try
                {
                    if (context.Request.HttpMethod == "POST" && path == "/updates")
                    {
                        Answer(context.Response, Encoding.UTF8.GetBytes(GetProduct(folder, baseUrl).ToString()), "text/xml");
                    }
                    else if (context.Request.HttpMethod == "GET" && path.StartsWith("/" + FilesPath)
                        && Offered(folder).FirstOrDefault(x => Path.GetFileName(x) == Uri.UnescapeDataString(path[(FilesPath.Length + 1)..])) is string file)
                    {
                        Answer(context.Response, File.ReadAllBytes(file), "application/octet-stream");
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerResponse response, byte[] body, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
        }

        /// <summary>
        /// The files that the folder offers: programs, translations and user manuals.
        /// </summary>
        private static string[] Offered(string folder) =>
            Directory.GetFiles(folder).Where(x => Path.GetExtension(x) is ".exe" or ".ini" or ".pdf").OrderBy(x => x).ToArray();

        /// <summary>
        /// The product document: one Item a file; the product's version is the program's, else the
        /// highest item version. Seats used and available are both 0, so no licence is accepted.
        /// </summary>
        private static XElement GetProduct(string folder, string baseUrl)
        {
            var items = Offered(folder).Select(file => new XElement("Item",
                new XElement("Name", Path.GetFileName(file)),
                new XElement("Size", $"{(new FileInfo(file).Length + 1023) / 1024} KB"),
                new XElement("Version", GetVersion(file)),
                new XElement("Desc", Path.GetFileNameWithoutExtension(file)),
                new XElement("Sha256", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))))).ToList();

            static Version Parse(XElement item) => Version.TryParse((string)item.Element("Version"), out Version v) ? v : null;
            Version version = items.Where(x => Path.GetExtension((string)x.Element("Name")) == ".exe").Select(Parse).Max()
                ?? items.Select(Parse).Max();

            return new XElement("Product",
                new XElement("Version", version?.ToString() ?? NoVersion),
                new XElement("Url", baseUrl),
                new XElement("PathExe", FilesPath),
                new XElement("PathIni", FilesPath),
                new XElement("PathPdf", FilesPath),
                new XElement("LSU", 0),
                new XElement("LSA", 0),
                new XElement("Items", items));
        }

        /// <summary>
        /// A program's product version, the one that the client reports as its own and compares with;
        /// a translation's from its first line, as the client reads its own;
        /// none for a manual, for which the client takes the product's.
        /// </summary>
        private static string GetVersion(string file)
        {
            switch (Path.GetExtension(file))
            {
                case ".exe":
                    return FileVersionInfo.GetVersionInfo(file).ProductVersion ?? string.Empty;
                case ".ini":
                    using (var reader = new StreamReader(file))
                    {
                        Match match = Regex.Match(reader.ReadLine() ?? NoVersion, @"\d+(?:\.\d+)+");
                        return match.Success ? match.Value : NoVersion;
                    }
                default:
                    return string.Empty;
            }
        }
    }
}
