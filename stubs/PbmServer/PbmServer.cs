// A stand-in for the vCenter PBM endpoint: answers the three SOAP calls that stubs/Vim25Api sends,
// from the storage profiles of a text file (uniqueId, name, category a line), and refuses a call
// that carries no vcSessionCookie header. Run as: PbmServer.exe <prefix> <profiles file>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace PbmServer
{
    public class PbmServer
    {
        const string Ns = "urn:pbm";
        const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        readonly HttpListener listener = new HttpListener();
        readonly string[][] profiles;

        public PbmServer(string prefix, string profilesFile)
        {
            profiles = File.ReadAllLines(profilesFile).Where(l => l.Trim() != "")
                .Select(l => l.Split(',').Select(f => f.Trim()).ToArray()).ToArray();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            new PbmServer(args[0], args[1]);
            Console.WriteLine("PBM stand-in at " + args[0] + "pbm");
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                string reply;
                try
                {
                    reply = "<soap:Body>" + Answer(context.Request) + "</soap:Body>";
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    reply = "<soap:Body><soap:Fault><faultcode>soap:Client</faultcode><faultstring>"
                        + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault></soap:Body>";
                }
                byte[] body = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"" + SoapNs + "\">" + reply + "</soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        string Answer(HttpListenerRequest request)
        {
            if (!request.Url.AbsolutePath.EndsWith("/pbm"))
            {
                throw new Exception("no PBM endpoint at " + request.Url.AbsolutePath);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(request.InputStream);
            XmlNode cookie = doc.GetElementsByTagName("vcSessionCookie", Ns).Item(0);
            // Here any non-empty cookie is accepted, unlike the real PBM service, which accepts
            // only the cookie of a live vCenter session.
            if (cookie == null || cookie.InnerText == "")
            {
                throw new Exception("no session: the vcSessionCookie header is missing or empty");
            }
            XmlElement call = (XmlElement)doc.GetElementsByTagName("Body", SoapNs)[0].FirstChild;
            string result;
            switch (call.LocalName)
            {
                case "PbmRetrieveServiceContent":
                    // Only profileManager is filled in here, while the real service content also
                    // carries aboutInfo and references to the other PBM managers.
                    result = "<returnval><profileManager type=\"PbmProfileProfileManager\">ProfileManager</profileManager></returnval>";
                    break;
                case "PbmQueryProfile":
                    XmlNode category = call["profileCategory", Ns];
                    // The resourceType argument is ignored here, so profiles are filtered by
                    // category alone, unlike the real call, which filters by resource type as
                    // well.
                    result = string.Concat(profiles.Where(p => category == null || p[2] == category.InnerText)
                        .Select(p => "<returnval><uniqueId>" + SecurityElement.Escape(p[0]) + "</uniqueId></returnval>"));
                    break;
                case "PbmRetrieveContent":
                    string[] ids = call.GetElementsByTagName("uniqueId", Ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
                    result = string.Concat(profiles.Where(p => ids.Contains(p[0]))
                        .Select(p => "<returnval><profileId><uniqueId>" + SecurityElement.Escape(p[0]) + "</uniqueId></profileId><name>"
                            + SecurityElement.Escape(p[1]) + "</name></returnval>"));
                    break;
                default:
                    throw new Exception("unknown call " + call.LocalName);
            }
            return "<" + call.LocalName + "Response xmlns=\"" + Ns + "\">" + result + "</" + call.LocalName + "Response>";
        }
    }
}
