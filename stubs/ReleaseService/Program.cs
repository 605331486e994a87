// Stand-in of CodePlex's release service (ReleaseService.asmx): answers the SOAP call CreateClickOnceRelease and keeps
// each release in a folder, as <folder>/<projectName>/<id>/<name>.zip beside a release.xml of its other fields.
// Usage: ReleaseService.exe http://127.0.0.1:PORT/ RELEASES_FOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using CodePlex.WebServices.Client;

namespace ReleaseService
{
    static class Program
    {
        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace Service = "http://www.codeplex.com/services/ReleaseService/v1.0";

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XElement answer;
                try
                {
                    int id = CreateClickOnceRelease(XDocument.Load(context.Request.InputStream), args[1]);
                    answer = new XElement(Service + "CreateClickOnceReleaseResponse", new XElement(Service + "CreateClickOnceReleaseResult", id));
                    Console.WriteLine("Stored release " + id);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    answer = new XElement(Soap + "Fault",
                        new XElement(Soap + "Code", new XElement(Soap + "Value", "soap:Sender")),
                        new XElement(Soap + "Reason", new XElement(Soap + "Text", e.Message)));
                    Console.WriteLine("Refused: " + e.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", answer))).ToString());
                context.Response.ContentType = "application/soap+xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>Checks the request and stores the release; returns its id.</summary>
        static int CreateClickOnceRelease(XDocument request, string folder)
        {
            XElement call = request.Root.Element(Soap + "Body").Element(Service + "CreateClickOnceRelease");
            if (call == null)
                throw new ArgumentException("Expected a CreateClickOnceRelease call.");
            foreach (string required in new[] { "projectName", "name", "username", "password" })
                if (string.IsNullOrEmpty((string)call.Element(Service + required)))
                    throw new ArgumentException(required + " is required.");
            byte[] zip = Convert.FromBase64String((string)call.Element(Service + "clickOnceFileBytes") ?? "");
            string status = (string)call.Element(Service + "status");
            if (!Enum.IsDefined(typeof(ReleaseStatus), status ?? ""))
                throw new ArgumentException("status is not a release status: " + status);

            string projectFolder = Path.Combine(folder, (string)call.Element(Service + "projectName"));
            Directory.CreateDirectory(projectFolder);
            int id = 1 + Directory.GetDirectories(projectFolder).Select(d => int.TryParse(Path.GetFileName(d), out int n) ? n : 0).DefaultIfEmpty(0).Max();
            string releaseFolder = Directory.CreateDirectory(Path.Combine(projectFolder, id.ToString())).FullName;
            File.WriteAllBytes(Path.Combine(releaseFolder, (string)call.Element(Service + "name") + ".zip"), zip);
            new XElement("release", call.Elements().Where(e => e.Name.LocalName != "password" && e.Name.LocalName != "clickOnceFileBytes")
                .Select(e => new XElement(e.Name.LocalName, e.Value))).Save(Path.Combine(releaseFolder, "release.xml"));
            return id;
        }
    }
}
